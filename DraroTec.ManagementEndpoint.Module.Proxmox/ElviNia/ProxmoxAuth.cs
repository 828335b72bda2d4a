/*
 * Holds the credentials for a Proxmox VE API connection in either token or password mode, built
 * through two static factories that check their inputs and set Mode. Internal properties derive
 * the user id and the token header text from the stored fields.
 */
using System;

namespace ElviNia;

public class ProxmoxAuth
{
    public ProxmoxAuthMode Mode { get; set; }
    public string Username { get; set; }
    public string Realm { get; set; }
    public string Password { get; set; }
    public string TokenId { get; set; }
    public string TokenSecret { get; set; }

    /// <summary>
    /// Throws ArgumentNullException when any argument is null or an empty string.
    /// </summary>
    public static ProxmoxAuth WithToken(string username, string realm, string tokenId, string tokenSecret)
    {
        if (string.IsNullOrEmpty(username)) throw new ArgumentNullException(nameof(username));
        if (string.IsNullOrEmpty(realm)) throw new ArgumentNullException(nameof(realm));
        if (string.IsNullOrEmpty(tokenId)) throw new ArgumentNullException(nameof(tokenId));
        if (string.IsNullOrEmpty(tokenSecret)) throw new ArgumentNullException(nameof(tokenSecret));

        return new ProxmoxAuth
        {
            Mode = ProxmoxAuthMode.ApiToken,
            Username = username,
            Realm = realm,
            TokenId = tokenId,
            TokenSecret = tokenSecret
        };
    }

    /// <summary>
    /// The password itself is not checked: null becomes an empty string.
    /// </summary>
    public static ProxmoxAuth WithPassword(string username, string realm, string password)
    {
        if (string.IsNullOrEmpty(username)) throw new ArgumentNullException(nameof(username));
        if (string.IsNullOrEmpty(realm)) throw new ArgumentNullException(nameof(realm));

        return new ProxmoxAuth
        {
            Mode = ProxmoxAuthMode.UsernamePassword,
            Username = username,
            Realm = realm,
            Password = password ?? string.Empty
        };
    }

    /// <summary>
    /// For example, Username "root" and Realm "pam" give "root@pam".
    /// </summary>
    internal string PveUserId => $"{Username}@{Realm}";

    /// <summary>
    /// With that user, TokenId "t1" and TokenSecret "s", this gives "PVEAPIToken=root@pam!t1=s". On
    /// an instance from WithPassword, the token fields are null and format as empty text.
    /// </summary>
    internal string TokenHeaderValue =>
        $"PVEAPIToken={PveUserId}!{TokenId}={TokenSecret}";
}
