using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ElviNia.Dto;

namespace ElviNia;

/// <summary>
/// Client of the Proxmox VE REST API (/api2/json) with the calls the Proxmox module makes. Password
/// mode logs in for a ticket (sent as the PVEAuthCookie, with the CSRF token on every call that is
/// not a GET); token mode sends the API token header on every call. Each reply is unwrapped from
/// its "data" member; a non-success reply or a transport failure is raised as
/// <see cref="ProxmoxApiException"/>.
/// </summary>
public sealed class ProxmoxClient : IDisposable
{
    private static readonly TimeSpan DefaultTaskTimeout = TimeSpan.FromSeconds(300);
    private static readonly TimeSpan DefaultTaskPollInterval = TimeSpan.FromMilliseconds(500);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    private readonly HttpClient httpClient;
    private readonly ProxmoxAuth auth;
    private string? ticket;
    private string? csrfPreventionToken;
    private List<ProxmoxClusterStatusItem>? clusterNodes;

    /// <param name="baseUrl">Scheme, host and port of the API, e.g. "https://pve1:8006".</param>
    /// <param name="handler">Message handler to send through; null builds one that honours
    /// <paramref name="ignoreCertificateErrors"/>.</param>
    public ProxmoxClient(string baseUrl, ProxmoxAuth auth, bool ignoreCertificateErrors, HttpMessageHandler? handler)
    {
        this.auth = auth ?? throw new ArgumentNullException(nameof(auth));
        BaseUrl = baseUrl.TrimEnd('/');
        if (handler == null)
        {
            var clientHandler = new HttpClientHandler { UseCookies = false };
            if (ignoreCertificateErrors)
            {
                clientHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
            handler = clientHandler;
        }
        httpClient = new HttpClient(handler) { BaseAddress = new Uri(BaseUrl + "/api2/json/") };
        if (auth.Mode == ProxmoxAuthMode.ApiToken)
        {
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", auth.TokenHeaderValue);
        }
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Login link of every online cluster node, ';'-separated (see <see cref="PostLinkAuthenticatedInstance"/>).
    /// </summary>
    public string? PostLinkClusterNodes => string.Join(";", GetClusterNodes().Select(node => PostLink(NodeUrl(node))));

    /// <summary>
    /// As <see cref="PostLinkClusterNodes"/>, without the node that answers this client.
    /// </summary>
    public string? PostLinkClusterNodesExcludingAuthenticatedInstance =>
        string.Join(";", GetClusterNodes().Where(node => node.Local != 1).Select(node => PostLink(NodeUrl(node))));

    /// <summary>
    /// The ticket endpoint of the instance this client is logged in to; in password mode it carries
    /// the user and the session ticket as query, so that posting it issues a fresh ticket (a ticket
    /// serves as password for its own renewal). In token mode there is no session to hand on.
    /// </summary>
    public string? PostLinkAuthenticatedInstance => PostLink(BaseUrl);

    public async Task LoginAsync()
    {
        ProxmoxLoginTicket? reply = await SendAsync<ProxmoxLoginTicket>(HttpMethod.Post, "access/ticket",
            Form(("username", auth.PveUserId), ("password", auth.Password ?? string.Empty))).ConfigureAwait(false);
        if (string.IsNullOrEmpty(reply?.Ticket))
        {
            throw new ProxmoxApiException("The login reply holds no ticket.");
        }
        ticket = reply.Ticket;
        csrfPreventionToken = reply.CsrfPreventionToken;
    }

    /// <summary>
    /// The API keeps no server-side session, so logging out forgets the ticket and frees the client.
    /// </summary>
    public static void Logout(ProxmoxClient client)
    {
        client.ticket = null;
        client.csrfPreventionToken = null;
        client.Dispose();
    }

    public Task<List<ProxmoxClusterStatusItem>?> GetClusterStatusAsync() =>
        SendAsync<List<ProxmoxClusterStatusItem>>(HttpMethod.Get, "cluster/status");

    /// <summary>
    /// Resources of the given type ("vm", "node", "storage"); each gets this client's host and URL.
    /// </summary>
    public async Task<List<ProxmoxResource>?> GetClusterResourcesAsync(string type)
    {
        List<ProxmoxResource>? resources = await SendAsync<List<ProxmoxResource>>(HttpMethod.Get,
            "cluster/resources?type=" + Uri.EscapeDataString(type)).ConfigureAwait(false);
        foreach (ProxmoxResource resource in resources ?? new List<ProxmoxResource>())
        {
            resource.Host = new Uri(BaseUrl).Host;
            resource.Url = BaseUrl;
        }
        return resources;
    }

    public Task<ProxmoxClusterOptions?> GetClusterOptionsAsync() =>
        SendAsync<ProxmoxClusterOptions>(HttpMethod.Get, "cluster/options");

    /// <param name="timeframe">hour, day, week, month or year, in lower case as the API takes it.</param>
    public Task<List<ProxmoxRrdData>?> GetGuestRrdDataAsync(string node, string vmid, string type, string timeframe) =>
        SendAsync<List<ProxmoxRrdData>>(HttpMethod.Get, GuestPath(type, node, vmid, "rrddata") + "?timeframe=" + Uri.EscapeDataString(timeframe) + "&cf=AVERAGE");

    public Task<ProxmoxVncTicket?> CreateGuestVncProxyAsync(string node, string vmid, string type, bool websocket) =>
        SendAsync<ProxmoxVncTicket>(HttpMethod.Post, GuestPath(type, node, vmid, "vncproxy"), Form(("websocket", websocket ? "1" : "0")));

    /// <summary>
    /// Sets the guest's notes (its config "description").
    /// </summary>
    public Task SetVmNotesAsync(string type, string node, string vmid, string notes) =>
        SendAsync<object>(HttpMethod.Put, GuestPath(type, node, vmid, "config"), Form(("description", notes ?? string.Empty)));

    /// <param name="state">A power action of the API: start, stop, shutdown, reboot, reset, suspend or resume.</param>
    /// <returns>The UPID of the task that carries out the action.</returns>
    public async Task<string> ChangeStateAsync(string type, string node, string vmid, string state) =>
        await SendAsync<string>(HttpMethod.Post, GuestPath(type, node, vmid, "status/" + Uri.EscapeDataString(state)), Form()).ConfigureAwait(false)
        ?? string.Empty;

    public async Task<ProxmoxTaskStatus> GetTaskStatusAsync(string node, string upid) =>
        await SendAsync<ProxmoxTaskStatus>(HttpMethod.Get, $"nodes/{Uri.EscapeDataString(node)}/tasks/{Uri.EscapeDataString(upid)}/status").ConfigureAwait(false)
        ?? throw new ProxmoxApiException($"No status was returned for task {upid}.");

    /// <summary>
    /// Polls the task until it has stopped, and returns its last status.
    /// </summary>
    /// <exception cref="ProxmoxApiException">The task is still running after <paramref name="timeout"/>.</exception>
    public async Task<ProxmoxTaskStatus> WaitTask(string node, string upid, TimeSpan timeout, TimeSpan pollInterval)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (true)
        {
            ProxmoxTaskStatus status = await GetTaskStatusAsync(node, upid).ConfigureAwait(false);
            if (status.IsStopped)
            {
                return status;
            }
            if (waited.Elapsed >= timeout)
            {
                throw new ProxmoxApiException($"Task {upid} is still {status.Status} after {timeout.TotalSeconds:0} s.");
            }
            await Task.Delay(pollInterval).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits for the task as <see cref="WaitTask"/> does with its default timeout and poll interval.
    /// </summary>
    /// <exception cref="ProxmoxApiException">The task did not finish in time, or finished with an error.</exception>
    public async Task WaitForTaskToFinishAsync(string node, string upid)
    {
        ProxmoxTaskStatus status = await WaitTask(node, upid, DefaultTaskTimeout, DefaultTaskPollInterval).ConfigureAwait(false);
        if (!status.Completed)
        {
            throw new ProxmoxApiException($"Task {upid} failed: {status.ExitStatus}");
        }
    }

    public void Dispose()
    {
        httpClient.Dispose();
    }

    private List<ProxmoxClusterStatusItem> GetClusterNodes()
    {
        clusterNodes ??= (GetClusterStatusAsync().GetAwaiter().GetResult() ?? new List<ProxmoxClusterStatusItem>())
            .Where(item => item.Type == "node" && item.Online == 1)
            .ToList();
        return clusterNodes;
    }

    private string NodeUrl(ProxmoxClusterStatusItem node)
    {
        Uri baseUri = new Uri(BaseUrl);
        return $"{baseUri.Scheme}://{(string.IsNullOrEmpty(node.IpAddress) ? node.Name : node.IpAddress)}:{baseUri.Port}";
    }

    private string PostLink(string instanceUrl)
    {
        string link = instanceUrl + "/api2/json/access/ticket";
        return ticket == null ? link : $"{link}?username={Uri.EscapeDataString(auth.PveUserId)}&password={Uri.EscapeDataString(ticket)}";
    }

    private static string GuestPath(string type, string node, string vmid, string action) =>
        $"nodes/{Uri.EscapeDataString(node)}/{Uri.EscapeDataString(type)}/{Uri.EscapeDataString(vmid)}/{action}";

    private static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value)));

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, HttpContent? content = null)
    {
        using var message = new HttpRequestMessage(method, path) { Content = content };
        if (ticket != null)
        {
            message.Headers.TryAddWithoutValidation("Cookie", "PVEAuthCookie=" + ticket);
            if (method != HttpMethod.Get)
            {
                message.Headers.TryAddWithoutValidation("CSRFPreventionToken", csrfPreventionToken);
            }
        }
        string body;
        HttpResponseMessage reply;
        try
        {
            reply = await httpClient.SendAsync(message).ConfigureAwait(false);
            body = await reply.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ProxmoxApiException($"{method} {path} failed: {ex.Message}", ex);
        }
        using (reply)
        {
            if (!reply.IsSuccessStatusCode)
            {
                throw new ProxmoxApiException(reply.StatusCode, body, $"{method} {path} failed: {(int)reply.StatusCode} {reply.ReasonPhrase}");
            }
            try
            {
                return JsonSerializer.Deserialize<ProxmoxApiResponse<T>>(body, JsonOptions)!.Data;
            }
            catch (JsonException ex)
            {
                throw new ProxmoxApiException($"{method} {path} gave a reply that is not the expected JSON: {ex.Message}", ex);
            }
        }
    }
}
