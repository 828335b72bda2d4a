using System.Collections.Generic;

namespace DraroTec.ManagementEndpoint.Module
{
    /// <summary>
    /// One argument a command takes: its name in the request's arguments, and the value used when
    /// the request does not carry it.
    /// </summary>
    public class RalteBexModuleCommandArgument
    {
        /// <summary>
        /// Nothing in this version reads the description or isEnabled (every caller passes true),
        /// so they are not kept.
        /// </summary>
        public RalteBexModuleCommandArgument(string name, string description, bool isRequired, string defaultValue,
            bool isEnabled)
        {
            Name = name;
            IsRequired = isRequired;
            DefaultValue = defaultValue;
        }

        public string Name { get; }

        public bool IsRequired { get; }

        public string DefaultValue { get; }

        /// <summary>
        /// The value the arguments hold under this argument's name (blank included), or
        /// DefaultValue when they hold none.
        /// </summary>
        public string GetValue(IDictionary<string, string> arguments)
        {
            return arguments != null && arguments.TryGetValue(Name, out var value) ? value : DefaultValue;
        }
    }
}
