/*
 * Defines the test module that the endpoint tests load: EchoModule registers the "echo" and "fail"
 * commands in its constructor, and BrokenModule throws while it is constructed. EchoCommand reads
 * its three declared parameters from the request and writes columns, then rows, an optional error
 * and warning, the total count and return code 7.
 */
using System;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module;

namespace Endpoint.TestModule
{
	/// <summary>
	/// Test data: a module with a command that answers from its arguments and one that throws.
	/// </summary>
	public class EchoModule : RalteBexModuleBase
	{
		public override string ModuleID => "Endpoint.TestModule";

		public EchoModule()
		{
			// Commands are found by their Name, so "echo" and "fail" are the command strings the
			// tests post.
			Commands.Add(new EchoCommand());
			Commands.Add(new FailCommand());
		}
	}

	/// <summary>
	/// A module that cannot be created; the loaders must skip it.
	/// </summary>
	public class BrokenModule : RalteBexModuleBase
	{
		public override string ModuleID => "Endpoint.TestModule.Broken";

		public BrokenModule()
		{
			// Sits beside EchoModule so a load that does not skip a failing constructor makes
			// every lookup fail.
			throw new InvalidOperationException("cannot be created");
		}
	}

	internal class EchoCommand : RalteBexModuleCommandBase
	{
		public override string Name => "echo";

		public EchoCommand()
		{
			// Text is the argument the missing-argument test leaves out; Times has the default
			// "1".
			Parameters.Add(new RalteBexModuleCommandArgument("Text", "Text to echo", true, "", true));
			Parameters.Add(new RalteBexModuleCommandArgument("Times", "Rows to write", false, "1", true));
			Parameters.Add(new RalteBexModuleCommandArgument("Error", "Error to add", false, "", true));
		}

		public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
		{
			base.HandleRequest(request, response);
			// Fails with an error naming the missing argument, e.g. 'Text' when only Times is
			// given.
			ThrowIfArgumentsNotFound(request);
			var values = GetArgumentValue(request);
			var text = Parameters[0].GetValue(values);
			// int.Parse throws on a Times value that is not a number.
			var times = int.Parse(Parameters[1].GetValue(values));
			var error = Parameters[2].GetValue(values);

			response.AddColumn("Text", "Text", typeof(string), true);
			response.AddColumn("Index", "Index", typeof(int), false);
			// Index runs from 0 to times - 1, so Times "2" gives rows 0 and 1.
			for (int i = 0; i < times; i++)
			{
				response.AddRow(text, i);
			}
			// An empty Error, the default, adds neither an error nor a warning.
			if (error != "")
			{
				response.AddError(error);
				response.AddWarning("warned");
			}
			response.SetTotalCount(times);
			// 7 is what the tests read back as the return code metadata.
			response.Write(7);
		}
	}

	internal class FailCommand : RalteBexModuleCommandBase
	{
		public override string Name => "fail";

		public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
		{
			// The message becomes the response's error text, and no service response is written.
			throw new InvalidOperationException("failed on purpose");
		}
	}
}
