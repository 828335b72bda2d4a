/*
 * Checks the endpoint end to end over HTTP, using the echo test module. Most tests share one
 * endpoint process started over a folder with one subfolder per module. The first test reads the
 * result set back through SharedUtils, so the way the endpoint writes it and the way SharedUtils
 * reads it must agree. Other tests cover an unknown module, an unknown command, a thrown command,
 * a missing required argument, an error added alongside rows and a malformed body. The flat-DLL
 * test starts its own process so that the legacy loader and ModuleInfo are exercised separately.
 */
using System.Net;
using CytaTro.Server.DraroTec;
using CytaTro.Utils;

namespace Endpoint.Tests
{
	/// <summary>
	/// The endpoint started with one subfolder per module (ModuleScanner), shared by the tests of
	/// E1 and E2.
	/// </summary>
	public sealed class ScannedEndpoint : IDisposable
	{
		/// <summary>
		/// Created by the fixture and deleted in Dispose only after the process is stopped.
		/// </summary>
		private readonly string _folder = TestModules.SubfolderPerModule();

		public ScannedEndpoint()
		{
			Endpoint = new EndpointProcess(_folder);
		}

		public EndpointProcess Endpoint { get; }

		public void Dispose()
		{
			Endpoint.Dispose();
			Directory.Delete(_folder, true);
		}
	}

	/// <summary>
	/// xUnit builds one ScannedEndpoint for the whole class, so these tests share one running
	/// process and must not depend on each other's requests.
	/// </summary>
	public class EndpointTests : IClassFixture<ScannedEndpoint>
	{
		private readonly EndpointProcess _endpoint;

		public EndpointTests(ScannedEndpoint fixture)
		{
			_endpoint = fixture.Endpoint;
		}

		/// <summary>
		/// Fails unless the response holds exactly one service response, and returns its data set.
		/// </summary>
		private static RUDataSet SingleSet(DraroTecResponse response)
		{
			return Assert.Single(response.ServiceResponses).ResponseData;
		}

		[Fact]
		public void E1_E2_SubfolderPerModule_RoutesToTheCommand_AndWritesTheSetSharedUtilsReads()
		{
			// The folder also holds a module whose constructor throws: it is skipped, not
			// published as null (which made every lookup throw).
			var response = _endpoint.Post(TestModules.ModuleId, "echo", ("Text", "hello"), ("Times", "2"));

			Assert.Equal(ResponseStates.State_Success, response.ResponseState);
			var set = SingleSet(response);
			var result = SharedUtils.GetResultTable(set).ToSystemDataTable();
			// With Times set to 2 the command writes rows with Index 0 and 1, so the second row is
			// ("hello", 1).
			Assert.Equal(new object[] { "hello", 1 }, result.Rows[1].ItemArray);
			Assert.Equal(typeof(int), result.Columns["Index"].DataType);
			// Only Text is visible because the echo command adds Index as a hidden column.
			Assert.Equal(new[] { "Text" }, SharedUtils.GetVisibleColumns(set));
			Assert.Equal("2", SharedUtils.GetMetaDataTableValue(set, SharedUtils.METADATA_TOTALRECORDS));
			// "2" comes from SetTotalCount(times) and "7" from the Write(7) call in EchoCommand.
			Assert.Equal("7", SharedUtils.GetMetaDataTableValue(set, SharedUtils.METADATA_RETURNCODE));
		}

		[Fact]
		public void E2_UnknownModuleCommandOrFailure_AnswerTheirStates()
		{
			var missing = _endpoint.Post("No.Such.Module", "echo", ("Text", "x"));
			Assert.Equal(ResponseStates.State_ModuleMissingError, missing.ResponseState);
			// A missing module is reported with its own state, distinct from State_ModuleError,
			// and its ID appears in the error text.
			Assert.Contains("No.Such.Module", missing.ResponseErrorText);

			var unknown = _endpoint.Post(TestModules.ModuleId, "nosuchcommand");
			Assert.Equal(ResponseStates.State_ModuleError, unknown.ResponseState);
			Assert.Contains("nosuchcommand", unknown.ResponseErrorText);

			var thrown = _endpoint.Post(TestModules.ModuleId, "fail");
			Assert.Equal(ResponseStates.State_ModuleError, thrown.ResponseState);
			Assert.Equal("failed on purpose", thrown.ResponseErrorText);
			Assert.Empty(thrown.ServiceResponses);

			// Times is given but the required Text is not, so the argument check fails before any
			// row is written.
			var required = _endpoint.Post(TestModules.ModuleId, "echo", ("Times", "1"));
			Assert.Equal(ResponseStates.State_ModuleError, required.ResponseState);
			Assert.Contains("'Text'", required.ResponseErrorText);
		}

		[Fact]
		public void E2_ErrorAddedByTheCommand_KeepsItsRows_AndMarksTheResponse()
		{
			var response = _endpoint.Post(TestModules.ModuleId, "echo", ("Text", "x"), ("Error", "one failed"));

			Assert.Equal(ResponseStates.State_ModuleError, response.ResponseState);
			Assert.Equal("one failed", response.ResponseErrorText);
			Assert.Equal(new[] { "warned" }, response.ResponseWarningsList);
			// Times defaults to "1", so exactly one row is kept even though the response carries
			// an error.
			Assert.Single(SharedUtils.GetResultTable(SingleSet(response)).Rows);
		}

		[Fact]
		public void E2_BodyThatIsNoRequest_AnswersBadRequestWithErrorDetails()
		{
			using var answer = _endpoint.Post("<not-a-request/>");

			Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
			// The malformed body is reported through the HTTP status and a header, not through a
			// parsed response.
			Assert.True(answer.Headers.Contains(DraroTecRequest.ErrorDetailsHeader));
		}

		[Fact]
		public void E1_E4_FlatDlls_LegacyLoaderServesTheModulesAndModuleInfo()
		{
			var folder = TestModules.FlatFolder();
			try
			{
				// The using declaration disposes the endpoint at the end of the try block, which
				// is before the finally block deletes its folder.
				using var endpoint = new EndpointProcess(folder);

				Assert.Equal(ResponseStates.State_Success, endpoint.Post(TestModules.ModuleId, "echo", ("Text", "flat")).ResponseState);
				// ModuleInfo is resolved by its ID; it has no commands to run.
				var info = endpoint.Post(TestModules.ModuleInfoId, "list");
				// The ID resolves, so the state is a module error rather than a missing-module
				// error.
				Assert.Equal(ResponseStates.State_ModuleError, info.ResponseState);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
