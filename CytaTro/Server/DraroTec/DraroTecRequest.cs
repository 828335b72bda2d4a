using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace CytaTro.Server.DraroTec
{
	/// <summary>
	/// Message sent to the management server; the constructor fills every string with empty rather
	/// than null, and a new RequestID is generated per instance.
	/// </summary>
	public class DraroTecRequest
	{

		#region Static Constructors

		/// <summary>
		/// pull in a client ip address
		/// </summary>
		/// <returns></returns>
		private static string GetIP()
		{
			try
			{
				var hostEntry = Dns.GetHostEntry("");
				foreach (var item in hostEntry.AddressList)
				{
					if (item.AddressFamily == AddressFamily.InterNetwork)
					{
						return item.ToString();
					}
				}

			}
			catch (Exception)
			{
			}
			return "?";
		}

		#endregion


		#region Public Constructors
		
		public DraroTecRequest()
		{
            RequestID = Guid.NewGuid();

            GatewayHostname = string.Empty;
            GatewayPort = 0;
			GatewayUsername = string.Empty;
			GatewayPassword = string.Empty;

			DestinationHostnames = string.Empty;
			DestinationUsername = string.Empty;
			DestinationPassword = string.Empty;

            ManagementModuleID = string.Empty;

            RequestCommand = string.Empty;
			RequestArguments = new SerializableDictionary<string,string>();
		    SensitiveRequestArgumentKeys = new List<string>();
			RequestMaxRecords = 0;
			RequestRecordOffset = 0;

			EndpointAction = "managementendpoint";
			EndpointVerb = "post";

			RequestUsername = "[not provided]";
			// Runs a DNS lookup on every construction, including each Clone and deserialization.
			ClientIP = GetIP();

			ContractVersion = 1;

			FailoverHostIndex = 0;
		}
		
        #endregion

        #region Clone Methods

		/// <summary>
		/// Clones the given request and returns it as a new request
		/// <para/>This will randomize the request ID and omit the password values, so it looks new. 
		/// </summary>
		/// <param name="original"></param>
		/// <param name="sanitize"></param>
		/// <returns></returns>
		public static DraroTecRequest Clone(DraroTecRequest original, bool sanitize = false)
		{
			var clone = new DraroTecRequest
            {
				RequestID = Guid.NewGuid(),
				GatewayHostname = original.GatewayHostname,
				GatewayPassword = original.GatewayPassword,
				GatewayPort = original.GatewayPort,
				GatewayUsername = original.GatewayUsername,
				DestinationHostnames = original.DestinationHostnames,
				DestinationPassword = original.DestinationPassword,
				DestinationUsername = original.DestinationUsername,
				ManagementModuleID = original.ManagementModuleID,
				RequestCommand = original.RequestCommand,
				RequestArguments = sanitize ? SanitizeRequestArguments(original.RequestArguments, original.SensitiveRequestArgumentKeys) : original.RequestArguments,
				SensitiveRequestArgumentKeys = original.SensitiveRequestArgumentKeys,
				RequestMaxRecords = original.RequestMaxRecords,
				RequestRecordOffset = original.RequestRecordOffset,
				LocalExecution = original.LocalExecution,
				RequestUsername = original.RequestUsername,
				ClientIP = original.ClientIP,
				ContractVersion = original.ContractVersion,
                FailoverHosts = original.FailoverHosts,
                FailoverHostIndex = original.FailoverHostIndex,
                ForceDestinationHost = original.ForceDestinationHost,
                EndpointAction = original.EndpointAction,
                EndpointVerb = original.EndpointVerb,
                ClientTimeoutInMs = original.ClientTimeoutInMs
			};

			// Overwriting runs after copying so the clone's password fields end up replaced by the
			// OverwriteValue text.
			if (sanitize)
			{
				SharedUtils.OverwriteSensitiveProperties(clone);
			}
			return clone;
		}

        #endregion

        #region Public Methods

		/// <summary>
        /// Adds one argument key-value pair designated as different level of security
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		public void AddSensitiveRequestArgument(string key, string value)
		{
			SensitiveRequestArgumentKeys.Add(key);
			RequestArguments.Add(key, value);
		}
        #endregion

        #region XML Convert

		/// <summary>
		/// Builds a DraroTecRequest from a given XML
		/// </summary>
		/// <param name="xml"></param>
		/// <returns></returns>
		public static DraroTecRequest FromXml(string xml)
		{
		    return SharedUtils.Deserialize<DraroTecRequest>(xml);
		}

		/// <summary>
		/// Returns a XML version of the object, stripping away the passwords
		/// </summary>
		/// <returns></returns>
		public string ToXml()
        {
            var request = SharedUtils.Serialize(this);
            request = Strip(request, nameof(GatewayPassword));
            request = Strip(request, nameof(DestinationPassword));

			return request;
		}
		#endregion

		#region Object Methods
		public override string ToString()
		{
			// Copies first so the live arguments are never altered by sanitizing; a null
			// RequestArguments throws here.
			var sanitizedCopy = new Dictionary<string, string>(RequestArguments);
			var arguments = SanitizeRequestArguments(sanitizedCopy, SensitiveRequestArgumentKeys)
                .Select(pair => $"{pair.Key}: {Truncate(pair.Value, 250)}");

			return new StringBuilder()
                .AppendFormat("{0}: {1} | ", nameof(RequestID), RequestID)
                .AppendFormat("{0}: {1} | ", nameof(ManagementModuleID), ManagementModuleID)
                .AppendFormat("{0}: {1} | ", nameof(RequestCommand), RequestCommand)
                .AppendFormat("{0}: {1} | ", nameof(RequestUsername), RequestUsername)
                .AppendFormat("{0}: {1} | ", nameof(ClientIP), ClientIP)
				.AppendFormat("{0}: {1} | ", nameof(DestinationHostnames), DestinationHostnames)
                .AppendFormat("{0}: {1} | ", nameof(DestinationUsername), DestinationUsername)
                .AppendFormat("{0}: {1} | ", nameof(GatewayUsername), GatewayUsername)
                .AppendFormat("Arguments {{ {0} }}", string.Join(", ", arguments))
                .ToString();
		}

        #endregion

        #region Private Methods

		/// <summary>
		/// Non-greedy match replaces each element's text separately; Singleline lets '.' match
		/// newlines, so an element spanning lines is replaced too.
		/// </summary>
		public static string Strip(string request, string tag)
		{
			var regex = string.Format("<{0}>(.*?)</{0}>", tag);
            var replacement = $"<{tag}>(stripped_away)</{tag}>";

            return Regex.Replace(request, regex, replacement, RegexOptions.Singleline);
		}

		/// <summary>
		/// Hides an argument if its key is listed as sensitive or matches any built-in filter; a
		/// null dictionary gives an empty one and null keys count as none.
		/// </summary>
		public static SerializableDictionary<string, string> SanitizeRequestArguments(Dictionary<string, string> requestArguments, IEnumerable<string> sensitiveArgumentKeys) 
        {
			if (requestArguments == null)
			{
				return new SerializableDictionary<string, string>();
			}

			var arguments = new Dictionary<string, string>(requestArguments);

            var byKeyName = (sensitiveArgumentKeys ?? Enumerable.Empty<string>()).Select(key => new Func<KeyValuePair<string, string>, bool>(pair => pair.Key == key));
            // Union on delegates compares references, so no filter is ever dropped as a duplicate.
            var predicates = byKeyName.Union(RequestArgumentFilters);

            // Keys are collected into a list first because assigning to the dictionary while
            // enumerating it would throw.
            var sensitiveKeys = arguments.Where(pair => predicates.Any(predicate => predicate(pair))).Select(p => p.Key).ToList();
			foreach (var key in sensitiveKeys)
			{
				arguments[key] = HiddenText;
			}
            
            return new SerializableDictionary<string, string>(arguments);
		}

		/// <summary>
		/// Null passes through unchanged; example: "abcdef" with maxChars 3 gives "abc...".
		/// </summary>
		public static string Truncate(string value, int maxChars)
		{
			if (value == null)
			{
				return value;
			}
			if (value.Length > maxChars)
			{
				return value.Substring(0, maxChars) + "...";
			}
			return value;
		}
		#endregion

		#region Public Constants
        
		/// <summary>
		/// Requests built here default to ContractVersion 1, not this value.
		/// </summary>
		public const int AssemblyContractVersion = 2; // newer assemblies must support backwards compatibility, but not forwards compatibility 
		public const string HiddenText = "[hidden]";
		public const string ErrorDetailsHeader = "x-error-details";
        
		#endregion

		#region Private Constants

		/// <summary>
		/// Key "LockdownAllowPasswordsInWebPage" contains "Password" but is excluded so it stays
		/// readable in logs.
		/// </summary>
		private static readonly IEnumerable<Func<KeyValuePair<string, string>, bool>> RequestArgumentFilters = new List<Func<KeyValuePair<string, string>, bool>>
		{
		    pair => pair.Key.IndexOf("Password", StringComparison.InvariantCultureIgnoreCase) > -1 && pair.Key != "LockdownAllowPasswordsInWebPage",
            pair => pair.Key.IndexOf("DocumentContent", StringComparison.InvariantCultureIgnoreCase) > -1,
		    pair => pair.Key == "YubiKey_ApiKey",
		    pair => pair.Key == "YubiKey_Secret"
		};

		/// <summary>
		/// Not used, included just to compile against.
		/// </summary>
        [XmlIgnore]
		public object ServerContext { get; set; }

        /// <summary>
        /// The timeout to use in milliseconds for the http request, default is 60000
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
		public int ClientTimeoutInMs { get; set; } = 60000;

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets or sets the request ID to track response asynchronously.
		/// </summary>
		/// <value>
		/// The request ID to track response asynchronously.
		/// </value>
		public Guid RequestID { get; set; }

		/// <summary>
		/// Gets or sets the gateway hostname.
		/// </summary>
		/// <value>
		/// The gateway hostname.
		/// </value>
        public string GatewayHostname { get; set; }

		/// <summary>
		/// Gets or sets the gateway port.
		/// </summary>
		/// <value>
		/// The gateway port.
		/// </value>
		public int GatewayPort { get; set; }

		/// <summary>
		/// Gets or sets the gateway username.
		/// </summary>
		/// <value>
		/// The gateway username.
		/// </value>
        public string GatewayUsername { get; set; }

		/// <summary>
		/// Gets or sets the gateway password.
		/// </summary>
		/// <value>
		/// The gateway password.
		/// </value>
        [OverwriteValue(HiddenText)]
        public string GatewayPassword { get; set; }

		/// <summary>
		/// Gets or sets the destination hostnames.
		/// </summary>
		/// <value>
		/// The destination hostnames.
		/// </value>
        public string DestinationHostnames { get; set; }

		/// <summary>
		/// Gets or sets the destination username.
		/// </summary>
		/// <value>
		/// The destination username.
		/// </value>
		public string DestinationUsername { get; set; }

		/// <summary>
		/// Gets or sets the destination password.
		/// </summary>
		/// <value>
		/// The destination password.
		/// </value>
        [OverwriteValue(HiddenText)]
        public string DestinationPassword { get; set; }

		/// <summary>
		/// Gets or sets the management module id.
		/// </summary>
		/// <value>
		/// The management module id.
		/// </value>
        public string ManagementModuleID { get; set; }

	    /// <summary>
		/// Gets or sets the managementd module request command.
		/// </summary>
		/// <value>
		/// The managementd module request command.
		/// </value>
        public string RequestCommand { get; set; }

		/// <summary>
		/// Gets or sets the request arguments.
		/// </summary>
		/// <value>
		/// The request arguments.
		/// </value>
        public SerializableDictionary<string, string> RequestArguments { get; set; }

		/// <summary>
		/// A list of keys corresponding to sensitive arguments which must be redacted.
		/// </summary>
		public List<string> SensitiveRequestArgumentKeys { get; set; }

		/// <summary>
		/// Gets or sets the request max records.
		/// </summary>
		/// <value>
		/// The request max records.
		/// </value>
        public long RequestMaxRecords { get; set; }

		/// <summary>
		/// Gets or sets the request record offset.
		/// </summary>
		/// <value>
		/// The request record offset.
		/// </value>
		public long RequestRecordOffset { get; set; }


		/// <summary>
		/// Gets or sets the endpoint action.
		/// </summary>
		/// <value>
		/// The endpoint action.
		/// </value>
        public string EndpointAction { get; set; }

		/// <summary>
		/// Gets or sets the endpoint verb.
		/// </summary>
		/// <value>
		/// The endpoint verb.
		/// </value>
        public string EndpointVerb { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [local execution].
		/// </summary>
		/// <value>
		///   <c>true</c> if [local execution]; otherwise, <c>false</c>.
		/// </value>
		public bool LocalExecution { get; set; }

		/// <summary>
		/// Gets or sets the request username.
		/// </summary>
		/// <value>
		/// The request username.
		/// </value>
        public string RequestUsername { get; set; }

		/// <summary>
		/// Gets or sets the client ip.
		/// </summary>
		/// <value>
		/// The client ip.
		/// </value>
        public string ClientIP { get; set; }

		/// <summary>
		/// Version of this specific message contract between client and server, which allows backwards compatibility. Newer server assemblies support backwards compatibility, but not forwards compatibility. Default value is 1.
		/// </summary>
        public int ContractVersion { get; set; }

		/// <summary>
		/// Used only for the client.  If true, the DraroTecResponse's RequestID will be embedded in any future DraroTecRequest 
		/// to initiate cancellation of the call.
		/// Should be reset to false prior to cancellation.
		/// </summary>
		public bool TrackRunningServerCall { get; set; }

		/// <summary>
		/// Forces all calls going to a given BradeVan operation can forceably be filterd to
		/// one host
		/// </summary>
		public string ForceDestinationHost { get; set; }

		public string FailoverHosts { get; set; }

		public int FailoverHostIndex { get; set; }
        
		#endregion
	}
}
