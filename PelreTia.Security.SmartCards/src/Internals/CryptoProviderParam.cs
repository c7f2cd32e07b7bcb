/*
 * Parameter identifiers for querying or setting a cryptographic provider; the members are not in
 * numeric order, so each value is set explicitly.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Reviewed. Suppression is OK here.")]
    internal enum CryptoProviderParam
    {
        PP_ADMIN_PIN = 31,
        PP_CERTCHAIN = 9,
        PP_USER_CERTSTORE = 42,
        PP_ENUMCONTAINERS = 2,
        PP_SMARTCARD_GUID = 45,
        PP_VERSION = 5
    }
}
