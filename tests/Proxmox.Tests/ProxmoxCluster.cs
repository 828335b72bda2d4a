using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using CytaTro.Server.DraroTec;
using Endpoint.Tests;

namespace Proxmox.Tests
{
	/// <summary>
	/// The endpoint program started with its Modules folder, where the build puts the Proxmox module.
	/// </summary>
	public sealed class ProxmoxEndpoint : IDisposable
	{
		public const string ModuleId = "DraroTec.ManagementEndpoint.Module.Proxmox";

		public ProxmoxEndpoint()
		{
			Endpoint = new EndpointProcess(Metadata("EndpointModules"));
		}

		public EndpointProcess Endpoint { get; }

		public static string Metadata(string key)
		{
			return typeof(ProxmoxEndpoint).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
		}

		public void Dispose()
		{
			Endpoint.Dispose();
		}
	}

	/// <summary>
	/// The Proxmox VE stand-in (stubs/ProxmoxServer) on a free port with a fresh copy of its data
	/// set, and requests to the endpoint for the cluster it serves. Disposed once.
	/// </summary>
	public sealed class ProxmoxCluster : IDisposable
	{
		public const string Password = "pve-stand-in";

		public const string TokenSecret = "0d5c1f3e-7a2b-4c1d-9e8f-3a6b2c1d4e5f";

		private static readonly HttpClient Client = new HttpClient();

		private readonly EndpointProcess _endpoint;

		private readonly Process _process;

		private readonly string _dataFile = Path.GetTempFileName();

		public ProxmoxCluster(EndpointProcess endpoint, int taskMilliseconds = 1000, bool https = false)
		{
			_endpoint = endpoint;
			string server = ProxmoxEndpoint.Metadata("ProxmoxServer");
			var data = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(server), "data.json")));
			data["taskMilliseconds"] = taskMilliseconds;
			File.WriteAllText(_dataFile, data.ToJsonString());

			var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
			{
				RedirectStandardOutput = true,
				UseShellExecute = false
			};
			start.ArgumentList.Add(server);
			start.ArgumentList.Add("0");
			start.ArgumentList.Add(_dataFile);
			if (https)
			{
				start.ArgumentList.Add("https");
			}
			_process = Process.Start(start);
			var line = _process.StandardOutput.ReadLineAsync();
			if (!line.Wait(TimeSpan.FromSeconds(60)) || line.Result == null)
			{
				Dispose();
				throw new TimeoutException("The Proxmox stand-in did not start.");
			}
			Url = line.Result.Substring(line.Result.IndexOf("http", StringComparison.Ordinal));
			Port = new Uri(Url).Port;
		}

		public string Url { get; }

		public int Port { get; }

		/// <summary>
		/// Posts a Proxmox command for this cluster as a client does: host and user in the request,
		/// the password (or token secret) as a sensitive argument, since ToXml strips the password
		/// fields; plain HTTP on the stand-in's port unless the arguments say otherwise.
		/// </summary>
		public DraroTecResponse Post(string command, params (string Key, string Value)[] arguments)
		{
			return PostAs("root@pam", Password, command, arguments);
		}

		public DraroTecResponse PostAs(string user, string secret, string command, params (string Key, string Value)[] arguments)
		{
			var request = new DraroTecRequest
			{
				ManagementModuleID = ProxmoxEndpoint.ModuleId,
				RequestCommand = command,
				DestinationHostnames = "127.0.0.1",
				DestinationUsername = user,
				DestinationPassword = secret
			};
			request.AddSensitiveRequestArgument(nameof(DraroTecRequest.DestinationPassword), secret);
			request.RequestArguments["ServiceUrlScheme"] = "http";
			request.RequestArguments["ApiPort"] = Port.ToString();
			foreach (var (key, value) in arguments)
			{
				if (value == null)
				{
					request.RequestArguments.Remove(key);
				}
				else
				{
					request.RequestArguments[key] = value;
				}
			}
			using var answer = _endpoint.Post(request.ToXml());
			answer.EnsureSuccessStatusCode();
			return DraroTecResponse.FromXml(answer.Content.ReadAsStringAsync().Result);
		}

		/// <summary>
		/// Reads an API path of the stand-in directly, with the data set's API token.
		/// </summary>
		public JsonNode Get(string path)
		{
			using var message = new HttpRequestMessage(HttpMethod.Get, Url + "/api2/json/" + path);
			message.Headers.TryAddWithoutValidation("Authorization", "PVEAPIToken=root@pam!module=" + TokenSecret);
			using var answer = Client.Send(message);
			answer.EnsureSuccessStatusCode();
			return JsonNode.Parse(answer.Content.ReadAsStringAsync().Result)["data"];
		}

		public static DataTable Rows(DraroTecResponse response)
		{
			Assert.True(response.ResponseState == ResponseStates.State_Success, response.ResponseErrorText);
			return SharedUtils.GetResultTable(Assert.Single(response.ServiceResponses).ResponseData).ToSystemDataTable();
		}

		public static string Metadata(DraroTecResponse response, string key)
		{
			return SharedUtils.GetMetaDataTableValue(Assert.Single(response.ServiceResponses).ResponseData, key);
		}

		public static string Failure(DraroTecResponse response)
		{
			Assert.Equal(ResponseStates.State_ModuleError, response.ResponseState);
			return response.ResponseErrorText;
		}

		/// <summary>
		/// The guests' status as the guest listing (P4) shows it, by VMID.
		/// </summary>
		public Dictionary<string, string> GuestStatus()
		{
			return Rows(Post("proxmoxgetvmorcontainercommand")).Rows.Cast<DataRow>()
				.ToDictionary(row => (string)row["VMID"], row => (string)row["Status"]);
		}

		public void Dispose()
		{
			if (!_process.HasExited)
			{
				_process.Kill(true);
				_process.WaitForExit();
			}
			_process.Dispose();
			File.Delete(_dataFile);
		}
	}
}
