/*
 * Key parameter identifier for reading the certificate stored with a key.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Reviewed. Suppression is OK here.")]
    internal enum UserKeyParam
    {
        KP_CERTIFICATE = 26
    }
}
