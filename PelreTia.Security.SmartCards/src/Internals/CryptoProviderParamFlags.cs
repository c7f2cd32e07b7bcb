/*
 * Flags for provider parameter queries; CRYPT_FIRST starts an enumeration, such as of containers,
 * and CRYPT_NEXT continues it.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Reviewed. Suppression is OK here.")]
    internal enum CryptoProviderParamFlags
    {
        CUSTOM = 0xff,
        CRYPT_FIRST = 1,
        CRYPT_NEXT = 2,
        CRYPT_SGC_ENUM = 4
    }
}
