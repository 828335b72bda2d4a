/*
 * Models one available release as read from a version server's XML, and offers static helpers to
 * fetch it, compare it with a running version and format version numbers. GetOnlineVersionInfo
 * takes a request object carrying the URL, proxy and check flags, downloads and deserializes the
 * XML into a new instance, then copies the caller's non-serialized flags onto it; failures are
 * recorded in LastException rather than thrown. IsNewVersionOnline then reads that instance,
 * treating some web errors and a skipped version as no update. Versions are compared as
 * System.Version, while the skip check uses the four parts joined into one long.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using CytaTro.Utils;
using System.Reflection;
using System.Security;
using System.Globalization;

namespace CytaTro.UpdateHandling
{
    // simple instance to check for the newest available version of DradaVik on the version server

    /// <summary>
    /// this is the instance which defines a DradaVik version which is stored in the XML file. By this information a new DradaVik version will be verified
    /// </summary>
    public class RoyalVersionInfo
    {
        #region Properties

        // the major version number of an available version
        public int Major;
        // the minor version number of an available version
        public int Minor;
        // the build version number of an available version
        public int Build;
        // the revision version number of an available version
        public int MinorRevision;

        // the download URL of the full version
        public string DownloadUrl = string.Empty;
        // the download URL of the MSI installer
        public string DownloadUrlMsi = string.Empty;
        // the download URL of the ZIP installer
        public string DownloadUrlZip = string.Empty;

        // the release notes of this version
        public string ReleaseNotes = string.Empty;


        /// <summary>
        /// indicator if the version check was started manually
        /// </summary>
        [XmlIgnore]
        public bool ManualCheck;

        // indicator if this is a beta or release version, this property isn't serialized in the XML
        [XmlIgnore] 
        public bool IsBetaVersion;

        /// <summary>
        /// the full version number which should be skipped
        /// </summary>
        [XmlIgnore] 
        public long VersionToSkip = 0;


        // the URL of the web service which returns the version information as XML
        [XmlIgnore]
        public string VersionInfoDownloadUrl = string.Empty;


        // exception information, if something went wrong
        [XmlIgnore] 
        public Exception LastException;

        #endregion

        #region Network Properties


        /// <summary>
        /// userprofile default proxy configuration including authentication
        /// </summary>
        [XmlIgnore] 
        public WebProxy WebProxyConfiguration;

        #endregion

        #region public static methods

        /// <summary>
        /// fetches the DradaVik version information from the defined URL and returns this result
        /// in case of an error the lastexception instance will be set
        /// </summary>
        /// <param name="versionInfo">version information object with the URL to fetch the XML download</param>
        /// <returns>the fetched version information</returns>
        public static RoyalVersionInfo GetOnlineVersionInfo(RoyalVersionInfo versionInfo
        )
        {
            // Starts as a blank instance so that a failure before deserialization still has an
            // object to carry the error and the flags.
            var result = new RoyalVersionInfo();
            try
            {  
                // Download the XMl versioninfo
                using (var webClient = new WebClient())
                {
                    // Without a configured proxy the WebClient keeps its default proxy settings.
                    if (versionInfo.WebProxyConfiguration != null)
                        webClient.Proxy = versionInfo.WebProxyConfiguration;

                    // Headers.Add with a single "name: value" string splits it into header name
                    // and value; the header asks caches on the way not to serve a stored copy.
                    webClient.Headers.Add("Cache-Control: no-cache");
                    // The hour of the local clock is appended as a query value, so the request URL
                    // changes each hour, e.g. "?r=14" for any check between 14:00 and 14:59.
                    // DownloadString throws WebException on HTTP errors, which the catch below
                    // records.
                    string xmlString = webClient.DownloadString(versionInfo.VersionInfoDownloadUrl + "?r=" +
                                                                DateTime.Now.Hour.ToString());


                    // Convert to XML instance
                    using (var xmlStream = new MemoryStream(StringToUtf8ByteArray(xmlString)))
                    {
                        // By default the serializer expects a root element named after the type;
                        // the [XmlIgnore] fields are never read from the XML and keep their
                        // defaults.
                        var serializer = new XmlSerializer(typeof (RoyalVersionInfo));
                        result = serializer.Deserialize(xmlStream) as RoyalVersionInfo;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only when deserialization produced null is the caller's own object reused to
                // carry the error; otherwise the blank instance from above is kept, so its version
                // parts are all zero.
                if (result == null)
                    result = versionInfo;
                // Errors are stored, not rethrown; IsNewVersionOnline inspects this field for
                // WebException status codes.
                result.LastException = ex;
            }


            // These fields are [XmlIgnore], so they never come from the downloaded XML and must be
            // copied from the request; WebProxyConfiguration is not copied.
            result.IsBetaVersion = versionInfo.IsBetaVersion;
            result.ManualCheck = versionInfo.ManualCheck;
            result.VersionInfoDownloadUrl = versionInfo.VersionInfoDownloadUrl;
            result.VersionToSkip = versionInfo.VersionToSkip;

            return result;
        }


        /// <summary>
        /// compares the online version with the current version
        /// </summary>
        /// <param name="currentVersion">current version of DradaVik (the current version in the process)</param>
        /// <param name="versionInfo">current version of DradaVik online</param>
        /// <returns>true if there is a newer version available</returns>
        public static bool IsNewVersionOnline(Version currentVersion, RoyalVersionInfo versionInfo
        )
        {
            // A missing entry, e.g. when no fetch has filled the cache yet, counts as no update.
            if (versionInfo == null) return false;

            // Only web errors are inspected here; any other exception falls through to the
            // comparison using whatever version parts the object holds.
            var ex = versionInfo.LastException as WebException;
            if (ex != null)
            {
                var response = ex.Response as HttpWebResponse;
                // A 404 counts as no update and the error is cleared, so later readers of
                // LastException do not see it.
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    // File Not Found, we are probably using a special build
                    versionInfo.LastException = null;
                    return false;
                }
            }
            if (ex != null)
            {
                var response = ex.Response as HttpWebResponse;
                // Any other HTTP status from a failed request also means no update, and
                // LastException stays set. A WebException without an HTTP response, such as a name
                // resolution failure, passes both checks.
                if (response != null && response.StatusCode != HttpStatusCode.OK)
                {
                    //There was a communication error with update Server
                    return false;
                }
            }

            // we are skipping this version, don't return anything
            if (versionInfo.VersionToSkip == GetFullAvailableVersion(GetAvailableVersionString(versionInfo)))
            {
                // The skip value is matched against the four parts joined as digits, e.g.
                // 5.1.1200.3 gives "5" + "1" + "1200" + "3" = 5112003; VersionToSkip must hold
                // that same joined number to suppress the release.
                return false;
            }



            var version = new Version(versionInfo.Major, versionInfo.Minor, versionInfo.Build, versionInfo.MinorRevision);
            int compare = version.CompareTo(currentVersion);
            // Equal versions compare as 0 and are not reported as newer.
            if (compare > 0)
            {
                // There is a newer version available
                return true;
            }

            return false;
        }

        public static bool IsBetaVersionNewer(RoyalVersionInfo versionInfo, RoyalVersionInfo betaVersionInfo)
        {
            // Missing information on either side means the stable entry is kept.
            if (versionInfo == null || betaVersionInfo == null ) return false;

            var version = new Version(versionInfo.Major, versionInfo.Minor, versionInfo.Build, versionInfo.MinorRevision);
            var betaVersion = new Version(betaVersionInfo.Major, betaVersionInfo.Minor, betaVersionInfo.Build, betaVersionInfo.MinorRevision);

            // Only a strictly higher beta wins; with equal versions OnUpdateAnswer picks the
            // stable entry.
            int compare = betaVersion.CompareTo(version);
            if (compare > 0)
            {
                // There is a newer version available
                return true;
            }

            return false;
        }

        public static bool IsBetaBuild(RoyalVersionInfo versionInfo)
        {
            // Only the Build part decides whether a release counts as beta.
            return IsBetaBuild(versionInfo.Build);
        }

        /// <summary>
        /// beta builds are always smaller than 1000
        /// </summary>
        /// <param name="buildNumber"></param>
        /// <returns></returns>
        public static bool IsBetaBuild(int buildNumber)
        {
            // Builds 1 to 999 count as beta; 0 and 1000 or more do not, e.g. 5.1.450 is beta and
            // 5.1.1200 is not.
            return (buildNumber > 0 && buildNumber < 1000);
        }

        public static bool IsBetaBuild(string buildNumberAsString)
        {
            int build;
            // NumberStyles.None accepts digits only, so "450" is beta, while " 450", "+450" or
            // "-5" fail to parse and give false.
            return int.TryParse(buildNumberAsString, NumberStyles.None, CultureInfo.InvariantCulture, out build) && IsBetaBuild(build);
        }

        /// <summary>
        /// returns the version string for the entry assembly
        /// </summary>
        /// <returns></returns>
        public static string GetAssemblyVersionString()
        {
            var version = Assembly.GetEntryAssembly().GetName().Version;
            // Joins the entry assembly's four version parts with no separator, the same form as
            // GetAvailableVersionString, e.g. 5.1.1200.3 gives "5112003".
            return "{0}{1}{2}{3}".FormatWith(version.Major, version.Minor, version.Build, version.Revision);
        }


        public static string GetCurrentVersionString()
        {
            var version = Assembly.GetEntryAssembly().GetName().Version;
            // Only three parts joined with dots, e.g. "5.1.1200"; the revision is left out.
            return "{0}.{1}.{2}".FormatWith(version.Major, version.Minor, version.Build);
        }

        /// <summary>
        /// returns the concatenated version numbers of the given version information
        /// </summary>
        public static string GetAvailableVersionString(RoyalVersionInfo versionInfo)
        {
            // Parts are not padded, so the result is only meaningful as a skip key compared with a
            // number built the same way.
            return "{0}{1}{2}{3}".FormatWith(versionInfo.Major, versionInfo.Minor, versionInfo.Build,versionInfo.MinorRevision);
        }

        /// <summary>
        /// returns the display string value of the given version information
        /// </summary>
        /// <param name="versionInfo"></param>
        /// <returns></returns>
        public static string GetVersionDisplayString(RoyalVersionInfo versionInfo)
        {
            var version = new Version(versionInfo.Major, versionInfo.Minor, versionInfo.Build, versionInfo.MinorRevision);
            // The display text comes from VersionDisplayConverter for the four-part version built
            // from the fields.
            return VersionDisplayConverter.Convert(version).DisplayVersion;
        }


        /// <summary>
        /// builds the full version number
        /// </summary>
        /// <param name="versionString"></param>
        /// <returns></returns>
        public static long GetFullAvailableVersion(string versionString)
        {
            // Int64.Parse throws FormatException on an empty or non-numeric string and
            // OverflowException for values above Int64.MaxValue.
            return Int64.Parse(versionString);
        }


        /// <summary>
        /// converts the MSI installer download URL to the ZIP download URL
        /// </summary>
        public static string GetZipDownloadUrl(string downloadUrl)
        {
            // The whole URL is lowercased first so the replacements match regardless of case, e.g.
            // ".../DradaVikInstaller_5.msi" becomes ".../dradavik_5.zip"; every occurrence of
            // either text is replaced.
            return downloadUrl.ToLowerInvariant().Replace("dradavikinstaller_", "dradavik_").Replace(".msi", ".zip");
        }



        #endregion

        #region static helpers for version string handling


        /// <summary>
        /// Translates the XML content string to a byte array for the serializer
        /// </summary>
        /// <param name="pXmlString">The XML string</param>
        /// <returns></returns>
        private static Byte[] StringToUtf8ByteArray(String pXmlString)
        {
            // GetBytes writes no byte-order mark, so the stream starts directly with the XML text.
            var encoding = new UTF8Encoding();
            return encoding.GetBytes(pXmlString);
        }

        #endregion
    }
}
