using System.Text.Json;

namespace DradaVik.FreeRDP.Shared;

/// <summary>
/// Decides which credential prompts of the engine go to the parent. A gateway reached with an
/// access token (an ARM gateway: the options carry gatewayAccessToken) and a session signed in with
/// Entra (an access-token request) need no password, so those prompts are refused at once.
/// </summary>
public static class GatewayAuthenticationPolicy
{
    public static bool UsesTokenAuthentication(string optionsJson)
    {
        using JsonDocument document = JsonDocument.Parse(optionsJson);
        return document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty("gatewayAccessToken", out JsonElement token)
            && token.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(token.GetString());
    }

    public static bool ShouldForwardCredentialRequest(bool entraAuthenticationEnabled, bool armGatewayEnabled, FreeRdpAuthenticationKind authenticationKind)
    {
        return authenticationKind switch
        {
            FreeRdpAuthenticationKind.Gateway => !armGatewayEnabled,
            FreeRdpAuthenticationKind.Credentials => !entraAuthenticationEnabled,
            _ => true,
        };
    }
}

/// <summary>
/// The access-token requests the parent can answer with a browser sign-in: Entra ID (0) and
/// Azure Virtual Desktop (1), the engine's request type numbers.
/// </summary>
public static class AccessTokenRequestPolicy
{
    public static bool IsSupported(int requestType)
    {
        return requestType is 0 or 1;
    }
}

public static class AccessTokenResponseValidation
{
    /// <summary>
    /// True only for a successful reply that carries an absolute redirect address (sign-in pages
    /// may redirect to a non-http scheme, so any scheme is taken; a local path, which Unix reads
    /// as an absolute file address, is not).
    /// </summary>
    public static bool TryGetRedirectUrl(AccessTokenResponse? response, out string redirectUrl)
    {
        redirectUrl = string.Empty;
        if (response is null
            || response.Status != AccessTokenResponseStatus.Succeeded
            || !Uri.TryCreate(response.RedirectUrl, UriKind.Absolute, out Uri? uri)
            || uri.IsFile)
        {
            return false;
        }

        redirectUrl = response.RedirectUrl!;
        return true;
    }
}
