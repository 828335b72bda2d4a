using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ValviRex.Ansi.Extensions;

namespace DraroTec.ManagementEndpoint.Module.Script.SessionState;

internal static class SessionManager
{
    /// <summary>
    /// Default WinRM ports, used when the caller passes port 0.
    /// </summary>
    private const int HTTPPort = 5985;
    private const int HTTPSPort = 5986;

    /// <summary>
    /// Parses with the invariant culture so the result does not depend on server locale; "0" is
    /// accepted and later means the scheme default.
    /// </summary>
    internal static int ParsePort(string value)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
        {
            throw new ArgumentException($"The value '{value}' is not an integer", nameof(value));
        }

        ValidatePort(port);

        return port;
    }

    internal static WSManConnectionInfo CreateConnectionInfo(
        string host,
        bool useSSL,
        int port,
        string? certificateThumbprint)
    {
        ValidatePort(port);

        string scheme = useSSL ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
        int connectionPort = port == 0 ? (useSSL ? HTTPSPort : HTTPPort) : port;
        Uri uri = new UriBuilder(scheme, host, connectionPort, "wsman").Uri;

        WSManConnectionInfo connectionInfo = new WSManConnectionInfo(uri);

        // A blank or whitespace-only thumbprint leaves certificate authentication unset; otherwise
        // the thumbprint is trimmed of surrounding spaces.
        if (!string.IsNullOrWhiteSpace(certificateThumbprint))
        {
            connectionInfo.CertificateThumbprint = certificateThumbprint.Trim();
        }

        return connectionInfo;
    }

    /// <summary>
    /// The range is inclusive at both ends, so 0, meaning default, and 65535 both pass.
    /// </summary>
    private static void ValidatePort(int port)
    {
        if (port is < 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), port, "The port value must be between 0 and 65535");
        }
    }
}
