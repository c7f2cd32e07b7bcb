/*
 * Provider type numbers, uint to match the native type field; listed out of numeric order.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum CryptoProviderType : uint
    {
        RsaFull = 1,
        Dss = 3,
        RsaSignature = 2,
        RsaAes = 24
    }
}
