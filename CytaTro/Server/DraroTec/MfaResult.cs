using System;
using CytaTro.Utils;

namespace CytaTro.Server.DraroTec
{
	/// <summary>
	/// The multi-factor authentication outcome a server reports in a response's metadata table.
	/// </summary>
	public class MfaResult
	{
		public MfaProvider ConfiguredProvider { get; set; } = MfaProvider.NotAvailable;

		public MfaReturnCode ReturnCode { get; set; } = MfaReturnCode.NotAvailable;

		public string AdditionalInformation { get; set; }

		/// <summary>
		/// Reads the MFA rows of the set's metadata table. When the server names no configured
		/// provider, the provider type the caller asked for is taken; values that name no known
		/// provider or code stay NotAvailable.
		/// </summary>
		public static MfaResult CreateFromRUDataSet(RUDataSet set, string providerType)
		{
			var result = new MfaResult();
			var hasMetadata = set != null && SharedUtils.GetMetadataTable(set) != null;

			var provider = hasMetadata ? SharedUtils.GetMetaDataTableValue(set, SharedUtils.METADATA_MFA_CONFIGURED_PROVIDER) : null;
			if (Enum.TryParse(string.IsNullOrEmpty(provider) ? providerType : provider, true, out MfaProvider configuredProvider) && Enum.IsDefined(configuredProvider))
			{
				result.ConfiguredProvider = configuredProvider;
			}

			if (hasMetadata)
			{
				if (Enum.TryParse(SharedUtils.GetMetaDataTableValue(set, SharedUtils.METADATA_MFA_RETURN_CODE), true, out MfaReturnCode returnCode) && Enum.IsDefined(returnCode))
				{
					result.ReturnCode = returnCode;
				}
				result.AdditionalInformation = SharedUtils.GetMetaDataTableValue(set, SharedUtils.METADATA_MFA_ADDITIONAL_INFORMATION);
			}

			return result;
		}
	}
}
