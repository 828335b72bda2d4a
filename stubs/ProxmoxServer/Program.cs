// Stand-in for a Proxmox VE cluster's REST API (/api2/json), so that the Proxmox module
// (DraroTec.ManagementEndpoint.Module.Proxmox) can be run and tested here. It serves http://127.0.0.1:<port> (the port comes from
// the command line; 0 picks a free one, and the first line printed names the address) and answers
// the calls the module's client makes, from the data set data.json beside it (or a path given as the
// second argument; a third argument "https" serves HTTPS with a self-signed certificate, as Proxmox VE
// does): ticket login against the data set's users and API tokens, cluster status,
// resources and options, guest configuration and RRD samples, VNC proxy tickets, power actions that
// run as tasks and change the guest's state when they finish, notes (the config description) and
// task status. Errors come back as Proxmox VE sends them: the HTTP status, the message as reason
// phrase and {"data":null}. State is kept in memory only.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;

// Reads the data set into one Cluster and hands every request to Cluster.HandleAsync. HandleAsync
// strips /api2/json/ and merges query and form parameters, with the form value winning when a name
// appears in both. Under one lock it then ends any tasks whose time is up and routes the path
// segments to a handler that returns an ApiReply, which WriteAsync turns into status, reason
// phrase and JSON body. A power action only records a task with a deferred effect, and nothing
// runs on a timer, so a guest's state changes at the first request that arrives after its task's
// end time.
if (args.Length < 1 || !int.TryParse(args[0], out int port) || port < 0 || port > 65535)
{
	Console.Error.WriteLine("usage: ProxmoxServer <port> [data.json [https]]");
	return 2;
}
string dataPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
var cluster = new Cluster(JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject());

bool https = args.Length > 2 && args[2] == "https";
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
if (https)
{
	var certificate = Cluster.CreateCertificate("CN=127.0.0.1, OU=PVE Cluster Node");
	builder.WebHost.UseKestrelHttpsConfiguration();
	builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(tls => tls.ServerCertificate = certificate));
}
builder.WebHost.UseUrls($"{(https ? "https" : "http")}://127.0.0.1:{port}");
var app = builder.Build();
app.Run(cluster.HandleAsync);
await app.StartAsync();
string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
Console.WriteLine($"Proxmox VE stand-in listening on {address}");
await app.WaitForShutdownAsync();
return 0;

/// <summary>A reply: HTTP status, the "data" member, and for errors the message and parameter errors.</summary>
record ApiReply(int Status, JsonNode? Data, string? Message = null, JsonObject? Errors = null)
{
	public static ApiReply Ok(JsonNode? data) => new(200, data);
	public static ApiReply Error(int status, string message, JsonObject? errors = null) => new(status, null, message, errors);
	public static ApiReply BadParameter(string name, string message) => Error(400, "Parameter verification failed.", new JsonObject { [name] = message });
}

class Node
{
	public string Name = "";
	public string Ip = "";
	public int NodeId;
	public bool Online;
	public bool Local;
	public string? CertificatePem;
}

class Guest
{
	public int Vmid;
	public string Type = "qemu";
	public string Node = "";
	public string Name = "";
	public bool Running;
	public bool Paused;
	public DateTimeOffset StartedAt;
	public bool Template;
	public int Cpus;
	public long MaxMem;
	public long MaxDisk;
	public double Load;
	public double MemUse;
	public double DiskUse;
	public string? Tags;
	public string? Lock;
	public string? Description;

	public string Label => (Type == "qemu" ? "VM " : "CT ") + Vmid;
}

class TaskEntry
{
	public string Upid = "";
	public string Node = "";
	public int Pid;
	public long PStart;
	public long StartTime;
	public string Type = "";
	public string Id = "";
	public string User = "";
	public DateTimeOffset End;
	public bool Stopped;
	public long EndTime;
	public string ExitStatus = "OK";
	public Action? Effect;
}

class Cluster
{
	static readonly Regex UpidPattern = new("^UPID:([^:]+):([0-9A-Fa-f]{8}):([0-9A-Fa-f]{8,9}):([0-9A-Fa-f]{8}):([^:]*):([^:]*):([^:]+):$");
	static readonly string[] QemuActions = { "start", "stop", "shutdown", "reboot", "reset", "suspend", "resume" };
	static readonly string[] LxcActions = { "start", "stop", "shutdown", "reboot", "suspend", "resume" };
	static readonly Dictionary<string, int> RrdSteps = new() { ["hour"] = 60, ["day"] = 1800, ["week"] = 10800, ["month"] = 43200, ["year"] = 604800 };

	readonly object sync = new();
	readonly JsonObject clusterData;
	readonly Dictionary<string, string> passwords = new();
	readonly Dictionary<string, string> tokenSecrets = new();
	readonly List<Node> nodes = new();
	readonly List<Guest> guests = new();
	readonly Dictionary<string, (string User, string Csrf)> tickets = new();
	readonly Dictionary<string, TaskEntry> tasks = new();
	readonly TimeSpan taskDuration;
	readonly long processStart = Environment.TickCount64 / 10;
	int nextPid = 4000;
	int nextVncPort = 5900;

	public Cluster(JsonObject data)
	{
		clusterData = data["cluster"]!.AsObject();
		foreach (var user in data["users"]!.AsArray())
			passwords[(string)user!["userid"]!] = (string)user["password"]!;
		foreach (var token in data["tokens"]!.AsArray())
			tokenSecrets[(string)token!["tokenid"]!] = (string)token["secret"]!;
		taskDuration = TimeSpan.FromMilliseconds((int?)data["taskMilliseconds"] ?? 1500);
		foreach (var node in data["nodes"]!.AsArray())
		{
			nodes.Add(new Node
			{
				Name = (string)node!["name"]!,
				Ip = (string)node["ip"]!,
				NodeId = (int)node["nodeid"]!,
				Online = (int)node["online"]! == 1,
				Local = (int?)node["local"] == 1
			});
		}
		var now = DateTimeOffset.UtcNow;
		foreach (var guest in data["guests"]!.AsArray())
		{
			guests.Add(new Guest
			{
				Vmid = (int)guest!["vmid"]!,
				Type = (string)guest["type"]!,
				Node = (string)guest["node"]!,
				Name = (string)guest["name"]!,
				Running = (string?)guest["status"] == "running",
				StartedAt = now.AddSeconds(-((long?)guest["uptime"] ?? 0)),
				Template = (int?)guest["template"] == 1,
				Cpus = (int)guest["cpus"]!,
				MaxMem = (long)guest["maxmem"]!,
				MaxDisk = (long)guest["maxdisk"]!,
				Load = (double)guest["load"]!,
				MemUse = (double)guest["memuse"]!,
				DiskUse = (double)guest["diskuse"]!,
				Tags = (string?)guest["tags"],
				Lock = (string?)guest["lock"],
				Description = (string?)guest["description"]
			});
		}
	}

	public async Task HandleAsync(HttpContext context)
	{
		HttpRequest request = context.Request;
		string path = request.Path.Value ?? "";
		ApiReply reply;
		if (!path.StartsWith("/api2/json/", StringComparison.Ordinal))
		{
			reply = ApiReply.Error(501, $"Method '{request.Method} {path}' not implemented");
		}
		else
		{
			var parameters = request.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
			if (request.HasFormContentType)
			{
				foreach (var pair in await request.ReadFormAsync())
					parameters[pair.Key] = pair.Value.ToString();
			}
			string[] segments = path["/api2/json/".Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
			lock (sync)
			{
				FinishDueTasks();
				reply = Dispatch(request, segments, parameters);
			}
		}
		await WriteAsync(context, reply);
	}

	static async Task WriteAsync(HttpContext context, ApiReply reply)
	{
		context.Response.StatusCode = reply.Status;
		if (reply.Message != null)
			context.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = reply.Message.ReplaceLineEndings(" ");
		var body = new JsonObject();
		if (reply.Errors != null)
			body["errors"] = reply.Errors;
		body["data"] = reply.Data;
		context.Response.ContentType = "application/json;charset=UTF-8";
		await context.Response.WriteAsync(body.ToJsonString(), Encoding.UTF8);
	}

	ApiReply Dispatch(HttpRequest request, string[] segments, Dictionary<string, string> parameters)
	{
		string method = request.Method;
		if (segments is ["access", "ticket"] && method == "POST")
			return Login(parameters);

		string? user = Authenticate(request, out ApiReply? failure);
		if (user == null)
			return failure!;

		switch (segments)
		{
			case ["cluster", "status"] when method == "GET":
				return ClusterStatus();
			case ["cluster", "resources"] when method == "GET":
				return Resources(parameters.GetValueOrDefault("type"));
			case ["cluster", "options"] when method == "GET":
				return Options();
			case ["nodes", var node, "tasks", var upid, "status"] when method == "GET":
				return CheckNode(node) ?? TaskStatus(node, upid);
			case ["nodes", var node, "qemu" or "lxc", var vmid, .. var rest]:
			{
				if (CheckNode(node) is ApiReply nodeError)
					return nodeError;
				Guest? guest = guests.FirstOrDefault(g => g.Node == node && g.Type == segments[2] && g.Vmid.ToString(CultureInfo.InvariantCulture) == vmid);
				if (guest == null)
					return ApiReply.Error(500, $"Configuration file 'nodes/{node}/{(segments[2] == "qemu" ? "qemu-server" : "lxc")}/{vmid}.conf' does not exist");
				switch (rest)
				{
					case ["config"] when method == "GET":
						return Config(guest);
					case ["config"] when method == "PUT":
						return SetConfig(guest, parameters);
					case ["rrddata"] when method == "GET":
						return Rrd(guest, parameters);
					case ["vncproxy"] when method == "POST":
						return VncProxy(guest, user);
					case ["status", var action] when method == "POST":
						return ChangeStatus(guest, action, user);
				}
				break;
			}
		}
		return ApiReply.Error(501, $"Method '{method} /{string.Join('/', segments)}' not implemented");
	}

	/// <summary>
	/// Tickets made here never expire and stay until the process ends, whereas Proxmox VE tickets
	/// are valid for two hours. The cap object returned is always empty, and no handler checks
	/// privileges, so any authenticated user or token may make every call that Proxmox VE would
	/// gate behind permissions.
	/// </summary>
	ApiReply Login(Dictionary<string, string> parameters)
	{
		string username = parameters.GetValueOrDefault("username") ?? "";
		if (!username.Contains('@') && parameters.TryGetValue("realm", out string? realm))
			username += "@" + realm;
		string password = parameters.GetValueOrDefault("password") ?? "";
		// As in Proxmox VE, a valid ticket of the same user serves as password (ticket renewal).
		bool valid = (passwords.TryGetValue(username, out string? expected) && expected == password)
			|| (tickets.TryGetValue(password, out var session) && session.User == username);
		if (!valid)
			return ApiReply.Error(401, "authentication failure");
		string stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString("X8");
		string ticket = $"PVE:{username}:{stamp}::{Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))}";
		string csrf = $"{stamp}:{Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))}";
		tickets[ticket] = (username, csrf);
		return ApiReply.Ok(new JsonObject { ["username"] = username, ["ticket"] = ticket, ["CSRFPreventionToken"] = csrf, ["cap"] = new JsonObject() });
	}

	/// <summary>Returns the authenticated user (user@realm, or user@realm!tokenid for API tokens), or null with the 401 reply.</summary>
	string? Authenticate(HttpRequest request, out ApiReply? failure)
	{
		failure = null;
		string authorization = request.Headers.Authorization.ToString();
		if (authorization.StartsWith("PVEAPIToken=", StringComparison.Ordinal))
		{
			string value = authorization["PVEAPIToken=".Length..];
			int separator = value.IndexOf('=');
			if (separator > 0 && tokenSecrets.TryGetValue(value[..separator], out string? secret) && secret == value[(separator + 1)..])
				return value[..separator];
			failure = ApiReply.Error(401, "invalid token value!");
			return null;
		}
		string? cookie = request.Cookies["PVEAuthCookie"];
		if (cookie == null || !tickets.TryGetValue(cookie, out var session))
		{
			failure = ApiReply.Error(401, "No ticket");
			return null;
		}
		if (request.Method != "GET" && request.Headers["CSRFPreventionToken"].ToString() != session.Csrf)
		{
			failure = ApiReply.Error(401, "Permission check failed (invalid csrf token)");
			return null;
		}
		return session.User;
	}

	ApiReply? CheckNode(string name)
	{
		Node? node = nodes.FirstOrDefault(n => n.Name == name);
		if (node == null)
			return ApiReply.Error(500, $"hostname lookup '{name}' failed - failed to get address info for: {name}: Name or service not known");
		return node.Online ? null : ApiReply.Error(595, "Connection refused");
	}

	bool NodeOnline(string name) => nodes.Any(n => n.Name == name && n.Online);

	ApiReply ClusterStatus()
	{
		var items = new JsonArray
		{
			new JsonObject { ["type"] = "cluster", ["id"] = "cluster", ["name"] = (string?)clusterData["name"], ["nodes"] = nodes.Count, ["quorate"] = 1, ["version"] = nodes.Count }
		};
		foreach (Node node in nodes)
		{
			items.Add(new JsonObject
			{
				["type"] = "node", ["id"] = "node/" + node.Name, ["name"] = node.Name, ["ip"] = node.Ip,
				["nodeid"] = node.NodeId, ["online"] = node.Online ? 1 : 0, ["local"] = node.Local ? 1 : 0, ["level"] = ""
			});
		}
		return ApiReply.Ok(items);
	}

	ApiReply Resources(string? type)
	{
		if (type != null && type is not ("vm" or "node" or "storage" or "sdn"))
			return ApiReply.BadParameter("type", $"value '{type}' does not have a value in the enumeration 'vm, storage, node, sdn'");
		var items = new JsonArray();
		if (type is null or "node")
		{
			foreach (Node node in nodes)
				items.Add(new JsonObject { ["id"] = "node/" + node.Name, ["type"] = "node", ["node"] = node.Name, ["status"] = node.Online ? "online" : "offline", ["level"] = "" });
		}
		if (type is null or "vm")
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			foreach (Guest guest in guests)
			{
				var item = new JsonObject
				{
					["id"] = $"{guest.Type}/{guest.Vmid}", ["type"] = guest.Type, ["node"] = guest.Node, ["vmid"] = guest.Vmid,
					["name"] = guest.Name, ["status"] = NodeOnline(guest.Node) ? (guest.Running ? "running" : "stopped") : "unknown",
					["template"] = guest.Template ? 1 : 0, ["maxcpu"] = guest.Cpus, ["maxmem"] = guest.MaxMem, ["maxdisk"] = guest.MaxDisk
				};
				if (NodeOnline(guest.Node))
				{
					long uptime = Uptime(guest, now);
					double rate = guest.Running && !guest.Paused ? guest.Load : 0;
					item["uptime"] = uptime;
					item["cpu"] = Math.Round(rate, 4);
					item["mem"] = guest.Running ? (long)(guest.MaxMem * guest.MemUse) : 0;
					item["disk"] = (long)(guest.MaxDisk * guest.DiskUse);
					item["netin"] = (long)(guest.Load * 2_000_000 * uptime);
					item["netout"] = (long)(guest.Load * 500_000 * uptime);
					item["diskread"] = (long)(guest.Load * 1_000_000 * uptime);
					item["diskwrite"] = (long)(guest.Load * 300_000 * uptime);
				}
				if (guest.Tags != null)
					item["tags"] = guest.Tags;
				if (guest.Lock != null)
					item["lock"] = guest.Lock;
				items.Add(item);
			}
		}
		return ApiReply.Ok(items);
	}

	static long Uptime(Guest guest, long now) => guest.Running ? Math.Max(0, now - guest.StartedAt.ToUnixTimeSeconds()) : 0;

	ApiReply Options()
	{
		var options = new JsonObject();
		foreach (var pair in clusterData)
		{
			if (pair.Key != "name")
				options[pair.Key] = pair.Value?.DeepClone();
		}
		return ApiReply.Ok(options);
	}

	ApiReply Config(Guest guest)
	{
		var config = new JsonObject
		{
			[guest.Type == "qemu" ? "name" : "hostname"] = guest.Name,
			["cores"] = guest.Cpus,
			["memory"] = (guest.MaxMem / (1024 * 1024)).ToString(CultureInfo.InvariantCulture),
			["digest"] = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes($"{guest.Name}|{guest.Tags}|{guest.Description}")))
		};
		if (guest.Description != null)
			config["description"] = guest.Description;
		if (guest.Tags != null)
			config["tags"] = guest.Tags;
		if (guest.Template)
			config["template"] = 1;
		return ApiReply.Ok(config);
	}

	/// <summary>
	/// The digest parameter is accepted but never compared, unlike Proxmox VE, which refuses the
	/// change when the digest no longer matches the current config. The digest that Config returns
	/// is computed only from name, tags and description.
	/// </summary>
	ApiReply SetConfig(Guest guest, Dictionary<string, string> parameters)
	{
		foreach (string key in parameters.Keys)
		{
			if (key is not ("description" or "tags" or "digest"))
				return ApiReply.BadParameter(key, "property is not defined in schema and the schema does not allow additional properties");
		}
		if (!parameters.ContainsKey("description") && !parameters.ContainsKey("tags"))
			return ApiReply.Error(500, "no options specified");
		if (parameters.TryGetValue("description", out string? description))
			guest.Description = description.Length == 0 ? null : description;
		if (parameters.TryGetValue("tags", out string? tags))
			guest.Tags = tags.Length == 0 ? null : tags;
		return ApiReply.Ok(null);
	}

	/// <summary>70 samples ending now, one per step of the timeframe; a sample taken while the guest was not running holds only the sizes.</summary>
	ApiReply Rrd(Guest guest, Dictionary<string, string> parameters)
	{
		string timeframe = parameters.GetValueOrDefault("timeframe") ?? "";
		if (!RrdSteps.TryGetValue(timeframe, out int step))
			return ApiReply.BadParameter("timeframe", $"value '{timeframe}' does not have a value in the enumeration 'hour, day, week, month, year'");
		string cf = parameters.GetValueOrDefault("cf") ?? "AVERAGE";
		if (cf is not ("AVERAGE" or "MAX"))
			return ApiReply.BadParameter("cf", $"value '{cf}' does not have a value in the enumeration 'AVERAGE, MAX'");
		long last = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / step * step;
		long startedAt = guest.StartedAt.ToUnixTimeSeconds();
		var samples = new JsonArray();
		for (int i = 69; i >= 0; i--)
		{
			long time = last - (long)i * step;
			var sample = new JsonObject { ["time"] = time, ["maxcpu"] = guest.Cpus, ["maxmem"] = guest.MaxMem, ["maxdisk"] = guest.MaxDisk, ["disk"] = (double)(long)(guest.MaxDisk * guest.DiskUse) };
			if (guest.Running && time >= startedAt)
			{
				// The samples are synthesised rather than recorded as in Proxmox VE. Load and
				// memory follow a sine of the sample time scaled by the guest's fixed Load and
				// MemUse, and MAX is always 1.2 times AVERAGE.
				double factor = (1 + 0.25 * Math.Sin(time / (step * 7.0))) * (cf == "MAX" ? 1.2 : 1);
				double load = guest.Paused ? 0 : guest.Load * factor;
				sample["cpu"] = Math.Round(load, 6);
				sample["mem"] = Math.Round(guest.MaxMem * guest.MemUse * factor);
				sample["netin"] = Math.Round(load * 2_000_000, 2);
				sample["netout"] = Math.Round(load * 500_000, 2);
				sample["diskread"] = Math.Round(load * 1_000_000, 2);
				sample["diskwrite"] = Math.Round(load * 300_000, 2);
			}
			samples.Add(sample);
		}
		return ApiReply.Ok(samples);
	}

	ApiReply VncProxy(Guest guest, string user)
	{
		if (!guest.Running)
			return ApiReply.Error(500, $"{guest.Label} not running");
		Node node = nodes.First(n => n.Name == guest.Node);
		node.CertificatePem ??= CreateCertificatePem(node.Name);
		TaskEntry task = StartTask(guest.Node, "vncproxy", guest.Vmid.ToString(CultureInfo.InvariantCulture), user, "OK", null);
		// The port is only a counter: nothing listens on it and the ticket is never checked,
		// whereas Proxmox VE starts a listener for the VNC session on that port.
		int vncPort = nextVncPort++;
		return ApiReply.Ok(new JsonObject
		{
			["user"] = user,
			["ticket"] = $"PVEVNC:{DateTimeOffset.UtcNow.ToUnixTimeSeconds():X8}::{Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))}",
			["port"] = vncPort.ToString(CultureInfo.InvariantCulture),
			["upid"] = task.Upid,
			["cert"] = node.CertificatePem
		});
	}

	static string CreateCertificatePem(string nodeName)
	{
		using var certificate = CreateCertificate($"CN={nodeName}.lab, OU=PVE Cluster Node");
		return certificate.ExportCertificatePem() + "\n";
	}

	/// <summary>A self-signed certificate with its private key, as a node's own.</summary>
	public static X509Certificate2 CreateCertificate(string subject)
	{
		using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		return new CertificateRequest(subject, key, HashAlgorithmName.SHA256)
			.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
	}

	ApiReply ChangeStatus(Guest guest, string action, string user)
	{
		string[] actions = guest.Type == "qemu" ? QemuActions : LxcActions;
		if (!actions.Contains(action))
			return ApiReply.Error(501, $"Method 'POST /nodes/{guest.Node}/{guest.Type}/{guest.Vmid}/status/{action}' not implemented");
		if (guest.Template && action == "start")
			return ApiReply.Error(500, "you can't start a vm if it's a template");
		// As in Proxmox VE the action runs as a task; a wrong state makes the task fail, not the call.
		string exitStatus = action == "start"
			? (guest.Running ? $"{guest.Label} already running" : "OK")
			: (guest.Running ? "OK" : $"{guest.Label} not running");
		Action effect = action switch
		{
			"start" => () => { guest.Running = true; guest.Paused = false; guest.StartedAt = DateTimeOffset.UtcNow; },
			"stop" or "shutdown" => () => { guest.Running = false; guest.Paused = false; },
			"reboot" or "reset" => () => { guest.Paused = false; guest.StartedAt = DateTimeOffset.UtcNow; },
			"suspend" => () => guest.Paused = true,
			_ => () => guest.Paused = false
		};
		string taskType = (guest.Type == "qemu" ? "qm" : "vz") + action;
		TaskEntry task = StartTask(guest.Node, taskType, guest.Vmid.ToString(CultureInfo.InvariantCulture), user, exitStatus, effect);
		return ApiReply.Ok(task.Upid);
	}

	TaskEntry StartTask(string node, string type, string id, string user, string exitStatus, Action? effect)
	{
		var now = DateTimeOffset.UtcNow;
		var task = new TaskEntry
		{
			Node = node, Pid = nextPid++, PStart = processStart, StartTime = now.ToUnixTimeSeconds(), Type = type, Id = id,
			User = user, End = now + taskDuration, ExitStatus = exitStatus, Effect = effect
		};
		task.Upid = $"UPID:{node}:{task.Pid:X8}:{task.PStart:X8}:{task.StartTime:X8}:{type}:{id}:{user}:";
		tasks[task.Upid] = task;
		return task;
	}

	/// <summary>Ends the tasks whose time has come; a task that ends with OK applies its change to the guest.</summary>
	void FinishDueTasks()
	{
		var now = DateTimeOffset.UtcNow;
		foreach (TaskEntry task in tasks.Values.Where(t => !t.Stopped && t.End <= now).OrderBy(t => t.End))
		{
			task.Stopped = true;
			task.EndTime = task.End.ToUnixTimeSeconds();
			if (task.ExitStatus == "OK")
				task.Effect?.Invoke();
		}
	}

	ApiReply TaskStatus(string node, string upid)
	{
		if (!UpidPattern.IsMatch(upid))
			return ApiReply.BadParameter("upid", $"unable to parse worker upid '{upid}'");
		if (!tasks.TryGetValue(upid, out TaskEntry? task) || task.Node != node)
			return ApiReply.Error(500, "no such task");
		var status = new JsonObject
		{
			["upid"] = task.Upid, ["node"] = task.Node, ["pid"] = task.Pid, ["pstart"] = task.PStart, ["starttime"] = task.StartTime,
			["type"] = task.Type, ["id"] = task.Id, ["user"] = task.User, ["status"] = task.Stopped ? "stopped" : "running"
		};
		if (task.Stopped)
		{
			status["exitstatus"] = task.ExitStatus;
			status["endtime"] = task.EndTime;
		}
		return ApiReply.Ok(status);
	}
}
