/*
 * Coordinates update checks and installer downloads and reports each outcome through events.
 * CheckForUpdate fetches stable and optionally beta version information on background tasks,
 * caches each in its own property, and once all fetches end decides which event to raise by
 * comparing the cached entries with the running version. StartUpdateDownload fetches the MSI of
 * the chosen entry into the temp folder under a temporary name, reports progress, and on
 * completion renames it to its final name. DownloadProgress doubles as a state flag: -1 means no
 * download is active. Events may be raised on worker threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using CytaTro.Utils;

namespace CytaTro.UpdateHandling
{
    public class UpdateManager
    {
        /// <summary>
        /// Raised with the newer of the cached stable and beta entries; the entry's ManualCheck
        /// tells whether the user asked for the check.
        /// </summary>
        public event EventHandler<UpdateEventArgs> UpdateAvailable;
        /// <summary>
        /// Raised when neither entry is newer, which includes failed fetches; IsManualCheck is set
        /// on its arguments.
        /// </summary>
        public event EventHandler<UpdateEventArgs> UpdateNotAvailable;
        /// <summary>
        /// Raised after the asynchronous transfer has been started, and also after a start failure
        /// that UpdateDownloadFinished already reported.
        /// </summary>
        public event EventHandler<UpdateEventArgs> UpdateDownloadStarted;
        public event EventHandler<UpdateEventArgs> UpdateDownloadProgress;
        /// <summary>
        /// Raised only once the file has its final name; DownloadFileLocation then points to it.
        /// </summary>
        public event EventHandler<UpdateEventArgs> UpdateDownloadCompleted;
        /// <summary>
        /// Raised for a failed start, a cancelled or failed transfer, or a failed rename;
        /// LastException on the entry holds the error, or null after a cancel.
        /// </summary>
        public event EventHandler<UpdateEventArgs> UpdateDownloadFinished;

        /// <summary>
        /// for now only one update dialog can be opened
        /// </summary>
        public bool UpdateDialogIsOpen { get; set; }

        /// <summary>
        /// the downloaded filename which was downloaded in this case this is always a MSI downloader
        /// </summary>
        public string DownloadFileLocation { get; set; }
        /// <summary>
        /// current progress of the installer, how many percent
        /// </summary>
        public int DownloadProgress { get; set; }
        /// <summary>
        /// currently downloaded version information
        /// </summary>
        public RoyalVersionInfo DownloadVersionInfo { get; set; }

        /// <summary>
        /// current online version info to update
        /// </summary>
        public RoyalVersionInfo CurrentOnlineVersionInfo { get; set; }
        /// <summary>
        /// current online version info to update - beta version
        /// </summary>
        public RoyalVersionInfo CurrentOnlineBetaVersionInfo { get; set; }


        /// <summary>
        /// Set by Download and used by CancelUpdateDownload and DownloadCompleted; being a single
        /// field, it tracks only one download at a time.
        /// </summary>
        private WebClient _webClient;
        /// <summary>
        /// Roots already answered by the path-based CheckForUpdate; entries are never removed, not
        /// even by Reset.
        /// </summary>
        private readonly List<string> _fetchedUrls = new List<string>();
        /// <summary>
        /// Constructor-wide beta switch, combined with the per-call flag by OR.
        /// </summary>
        private readonly bool _includeBetaVersion;
        private readonly string _versionServerUrl;
        private readonly string _betaVersionServerUrl;
        private readonly Version _currentVersion;



        /// <summary>
        /// Null server URLs become empty strings, so a fetch fails inside GetOnlineVersionInfo and
        /// lands in LastException instead of throwing here.
        /// </summary>
        public UpdateManager(Version currentVersion, string versionServerUrl, string betaVersionServerUrl, bool includeBetaVersion = false)
        {
            _currentVersion = currentVersion;
            _includeBetaVersion = includeBetaVersion;
            _versionServerUrl = versionServerUrl ?? string.Empty;
            _betaVersionServerUrl = betaVersionServerUrl ?? string.Empty;

            // -1 marks that no download is running; StartUpdateDownload sets it to 0.
            DownloadProgress = -1;
            DownloadFileLocation = string.Empty;
        }

        /// <summary>
        /// fetches the online version
        /// </summary>
        /// <param name="isManualCheck"></param>
        /// <param name="includeBetaVersion"></param>
        /// <param name="versionToSkip"></param>
        /// <param name="webProxy">proxy webserver to request a webserver</param>
        /// <param name="fireUpdateAnswerEvent"></param>
        public void CheckForUpdate(bool isManualCheck,bool includeBetaVersion, long versionToSkip, WebProxy webProxy = null, bool fireUpdateAnswerEvent = true)
        {
             // Returns as soon as the tasks are started; results arrive only through the cached
             // properties and the events raised later.
             List<Task> tasks = new List<Task>();
            var rglobalDradaVikTask1 = Task.Factory.StartNew(() => {

                var vi = new RoyalVersionInfo
                {
                    ManualCheck = isManualCheck, 
                    IsBetaVersion = false,
                    VersionToSkip = versionToSkip,
                    WebProxyConfiguration = webProxy,
                    VersionInfoDownloadUrl = _versionServerUrl
                }; 
                // Each task writes its own property, so the stable and beta fetches run side by
                // side without sharing state.
                CacheDradaVikInfo(vi);
            });
            tasks.Add(rglobalDradaVikTask1);

            // Beta is fetched when either this call or the constructor asks for it.
            if (includeBetaVersion || _includeBetaVersion)
            {
                var rglobalDradaVikTask2 = Task.Factory.StartNew(() =>
                {
                    var vi = new RoyalVersionInfo
                    {
                        ManualCheck = isManualCheck,
                        IsBetaVersion = true,
                        VersionToSkip = versionToSkip,
                        WebProxyConfiguration = webProxy,
                        VersionInfoDownloadUrl = _betaVersionServerUrl
                    };
                    CacheDradaVikBetaInfo(vi);
                });
                tasks.Add(rglobalDradaVikTask2);

            }

            // With fireUpdateAnswerEvent false the caches are refreshed and no event is raised.
            if (fireUpdateAnswerEvent)
            {
                // ContinueWhenAll runs after every task ends, faulted or not, so the answer always
                // runs and reads whatever each cache holds, possibly an entry carrying
                // LastException.
                Task.Factory.ContinueWhenAll(tasks.ToArray(), task
                    => OnUpdateAnswer(_currentVersion, includeBetaVersion || _includeBetaVersion, isManualCheck));
            }
        }

        /// <summary>
        /// Raises the answer from the entries already cached without fetching anything;
        /// fileRootPath only serves to answer once per root, and beta is never considered.
        /// </summary>
        public void CheckForUpdate(string fileRootPath,string currentVersionString,bool isManualCheck)
        {
            fileRootPath = fileRootPath.EnsureTrailingSlash();
            // Ensure that no local url will be fetch twice.
            if (_fetchedUrls.Contains(fileRootPath)) return;
            // Recorded before answering, so a second call with the same root returns at once even
            // if this one throws.
            _fetchedUrls.Add(fileRootPath);

            // Version.Parse throws on malformed text such as "5" or "5.x".
            Version currentVersion = Version.Parse(currentVersionString);
            OnUpdateAnswer(currentVersion, false, isManualCheck);
        }
        
        /// <summary>
        /// resets the cached online version information, so everything can be done with the new version check
        /// </summary>
        public void Reset()
        {
            // Cleared entries make IsNewVersionOnline return false until the next fetch fills
            // them.
            CurrentOnlineBetaVersionInfo = null;
            CurrentOnlineVersionInfo = null;
        }

        /// <summary>
        /// Fetches and caches the new version information.
        /// </summary>
        /// <param name="versionInfo">version information with the URL to fetch</param>
        private void CacheDradaVikInfo(RoyalVersionInfo versionInfo)
        {
            // Assigned only after the fetch returns, so readers see either the old entry or the
            // complete new one.
            CurrentOnlineVersionInfo = RoyalVersionInfo.GetOnlineVersionInfo(versionInfo);
        }

        /// <summary>
        /// Fetches and caches the new beta version information.
        /// </summary>
        /// <param name="versionInfo">version information with the URL to fetch</param>
        private void CacheDradaVikBetaInfo(RoyalVersionInfo versionInfo)
        {
            CurrentOnlineBetaVersionInfo = RoyalVersionInfo.GetOnlineVersionInfo(versionInfo);
        }

        /// <summary>
        /// Both entries are read from the cache, so this must run after the fetches that fill them.
        /// </summary>
        private void OnUpdateAnswer(Version currentVersion, bool includeBetaVersion, bool isManualCheck)
        {
            var isBetaNewer = false;
            // Without beta, isBetaNewer stays false and a beta entry cached by an earlier check is
            // ignored.
            if (includeBetaVersion)
            {
                isBetaNewer = RoyalVersionInfo.IsNewVersionOnline(currentVersion, CurrentOnlineBetaVersionInfo);
            }

            bool isNewer = RoyalVersionInfo.IsNewVersionOnline(currentVersion, CurrentOnlineVersionInfo);
            if (isNewer && isBetaNewer)
            {
                // With no handler attached the answer is dropped.
                if (UpdateAvailable == null) return;

                UpdateAvailable(this,
                                new UpdateEventArgs
                                    {
                                        VersionInfo = 
                                            RoyalVersionInfo.IsBetaVersionNewer(CurrentOnlineVersionInfo, CurrentOnlineBetaVersionInfo) 
                                            ? CurrentOnlineBetaVersionInfo : CurrentOnlineVersionInfo
                                    });
            }
            else if (isNewer)
            {
                if (UpdateAvailable == null) return;
                UpdateAvailable(this, new UpdateEventArgs {VersionInfo = CurrentOnlineVersionInfo});
            }
            else if (isBetaNewer)
            {
                if (UpdateAvailable == null) return;
                UpdateAvailable(this, new UpdateEventArgs {VersionInfo = CurrentOnlineBetaVersionInfo});
            }
            else
            {
                if (UpdateNotAvailable == null) return;
                // IsManualCheck is set only here, since there is no entry whose ManualCheck a
                // handler could read.
                var args = new UpdateEventArgs();
                args.IsManualCheck = isManualCheck;

                UpdateNotAvailable(this,args);
            }
        }


        /// <summary>
        /// starts the download process
        /// </summary>
        /// <param name="versionInfo"></param>
        public void StartUpdateDownload(RoyalVersionInfo versionInfo)
        {
            // Progress 0 re-enables the progress reports that the constructor or
            // CancelUpdateDownload switched off with -1.
            DownloadProgress = 0;
            DownloadFileLocation = string.Empty;

            DownloadVersionInfo = versionInfo;
            // Download only starts the transfer, so the Started event below follows the start, not
            // the end; a start failure raises UpdateDownloadFinished before it.
            Download();

            if (UpdateDownloadStarted == null) return;
            UpdateDownloadStarted(this, new UpdateEventArgs { VersionInfo = versionInfo });
        }

        /// <summary>
        /// cancels the download progress
        /// </summary>
        public void CancelUpdateDownload()
        {
            // Setting -1 first makes DownloadProgressChanged ignore reports that still arrive;
            // CancelAsync then ends in DownloadCompleted with Cancelled set.
            DownloadFileLocation = string.Empty;
            DownloadProgress = -1;
            if (_webClient == null) return;
            _webClient.CancelAsync();
        }

        /// <summary>
        /// removes all existing DradaVik temp update files
        /// </summary>
        public void CleanupDradaVikInstaller()
        {
            try
            {
                // Only files named "__u*.tmp" inside the DradaVik.Installer subfolder of the temp
                // path are removed; a missing folder makes GetFiles throw, which the outer catch
                // absorbs.
                var installDir = Path.Combine(Path.GetTempPath(), "DradaVik.Installer");
                foreach (var updateFile in Directory.GetFiles(installDir, "__u*.tmp"))
                {
                    try
                    {
                        // A file that cannot be deleted, e.g. one still in use, is skipped so the
                        // rest are still tried.
                        File.Delete(updateFile);
                    }
                    catch
                    {
                        // continue removing
                    }
                }
            }
            catch
            {
                // something went wrong while removing
            }
        }

        public void CleanupDraroTecInstaller()
        {
            try
            {
                // Searches the temp folder itself, not a subfolder, for "__DraroTecInstaller*.tmp"
                // files; every error is ignored.
                string serverInstallerDir = Path.GetTempPath();
                if (string.IsNullOrEmpty(serverInstallerDir)) return;
                if (Directory.Exists(serverInstallerDir) == false) return;
                foreach (string updateFile in Directory.GetFiles(serverInstallerDir, "__DraroTecInstaller*.tmp"))
                {
                    try
                    {
                        File.Delete(updateFile);
                    }
                    catch {}
                }
            }
            catch {}
        }


        #region private downloader routines

        private void Download()
        {
            using (_webClient = new WebClient())
            {
                // Handlers are attached before the transfer starts so no progress or completion
                // event is missed; DownloadCompleted detaches them.
                _webClient.DownloadFileCompleted += DownloadCompleted;
                _webClient.DownloadProgressChanged += DownloadProgressChanged;

                try
                {
                    Uri url = new Uri(DownloadVersionInfo.DownloadUrlMsi);
                    // The target is the last path segment of the MSI URL inside the temp folder,
                    // e.g. ".../__u51.msi" gives "__u51.msi" there.
                    string fileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.AbsolutePath));
                    // ReplaceOnce inserts "_tmp" before the first "__u", searched in the whole
                    // path, so the transfer writes "_tmp__u51.msi" and the final name appears only
                    // after DownloadCompleted renames it.
                    fileName = fileName.ReplaceOnce("__u", "_tmp__u");
                    _webClient.DownloadFileAsync(url, fileName);
                    // Holds the temporary name while downloading; DownloadCompleted replaces it
                    // with the final name or clears it.
                    DownloadFileLocation = fileName;
                }
                catch (Exception ex)
                {
                    // Reached e.g. when the MSI URL is empty or not absolute, which makes the Uri
                    // constructor throw.
                    DownloadVersionInfo.LastException = ex;
                    if (UpdateDownloadFinished == null) return;
                    UpdateDownloadFinished(this, new UpdateEventArgs { VersionInfo = DownloadVersionInfo });
                }
            }
        }
        private void  DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // -1 means cancelled or not started; late reports then leave the value unchanged and
            // raise no event.
            if (DownloadProgress == -1) return;

            // ProgressPercentage runs from 0 to 100 as the WebClient reports it.
            DownloadProgress = e.ProgressPercentage;

            if (UpdateDownloadProgress == null) return;
            UpdateDownloadProgress(this, new UpdateEventArgs { VersionInfo = DownloadVersionInfo });
        }

        /// <summary>
        /// Runs once per transfer: detach handlers, end on cancel or error, otherwise rename the
        /// temporary file to its final name.
        /// </summary>
        private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (_webClient != null)
            {
                _webClient.DownloadFileCompleted -= DownloadCompleted;
                _webClient.DownloadProgressChanged -= DownloadProgressChanged;
            }
            if (DownloadVersionInfo == null) return;
            // A cancelled or failed download ends here; a failure keeps its error.
            if (e.Cancelled || e.Error != null)
            {
                DownloadVersionInfo.LastException = e.Cancelled ? null : e.Error;
                DownloadFileLocation = string.Empty;
                if (UpdateDownloadFinished != null)
                    UpdateDownloadFinished(this, new UpdateEventArgs { VersionInfo = DownloadVersionInfo });
                // Clearing DownloadVersionInfo makes any further completion callback return early
                // at the null check.
                DownloadVersionInfo = null;
                return;
            }
            // Rebuilds the same final and temporary names as Download; both places must build them
            // identically or the rename misses the file.
            Uri url = new Uri(DownloadVersionInfo.DownloadUrlMsi);
            string fileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.AbsolutePath));
            string copyFilename = fileName.ReplaceOnce("__u", "_tmp__u");

            try
            {
                // File.Move fails when the target exists, so an older file with the final name is
                // deleted first.
                if (File.Exists(fileName))
                    File.Delete(fileName);

                File.Move(copyFilename, fileName);
            }
            catch (Exception ex)
            {
                // A failed delete or rename, e.g. because an older installer is locked, is
                // reported like a failed download.
                DownloadVersionInfo.LastException = ex;
                DownloadFileLocation = string.Empty;
                if (UpdateDownloadFinished != null)
                    UpdateDownloadFinished(this, new UpdateEventArgs { VersionInfo = DownloadVersionInfo });
                DownloadVersionInfo = null;
                return;
            }

            // DownloadVersionInfo stays set on success, unlike the failure paths, so handlers can
            // still read the entry.
            DownloadFileLocation = fileName;

            DownloadVersionInfo.LastException = null;
            if (UpdateDownloadCompleted == null) return;
            UpdateDownloadCompleted(this, new UpdateEventArgs { VersionInfo = DownloadVersionInfo });
        }


        #endregion

    }

}
