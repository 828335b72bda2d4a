using System;
using System.Collections.Generic;
using CytaTro.Server.DraroTec;

namespace DraroTec.ManagementEndpoint.Module
{
    /// <summary>
    /// Base of the module commands: a name, the arguments the command takes, and the request's
    /// argument values they are read from.
    /// </summary>
    public abstract class RalteBexModuleCommandBase : IRalteBexModuleCommand
    {
        public abstract string Name { get; }

        public List<RalteBexModuleCommandArgument> Parameters { get; } = new List<RalteBexModuleCommandArgument>();

        /// <summary>
        /// Subclasses call this first; the base has nothing to do before the command's own work.
        /// </summary>
        public virtual void HandleRequest(DraroTecRequest request, ResponseBuilder response)
        {
        }

        /// <summary>
        /// The request's argument values, keyed by argument name, as RalteBexModuleCommandArgument.GetValue
        /// reads them.
        /// </summary>
        public IDictionary<string, string> GetArgumentValue(DraroTecRequest request)
        {
            return request.RequestArguments ?? new SerializableDictionary<string, string>();
        }

        /// <summary>
        /// Throws when a required argument is missing from the request or blank.
        /// </summary>
        public void ThrowIfArgumentsNotFound(DraroTecRequest request)
        {
            var values = GetArgumentValue(request);
            foreach (var parameter in Parameters)
            {
                if (parameter.IsRequired &&
                    (!values.TryGetValue(parameter.Name, out var value) || string.IsNullOrWhiteSpace(value)))
                {
                    throw new ArgumentException($"Command {Name} needs the argument '{parameter.Name}'");
                }
            }
        }
    }
}
