/*
 * Checks how DraroTecRequest guards credentials in its XML form, in clones and in ToString, and
 * that the other fields survive the round trip. NewRequest builds one shared fixture whose
 * arguments mix XML-special characters and a password-named key. It also includes a key that
 * merely mentions passwords and an argument registered through AddSensitiveRequestArgument, so
 * each test can tell hidden values from kept ones.
 */
using CytaTro.Server.DraroTec;

namespace CytaTro.Tests
{
	public class RequestTests
	{
		/// <summary>
		/// Builds a fresh request for each test, so changes a test makes never reach another test.
		/// </summary>
		private static DraroTecRequest NewRequest()
		{
			var request = new DraroTecRequest
			{
				ManagementModuleID = "Module",
				RequestCommand = "command",
				GatewayPassword = "gateway-secret",
				DestinationPassword = "destination-secret",
				DestinationUsername = "bob"
			};
			// The '<' and '&' check that argument values are escaped in XML and come back
			// unchanged.
			request.RequestArguments.Add("Name", "a < b & c");
			request.RequestArguments.Add("UserPassword", "argument-secret");
			// The key contains "Password" but holds a flag, and the clone test expects its value
			// to stay visible.
			request.RequestArguments.Add("LockdownAllowPasswordsInWebPage", "true");
			// Registering the argument as sensitive puts its key in SensitiveRequestArgumentKeys
			// as well as adding the value.
			request.AddSensitiveRequestArgument("Token", "token-secret");
			return request;
		}

		[Fact]
		public void ToXmlAndFromXml_KeepTheRequestAndStripThePasswords()
		{
			var original = NewRequest();
			// A password spanning two lines checks that no part of it reaches the XML.
			original.GatewayPassword = "gateway-secret\nsecond line";

			var xml = original.ToXml();
			var read = DraroTecRequest.FromXml(xml);

			Assert.DoesNotContain("second line", xml);
			Assert.DoesNotContain("destination-secret", xml);
			Assert.Equal(original.RequestID, read.RequestID);
			Assert.Equal("Module", read.ManagementModuleID);
			// Password fields read back as the fixed text "(stripped_away)", not as empty or null.
			Assert.Equal("(stripped_away)", read.GatewayPassword);
			Assert.Equal("(stripped_away)", read.DestinationPassword);
			Assert.Equal(original.RequestArguments, read.RequestArguments);
			// The sensitive-key list survives the round trip, so a copy made from the XML still
			// knows which arguments to hide.
			Assert.Equal(new[] { "Token" }, read.SensitiveRequestArgumentKeys);
		}

		[Fact]
		public void Clone_CopiesWithANewIdAndSanitizeHidesSecretsOnlyInTheCopy()
		{
			var original = NewRequest();
			original.FailoverHosts = "a;b";
			original.FailoverHostIndex = 1;
			original.ForceDestinationHost = "b";
			original.EndpointAction = "custom";
			original.EndpointVerb = "get";
			original.ClientTimeoutInMs = 5000;

			// An unsanitized clone keeps every value, including passwords and failover settings,
			// but gets a new RequestID.
			var plain = DraroTecRequest.Clone(original);
			var sanitized = DraroTecRequest.Clone(original, sanitize: true);

			Assert.NotEqual(original.RequestID, plain.RequestID);
			Assert.Equal("gateway-secret", plain.GatewayPassword);
			Assert.Equal("token-secret", plain.RequestArguments["Token"]);
			Assert.Equal(("a;b", 1, "b", "custom", "get", 5000), (plain.FailoverHosts, plain.FailoverHostIndex, plain.ForceDestinationHost, plain.EndpointAction, plain.EndpointVerb, plain.ClientTimeoutInMs));

			// Sanitizing replaces both passwords, the password-named argument and the registered
			// sensitive argument with HiddenText. The username, the flag argument and ordinary
			// values stay as they were.
			Assert.Equal(DraroTecRequest.HiddenText, sanitized.GatewayPassword);
			Assert.Equal(DraroTecRequest.HiddenText, sanitized.DestinationPassword);
			Assert.Equal(DraroTecRequest.HiddenText, sanitized.RequestArguments["UserPassword"]);
			Assert.Equal(DraroTecRequest.HiddenText, sanitized.RequestArguments["Token"]);
			Assert.Equal("true", sanitized.RequestArguments["LockdownAllowPasswordsInWebPage"]);
			Assert.Equal("a < b & c", sanitized.RequestArguments["Name"]);
			Assert.Equal("bob", sanitized.DestinationUsername);

			// The original is left untouched, so sanitizing only ever changes the copy.
			Assert.Equal("gateway-secret", original.GatewayPassword);
			Assert.Equal("token-secret", original.RequestArguments["Token"]);
		}

		[Fact]
		public void ToString_HidesSensitiveArgumentsAndTruncatesLongValues()
		{
			var request = NewRequest();
			// Document content is hidden in the text along with passwords and tokens.
			request.RequestArguments.Add("DocumentContent", "document-secret");
			request.RequestArguments.Add("Long", new string('x', 300));

			var text = request.ToString();

			Assert.DoesNotContain("secret", text);
			Assert.Contains("Token: [hidden]", text);
			// Values over 250 characters are cut to 250 and followed by "...".
			Assert.Contains("Long: " + new string('x', 250) + "...", text);
			// ToString only formats the values and leaves the stored arguments unchanged.
			Assert.Equal("token-secret", request.RequestArguments["Token"]);
		}
	}
}
