namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// The platform's flag bits, passed as they are when a context is acquired.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    internal enum CryptContextflags : uint
    {
        None = 0,
        Silent = 0x00000040,
        NewKeyset = 0x00000008,
        DeleteKeyset = 0x00000010,
        MachineKeyset = 0x00000020,
        Verify = 0xf0000000
    }
}
