/*
 * Loads every embedded resource of this assembly whose name starts with the text-highlighting
 * prefix. It reads each one as JSON into a Ruleset and exposes the resulting list. The constructor
 * does all loading at once, then stamps each rule with the category of its ruleset. Instance
 * creates one shared manager on first read and returns that object afterward.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace CytaTro.Utils.TextHighlighting
{
    public class RulesetManager
    {
        private const string BASE_RESOURCE_NAME = "CytaTro.Utils.Resources.TextHighlighting.";

        private static RulesetManager _instance;
        public static RulesetManager Instance
        {
            get {
                // The manager is only created on the first get; later gets reuse the stored
                // object, so resources are read once per instance.
                var instance = _instance ?? new RulesetManager();
                _instance = instance;
                return instance;
            }
        }


        public IEnumerable<Ruleset> Rulesets { get; }

        public RulesetManager()
        {
            var rulesets = new List<Ruleset>();

            var resourceNames = GetResourceNames();
            foreach (var resourceName in resourceNames)
            {
                var ruleset = GetRulesetFromResource(resourceName);

                rulesets.Add(ruleset);
            }

            // Rulesets is a list that is fully loaded at this point, so later enumeration does not
            // read resources again.
            Rulesets = rulesets;

            // Retain ruleset name on rules
            foreach (var ruleset in Rulesets)
            {
                // If a resource's JSON has no "rules" array, Rules is null and this loop throws,
                // which fails the whole constructor.
                foreach (var rule in ruleset.Rules)
                {
                    rule.OriginalCategory = ruleset.Category;
                }
            }
        }

        private Ruleset GetRulesetFromResource(string resourceName)
        {
            var ruleSetString = GetRulesetJsonStringFromResources(resourceName);
            return JsonConvert.DeserializeObject<Ruleset>(ruleSetString);
        }

        private static string GetRulesetJsonStringFromResources(string resourceName)
        {
            var rulesetString = string.Empty;
            // Names come from GetManifestResourceNames of the same assembly, so each one is
            // expected to resolve to a stream.
            using (var resourceStream = GetRulesetStreamFromResources(resourceName))
            using (var resourceReader = new StreamReader(resourceStream))
            {
                rulesetString = resourceReader.ReadToEnd();
            }

            return rulesetString;
        }

        private static Stream GetRulesetStreamFromResources(string resourceName)
        {
            // Uses the assembly that defines Ruleset, which holds the embedded JSON files.
            var executingAssembly = typeof(Ruleset).GetTypeInfo().Assembly;
            return executingAssembly.GetManifestResourceStream(resourceName);
        }

        private IEnumerable<string> GetResourceNames()
        {
            var executingAssembly = typeof(Ruleset).GetTypeInfo().Assembly;

            var resourceNames = executingAssembly.GetManifestResourceNames();

            // The names are yielded lazily, so this filter runs while the constructor loops over
            // them.
            foreach (var name in resourceNames)
            {
                if (name.StartsWith(BASE_RESOURCE_NAME))
                {
                    yield return name;
                }
            }
        }
    }
}
