/*
 * Carries one stored document's IDs, name, content, description and modification time, along with
 * a document-store action. PermissionToModify defaults to true unless it is assigned.
 */
using System;

namespace CytaTro.Server.DraroTec
{
    public class DocStoreEntry
    {
        public Guid DocumentId { get; set; }

        public string DocumentName { get; set; }

        public string DocumentContent { get; set; }

        public string DocumentDescription { get; set; }

        public DateTime LastModified { get; set; }

        public Guid DraroTecId { get; set; }

        public DocStoreAction.Action Action { get; set; }
        public bool PermissionToModify { get; set; } = true;

    }
}
