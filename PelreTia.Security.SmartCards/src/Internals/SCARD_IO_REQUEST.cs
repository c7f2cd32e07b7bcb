/*
 * Protocol control header sent with a card transmission: the protocol and this header's byte
 * length, 8 here since both fields are int.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Defines the protocol control information.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal struct SCARD_IO_REQUEST
    {
        public int dwProtocol;
        public int cbPciLength;
    }
}
