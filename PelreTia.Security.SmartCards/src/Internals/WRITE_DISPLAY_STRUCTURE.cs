namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Structure used when writing on device display
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal struct WRITE_DISPLAY_STRUCTURE
    {
        /// <summary>
        /// Time-out when waiting for a key press. 
        /// 0x0000 for no time-out. Specified in 100 ms ticks. 
        /// 0x000A is used as a default time-out value if this element is not specified. 
        /// </summary>
        public ushort wDisplayTime;

        /// <summary>
        /// X-axis where prompt display is to start
        /// </summary>
        public byte bPosX;

        /// <summary>
        /// Y-axis where prompt display is to start
        /// </summary>
        public byte bPosY;

        /// <summary>
        /// 0x00 for Latin. Currently used for the USB device
        /// 0x01 for Katakana (unicode)
        /// 0x02 for Russian
        /// 0x03 for Hebrew
        /// 0x04 for Simplified Chinese (unicode)
        /// 0x05 for Traditional Chinese (unicode)
        /// Remark: This structure is subject to byte alignments
        /// </summary>
        public ushort wLangId;

        /// <summary>
        /// Length of prompt
        /// </summary>
        public byte bStringLength;

        /// <summary>
        /// Reader prompt
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] bString;
    }
}
