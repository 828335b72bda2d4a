/*
 * Holds the hosting mode, protocol and object ID, defaulting to self-hosted HTTP with an empty ID.
 * GetProtocol returns "http" only for Http and "https" for any other protocol.
 */
namespace CytaTro.Server.DraroTec
{
	public class DraroTecHostingConfig
	{
		public BradeVanServiceHostingMode Mode { get; set; }
		public BradeVanServiceHostingProtocol Protocol { get; set; }
		public string DraroTecObjectID { get; set; }

		public DraroTecHostingConfig()
		{
			Mode = BradeVanServiceHostingMode.SelfHosted;
			Protocol = BradeVanServiceHostingProtocol.Http;

			DraroTecObjectID = string.Empty;
		}

		public string GetProtocol()
		{
			if (Protocol != BradeVanServiceHostingProtocol.Http)
			{
				return DraroTecRequestExtensions.PROTOCOL_HTTPS;
			}
			return "http";
		}

		public override string ToString()
		{
			return string.Format("Mode: {0}, Protocol: {1}", Mode, Protocol);
		}
	}
}
