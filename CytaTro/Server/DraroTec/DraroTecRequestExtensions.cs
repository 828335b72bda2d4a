using System.Net;
using System.Net.Sockets;

namespace CytaTro.Server.DraroTec
{
    public static class DraroTecRequestExtensions
    {
        public const string PROTOCOL_HTTPS = "https";
        public const string HEADER_NAME_DRAROTEC_OBJECT_ID = "DraroTecObjectID";

        public const string USER_AGENT_VALUE = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:8.0) Gecko/20100101 Firefox/8.0";
        public const string HEADER_NAME_CONNECTION = "Connection";
        public const string HEADER_NAME_AUTHORIZATION = "Authorization";
        public const string HEADER_NAME_USER_AGENT = "User-Agent";
        public const string HEADER_NAME_CONTENT_TYPE = "Content-Type";
        public const string CONTENT_TYPE_VALUE = "application/x-www-form-urlencoded;charset=UTF-8";
        public const string KEEP_ALIVE_VALUE = "Keep-Alive";

        public static string GetUrl(this DraroTecRequest request, DraroTecHostingConfig hostingConfig)
        {
            string url;
	        IPAddress ip;
	        if (IPAddress.TryParse(request.GatewayHostname, out ip))
	        {
				AddressFamily af = ip.AddressFamily;
		        if (af == AddressFamily.InterNetworkV6)
		        {
			        url = $"{hostingConfig.GetProtocol()}://[{request.GatewayHostname}]:{request.GatewayPort}/{request.EndpointAction}/{request.EndpointVerb}";
		        }
		        else //IPv4
		        {
			        url = $"{hostingConfig.GetProtocol()}://{request.GatewayHostname}:{request.GatewayPort}/{request.EndpointAction}/{request.EndpointVerb}";
				}
	        }
			else //GatewayHostname not an IP so defaulting to straightforward formatting as if it's may be an FQDN.
			{
				// A host that does not parse as an IP address is inserted unchanged, with no
				// brackets or escaping.
				url = $"{hostingConfig.GetProtocol()}://{request.GatewayHostname}:{request.GatewayPort}/{request.EndpointAction}/{request.EndpointVerb}";
			}
			return url;
        }
    }
}
