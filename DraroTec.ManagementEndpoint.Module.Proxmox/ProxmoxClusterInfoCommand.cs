/*
 * Declares its four columns before logging in, so they exist even if the login throws. A single
 * login supplies the client whose cluster links fill the row, and the finally block logs out
 * whether or not the row was added.
 */
using CytaTro.Server.DraroTec;
using ElviNia;
using DraroTec.ManagementEndpoint.Module.Proxmox;

/// <summary>
/// Returns one row of the logged-in client's cluster POST links and the destination host; takes
/// no arguments.
/// </summary>
internal class ProxmoxClusterInfoCommand : ProxmoxConnectionCommand
{
    public override string Name => "proxmoxclusterinfo";

    public ProxmoxClusterInfoCommand() :
        base()
    {
    }

    public override void HandleRequest(DraroTecRequest request, ResponseBuilder builder)
    {
        base.HandleRequest(request, builder);

        builder.AddColumn("POSTLinkClusterNodes", "POST Link Cluster Nodes", typeof(string), false, false, true);
        builder.AddColumn("POSTLinkClusterNodesExcludingAuthenticatedInstance", "POST Link Cluster Nodes Exc. Auth. Instance", typeof(string), false, false, true);
        builder.AddColumn("Host", "Host", typeof(string), false, false);
        builder.AddColumn("ProxmoxInstance", "ProxmoxInstance", typeof(string), true, false);

        // Stays null until ConnectAndLogin returns, so Logout is reached with null when the login
        // throws.
        ProxmoxClient? client = null;
        try
        {
            client = ProxmoxConnectionManager.ConnectAndLogin(serviceUrlScheme, apiPort, request, ignoreCertificateErrors);
            // Null links become empty strings. The destination hostnames fill both Host, where
            // null also becomes empty, and ProxmoxInstance, where they are passed as given.
            builder.AddRow(client.PostLinkClusterNodes ?? string.Empty, client.PostLinkClusterNodesExcludingAuthenticatedInstance ?? string.Empty, request.DestinationHostnames ?? string.Empty, request.DestinationHostnames);
        }
        finally
        {
            ProxmoxConnectionManager.Logout(client);
        }
    }
}
