/*
 * Property identifiers for reading or setting a certificate's key provider info or key context.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum CertificateProperty
    {
        KeyProviderInfo = 2,
        KeyContext = 5
    }
}
