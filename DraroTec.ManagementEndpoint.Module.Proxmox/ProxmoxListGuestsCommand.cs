/*
 * Returns the statistics points of every guest listed in the Instances argument for one timeframe,
 * one row per point. The Instances and Timeframe values are read and checked before any column is
 * declared or any connection is made. One login then serves all instances. Each instance is split
 * into node, VM id and guest type and queried in turn. The finally block logs out before the total
 * row count is set. A guest whose query throws ProxmoxApiException only adds a warning and does
 * not stop the command.
 */
using CytaTro.Server.DraroTec;
using ElviNia;
using ElviNia.Dto;
using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Module.Proxmox;

internal class ProxmoxListGuestsCommand : ProxmoxConnectionCommand
{
    private const string InstancesArgument = "Instances";
    private const string TimeframeArgument = "Timeframe";

    /// <summary>
    /// Case-insensitive, so "Day" passes the check; it is sent to the API in lower case, the only
    /// form the API takes.
    /// </summary>
    private static readonly HashSet<string> SupportedTimeframes = new(StringComparer.OrdinalIgnoreCase)
    {
        "hour",
        "day",
        "week",
        "month",
        "year"
    };

    public override string Name => "proxmoxlistguestsinformation";

    public ProxmoxListGuestsCommand()
    {
        Parameters.Add(new RalteBexModuleCommandArgument(InstancesArgument, "Instances", true, "", true));
        Parameters.Add(new RalteBexModuleCommandArgument(TimeframeArgument, "Timeframe", false, "hour", true));
    }

    public override void HandleRequest(DraroTecRequest request, ResponseBuilder builder)
    {
        base.HandleRequest(request, builder);
        ThrowIfArgumentsNotFound(request);

        string instances = string.Empty;
        // Kept when the Timeframe value is null, empty or whitespace.
        string timeframe = "hour";

        foreach (RalteBexModuleCommandArgument argument in Parameters)
        {
            if (argument.Name == InstancesArgument)
            {
                instances = argument.GetValue(GetArgumentValue(request));
            }
            else if (argument.Name == TimeframeArgument)
            {
                string requestedTimeframe = argument.GetValue(GetArgumentValue(request));

                if (!string.IsNullOrWhiteSpace(requestedTimeframe))
                {
                    // Because of this lowering, a value like "Week" is both checked and sent as
                    // "week".
                    timeframe = requestedTimeframe.ToLowerInvariant();
                }
            }
        }

        // Runs before any column or login, so an unsupported value such as "minute" throws a
        // FormatException that lists the five supported values without contacting the server.
        if (!SupportedTimeframes.Contains(timeframe))
        {
            throw new FormatException(
                $"The timeframe '{timeframe}' is not supported. Supported values are: {string.Join(", ", SupportedTimeframes)}."
            );
        }

        builder.AddColumn("Type", "Type", typeof(string), false, false);
        builder.AddColumn("Node", "Node", typeof(string), true, false);
        builder.AddColumn("VMID", "VMID", typeof(string), true, false);
        builder.AddColumn(TimeframeArgument, TimeframeArgument, typeof(string), false, false);
        builder.AddColumn("Time", "Time", typeof(long), true, false);
        builder.AddColumn("CPU", "CPU Usage", typeof(double), true, false);
        builder.AddColumn("MaximumCPU", "Maximum CPU", typeof(double), true, false);
        builder.AddColumn("Memory", "Memory Usage", typeof(double), true, false);
        builder.AddColumn("MaximumMemory", "Maximum Memory", typeof(double), true, false);
        builder.AddColumn("Disk", "Disk", typeof(double), true, false);
        builder.AddColumn("MaximumDisk", "Maximum Disk", typeof(double), true, false);
        builder.AddColumn("NetworkIn", "Network In", typeof(double), true, false);
        builder.AddColumn("NetworkOut", "Network Out", typeof(double), true, false);
        builder.AddColumn("DiskRead", "Disk Read", typeof(double), true, false);
        builder.AddColumn("DiskWrite", "Disk Write", typeof(double), true, false);
        builder.AddColumn("ProxmoxInstance", "ProxmoxInstance", typeof(string), false, false);

        // Counts the data rows across all instances, not the instances; skipped instances add
        // nothing.
        int count = 0;
        ProxmoxClient? client = null;
        try
        {
            client = ProxmoxConnectionManager.ConnectAndLogin(serviceUrlScheme, apiPort, request, ignoreCertificateErrors);

            // Instances is a semicolon-separated list of node/VM id/type triples, for example
            // "nodeA/100/typeA;nodeA/101/typeB". Empty entries from a trailing or doubled
            // semicolon are skipped.
            foreach (string instance in instances.Split(';'))
            {
                if (!string.IsNullOrEmpty(instance))
                {
                    string[] proxmoxParameters = instance.Split('/');

                    // Any entry without exactly three parts, such as "nodeA/100" or "a/b/c/d",
                    // ends the whole command instead of producing a warning. The finally block
                    // still logs out.
                    if (proxmoxParameters.Length != 3)
                        throw new FormatException($"Proxmox format is wrong: '{instance}'");

                    string node = proxmoxParameters[0];
                    string virtualMachine = proxmoxParameters[1];
                    string virtualMachineType = proxmoxParameters[2];

                    List<ProxmoxRrdData>? rrdData;
                    try
                    {
                        // Blocks on the async call because HandleRequest is synchronous.
                        rrdData = client.GetGuestRrdDataAsync(node, virtualMachine, virtualMachineType, timeframe).GetAwaiter().GetResult();
                    }
                    catch (ProxmoxApiException)
                    {
                        // Only ProxmoxApiException is turned into a warning and a skip to the next
                        // instance. Any other exception ends the command.
                        builder.AddWarning($"Unable to read the statistics of {instance}.");
                        continue;
                    }

                    // A null list adds no rows and no warning for that instance.
                    if (rrdData != null)
                    {
                        foreach (ProxmoxRrdData data in rrdData)
                        {
                            // Null metrics are written as 0 through GetValueOrDefault, while Time
                            // is passed as is. The lowered timeframe is repeated on every row.
                            builder.AddRow(
                                virtualMachineType,
                                node,
                                virtualMachine,
                                timeframe,
                                data.Time,
                                data.CPU.GetValueOrDefault(),
                                data.MaximumCPU.GetValueOrDefault(),
                                data.Memory.GetValueOrDefault(),
                                data.MaximumMemory.GetValueOrDefault(),
                                data.Disk.GetValueOrDefault(),
                                data.MaximumDisk.GetValueOrDefault(),
                                data.NetIn.GetValueOrDefault(),
                                data.NetOut.GetValueOrDefault(),
                                data.DiskRead.GetValueOrDefault(),
                                data.DiskWrite.GetValueOrDefault(),
                                request.DestinationHostnames
                            );

                            ++count;
                        }
                    }
                }
            }
        }
        finally
        {
            ProxmoxConnectionManager.Logout(client);
        }

        // Reached only when the loop finishes without throwing, after logout has run.
        builder.SetTotalCount(count);
    }
}
