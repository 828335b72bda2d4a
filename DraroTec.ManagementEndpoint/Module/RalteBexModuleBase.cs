using System;
using System.Collections.Generic;
using CytaTro.Server.DraroTec;
using Microsoft.Extensions.Logging;

namespace DraroTec.ManagementEndpoint.Module
{
    /// <summary>
    /// Base of the modules: holds the commands, which are found by their Name.
    /// </summary>
    public abstract class RalteBexModuleBase : IRoyalManagementEndpointModule
    {
        public abstract string ModuleID { get; }

        public ILogger Logger { get; set; }

        public List<IRalteBexModuleCommand> Commands { get; } = new List<IRalteBexModuleCommand>();

        public virtual string GetModuleVersion()
        {
            return GetType().Assembly.GetName().Version?.ToString();
        }

        public void HandleRequest(DraroTecRequest request, ResponseBuilder response)
        {
            // Command names are compared ordinally, as module IDs are.
            var command = Commands.Find(c => c.Name == request.RequestCommand);
            if (command == null)
            {
                throw new InvalidOperationException(
                    $"Module {ModuleID} has no command '{request.RequestCommand}'");
            }

            command.HandleRequest(request, response);
        }
    }
}
