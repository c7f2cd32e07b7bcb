namespace PelreTia.Security.SmartCards.Internals
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// SCARD_READERSTATEW, as SCardGetStatusChange reads and fills it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal struct ReaderState
    {
        public string szReader;
        public IntPtr pvUserData;
        public SmartcardReaderState dwCurrentState;
        public SmartcardReaderState dwEventState;
        public int cbAtr;
        /// <summary>
        /// An assigned array must have exactly 36 elements to marshal; cbAtr gives how many of them
        /// hold the ATR.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] rgbAtr;

        /// <summary>
        /// Only the PRESENT bit is tested, so a card that is present but also flagged in use or
        /// mute still counts.
        /// </summary>
        public bool HasCard
        {
            get { return (dwCurrentState & SmartcardReaderState.SCARD_STATE_PRESENT) == SmartcardReaderState.SCARD_STATE_PRESENT; }
        }
    }
}
