/*
 * Builds an authenticated ProxmoxClient from a DraroTecRequest, taking the host from the request
 * and defaulting the scheme and port to https and 8006. BuildAuth parses the credentials into
 * either password mode or API-token mode. Only password mode performs a blocking login. Callers
 * own the returned client and release it through Logout.
 */
using System;
using CytaTro.Server.DraroTec;
using ElviNia;
using ElviNia.Dto;

namespace DraroTec.ManagementEndpoint.Module.Proxmox
{
    public class ProxmoxConnectionManager
    {
        public static ProxmoxClient ConnectAndLogin(string? serviceUrlScheme, int apiPort, DraroTecRequest request, bool ignoreCertificateErrors)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            string hostname = request.DestinationHostnames;
            if (string.IsNullOrWhiteSpace(hostname))
            {
                throw new ProxmoxApiException("Missing command id.");
            }
            if (string.IsNullOrWhiteSpace(serviceUrlScheme))
            {
                serviceUrlScheme = "https";
            }
            if (apiPort <= 0)
            {
                apiPort = 8006;
            }
            // The password is looked up in RequestArguments under the key "DestinationPassword",
            // and request.DestinationPassword is used only when that key is absent.
            ProxmoxAuth proxmoxAuth = BuildAuth(request.DestinationUsername, request.RequestArguments.GetValueOrDefault(nameof(request.DestinationPassword), request.DestinationPassword));
            string baseUrl = $"{serviceUrlScheme}://{hostname}:{apiPort}";
            ProxmoxClient proxmoxClient = new ProxmoxClient(baseUrl, proxmoxAuth, ignoreCertificateErrors, null);
            if (proxmoxAuth.Mode == ProxmoxAuthMode.UsernamePassword)
            {
                try
                {
                    proxmoxClient.LoginAsync().GetAwaiter().GetResult();
                }
                catch
                {
                    // Logging out before rethrowing keeps a failed login from leaving the client
                    // open, and throw preserves the original stack trace.
                    ProxmoxClient.Logout(proxmoxClient);
                    throw;
                }
            }
            return proxmoxClient;
        }

        public static ProxmoxAuth BuildAuth(string? user, string? password)
        {
            string trimmedUser = (user ?? string.Empty).Trim();
            password = password ?? string.Empty;
            string userWithRealm = trimmedUser;
            string? tokenId = null;
            // The user string has the form user@realm!tokenid. For example, "admin@pve!ci" gives
            // userName admin, realm pve and tokenId ci, while "admin" alone gives realm pam and no
            // token.
            int tokenSeparator = trimmedUser.IndexOf('!');
            if (tokenSeparator >= 0)
            {
                userWithRealm = trimmedUser.Substring(0, tokenSeparator).Trim();
                tokenId = trimmedUser.Substring(tokenSeparator + 1).Trim();
            }
            string? userName = userWithRealm;
            string? realm = null;
            int realmSeparator = userWithRealm.IndexOf('@');
            if (realmSeparator >= 0)
            {
                userName = userWithRealm.Substring(0, realmSeparator).Trim();
                realm = userWithRealm.Substring(realmSeparator + 1).Trim();
            }
            string? effectiveRealm = ((!string.IsNullOrWhiteSpace(realm)) ? realm : "pam");
            bool useToken = !string.IsNullOrWhiteSpace(tokenId);
            if (useToken)
            {
                // In token mode the password is the token secret, so it is trimmed and must be
                // non-blank, while the user name is not checked.
                password = password.Trim();
                if (string.IsNullOrWhiteSpace(password))
                {
                    throw new ProxmoxApiException("Password are required when login.");
                }
                return ProxmoxAuth.WithToken(userName, effectiveRealm, tokenId, password);
            }
            // In password mode the user name must be non-blank, but the password is neither
            // trimmed nor required.
            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ProxmoxApiException("User and password are required when login.");
            }
            return ProxmoxAuth.WithPassword(userName, effectiveRealm, password);
        }
        public static void Logout(ProxmoxClient? client)
        {
            if (client != null)
            {
                ProxmoxClient.Logout(client);
            }
        }
    }
}
