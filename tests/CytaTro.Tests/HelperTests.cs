/*
 * Exercises helper types through their public entry points and checks their results. It covers
 * document-store filenames that pack a server ID, a document ID and a name into one string, and
 * event args built from a response that has been round-tripped through XML. It also covers DMTF
 * date and interval strings, loopback detection, and the client-software name mapper. Each test
 * builds its inputs inline and shares no state with the others, so any test can run alone.
 */
using System.Net.NetworkInformation;
using CytaTro.Server.DraroTec;
using CytaTro.Server.DraroTec.Helper;
using CytaTro.Server.DraroTec.Helpers;
using CytaTro.Utils;

namespace CytaTro.Tests
{
	public class HelperTests
	{
		[Fact]
		public void DocStoreEncodedFilename_RoundTripsWithoutTheSeparatorOrAUsersPath()
		{
			var server = Guid.NewGuid();
			var document = Guid.NewGuid();

			// The name holds the '|' separator and a '?', and the test expects both to be dropped
			// from the name that is read back. A stray '|' left in the name would otherwise add a
			// fourth field on parsing.
			var filename = new DocStoreEncodedFilename(server, document, "Sites|2024?.rtsz").ToFilename();
			var read = DocStoreEncodedFilename.FromFilename(filename);
			// The third field here is a full Windows path, and only its last segment is expected
			// back as the name. This keeps a user profile path out of DocumentName.
			var fromProfile = DocStoreEncodedFilename.FromFilename($"{server}|{document}|C:\\Users\\bob\\Documents\\Sites.rtsz");

			Assert.True(DocStoreEncodedFilename.IsServerFilename(filename));
			// A plain name without the two leading IDs does not count as a server filename.
			Assert.False(DocStoreEncodedFilename.IsServerFilename("Sites.rtsz"));
			Assert.Equal(server, read.DraroTecID);
			Assert.Equal(document, read.DocumentID);
			Assert.Equal("Sites2024.rtsz", read.DocumentName);
			Assert.Equal("Sites.rtsz", fromProfile.DocumentName);
			Assert.Equal(document, fromProfile.DocumentID);
		}

		[Fact]
		public void DocStoreEventArgs_TakeVersionCapabilitiesAndMfaResultFromAResponse()
		{
			// The metadata rows carry the MFA provider, return code and extra text that
			// GetMfaResult reads back as typed enum values.
			var set = ResponseTests.Set(ResponseTests.Table("Result", new[] { "Name:System.String" }),
				new object[] { SharedUtils.METADATA_MFA_CONFIGURED_PROVIDER, "Duo" },
				new object[] { SharedUtils.METADATA_MFA_RETURN_CODE, "MfaDeny" },
				new object[] { SharedUtils.METADATA_MFA_ADDITIONAL_INFORMATION, "denied on phone" });
			var response = new DraroTecResponse(Guid.NewGuid()) { ServerVersion = "7.2.1" };
			response.Capabilities.Add(Capabilities.DocumentStore);
			response.ServiceResponses.Add(new DraroTecSingleResponse { ResponseData = set });
			// Reading back the XML form means the event args and the MFA lookup see deserialized
			// data, not the objects built above.
			response = DraroTecResponse.FromXml(response.ToXml());

			var args = new DocStoreEventArgs(response) { MfaResult = SharedUtils.GetMfaResult(response.ServiceResponses[0].ResponseData, "Yubikey") };
			// With no metadata table, the provider falls back to the one passed in, and the return
			// code is NotAvailable.
			var withoutMetadata = SharedUtils.GetMfaResult(new RUDataSet(), "Yubikey");

			Assert.Equal(response.RequestID, args.RequestId);
			Assert.Equal(new Version(7, 2, 1), args.DraroTecVersion);
			Assert.True(args.SupportsCapability(Capabilities.DocumentStore));
			Assert.False(args.SupportsCapability(Capabilities.Messaging));
			Assert.Equal(MfaProvider.Duo, args.MfaResult.ConfiguredProvider);
			Assert.Equal(MfaReturnCode.MfaDeny, args.MfaResult.ReturnCode);
			Assert.Equal("denied on phone", args.MfaResult.AdditionalInformation);
			Assert.Equal(MfaProvider.Yubikey, withoutMetadata.ConfiguredProvider);
			Assert.Equal(MfaReturnCode.NotAvailable, withoutMetadata.ReturnCode);
			// A null response gives a null version instead of throwing.
			Assert.Null(new DocStoreEventArgs(null).DraroTecVersion);
		}

		[Fact]
		public void DmtfDateTimeAndInterval_ConvertBothWays()
		{
			// Adding 4560 ticks adds 456 microseconds, so the fraction in the DMTF text becomes
			// .123456. That uses all six fractional digits the format holds.
			var time = new DateTime(2024, 5, 6, 7, 8, 9, 123).AddTicks(4560);

			var dmtf = RoyalManagementDateTimeConverter.ToDmtfDateTime(time);
			var interval = RoyalManagementDateTimeConverter.ToDmtfTimeInterval(new TimeSpan(1, 2, 3, 4, 500));

			// The length 25 is 14 date and time digits, a dot, 6 fraction digits, a sign and a
			// 3-character UTC offset.
			Assert.Equal(25, dmtf.Length);
			Assert.StartsWith("20240506070809.123456", dmtf);
			Assert.Equal(time, RoyalManagementDateTimeConverter.ToDateTime(dmtf));
			// Asterisks in the offset are accepted as unspecified fields.
			Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, 123), RoyalManagementDateTimeConverter.ToDateTime("20240506070809.123000+***"));
			// With every field but hour and minute left as asterisks, the date parts fall back to
			// year, month and day 1 and the seconds to 0.
			Assert.Equal(new DateTime(1, 1, 1, 7, 8, 0), RoyalManagementDateTimeConverter.ToDateTime("********0708**.******+***"));
			// Intervals use 8 digits of days, then hhmmss, then .ffffff, then ":000". So 1 day, 2
			// h, 3 min, 4 s and 500 ms gives 00000001 020304 .500000 :000.
			Assert.Equal("00000001020304.500000:000", interval);
			Assert.Equal(new TimeSpan(1, 2, 3, 4, 500), RoyalManagementDateTimeConverter.ToTimeSpan(interval));
			// A string of the wrong length is rejected.
			Assert.Throws<ArgumentOutOfRangeException>(() => RoyalManagementDateTimeConverter.ToDateTime("20240506070809.12300000000"));
			// An interval with a '+' where the ':' belongs is rejected.
			Assert.Throws<ArgumentOutOfRangeException>(() => RoyalManagementDateTimeConverter.ToTimeSpan("00000001020304.500000+000"));
			// A negative span cannot be written as a DMTF interval.
			Assert.Throws<ArgumentOutOfRangeException>(() => RoyalManagementDateTimeConverter.ToDmtfTimeInterval(TimeSpan.FromSeconds(-1)));
		}

		[Fact]
		public void NetworkHelper_FindsLoopbackAddressesAndLocalDestinations()
		{
			var loopback = NetworkHelper.GetLocalIPv4(NetworkInterfaceType.Loopback);

			Assert.Contains("127.0.0.1", loopback);
			// The names "localhost" and "::1" count as local even with an empty address list.
			Assert.True(NetworkHelper.DestinationIsLocalhost(new List<string>(), "localhost"));
			Assert.True(NetworkHelper.DestinationIsLocalhost(new List<string>(), "::1"));
			// Any address in the passed list also counts as local.
			Assert.True(NetworkHelper.DestinationIsLocalhost(new List<string> { "198.51.100.7" }, "198.51.100.7"));
			Assert.False(NetworkHelper.DestinationIsLocalhost(new List<string>(), "192.0.2.1"));
		}

		[Fact]
		public void SecureGatewayClientSoftwareMapper_MapsKnownNamesAndPassesOthers()
		{
			// A known product name maps to a short form. The lower-case copy on the next line
			// comes back unchanged, so the match depends on case, and null gives an empty string.
			Assert.Equal("Jira", SecureGatewayClientSoftwareMapper.Map("Jira Core Data Center"));
			Assert.Equal("jira core data center", SecureGatewayClientSoftwareMapper.Map("jira core data center"));
			Assert.Equal(string.Empty, SecureGatewayClientSoftwareMapper.Map(null));
		}
	}
}
