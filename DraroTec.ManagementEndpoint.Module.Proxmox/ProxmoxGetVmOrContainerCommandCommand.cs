/*
 * Builds a table of Proxmox guests for one request. HandleRequest declares twenty-one columns,
 * reads the ReturnFakeData argument, and then fills rows either from six fixed sample rows or from
 * the cluster's live resource list. It sets the total count from the number of rows that branch
 * reports. In the live branch a client is obtained by ConnectAndLogin, and the "vm" resource list
 * and the cluster tag-style map are read from it; each qemu or lxc resource then becomes one row,
 * and Logout runs in a finally block whether or not those steps succeed. Every AddRow call lists
 * its values in the order of the AddColumn calls, so adding or moving a column means changing
 * every AddRow call in this class.
 */
using CytaTro.Server.DraroTec;
using ElviNia;
using ElviNia.Dto;
using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Module.Proxmox;

/// <summary>
/// Lists all QEMU and LXC guests in the cluster, or a fixed set of sample rows when ReturnFakeData
/// is true.
/// </summary>
internal class ProxmoxGetVmOrContainerCommandCommand : ProxmoxConnectionCommand
{
    /// <summary>
    /// Serves as both the argument's name and its display text, and HandleRequest matches it by
    /// exact, case-sensitive comparison against each parameter's Name.
    /// </summary>
    private const string ReturnFakeDataArgument = "ReturnFakeData";

    /// <summary>
    /// Sample tag value used only in the 9004 debug row's Tags column.
    /// </summary>
    private const string DebugTags = "debug-configured;debug-accent";
    /// <summary>
    /// Sample tag style used in the ClusterProxmoxTagStyle column of every debug row.
    /// </summary>
    private const string DebugTagStyle = "debug-configured:B03721:FFFFFF";

    public override string Name => "proxmoxgetvmorcontainercommand";

    public ProxmoxGetVmOrContainerCommandCommand()
    {
        // The default is false.ToString(), which is "False" and parses back to false, so omitting
        // the argument selects live data.
        Parameters.Add(new RalteBexModuleCommandArgument(ReturnFakeDataArgument, ReturnFakeDataArgument, false, false.ToString(), true));
    }

    public override void HandleRequest(DraroTecRequest request, ResponseBuilder builder)
    {
        base.HandleRequest(request, builder);

        // Stays false when the argument's value does not parse, so a value such as "yes" still
        // selects live data rather than failing.
        bool returnFakeData = false;

        // Twenty-one columns; both row builders pass exactly twenty-one values in this order.
        builder.AddColumn("VMID", "VMID", typeof(string), false, false);
        builder.AddColumn("Name", "Name", typeof(string), true, false);
        builder.AddColumn("Node", "Node", typeof(string), true, false);
        builder.AddColumn("Type", "Type", typeof(string), true, false);
        builder.AddColumn("State", "State", typeof(string), true, false);
        // State holds the FormatStatus display text, while Status keeps the raw API value, e.g.
        // "Running" and "running".
        builder.AddColumn("Status", "Status", typeof(string), false, false);
        builder.AddColumn("Template", "Template", typeof(bool), true, false);
        builder.AddColumn("Uptime", "Uptime", typeof(long), true, false);
        builder.AddColumn("CPU", "CPU Usage", typeof(double), true, false);
        builder.AddColumn("MaximumCPU", "CPU", typeof(double), true, false);
        builder.AddColumn("Memory", "Memory Usage", typeof(long), true, false);
        builder.AddColumn("MaximumMemory", "Memory", typeof(long), true, false);
        builder.AddColumn("Disk", "Disk", typeof(long), true, false);
        builder.AddColumn("MaximumDisk", "Maximum Disk", typeof(long), true, false);
        builder.AddColumn("Host", "Host", typeof(string), true, false);
        builder.AddColumn("Url", "Url", typeof(string), true, false);
        builder.AddColumn("Tags", "Tags", typeof(string), true, false);
        builder.AddColumn("Lock", "Lock State", typeof(string), true, false);
        builder.AddColumn("ClusterProxmoxTagStyle", "ClusterProxmoxTagStyle", typeof(string), false, false);
        // Set to true in every debug row and false in every live row, so consumers can tell sample
        // data from real guests.
        builder.AddColumn("FakeData", "FakeData", typeof(bool), false, false);
        builder.AddColumn("ProxmoxInstance", "ProxmoxInstance", typeof(string), false, false);

        int count;

#pragma warning disable CA1062 // Validate arguments of public methods
        #region Argument
        foreach (RalteBexModuleCommandArgument argument in Parameters)
        {
            // bool.TryParse ignores case and surrounding whitespace, so "TRUE" and " true " both
            // enable sample data; its success flag is discarded because failure already leaves
            // false.
            if (argument.Name == ReturnFakeDataArgument)
                _ = bool.TryParse(argument.GetValue(GetArgumentValue(request)), out returnFakeData);
        }
        #endregion

        if (returnFakeData)
        {
            count = AddDebugRows(request, builder);
        }
        else
        {
            count = AddGuestRows(request, builder);
        }
#pragma warning restore CA1062 // Validate arguments of public methods

        // Both branches return the number of AddRow calls they made: six for sample data, or the
        // number of qemu and lxc resources for live data.
        builder.SetTotalCount(count);
    }

    private int AddGuestRows(DraroTecRequest request, ResponseBuilder builder)
    {
        ProxmoxClient? client = null;
        try
        {
            // Called inside the try, so if connecting throws, client is still null when the
            // finally block passes it to Logout.
            client = ProxmoxConnectionManager.ConnectAndLogin(serviceUrlScheme, apiPort, request, ignoreCertificateErrors);

            // Asks for "vm" resources but still filters by type below; only "qemu" and "lxc" rows
            // are emitted.
            List<ProxmoxResource>? virtualMachines = client.GetClusterResourcesAsync("vm").GetAwaiter().GetResult();

            // A null resource list gives an empty table with a total of 0 rather than an error.
            if (virtualMachines == null)
                return 0;

            // Proxmox Cluster Tag Style
            string clusterTags = string.Empty;
            // Any failure reading cluster options is swallowed; rows then carry an empty tag
            // style.
            try
            {
                // GetAwaiter().GetResult() blocks until the call completes and rethrows its
                // exception directly rather than wrapped in an AggregateException, which the catch
                // below absorbs.
                ProxmoxClusterOptions? clusterOptions = client.GetClusterOptionsAsync().GetAwaiter().GetResult();
                // A null options object, TagStyle or ColorMap all collapse to an empty string, so
                // every row gets the same non-null tag style.
                clusterTags = clusterOptions?.TagStyle?.ColorMap ?? string.Empty;
            }
            catch
            {
                // Continue without tag style if /cluster/options is unavailable.
            }

            int count = 0;
            foreach (ProxmoxResource virtualMachine in virtualMachines)
            {
                // Skipped resources are not counted, which keeps the total equal to the rows
                // emitted.
                if (!IsGuestType(virtualMachine.Type))
                    continue;

                // Template counts only when it is exactly 1, and VMID is sent as text to match the
                // string column; the numeric usage values are passed through unchanged.
                builder.AddRow(
                    virtualMachine.VMID.ToString(),
                    virtualMachine.Name ?? string.Empty,
                    virtualMachine.Node ?? string.Empty,
                    virtualMachine.Type ?? string.Empty,
                    FormatStatus(virtualMachine.Status),
                    virtualMachine.Status ?? string.Empty,
                    virtualMachine.Template == 1,
                    virtualMachine.Uptime,
                    virtualMachine.CPU,
                    virtualMachine.MaximumCPU,
                    virtualMachine.Memory,
                    virtualMachine.MaximumMemory,
                    virtualMachine.Disk,
                    virtualMachine.MaximumDisk,
                    virtualMachine.Host ?? string.Empty,
                    virtualMachine.Url ?? string.Empty,
                    virtualMachine.Tags ?? string.Empty,
                    virtualMachine.Lock ?? string.Empty,
                    clusterTags,
                    false,
                    request.DestinationHostnames
                );

                // Incremented only after AddRow returns, so an exception from AddRow leaves that
                // row uncounted.
                ++count;
            }

            return count;
        }
        finally
        {
            // Also runs on the early return of 0 and when any call above throws.
            ProxmoxConnectionManager.Logout(client);
        }
    }

    /// <summary>
    /// Null or any other type, such as a storage or node entry, is excluded.
    /// </summary>
    private static bool IsGuestType(string? value)
    {
        // OrdinalIgnoreCase lets "QEMU" or "Lxc" pass as guests too.
        return string.Equals(value, "qemu", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "lxc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Six fixed rows covering running, stopped and template guests of both types; the return value
    /// must match the number of AddRow calls.
    /// </summary>
    private static int AddDebugRows(DraroTecRequest request, ResponseBuilder builder)
    {
        // Running LXC sample; only this row and 9004 have nonzero uptime and CPU usage, and all
        // six share debug-node, the server.example host and DebugTagStyle.
        builder.AddRow(
            "9001",
            "DebugLXC",
            "debug-node",
            "lxc",
            "Running",
            "running",
            false,
            12345L,
            0.045,
            4d,
            0x40000000L,
            0x100000000L,
            0x140000000L,
            0x500000000L,
            "server.example",
            "https://server.example:8006",
            string.Empty,
            string.Empty,
            DebugTagStyle,
            true,
            request.DestinationHostnames
        );

        // Stopped LXC sample, the only debug row with a value in the Lock column.
        builder.AddRow(
            "9002",
            "DebugLXCStopped",
            "debug-node",
            "lxc",
            "Stopped",
            "stopped",
            false,
            0L,
            0d,
            4d,
            0L,
            0x100000000L,
            0L,
            0x500000000L,
            "server.example",
            "https://server.example:8006",
            string.Empty,
            "backup",
            DebugTagStyle,
            true,
            request.DestinationHostnames
        );

        // LXC template sample: Template is true and the guest is stopped with zero usage.
        builder.AddRow(
            "9003",
            "DebugLXCTemplate",
            "debug-node",
            "lxc",
            "Stopped",
            "stopped",
            true,
            0L,
            0d,
            8d,
            0L,
            0x200000000L,
            0L,
            0xF00000000L,
            "server.example",
            "https://server.example:8006",
            string.Empty,
            string.Empty,
            DebugTagStyle,
            true,
            request.DestinationHostnames
        );

        // Running QEMU sample, the only debug row that fills the Tags column.
        builder.AddRow(
            "9004",
            "DebugQEMU",
            "debug-node",
            "qemu",
            "Running",
            "running",
            false,
            6789L,
            0.025,
            2d,
            0x20000000L,
            0x80000000L,
            0x40000000L,
            0x200000000L,
            "server.example",
            "https://server.example:8006",
            DebugTags,
            string.Empty,
            DebugTagStyle,
            true,
            request.DestinationHostnames
        );

        // Stopped QEMU sample with zero uptime, CPU, memory usage and disk usage.
        builder.AddRow(
            "9005",
            "DebugQEMUStopped",
            "debug-node",
            "qemu",
            "Stopped",
            "stopped",
            false,
            0L,
            0d,
            1d,
            0L,
            0x20000000L,
            0L,
            0x200000000L,
            "server.example",
            "https://server.example:8006",
            string.Empty,
            string.Empty,
            DebugTagStyle,
            true,
            request.DestinationHostnames
        );

        // QEMU template sample, the counterpart of row 9003.
        builder.AddRow(
            "9006",
            "DebugQEMUTemplate",
            "debug-node",
            "qemu",
            "Stopped",
            "stopped",
            true,
            0L,
            0d,
            2d,
            0L,
            0x80000000L,
            0L,
            0x200000000L,
            "server.example",
            "https://server.example:8006",
            string.Empty,
            string.Empty,
            DebugTagStyle,
            true,
            request.DestinationHostnames
        );
        // Must change together with the rows above, since it becomes the total count.
        return (6);
    }

    /// <summary>
    /// Maps a raw API status to display text; known states get fixed casing, others have only their
    /// first letter raised, e.g. "prelaunch" becomes "Prelaunch".
    /// </summary>
    private static string FormatStatus(string? status)
    {
        // Null or blank gives an empty string, which also keeps status[0] below from failing.
        if (string.IsNullOrWhiteSpace(status))
            return string.Empty;
        #pragma warning disable CA1308 // Normalize strings to uppercase
        // The lowered copy is used only for matching; the fallback below capitalizes the original
        // text, so "PRELAUNCH" stays "PRELAUNCH" while "rUNNING" matches and becomes "Running".
        string normalizedStatus = status.ToLowerInvariant();

        // For a one-character status such as "x", status[1..] is empty and the result is "X".
        return normalizedStatus switch
        {
            "running" => "Running",
            "stopped" => "Stopped",
            "paused" => "Paused",
            "suspended" => "Suspended",
            _ => char.ToUpperInvariant(status[0]) + status[1..],
        };
        #pragma warning restore CA1308 // Normalize strings to uppercase
    }
}
