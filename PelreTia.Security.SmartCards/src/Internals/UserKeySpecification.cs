/*
 * Key specs for a container's key pair: key exchange is one, signature is two.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Reviewed. Suppression is OK here.")]
    internal enum UserKeySpecification
    {
        AT_KEYEXCHANGE = 1,
        AT_SIGNATURE = 2
    }
}
