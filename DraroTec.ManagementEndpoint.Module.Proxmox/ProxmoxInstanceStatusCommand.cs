/*
 * Reports the current state of one or more guests named in an argument of host/type/id targets
 * separated by ';', one row per target. The status fetch for a target must succeed; the
 * configuration fetch may fail, which only empties the config-based columns. The start-time column
 * holds a status value unless, for one type and status, the client reports a first start time. All
 * targets share one client, disposed at the end, and the response completes with the row count.
 */
using System;
using DraroTec.ManagementEndpoint.Module;
using CytaTro.Server.DraroTec;
using ElviNia;
using ElviNia.Dto;

namespace DraroTec.ManagementEndpoint.Module.Proxmox;
internal class ProxmoxInstanceStatusCommand : soexj
{
    private const string InstancesArgument = "Instances";
    public override string Name
    {
        get
        {
            return soeyk.tkkor(7383);
        }
    }

    /// <summary>
    /// Registers the command's argument with the base class so it appears in base.Arguments, which
    /// HandleRequest scans by name.
    /// </summary>
    public ProxmoxInstanceStatusCommand()
    {
        base.Arguments.Add(new RalteBexModuleCommandArgument(soeyk.tkkor(7893), soeyk.tkkor(7989), true, "", true));
    }

    public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
    {
        base.HandleRequest(request, response);
        base.LogRequest(base.GetModuleOutput(request));
        string instancesArg = string.Empty;
        // The last matching argument wins. With no match, instancesArg stays empty and the command
        // completes with zero rows.
        foreach (RalteBexModuleCommandArgument argument in base.Arguments)
        {
            if (string.Equals(argument.Name, soeyk.tkkor(7162)))
            {
                instancesArg = argument.GetValue(base.GetModuleOutput(request));
            }
        }
        response.AddField(soeyk.tkkor(7148), soeyk.tkkor(7148), typeof(string), isSingleValue: false, isSorting: false, isFiltering: false);
        response.AddField(soeyk.tkkor(7147), soeyk.tkkor(7147), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(7133), soeyk.tkkor(7133), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(5193), soeyk.tkkor(5193), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(6015), soeyk.tkkor(6015), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(5999), soeyk.tkkor(5999), typeof(string), isSingleValue: false);
        response.AddField(soeyk.tkkor(5957), soeyk.tkkor(5957), typeof(long), isSingleValue: true);
        response.AddField(soeyk.tkkor(5961), soeyk.tkkor(4263), typeof(double), isSingleValue: true);
        response.AddField(soeyk.tkkor(4244), soeyk.tkkor(4248), typeof(double), isSingleValue: true);
        response.AddField(soeyk.tkkor(4239), soeyk.tkkor(4239), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(4336), soeyk.tkkor(4336), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(4320), soeyk.tkkor(4312), typeof(long), isSingleValue: true);
        response.AddField(soeyk.tkkor(4151), soeyk.tkkor(4137), typeof(long), isSingleValue: true);
        response.AddField(soeyk.tkkor(4099), soeyk.tkkor(4099), typeof(long), isSingleValue: true);
        response.AddField(soeyk.tkkor(4223), soeyk.tkkor(3275), typeof(long), isSingleValue: true);
        response.AddField(soeyk.tkkor(3111), soeyk.tkkor(3111), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(3113), soeyk.tkkor(3075), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(3191), soeyk.tkkor(3191), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(3193), soeyk.tkkor(3182), typeof(bool), isSingleValue: true);
        response.AddField(soeyk.tkkor(3151), soeyk.tkkor(3151), typeof(long), isSingleValue: true);
        response.AddField(soeyk.tkkor(3147), soeyk.tkkor(3147), typeof(string), isSingleValue: false, isSorting: false, isFiltering: false);
        int instanceCount = 0;
        ProxmoxClient? proxmoxClient = null;
        try
        {
            proxmoxClient = ProxmoxClientFactory.Create(dihkw, dihkx, request, dihky);
            // For example "h1/t/101;;h2/t/102" gives two targets, since the empty entry is
            // skipped.
            string[] targets = instancesArg.Split(';');
            foreach (string target in targets)
            {
                if (string.IsNullOrWhiteSpace(target))
                {
                    continue;
                }
                string[] parts = target.Split('/');
                // Any part count other than three throws uncaught, ending the loop without
                // SendComplete; the finally still disposes the client.
                if (parts.Length != 3)
                {
                    throw new Exception(soeyk.tkkor(3482) + target + soeyk.tkkor(3540));
                }

                string host = parts[0];
                string type = parts[1];
                string vmId = parts[2];

                ProxmoxVmStatus? vmStatus;
                try
                {
                    // An API failure adds an error entry and skips only this target. A null result
                    // is not an error: the row is still added with empty and zero values.
                    vmStatus = proxmoxClient.GetVmStatusCurrentAsync(host, type, vmId).GetAwaiter().GetResult();
                }
                catch (ProxmoxApiException)
                {
                    response.AddError(soeyk.tkkor(3389) + target + soeyk.tkkor(3345));
                    continue;
                }

                ProxmoxVmConfig? vmConfig = null;
                try
                {
                    // A failure here leaves vmConfig null, so the config-based columns become
                    // empty strings and the net column is empty.
                    vmConfig = proxmoxClient.GetVmConfigAsync(host, type, vmId).GetAwaiter().GetResult();
                }
                catch (ProxmoxApiException) { }

                // The default start time is taken from vmStatus, or 0 when there is no status.
                long startTime = vmStatus != null ? vmStatus.QemuCpu : 0L;
                if (string.Equals(type, soeyk.tkkor(3347), StringComparison.OrdinalIgnoreCase))
                {
                    // The type match ignores case.
                    if (string.Equals(vmStatus?.Status, soeyk.tkkor(3358), StringComparison.OrdinalIgnoreCase))
                    {
                        // This call is outside any try, so any exception it throws ends the whole
                        // request.
                        long? firstQemanStartTime = proxmoxClient
                            .GetVmFirstQemanStartTimeAsync(host, vmId).GetAwaiter().GetResult();
                        if (firstQemanStartTime != null)
                        {
                            startTime = firstQemanStartTime.Value;
                        }
                    }
                }
                // The argument order must match the 21 fields declared above, and each null-status
                // column falls back to empty, 0 or false.
                response.AddRow(
                    vmId,
                    host,
                    type,
                    vmStatus?.Name ?? string.Empty,
                    FormatStatus(vmStatus?.Status),
                    vmStatus?.Status ?? string.Empty,
                    vmStatus != null ? vmStatus.Cpus : 0L,
                    vmStatus != null ? vmStatus.Cpu : 0.0,
                    vmStatus != null ? vmStatus.Mem : 0.0,
                    vmConfig?[soeyk.tkkor(3334)] ?? string.Empty,
                    vmConfig?[soeyk.tkkor(3340)] ?? string.Empty,
                    vmStatus != null ? vmStatus.DiskRead : 0L,
                    vmStatus != null ? vmStatus.DiskWrite : 0L,
                    startTime,
                    vmStatus != null ? vmStatus.NetOut : 0L,
                    vmConfig?[soeyk.tkkor(3444)] ?? string.Empty,
                    GetVmNet(type, vmConfig),
                    vmStatus?.OsData ?? string.Empty,
                    vmStatus != null ? vmStatus.Template == 1 : false,
                    vmStatus != null ? vmStatus.Uptime : 0L,
                    RequestUtils.GetRequestSender(request));
                // One row per target that got past the status fetch.
                instanceCount++;
            }
        }
        finally
        {
            DisposeClient(proxmoxClient);
        }
        response.SendComplete(instanceCount);
    }

    /// <summary>
    /// A null config gives an empty string.
    /// </summary>
    private static string GetVmNet(string type, ProxmoxVmConfig? config)
    {
        if (config == null)
        {
            return string.Empty;
        }
        // This comparison is case-sensitive, unlike the start-time check. For the matching type a
        // non-blank value is wrapped between two fixed strings, and a blank or missing value gives
        // a fixed fallback. Other types return the raw value or an empty string.
        if (string.Equals(type, soeyk.tkkor(3948), StringComparison.Ordinal))
        {
            string value = config[soeyk.tkkor(3944)];
            if (!string.IsNullOrWhiteSpace(value))
            {
                return soeyk.tkkor(3921) + value + soeyk.tkkor(3909);
            }
            return soeyk.tkkor(3911);
        }
        string net = config[soeyk.tkkor(3944)];
        return net ?? string.Empty;
    }

    /// <summary>
    /// Blank input gives an empty string. Otherwise the lowercased status is checked against four
    /// fixed values, each mapped to its own result, so matching ignores case.
    /// </summary>
    private static string FormatStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return string.Empty;
        }
        string lower = status.ToLower();
        if (lower == soeyk.tkkor(3913))
        {
            return soeyk.tkkor(2216);
        }
        if (lower == soeyk.tkkor(2225))
        {
            return soeyk.tkkor(2192);
        }
        if (lower == soeyk.tkkor(2233))
        {
            return soeyk.tkkor(2200);
        }
        if (lower == soeyk.tkkor(2214))
        {
            return soeyk.tkkor(2177);
        }
        // Any other status keeps its text with only the first character uppercased, so "aBC"
        // becomes "ABC".
        return char.ToUpper(status[0]) + status.Substring(1);
    }
}
