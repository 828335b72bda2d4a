/*
 * Carries the result of an update check or download to event handlers: the version entry concerned
 * and, for a negative check, whether the user started it.
 */
using System;

namespace CytaTro.UpdateHandling
{
    /// <summary>
    /// gets the information if a new version is available
    /// </summary>
    public class UpdateEventArgs: EventArgs
    {
        public bool IsManualCheck { get; set; }

        /// <summary>
        /// the available information
        /// </summary>
        public RoyalVersionInfo VersionInfo { get; set; }

        public UpdateEventArgs()
        {
        }

        public UpdateEventArgs(RoyalVersionInfo versionInfo)
        {
            VersionInfo = versionInfo;
        }
        
    }
}
