/*
 * Encoding bits, uint to match the unsigned native field; X.509 and PKCS #7 can be combined as
 * bits.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum CertificateEncodingType : uint
    {
        X509AsnEncoding = 0x00000001,
        Pkcs7AsnEncoding = 0x00010000
    }
}
