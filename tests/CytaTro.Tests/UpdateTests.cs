/*
 * Runs UpdateManager against a local HttpListener that serves a version XML and an installer file
 * and answers 404 for anything else. The constructor picks a free port and starts the server loop.
 * Each test turns the manager's events into a blocking call through WaitFor, and Dispose closes
 * the listener and removes the downloaded files. Each test instance gets its own port and
 * installer name, so runs do not clash on the server or in the temp folder.
 */
using System.Net;
using System.Net.Sockets;
using CytaTro.UpdateHandling;

namespace CytaTro.Tests
{
	public sealed class UpdateTests : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly string _baseUrl;
		private readonly string _installerName = $"__uDradaVikInstaller_{Guid.NewGuid():N}.msi";
		/// <summary>
		/// The bytes count upward and wrap every 256, so a truncated or reordered download fails
		/// the byte comparison.
		/// </summary>
		private readonly byte[] _installer = Enumerable.Range(0, 50000).Select(i => (byte)i).ToArray();

		public UpdateTests()
		{
			// Binding to port 0 lets the OS choose a free port. The probe is stopped before
			// HttpListener claims that same port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			_baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
			probe.Stop();
			_listener.Prefixes.Add(_baseUrl);
			_listener.Start();
			// The serve loop runs in the background, so the constructor returns while requests are
			// still being answered.
			Task.Run(Serve);
		}

		private async Task Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					// Closing the listener in Dispose makes this call throw, and the return then
					// ends the loop.
					context = await _listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				// The version document names 9.1 build 1002 and points its download URL back at
				// this server. Any other path maps to null and gets a 404 with no body.
				var body = context.Request.Url.AbsolutePath switch
				{
					"/version.xml" => System.Text.Encoding.UTF8.GetBytes($"<RoyalVersionInfo><Major>9</Major><Minor>1</Minor><Build>1002</Build><MinorRevision>0</MinorRevision><DownloadUrlMsi>{_baseUrl}{_installerName}</DownloadUrlMsi></RoyalVersionInfo>"),
					var path when path == "/" + _installerName => _installer,
					_ => null
				};
				context.Response.StatusCode = body == null ? 404 : 200;
				if (body != null)
				{
					await context.Response.OutputStream.WriteAsync(body);
				}
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			_listener.Close();
			// File.Delete does nothing when the file is absent, so cleanup also works after a
			// failed test.
			File.Delete(Path.Combine(Path.GetTempPath(), _installerName));
			File.Delete(Path.Combine(Path.GetTempPath(), "missing_tmp" + _installerName));
		}

		/// <summary>
		/// Subscribes before calling start, so an event raised at once is not missed. TrySetResult
		/// keeps the first value and ignores later ones, such as when both download events fire.
		/// The wait gives up after 20 seconds.
		/// </summary>
		private static T WaitFor<T>(Action<Action<T>> subscribe, Action start)
		{
			var source = new TaskCompletionSource<T>();
			subscribe(value => source.TrySetResult(value));
			start();
			Assert.True(source.Task.Wait(TimeSpan.FromSeconds(20)), "no answer");
			return source.Task.Result;
		}

		[Fact]
		public void CheckForUpdate_FindsTheNewerVersionAndDownloadsItsInstaller()
		{
			// The installed version is older than the served one, and the second URL always gets a
			// 404 from the server.
			var manager = new UpdateManager(new Version(9, 0, 1000, 0), _baseUrl + "version.xml", _baseUrl + "missing.xml");

			var available = WaitFor<UpdateEventArgs>(handler => manager.UpdateAvailable += (s, e) => handler(e), () => manager.CheckForUpdate(true, true, 0));
			// Build 1002 is shown as the second beta of 9.1.
			Assert.Equal("v9.1 Beta 2", RoyalVersionInfo.GetVersionDisplayString(available.VersionInfo));
			Assert.Null(manager.CurrentOnlineBetaVersionInfo.LastException);

			// Both download events feed the same wait, and whichever fires first supplies the
			// result.
			var downloaded = WaitFor<UpdateEventArgs>(handler => { manager.UpdateDownloadCompleted += (s, e) => handler(e); manager.UpdateDownloadFinished += (s, e) => handler(e); },
				() => manager.StartUpdateDownload(available.VersionInfo));
			Assert.Null(downloaded.VersionInfo.LastException);
			Assert.Equal(Path.Combine(Path.GetTempPath(), _installerName), manager.DownloadFileLocation);
			Assert.Equal(_installer, File.ReadAllBytes(manager.DownloadFileLocation));

			// An installer the server does not have is a failed download, not an update.
			var missing = new RoyalVersionInfo { DownloadUrlMsi = _baseUrl + "missing" + _installerName };
			var failed = WaitFor<UpdateEventArgs>(handler => { manager.UpdateDownloadCompleted += (s, e) => handler(e); manager.UpdateDownloadFinished += (s, e) => handler(e); },
				() => manager.StartUpdateDownload(missing));
			Assert.Contains("404", Assert.IsType<WebException>(failed.VersionInfo.LastException).Message);
			// After the failed download the location is reset to an empty string instead of
			// keeping the earlier path.
			Assert.Equal(string.Empty, manager.DownloadFileLocation);
		}

		[Fact]
		public void CheckForUpdate_ReportsNoUpdateForCurrentOrSkippedVersions()
		{
			// The installed version equals the served version, so no update is reported.
			var current = new UpdateManager(new Version(9, 1, 1002, 0), _baseUrl + "version.xml", null);
			var skipping = new UpdateManager(new Version(9, 0, 1000, 0), _baseUrl + "version.xml", null);
			// With no URLs, this manager uses the overload that takes a path and version text
			// instead.
			var fromPath = new UpdateManager(new Version(1, 0, 0), null, null);

			var notNewer = WaitFor<UpdateEventArgs>(handler => current.UpdateNotAvailable += (s, e) => handler(e), () => current.CheckForUpdate(false, false, 0));
			var skipped = WaitFor<UpdateEventArgs>(handler => skipping.UpdateNotAvailable += (s, e) => handler(e), () => skipping.CheckForUpdate(true, false, 9110020));
			var manual = WaitFor<UpdateEventArgs>(handler => fromPath.UpdateNotAvailable += (s, e) => handler(e), () => fromPath.CheckForUpdate("updates", "1.0.0", true));

			// IsManualCheck follows the first flag passed to CheckForUpdate, and the path overload
			// reports it as true.
			Assert.False(notNewer.IsManualCheck);
			Assert.True(skipped.IsManualCheck);
			Assert.True(manual.IsManualCheck);
		}
	}
}
