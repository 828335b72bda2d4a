/*
 * Posts each Proxmox module command to the endpoint from the ProxmoxEndpoint fixture, then checks
 * the DataTable rows, metadata, warnings and failure texts that come back. Each test starts its
 * own ProxmoxCluster against that endpoint, with an optional task length in milliseconds or over
 * HTTPS, and disposes it at the end. Rows, Failure and Metadata come from ProxmoxCluster through
 * the static using, while cluster.Get and GuestStatus read the cluster's state directly, so a test
 * can see what a command changed. Instance lists are separated by semicolons, but the field order
 * depends on the command: node/vmid/type for dashboard and statistics, type/node/vmid for state
 * and notes.
 */
using System.Data;
using CytaTro.Server.DraroTec;
using static Proxmox.Tests.ProxmoxCluster;

namespace Proxmox.Tests
{
	/// <summary>
	/// The Proxmox module's commands, posted to the endpoint program that loads the module from its
	/// Modules folder, against the Proxmox VE stand-in (three nodes, pve3 offline; seven guests).
	/// </summary>
	public class ProxmoxModuleTests : IClassFixture<ProxmoxEndpoint>
	{
		private readonly ProxmoxEndpoint _fixture;

		public ProxmoxModuleTests(ProxmoxEndpoint fixture)
		{
			_fixture = fixture;
		}

		/// <summary>
		/// taskMilliseconds sets how long the cluster's tasks run, which decides whether a guest
		/// has already changed when a command that does not wait answers.
		/// </summary>
		private ProxmoxCluster StartCluster(int taskMilliseconds = 1000)
		{
			return new ProxmoxCluster(_fixture.Endpoint, taskMilliseconds);
		}

		[Fact]
		public void P1_ClusterInfo_GivesTheLoginLinksOfTheOnlineNodes()
		{
			using var cluster = StartCluster();

			var row = Assert.Single(Rows(cluster.Post("proxmoxclusterinfo")).Rows.Cast<DataRow>());

			// Only the two online nodes get a link. The second list leaves out the instance that
			// was logged in to, which is the first entry.
			var all = ((string)row["POSTLinkClusterNodes"]).Split(';');
			Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, all.Select(link => new Uri(link).Host));
			var others = Assert.Single(((string)row["POSTLinkClusterNodesExcludingAuthenticatedInstance"]).Split(';'));
			Assert.Equal(all[1], others);
			// The link renews the session: it carries the user and the ticket of the login.
			Assert.Contains("/api2/json/access/ticket?username=root%40pam&password=PVE%3Aroot%40pam%3A", others);
			Assert.Equal("127.0.0.1", row["Host"]);
		}

		[Fact]
		public void Connection_TokenOrPassword_AndHttpsWithTheCertificateCheckedByDefault()
		{
			using var cluster = StartCluster();

			var token = Assert.Single(Rows(cluster.PostAs("root@pam!module", TokenSecret, "proxmoxclusterinfo")).Rows.Cast<DataRow>());
			// A login with an API token has no ticket to carry, so the link is the bare ticket
			// URL.
			Assert.Equal($"http://127.0.0.2:{cluster.Port}/api2/json/access/ticket", token["POSTLinkClusterNodesExcludingAuthenticatedInstance"]);

			// A wrong password and a wrong token secret fail with different 401 texts.
			Assert.Contains("401 authentication failure", Failure(cluster.PostAs("root@pam", "wrong", "proxmoxclusterinfo")));
			Assert.Contains("401 invalid token", Failure(cluster.PostAs("root@pam!module", "wrong", "proxmoxclusterinfo")));

			// Without ServiceUrlScheme the scheme is https (it was "127.0.0.1", not a scheme at all),
			// which the plain-HTTP stand-in cannot answer.
			var https = Failure(cluster.Post("proxmoxclusterinfo", ("ServiceUrlScheme", null)));
			Assert.Contains("SSL", https);

			// Over HTTPS the server certificate is checked unless IgnoreCertificateErrors says True.
			using var secure = new ProxmoxCluster(_fixture.Endpoint, https: true);
			// The HTTPS cluster's certificate fails the check by default; IgnoreCertificateErrors
			// set to True lets the same call return its single row.
			Assert.Contains("SSL", Failure(secure.Post("proxmoxclusterinfo", ("ServiceUrlScheme", null))));
			Assert.Single(Rows(secure.Post("proxmoxclusterinfo", ("ServiceUrlScheme", null), ("IgnoreCertificateErrors", "True"))).Rows);
		}

		[Fact]
		public void P2_Dashboard_OneConsoleTicketPerGuest_AndFailsOnWrongEntries()
		{
			using var cluster = StartCluster();

			// There is one row per instance, in the order given. Each row holds a console ticket,
			// the server certificate in PEM form, and a login link for the authenticated instance.
			var rows = Rows(cluster.Post("proxmoxdashboardurl", ("Instances", "pve1/100/qemu;pve1/200/lxc;pve2/102/qemu"))).Rows.Cast<DataRow>().ToList();

			Assert.Equal(new[] { "pve1/100/qemu", "pve1/200/lxc", "pve2/102/qemu" }, rows.Select(r => $"{r["Node"]}/{r["VMID"]}/{r["Type"]}"));
			Assert.All(rows, r => Assert.StartsWith("PVEVNC:", (string)r["Ticket"]));
			Assert.All(rows, r => Assert.StartsWith("-----BEGIN CERTIFICATE-----", (string)r["Cert"]));
			Assert.All(rows, r => Assert.StartsWith($"http://127.0.0.1:{cluster.Port}/api2/json/access/ticket?", (string)r["POSTLinkAuthenticatedInstance"]));

			// An entry with only two parts, a guest that is not running, or a missing Instances
			// parameter each fail the whole command.
			Assert.Contains("Proxmox format is wrong: 'pve1/100'", Failure(cluster.Post("proxmoxdashboardurl", ("Instances", "pve1/100"))));
			Assert.Contains("VM 101 not running", Failure(cluster.Post("proxmoxdashboardurl", ("Instances", "pve1/101/qemu"))));
			Assert.Contains("'Instances'", Failure(cluster.Post("proxmoxdashboardurl")));
		}

		[Fact]
		public void P3_ListGuests_GivesEachGuestsSamples_AndWarnsForAnUnreachableNode()
		{
			using var cluster = StartCluster();

			// "Day" passes the case-insensitive check and is sent as the API's "day".
			var response = cluster.Post("proxmoxlistguestsinformation", ("Instances", "pve1/100/qemu;pve2/201/lxc;pve3/300/lxc"), ("Timeframe", "Day"));

			var rows = Rows(response).Rows.Cast<DataRow>().ToList();
			// Each guest gets 70 samples at 1800-second steps, 140 in all. The guest on offline
			// pve3 adds a warning rather than a failure, and no rows.
			Assert.Equal(70, rows.Count(r => (string)r["VMID"] == "100"));
			Assert.Equal(70, rows.Count(r => (string)r["VMID"] == "201"));
			Assert.All(rows, r => Assert.Equal("day", r["Timeframe"]));
			Assert.Equal(1800L, (long)rows[1]["Time"] - (long)rows[0]["Time"]);
			Assert.Contains(rows, r => (string)r["VMID"] == "100" && (double)r["CPU"] > 0);
			// Container 201 reports a CPU of 0 in every sample, while guest 100 has some non-zero
			// CPU.
			Assert.All(rows.Where(r => (string)r["VMID"] == "201"), r => Assert.Equal(0d, r["CPU"]));
			Assert.Equal("140", Metadata(response, SharedUtils.METADATA_TOTALRECORDS));
			Assert.Equal("Unable to read the statistics of pve3/300/lxc.", Assert.Single(response.ResponseWarningsList));

			// A Timeframe outside the supported set fails, and an instance with only two parts
			// fails the format check.
			Assert.Contains("'decade' is not supported", Failure(cluster.Post("proxmoxlistguestsinformation", ("Instances", "pve1/100/qemu"), ("Timeframe", "decade"))));
			Assert.Contains("Proxmox format is wrong", Failure(cluster.Post("proxmoxlistguestsinformation", ("Instances", "qemu/100"))));
		}

		[Fact]
		public void P4_GuestListing_FromTheClusterResources()
		{
			using var cluster = StartCluster();

			var response = cluster.Post("proxmoxgetvmorcontainercommand");

			// Rows are keyed by VMID; with no Instances parameter, the command lists all seven
			// guests of the cluster resources.
			var rows = Rows(response).Rows.Cast<DataRow>().ToDictionary(r => (string)r["VMID"]);
			Assert.Equal(new[] { "100", "101", "102", "200", "201", "300", "9000" }, rows.Keys);
			var web = rows["100"];
			Assert.Equal(("web01", "pve1", "qemu", "Running", "running"), ((string)web["Name"], (string)web["Node"], (string)web["Type"], (string)web["State"], (string)web["Status"]));
			Assert.Equal((0.12, 2d, 4294967296L), ((double)web["CPU"], (double)web["MaximumCPU"], (long)web["MaximumMemory"]));
			Assert.Equal(("127.0.0.1", cluster.Url, "prod"), ((string)web["Host"], (string)web["Url"], (string)web["Tags"]));
			// Every row carries the same cluster-wide tag style string.
			Assert.Equal("prod:B03721:FFFFFF;test:2E7D32:FFFFFF", web["ClusterProxmoxTagStyle"]);
			Assert.Equal("backup", rows["102"]["Lock"]);
			// Guest 300 is on the offline pve3, so its State is Unknown.
			Assert.Equal("Unknown", rows["300"]["State"]);
			Assert.True((bool)rows["9000"]["Template"]);
			Assert.All(rows.Values, r => Assert.False((bool)r["FakeData"]));
			Assert.Equal("7", Metadata(response, SharedUtils.METADATA_TOTALRECORDS));
		}

		[Fact]
		public void P4_ReturnFakeData_GivesTheSampleRows_WithoutACluster()
		{
			// The cluster is disposed before the post, so these rows cannot come from it:
			// ReturnFakeData answers with six fixed rows, 9001 to 9006, each flagged FakeData.
			var cluster = StartCluster();
			cluster.Dispose();

			var response = cluster.Post("proxmoxgetvmorcontainercommand", ("ReturnFakeData", "True"));

			var rows = Rows(response).Rows.Cast<DataRow>().ToList();
			Assert.Equal(new[] { "9001", "9002", "9003", "9004", "9005", "9006" }, rows.Select(r => (string)r["VMID"]));
			Assert.All(rows, r => Assert.True((bool)r["FakeData"]));
			Assert.Equal("6", Metadata(response, SharedUtils.METADATA_TOTALRECORDS));
		}

		[Fact]
		public void P5_ChangeState_OfSeveralGuests_WithAndWithoutWaiting()
		{
			// Tasks last 3000 ms here, long enough that both guests are still stopped when the
			// Start that does not wait answers.
			using var cluster = StartCluster(3000);

			var started = Rows(cluster.Post("proxmoxchangestate", ("Instances", "qemu/pve1/101;lxc/pve2/201"), ("ChangeState", "Start"))).Rows.Cast<DataRow>().ToList();
			Assert.Equal(new[] { "qemu/pve1/101", "lxc/pve2/201" }, started.Select(r => (string)r["Instance"]));
			Assert.StartsWith("UPID:pve1:", (string)started[0]["UPID"]);
			Assert.Contains(":vzstart:201:root@pam:", (string)started[1]["UPID"]);
			// Not waited for: the tasks are still running, and change the guests when they end.
			var status = cluster.GuestStatus();
			Assert.Equal(("stopped", "stopped"), (status["101"], status["201"]));
			// Polls once a second, up to 15 times, until 101 is running; 201 is expected to be
			// running by then as well.
			for (var waited = 0; waited < 15 && status["101"] != "running"; waited++)
			{
				Thread.Sleep(1000);
				status = cluster.GuestStatus();
			}
			Assert.Equal(("running", "running"), (status["101"], status["201"]));

			// Quit is the API's "stop"; waited for, the guests are stopped when the answer comes.
			var quit = cluster.Post("proxmoxchangestate", ("Instances", "qemu/pve1/101;lxc/pve2/201"), ("ChangeState", "quit"), ("WaitForTask", "true"));
			// Each row's UPID names a stop task, and because the call waited, both guests already
			// read stopped.
			Assert.All(Rows(quit).Rows.Cast<DataRow>(), r => Assert.Contains("stop:", (string)r["UPID"]));
			status = cluster.GuestStatus();
			Assert.Equal(("stopped", "stopped"), (status["101"], status["201"]));

			// A task that fails is reported when waited for.
			Assert.Contains("failed: VM 101 not running", Failure(cluster.Post("proxmoxchangestate", ("Instances", "qemu/pve1/101"), ("ChangeState", "Shutdown"), ("WaitForTask", "true"))));
		}

		[Fact]
		public void P5_ChangeState_Rules_UnknownStateAndPause()
		{
			using var cluster = StartCluster();

			// An unknown state and an instance with only two parts are rejected before any task
			// starts.
			Assert.Contains("'Hibernate' is not supported", Failure(cluster.Post("proxmoxchangestate", ("Instances", "qemu/pve1/100"), ("ChangeState", "Hibernate"))));
			Assert.Contains("'pve1/100' is not of the form type/node/vmid", Failure(cluster.Post("proxmoxchangestate", ("Instances", "pve1/100"), ("ChangeState", "Reboot"))));
			// Containers cannot pause; the check comes before any call for that guest.
			Assert.Contains("200 is of type lxc, which cannot Pause", Failure(cluster.Post("proxmoxchangestate", ("Instances", "lxc/pve1/200"), ("ChangeState", "Pause"))));

			// Pause is the API's "suspend" (the API has no "pause").
			var paused = Rows(cluster.Post("proxmoxchangestate", ("Instances", "qemu/pve1/100"), ("ChangeState", "Pause"), ("WaitForTask", "true")));
			// A waited Pause of a VM gives one suspend task, after which GuestStatus still reads
			// running for 100.
			Assert.Contains(":qmsuspend:100:", (string)Assert.Single(paused.Rows.Cast<DataRow>())["UPID"]);
			Assert.Equal("running", cluster.GuestStatus()["100"]);
		}

		[Fact]
		public void P6_SetNotes_OfSeveralGuests()
		{
			using var cluster = StartCluster();

			// The same NotesText is set on each listed guest, and success answers with return code
			// 0.
			var response = cluster.Post("proxmoxsetnotes", ("Instances", "qemu/pve1/101;lxc/pve2/201"), ("NotesText", "Patched on Monday"));

			Assert.Equal(ResponseStates.State_Success, response.ResponseState);
			Assert.Equal("0", Metadata(response, SharedUtils.METADATA_RETURNCODE));
			// The notes end up in the description field of each guest's config.
			Assert.Equal("Patched on Monday", (string)cluster.Get("nodes/pve1/qemu/101/config")["description"]);
			Assert.Equal("Patched on Monday", (string)cluster.Get("nodes/pve2/lxc/201/config")["description"]);

			Assert.Contains("'NotesText'", Failure(cluster.Post("proxmoxsetnotes", ("Instances", "qemu/pve1/101"))));
			// 101 is a qemu guest, so lxc/pve1/101 names a guest that does not exist.
			Assert.Contains("does not exist", Failure(cluster.Post("proxmoxsetnotes", ("Instances", "lxc/pve1/101"), ("NotesText", "x"))));
		}

		[Fact]
		public void P7_StartTasks_WaitsOnTheTasksOfAChange_AndReportsUnknownTasks()
		{
			using var cluster = StartCluster();
			// Starting 101, which is stopped, and 200, which is already running, gives one task
			// that succeeds and one that fails.
			var upids = Rows(cluster.Post("proxmoxchangestate", ("Instances", "qemu/pve1/101;lxc/pve1/200"), ("ChangeState", "Start")))
				.Rows.Cast<DataRow>().Select(r => (string)r["UPID"]).ToList();

			// StartTasks waits on the listed UPIDs, polling every 100 ms, and answers with one row
			// per UPID in the given order.
			var response = cluster.Post("Proxmox.StartTasks", ("Tasks", string.Join(";", upids)), ("PollIntervalMs", "100"));

			var rows = Rows(response).Rows.Cast<DataRow>().ToList();
			Assert.Equal(upids, rows.Select(r => (string)r["UPID"]));
			Assert.Equal(("stopped", "OK", true), ((string)rows[0]["Status"], (string)rows[0]["ExitStatus"], (bool)rows[0]["Completed"]));
			// dns01 was running already: its task stops with an error and counts as failed.
			Assert.Equal(("stopped", "CT 200 already running", false), ((string)rows[1]["Status"], (string)rows[1]["ExitStatus"], (bool)rows[1]["Completed"]));
			Assert.Equal(("qmstart", "root@pam", "101"), ((string)rows[0]["Type"], (string)rows[0]["User"], (string)rows[0]["Id"]));
			Assert.True((long)rows[0]["EndTime"] >= (long)rows[0]["StartTime"]);
			Assert.Equal("2", Metadata(response, SharedUtils.METADATA_TOTALRECORDS));
			// One failed task makes the return code 1, while the call itself still succeeds with
			// rows.
			Assert.Equal("1", Metadata(response, SharedUtils.METADATA_RETURNCODE));
			Assert.Equal("running", cluster.GuestStatus()["101"]);

			// The UPID is changed to name a task that never ran. After the 2-second timeout its
			// row is marked incomplete and carries the server's error, rather than the whole call
			// failing.
			var unknown = cluster.Post("Proxmox.StartTasks", ("Tasks", "pve1/" + upids[0].Replace(":qmstart:", ":qmstop:")), ("TimeoutSeconds", "2"));
			var row = Assert.Single(Rows(unknown).Rows.Cast<DataRow>());
			Assert.False((bool)row["Completed"]);
			Assert.Contains("500 no such task", (string)row["Error"]);
			Assert.Equal("1", Metadata(unknown, SharedUtils.METADATA_RETURNCODE));

			// Text that does not parse as a UPID fails the whole call.
			Assert.Contains("'qmstart-101' is not a UPID", Failure(cluster.Post("Proxmox.StartTasks", ("Tasks", "qmstart-101"))));
		}
	}
}
