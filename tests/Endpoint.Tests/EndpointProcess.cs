/*
 * Runs the management endpoint as a child process and exposes its request URL and combined console
 * output to the tests. The constructor is the only place that blocks: it starts the process, scans
 * every stdout and stderr line for the host's "Now listening on:" line, and waits for it. It then
 * builds the posting URL from that announced address. Both Post overloads share one static
 * HttpClient and block on their results. Dispose stops the whole process tree, and every instance
 * must be disposed so the child process does not keep running.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using CytaTro.Server.DraroTec;

namespace Endpoint.Tests
{
	/// <summary>
	/// Starts the endpoint program on a free port of 127.0.0.1 with a modules folder, as a user
	/// would, and posts requests to it; stops it when disposed.
	/// </summary>
	public sealed class EndpointProcess : IDisposable
	{
		/// <summary>
		/// Shared by every instance and never disposed, so tests reuse one connection pool instead
		/// of opening a new client per request.
		/// </summary>
		private static readonly HttpClient Client = new HttpClient();

		private readonly Process _process;

		/// <summary>
		/// Written from the output and error reader threads and read through Output, so every
		/// access takes a lock on this builder.
		/// </summary>
		private readonly StringBuilder _output = new StringBuilder();

		public EndpointProcess(string modulesPath)
		{
			// RunContinuationsAsynchronously keeps waiters from running inline on the reader
			// thread that completes the task.
			var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			// Falls back to the dotnet on PATH when DOTNET_HOST_PATH is unset.
			var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false
			};
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DraroTec.ManagementEndpoint.dll"));
			start.ArgumentList.Add("--urls");
			// Port 0 lets the operating system choose a free port; the real address is only known
			// from the listening line the host logs.
			start.ArgumentList.Add("http://127.0.0.1:0");
			start.ArgumentList.Add("--modules");
			start.ArgumentList.Add(modulesPath);

			_process = new Process { StartInfo = start };
			// One handler serves both streams; a null line marks the end of a stream and is
			// ignored.
			DataReceivedEventHandler collect = (_, e) =>
			{
				if (e.Data == null)
				{
					return;
				}
				lock (_output)
				{
					_output.AppendLine(e.Data);
				}
				// Only the first match counts because TrySetResult ignores later calls, e.g. when
				// a second address is logged.
				var match = Regex.Match(e.Data, @"Now listening on: (http://\S+)");
				if (match.Success)
				{
					listening.TrySetResult(match.Groups[1].Value);
				}
			};
			_process.OutputDataReceived += collect;
			_process.ErrorDataReceived += collect;
			// If the process ends before the listening line appears, the wait below fails at once
			// with the captured output instead of running out its full minute.
			_process.Exited += (_, _) => listening.TrySetException(new InvalidOperationException("The endpoint exited:\n" + Output));
			// Without this the Exited event is never raised.
			_process.EnableRaisingEvents = true;
			_process.Start();
			_process.BeginOutputReadLine();
			_process.BeginErrorReadLine();

			// A fault from the Exited handler makes Wait throw an AggregateException; a plain
			// timeout returns false and kills the process before throwing.
			if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
			{
				Dispose();
				throw new TimeoutException("The endpoint did not start:\n" + Output);
			}
			Url = listening.Task.Result + "/managementendpoint/post";
		}

		public string Url { get; }

		public string Output
		{
			get
			{
				lock (_output)
				{
					return _output.ToString();
				}
			}
		}

		/// <summary>
		/// Builds a request for one module command, adding each key and value pair as an argument,
		/// and parses the XML answer.
		/// </summary>
		public DraroTecResponse Post(string moduleId, string command, params (string Key, string Value)[] arguments)
		{
			var request = new DraroTecRequest { ManagementModuleID = moduleId, RequestCommand = command };
			foreach (var (key, value) in arguments)
			{
				request.RequestArguments.Add(key, value);
			}
			using var answer = Post(request.ToXml());
			// Any non-success status throws here, before the body is parsed, so the malformed-body
			// cases go through the string overload instead.
			answer.EnsureSuccessStatusCode();
			return DraroTecResponse.FromXml(answer.Content.ReadAsStringAsync().Result);
		}

		public HttpResponseMessage Post(string body)
		{
			// Returns the raw answer without checking its status; the caller owns it and must
			// dispose it.
			return Client.PostAsync(Url, new StringContent(body, Encoding.UTF8, "application/xml")).Result;
		}

		public void Dispose()
		{
			if (!_process.HasExited)
			{
				// Kill(true) also ends child processes, and WaitForExit makes sure the process is
				// gone before its handle is disposed.
				_process.Kill(true);
				_process.WaitForExit();
			}
			_process.Dispose();
		}
	}
}
