/*
 * Wraps a native access-token request handle as a read-only value. Each getter reads the request
 * type, authentication URL, scope or req_cnf from native code, the string getters returning
 * copies. The request is answered from managed code by calling ProvideRedirectUrl,
 * SucceedWithToken or Fail.
 */
using System;

using static ValviRex.FreeRDPKit.FreeRDPKit;

namespace ValviRex.FreeRDPKit;

public readonly struct FRDPAccessTokenRequest
{
    internal nint Instance { get; }

    internal FRDPAccessTokenRequest(nint instance)
    {
        // A zero handle is rejected here, so every wrapper built through this constructor carries
        // a nonzero pointer.
        ArgumentOutOfRangeException.ThrowIfZero(instance, nameof(instance));

        Instance = instance;
    }

    unsafe void* Pointer => Instance.ToPointer();

    public unsafe FRDPAccessTokenRequestType RequestType => frdp_access_token_request_type_get(Pointer);

    /// <summary>
    /// The flag crosses to native code as a byte: 1 for true and 0 for false.
    /// </summary>
    public unsafe string? GetAuthenticationUrl(bool enableWebAuthn) => frdp_access_token_request_authentication_url_get_copy(Pointer, (byte)(enableWebAuthn ? 1 : 0));

    public unsafe string? Scope => frdp_access_token_request_scope_get_copy(Pointer);

    public unsafe string? ReqCnf => frdp_access_token_request_req_cnf_get_copy(Pointer);

    public unsafe void ProvideRedirectUrl(string redirectUrl)
    {
        // Null, empty or whitespace-only URLs throw before anything reaches native code.
        ArgumentException.ThrowIfNullOrWhiteSpace(redirectUrl, nameof(redirectUrl));

        frdp_access_token_request_provide_redirect_url(Pointer, redirectUrl);
    }

    public unsafe void SucceedWithToken(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token, nameof(token));

        frdp_access_token_request_succeed_with_token(Pointer, token);
    }

    public unsafe void Fail() => frdp_access_token_request_fail(Pointer);
}
