using CytaTro.Server.DraroTec;

namespace DraroTec.ManagementEndpoint.Module
{
    /// <summary>
    /// A command of a module, addressed by the request's RequestCommand.
    /// </summary>
    public interface IRalteBexModuleCommand
    {
        string Name { get; }

        void HandleRequest(DraroTecRequest request, ResponseBuilder response);
    }
}
