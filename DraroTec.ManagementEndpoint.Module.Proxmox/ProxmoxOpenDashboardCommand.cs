/*
 * Requests a VNC proxy ticket for each guest named in the Instances argument and returns one row
 * per guest. Each row holds the ticket, its certificate and the client's POST links. One login
 * serves every instance, and each entry is parsed into node, VM id and type as node/VM id/type.
 * The finally block logs out even when parsing or a ticket request throws.
 */
using CytaTro.Server.DraroTec;
using ElviNia;
using ElviNia.Dto;
using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Module.Proxmox;

internal class ProxmoxOpenDashboardCommand : ProxmoxConnectionCommand
{
    private const string InstancesArgument = "Instances";

    public override string Name => "proxmoxdashboardurl";

    public ProxmoxOpenDashboardCommand()
    {
        Parameters.Add(new RalteBexModuleCommandArgument(InstancesArgument, "Instances", true, "", true));
    }

    public override void HandleRequest(DraroTecRequest request, ResponseBuilder builder)
    {
        base.HandleRequest(request, builder);
        // Runs before any column is declared or a login is made.
        ThrowIfArgumentsNotFound(request);

        string instances = string.Empty;
        foreach (RalteBexModuleCommandArgument argument in Parameters)
        {
            if (argument.Name == InstancesArgument)
            {
                instances = argument.GetValue(GetArgumentValue(request));
            }
        }

        builder.AddColumn("Node", "Node", typeof(string), false, false);
        builder.AddColumn("VMID", "VMID", typeof(string), false, false);
        builder.AddColumn("Type", "Type", typeof(string), false, false);
        builder.AddColumn("Ticket", "Ticket", typeof(string), false, false, true);
        builder.AddColumn("Cert", "Cert", typeof(string), false, false);
        builder.AddColumn("POSTLinkClusterNodes", "POST Link Cluster Nodes", typeof(string), false, false, true);
        builder.AddColumn("POSTLinkAuthenticatedInstance", "POST Link Auth. Instance", typeof(string), false, false, true);
        builder.AddColumn("ProxmoxInstance", "ProxmoxInstance", typeof(string), true, false);

        ProxmoxClient? client = null;
        try
        {
            client = ProxmoxConnectionManager.ConnectAndLogin(serviceUrlScheme, apiPort, request, ignoreCertificateErrors);

            // Entries are separated by semicolons; empty entries, such as the one after a trailing
            // semicolon, are skipped.
            foreach (string instance in instances.Split(';'))
            {
                if (!string.IsNullOrEmpty(instance))
                {
                    string[] proxmoxParameters = instance.Split('/');

                    // A malformed entry throws before any ticket is requested for it, ending the
                    // command. Tickets already created for earlier entries are not undone here.
                    if (proxmoxParameters.Length != 3)
                        throw new FormatException($"Proxmox format is wrong: '{instance}'");

                    string node = proxmoxParameters[0];
                    string virtualMachine = proxmoxParameters[1];
                    string virtualMachineType = proxmoxParameters[2];

                    // The fourth argument is passed as true. No exception is caught around this
                    // call, so one failing guest ends the whole command rather than producing a
                    // warning.
                    ProxmoxVncTicket? ticketResult = client.CreateGuestVncProxyAsync(node, virtualMachine, virtualMachineType, true).GetAwaiter().GetResult();

                    // A null ticket result leaves Ticket and Cert empty. The POST link columns
                    // come from the single client, so they hold the same values on every row.
                    builder.AddRow(
                        node,
                        virtualMachine,
                        virtualMachineType,
                        ticketResult?.Ticket ?? string.Empty,
                        ticketResult?.Cert ?? string.Empty,
                        client.PostLinkClusterNodes ?? string.Empty,
                        client.PostLinkAuthenticatedInstance ?? string.Empty,
                        request.DestinationHostnames
                    );
                }
            }
        }
        finally
        {
            // Runs even when ConnectAndLogin threw, in which case client is still null.
            ProxmoxConnectionManager.Logout(client);
        }
    }
}
