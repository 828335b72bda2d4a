using CytaTro.Server.DraroTec;
using Microsoft.Extensions.Logging;

namespace DraroTec.ManagementEndpoint.Module
{
    /// <summary>
    /// A management endpoint module: ModuleManager finds implementers by this interface and
    /// resolves them by ModuleID.
    /// </summary>
    public interface IRoyalManagementEndpointModule
    {
        string ModuleID { get; }

        ILogger Logger { get; set; }

        /// <summary>
        /// Hands the request to the command named by its RequestCommand; throws when the module
        /// has no such command or the command fails.
        /// </summary>
        void HandleRequest(DraroTecRequest request, ResponseBuilder response);
    }
}
