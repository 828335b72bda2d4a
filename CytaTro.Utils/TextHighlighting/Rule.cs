/*
 * Describes one text highlighting rule from JSON: a name, a regular expression, and text and back
 * colors.
 */
using Newtonsoft.Json;

namespace CytaTro.Utils.TextHighlighting
{
    public class Rule
    {
        /// <summary>
        /// Not serialized; RulesetManager fills it with the category of the ruleset that holds this
        /// rule.
        /// </summary>
        [JsonIgnore]
        public string OriginalCategory { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }


        [JsonProperty("regularExpression")]
        public string RegularExpression { get; set; }

        [JsonProperty("textColor")]
        public string TextColor { get; set; }

        [JsonProperty("backColor")]
        public string BackColor { get; set; }

    }
}
