namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Protocol ID.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum SmartCardProtocol : uint
    {
        /// <summary>
        /// ASYNCHRONOUS T=0 PROTOCOL
        /// </summary>
        T0 = 0x00000001,

        /// <summary>
        /// ASYNCHRONOUS T=1 PROTOCOL
        /// </summary>
        T1 = 0x00000002,

        /// <summary>
        /// Zero means no protocol has been agreed yet.
        /// </summary>
        Undefined = 0
    }
}
