using System;
using System.Collections.Generic;
using System.Linq;

namespace CytaTro.Server.DraroTec
{
    public class DocStoreEventArgs : EventArgs
    {
        public Guid RequestId { get; set; } = Guid.Empty;

        public DocStoreException Exception { get; set; } = null;

        public List<DocStoreEntry> Documents { get; set; } = new List<DocStoreEntry>();

        public DocStoreAction.Action Action { get; set; }

        public string MfaCode { get; set; }
        public MfaResult MfaResult { get; set; }

        /// <summary>
        /// returned from getDocumentList, represents the version of the DraroTec.
        /// used if the calling app wants to check if server supports new ds actions
        /// </summary>
        public Version DraroTecVersion { get; set; } = null;

        public HashSet<string> DraroTecCapabilities { get; set; } = new HashSet<string>();


        public DocStoreEventArgs() { }

        /// <summary>
        /// A null response gives an empty ID, no version and no capabilities; an unparsable
        /// ServerVersion leaves DraroTecVersion null.
        /// </summary>
        public DocStoreEventArgs(DraroTecResponse response)
        {
            RequestId = response?.RequestID ?? Guid.Empty;
            if (Version.TryParse(response?.ServerVersion, out Version serverVer))
                DraroTecVersion = serverVer;
            DraroTecCapabilities = response?.Capabilities ?? new HashSet<string>();
        }

        public bool SupportsCapability(string capability)
        {
            // A null capability set reads as unsupported rather than throwing.
            return this.DraroTecCapabilities?.Contains(capability) ?? false;
        }

        public DocStoreEntry[] GetDocumentsArray()
        {
            return Documents.ToArray();
        }
    }
}
