/*
 * Copies one native smart card certificate record into eight managed strings, so the values no
 * longer depend on the native memory once the constructor returns; only code in this assembly can
 * build one, from a pointer to the interop struct.
 */
using System.Runtime.InteropServices;

namespace ValviRex.FreeRDPKit;

/// <summary>
/// A certificate found on a smart card, copied from native memory when the library asks which one
/// to use.
/// </summary>
public sealed class FRDPSmartCardCertificate
{
    public string? Identifier { get; }

    public string? ContainerName { get; }

    public string? CertificateReader { get; }

    public string? CertificateUser { get; }

    public string? CertificateDomain { get; }

    public string? CertificateSubject { get; }

    public string? CertificateIssuer { get; }

    public string? CertificateUpn { get; }

    internal unsafe FRDPSmartCardCertificate(FreeRDPKit.frdp_smart_card_certificate* certificate)
    {
        // Each field is decoded as null-terminated UTF-8; a null field pointer gives a null
        // property rather than an empty string, which is why every property is nullable.
        Identifier = Marshal.PtrToStringUTF8((nint)certificate->identifier);
        ContainerName = Marshal.PtrToStringUTF8((nint)certificate->container_name);
        CertificateReader = Marshal.PtrToStringUTF8((nint)certificate->reader);
        CertificateUser = Marshal.PtrToStringUTF8((nint)certificate->user);
        CertificateDomain = Marshal.PtrToStringUTF8((nint)certificate->domain);
        CertificateSubject = Marshal.PtrToStringUTF8((nint)certificate->subject);
        CertificateIssuer = Marshal.PtrToStringUTF8((nint)certificate->issuer);
        CertificateUpn = Marshal.PtrToStringUTF8((nint)certificate->upn);
    }
}
