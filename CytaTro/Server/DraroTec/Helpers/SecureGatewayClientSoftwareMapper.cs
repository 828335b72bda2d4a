using System.Collections.Generic;

namespace CytaTro.Server.DraroTec.Helpers
{
    public class SecureGatewayClientSoftwareMapper
    {
        // Client software constant dictionary mapping server names to client ones
        private static Dictionary<string, string> clientSoftwareMappings;

        /// <summary>
        /// Keys match exactly and case-sensitively, so a product name differing only in case or
        /// spacing passes through unmapped.
        /// </summary>
        static SecureGatewayClientSoftwareMapper()
        {
            clientSoftwareMappings = new Dictionary<string, string>()
            {
                {"Microsoft Azure DevOps", "AzureDevops" },
                { "Jira Core Data Center" , "Jira" },
                { "Remote Desktop Mic-Dev4 Server" , "Windows Server (RDP)" },
                { "ServiceNow ITSM" , "ServiceNow" },
                { "Splunk ITSI" , "Splunk" }
            };
        }

        /// <summary>
        /// Null and empty both give an empty string; names without an entry are returned unchanged.
        /// </summary>
        public static string Map(string clientSoftware)
        {
            // Check for null or empty strings
            if (string.IsNullOrEmpty(clientSoftware))
            {
                return string.Empty;
            }

            // Check if the specified name exists in the dictionary
            if (clientSoftwareMappings.ContainsKey(clientSoftware))
            {
                // Return the corresponding client software if the name is found
                return clientSoftwareMappings[clientSoftware];
            }

            // Return the clientSoftware if the name is not found - this is for backwards compatiblity and to account for any additions we don't support yet
            return clientSoftware;
        }

    }
}
