/*
 * Data shapes for JSON replies of the Proxmox API, read with System.Text.Json. JsonPropertyName
 * attributes tie each property to its reply key, including hyphenated ones such as "used-bytes".
 * Most replies sit under a "data" key, which ProxmoxApiResponse<T> unwraps, while the guest agent
 * types hold their lists under "result". Properties marked JsonIgnore are not read from the reply
 * but computed or set afterwards. ProxmoxVmConfig keeps its values as an untyped map instead of
 * fixed properties.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElviNia.Dto;

internal class ProxmoxApiResponse<T>
{
    /// <summary>
    /// Null when the reply has no "data" key or it is JSON null, so callers must check it before
    /// use.
    /// </summary>
    [JsonPropertyName("data")] public T? Data { get; set; }
}

public class ProxmoxResource
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("node")] public string? Node { get; set; }
    /// <summary>
    /// Numeric keys absent from the reply keep their default of 0, so a missing figure cannot be
    /// told from a real zero. The nullable doubles in ProxmoxRrdData avoid this.
    /// </summary>
    [JsonPropertyName("vmid")] public long VMID { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    /// <summary>
    /// An integer, not a bool, so the JSON value must be a number for deserialization to succeed.
    /// The same holds for Online and Local in ProxmoxClusterStatusItem.
    /// </summary>
    [JsonPropertyName("template")] public int Template { get; set; }
    [JsonPropertyName("uptime")] public long Uptime { get; set; }
    [JsonPropertyName("cpu")] public double CPU { get; set; }
    [JsonPropertyName("maxcpu")] public double MaximumCPU { get; set; }
    [JsonPropertyName("mem")] public long Memory { get; set; }
    [JsonPropertyName("maxmem")] public long MaximumMemory { get; set; }
    [JsonPropertyName("disk")] public long Disk { get; set; }
    [JsonPropertyName("maxdisk")] public long MaximumDisk { get; set; }
    [JsonPropertyName("diskread")] public long DiskRead { get; set; }
    [JsonPropertyName("diskwrite")] public long DiskWrite { get; set; }
    [JsonPropertyName("netin")] public long NetIn { get; set; }
    [JsonPropertyName("netout")] public long NetOut { get; set; }
    [JsonPropertyName("tags")] public string? Tags { get; set; }
    [JsonPropertyName("pool")] public string? Pool { get; set; }
    [JsonPropertyName("lock")] public string? Lock { get; set; }
    [JsonPropertyName("hastate")] public string? HaState { get; set; }
    /// <summary>
    /// Not part of the reply: the host and base URL of the instance the client read the entry from.
    /// </summary>
    [JsonIgnore] public string? Host { get; set; }
    [JsonIgnore] public string? Url { get; set; }
}

public class ProxmoxVmStatus
{
    [JsonPropertyName("vmid")] public long Vmid { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("qmpstatus")] public string? QmpStatus { get; set; }
    [JsonPropertyName("uptime")] public long Uptime { get; set; }
    [JsonPropertyName("cpu")] public double Cpu { get; set; }
    [JsonPropertyName("cpus")] public double Cpus { get; set; }
    [JsonPropertyName("mem")] public long Mem { get; set; }
    [JsonPropertyName("maxmem")] public long MaxMem { get; set; }
    [JsonPropertyName("disk")] public long Disk { get; set; }
    [JsonPropertyName("maxdisk")] public long MaxDisk { get; set; }
    [JsonPropertyName("diskread")] public long DiskRead { get; set; }
    [JsonPropertyName("diskwrite")] public long DiskWrite { get; set; }
    [JsonPropertyName("netin")] public long NetIn { get; set; }
    [JsonPropertyName("netout")] public long NetOut { get; set; }
    [JsonPropertyName("pid")] public long Pid { get; set; }
    /// <summary>
    /// Nested object that stays null when the reply has no "ha" entry.
    /// </summary>
    [JsonPropertyName("ha")] public ProxmoxHaInfo? Ha { get; set; }
    [JsonPropertyName("agent")] public int Agent { get; set; }
    [JsonPropertyName("tags")] public string? Tags { get; set; }
}

public class ProxmoxHaInfo
{
    [JsonPropertyName("managed")] public int Managed { get; set; }
}

public class ProxmoxVmConfig
{
    /// <summary>
    /// Has no JSON attribute. It starts as an empty map, so it is never null unless replaced.
    /// </summary>
    public IDictionary<string, object?> Values { get; set; } = new Dictionary<string, object?>();

    /// <summary>
    /// Returns the value's ToString text, or null when the key is missing or its value is null; a
    /// boxed 4 gives "4". With the default map, key lookup is case-sensitive.
    /// </summary>
    public string? GetString(string key)
    {
        if (Values.TryGetValue(key, out var val) && val != null)
            return val.ToString();
        return null;
    }
}

public class ProxmoxVncTicket
{
    [JsonPropertyName("ticket")] public string? Ticket { get; set; }
    [JsonPropertyName("port")] public string? Port { get; set; }
    [JsonPropertyName("upid")] public string? Upid { get; set; }
    [JsonPropertyName("user")] public string? User { get; set; }
    [JsonPropertyName("cert")] public string? Cert { get; set; }
}

public class ProxmoxAgentInterfacesResponse
{
    /// <summary>
    /// The agent's list sits under "result" and is null when that key is absent, so iterate only
    /// after a null check.
    /// </summary>
    [JsonPropertyName("result")] public List<ProxmoxAgentInterface>? Result { get; set; }
}

public class ProxmoxAgentInterface
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("hardware-address")] public string? HardwareAddress { get; set; }
    [JsonPropertyName("ip-addresses")] public List<ProxmoxAgentIpAddress>? IpAddresses { get; set; }
}

public class ProxmoxAgentIpAddress
{
    [JsonPropertyName("ip-address-type")] public string? IpAddressType { get; set; }
    [JsonPropertyName("ip-address")] public string? IpAddress { get; set; }
    [JsonPropertyName("prefix")] public int Prefix { get; set; }
}

public class ProxmoxAgentFsInfoResponse
{
    [JsonPropertyName("result")] public List<ProxmoxAgentFileSystem>? Result { get; set; }
}

public class ProxmoxAgentFileSystem
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("mountpoint")] public string? Mountpoint { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("used-bytes")] public long UsedBytes { get; set; }
    [JsonPropertyName("total-bytes")] public long TotalBytes { get; set; }
}

public class ProxmoxRrdData
{
    [JsonPropertyName("time")] public long Time { get; set; }
    /// <summary>
    /// Every sample field is nullable, so a point without a value stays null instead of becoming 0.
    /// Time is a plain long and reads 0 when absent.
    /// </summary>
    [JsonPropertyName("cpu")] public double? CPU { get; set; }
    [JsonPropertyName("maxcpu")] public double? MaximumCPU { get; set; }
    [JsonPropertyName("mem")] public double? Memory { get; set; }
    [JsonPropertyName("maxmem")] public double? MaximumMemory { get; set; }
    [JsonPropertyName("disk")] public double? Disk { get; set; }
    [JsonPropertyName("maxdisk")] public double? MaximumDisk { get; set; }
    [JsonPropertyName("diskread")] public double? DiskRead { get; set; }
    [JsonPropertyName("diskwrite")] public double? DiskWrite { get; set; }
    [JsonPropertyName("netin")] public double? NetIn { get; set; }
    [JsonPropertyName("netout")] public double? NetOut { get; set; }
}

public class ProxmoxClusterOptions
{
    /// <summary>
    /// Nested object that stays null when the reply has no "tag-style" entry.
    /// </summary>
    [JsonPropertyName("tag-style")] public ProxmoxTagStyle? TagStyle { get; set; }
}

public class ProxmoxTagStyle
{
    [JsonPropertyName("shape")] public string? Shape { get; set; }
    [JsonPropertyName("ordering")] public string? Ordering { get; set; }
    [JsonPropertyName("color-map")] public string? ColorMap { get; set; }
}

/// <summary>
/// Reply of the ticket login.
/// </summary>
internal class ProxmoxLoginTicket
{
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("ticket")] public string? Ticket { get; set; }
    /// <summary>
    /// Matched as written in mixed case, unlike the lower-case keys elsewhere, because
    /// System.Text.Json compares names case-sensitively by default.
    /// </summary>
    [JsonPropertyName("CSRFPreventionToken")] public string? CsrfPreventionToken { get; set; }
}

/// <summary>
/// One entry of the cluster status: the cluster itself (type "cluster") or one node (type "node").
/// </summary>
public class ProxmoxClusterStatusItem
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("id")] public string? Identifier { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("ip")] public string? IpAddress { get; set; }
    [JsonPropertyName("online")] public int Online { get; set; }
    [JsonPropertyName("local")] public int Local { get; set; }
    [JsonPropertyName("nodeid")] public long Nodeid { get; set; }
}

/// <summary>
/// Status of a task; the exit status and end time are set once the task has stopped.
/// </summary>
public class ProxmoxTaskStatus
{
    [JsonPropertyName("upid")] public string? Upid { get; set; }
    [JsonPropertyName("node")] public string? Node { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("exitstatus")] public string? ExitStatus { get; set; }
    [JsonPropertyName("starttime")] public long StartTime { get; set; }
    [JsonPropertyName("endtime")] public long? EndTime { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("user")] public string? User { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }

    /// <summary>
    /// An exact, case-sensitive match on "stopped". A task with status "stopped" and exit status
    /// "some error" has IsStopped true but Completed false, and a running task has both false.
    /// </summary>
    [JsonIgnore] public bool IsStopped => Status == "stopped";
    /// <summary>
    /// Stopped with the exit status "OK".
    /// </summary>
    [JsonIgnore] public bool Completed => IsStopped && ExitStatus == "OK";
}
