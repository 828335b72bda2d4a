/*
 * Checks, by example, the rules the session asks before it forwards a prompt or accepts a sign-in
 * reply. A gateway counts as token-authenticated only when its options JSON has a non-empty
 * gatewayAccessToken, and the forwarding rule is checked for gateway, credentials and smart-card
 * prompts. A redirect is accepted only when the reply succeeded and its URL is absolute.
 */
using DradaVik.FreeRDP.Shared;

namespace FreeRDP.Worker.Tests;

/// <summary>
/// The rules the session asks before it forwards a prompt or takes a sign-in reply.
/// </summary>
public sealed class PolicyTests
{
    [Fact]
    public void TokenGatewaysAndEntraSignInsTakeNoPasswordPromptAndOnlyASuccessfulRedirectCounts()
    {
        Assert.True(GatewayAuthenticationPolicy.UsesTokenAuthentication("""{"gatewayAccessToken":"token"}"""));
        // An empty token with a username still counts as password authentication.
        Assert.False(GatewayAuthenticationPolicy.UsesTokenAuthentication("""{"gatewayAccessToken":"","gatewayUsername":"user"}"""));

        // With a false first flag a gateway prompt is not forwarded; with a true first flag and a
        // false second, a gateway prompt is forwarded but a credentials prompt is not.
        Assert.False(GatewayAuthenticationPolicy.ShouldForwardCredentialRequest(false, true, FreeRdpAuthenticationKind.Gateway));
        Assert.True(GatewayAuthenticationPolicy.ShouldForwardCredentialRequest(true, false, FreeRdpAuthenticationKind.Gateway));
        Assert.False(GatewayAuthenticationPolicy.ShouldForwardCredentialRequest(true, false, FreeRdpAuthenticationKind.Credentials));
        Assert.True(GatewayAuthenticationPolicy.ShouldForwardCredentialRequest(true, true, FreeRdpAuthenticationKind.SmartCard));

        // An absolute URL with a custom scheme passes when the status is Succeeded, and it is
        // returned unchanged.
        Assert.True(AccessTokenResponseValidation.TryGetRedirectUrl(new AccessTokenResponse { Status = AccessTokenResponseStatus.Succeeded, RedirectUrl = "ms-appx-web://broker/?code=1" }, out string redirectUrl));
        Assert.Equal("ms-appx-web://broker/?code=1", redirectUrl);
        // A cancelled reply fails even with an absolute URL.
        Assert.False(AccessTokenResponseValidation.TryGetRedirectUrl(new AccessTokenResponse { Status = AccessTokenResponseStatus.Cancelled, RedirectUrl = "https://example.test/?code=1" }, out _));
        // A relative URL fails even when the status is Succeeded.
        Assert.False(AccessTokenResponseValidation.TryGetRedirectUrl(new AccessTokenResponse { Status = AccessTokenResponseStatus.Succeeded, RedirectUrl = "/relative?code=1" }, out _));
        // A null reply is rejected rather than throwing.
        Assert.False(AccessTokenResponseValidation.TryGetRedirectUrl(null, out _));
    }
}
