/*
 * Flags for acquiring a certificate's private key; the only bit limits acquisition to NCrypt keys.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum AcquireCertificateKeyOptions
    {
        None = 0,
        AcquireOnlyNCryptKeys = 0x00040000
    }
}
