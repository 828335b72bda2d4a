/*
 * Wraps a native error code and asks native code for its category, name, message and
 * classification flags on every property read. Nothing is cached.
 */
using System.Diagnostics.CodeAnalysis;

using static ValviRex.FreeRDPKit.FreeRDPKit;

namespace ValviRex.FreeRDPKit;

public readonly struct FRDPError(uint code)
{
    public uint Code { get; } = code;

    public string? Category => frdp_error_category_get_copy(Code);

    public string? Name => frdp_error_name_get_copy(Code);

    public string? Message => frdp_error_message_get_copy(Code);

    /// <summary>
    /// Native flags come back as integers, and any nonzero value maps to true. The other Is
    /// properties follow the same rule.
    /// </summary>
    public bool IsCancelledError => frdp_error_is_cancelled_error_get(Code) != 0;

    public bool IsCertificateDistrustedError => frdp_error_is_certificate_distrusted_error_get(Code) != 0;

    public bool IsAuthenticationError => frdp_error_is_authentication_error_get(Code) != 0;

    public bool IsPotentialSecurityNegotiationError => frdp_error_is_potential_security_negotiation_error_get(Code) != 0;

    public bool IsUserTriggeredDisconnectError => frdp_error_is_user_triggered_disconnect_error_get(Code) != 0;
}
