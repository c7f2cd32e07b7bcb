namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Values must stay as given, since they are passed as raw flag bits when a context is
    /// acquired.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    internal enum CryptContextflags : uint
    {
        None = 0,
        Silent = 0x00000040,
        NewKeyset = 0x00000008,
        DeleteKeyset = 0x00000016,
        MachineKeyset = 0x00000032,
        Verify = 0xf0000000
    }
}
