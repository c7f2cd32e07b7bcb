/*
 * Provider kinds as unsigned numbers; ProviderCardModule sets the high bit, above int.MaxValue,
 * which is why the type is uint.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum AssociatedProvider : uint
    {
        PrimaryProvider = 1,
        CryptographicServiceProvider = 2,
        ProviderCardModule = 0x80000001
    }
}
