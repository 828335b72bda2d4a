/*
 * Exception for document-store failures, with an optional flag marking the message as information.
 * No constructor sets Action, so it stays Unknown unless it is assigned.
 */
using System;

namespace CytaTro.Server.DraroTec
{
    public class DocStoreException : Exception
    {
        public DocStoreException(string message)
            : base(message)
        { }

        public DocStoreException(string message, bool isInfo)
            : base(message)
        { IsInformation = isInfo; }

        public DocStoreException(string message, bool isInfo, Exception inner)
            : base(message, inner)
        { IsInformation = isInfo; }

        public bool IsInformation { get; set; }

        public DocStoreAction.Action Action { get; set; }
    }
}
