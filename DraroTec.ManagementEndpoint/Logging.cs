namespace DraroTec.ManagementEndpoint
{
    /// <summary>
    /// Helper methods for logging
    /// </summary>
    public class Logging
    {
        /// <summary>
        /// Source of DraroTec Management Endpoint
        /// </summary>
        public static string DRAROTEC_LOG_SOURCE = "DraroTec Management Endpoint";

        /// <summary>
        /// Name of log for DraroTec Management Endpoint
        /// </summary>
        public static string DRAROTEC_LOG_LOGNAME = "Application";

        /// <summary>
        /// Category names under which log entries are grouped; changing a value splits entries
        /// already written under the old name.
        /// </summary>
        public static readonly string LOG_DOMAIN_AUTH = "Login";

        public static readonly string LOG_DOMAIN_CONFIG = "Configuration";

        /// <summary>
        /// Plug-in names used to tag log output by subsystem.
        /// </summary>
        public static readonly string LOG_PLUGINNAME_GENERAL = "General";
        
        public static readonly string LOG_PLUGINNAME_MANAGEMENT_MODULES = "Management Modules";

        public static readonly string LOG_PLUGINNAME_SECURE_GATEWAY = "SecureGateway";

        public static readonly string LOG_PLUGINNAME_DOCUMENT_STORE = "DocumentStore";
    }
}
