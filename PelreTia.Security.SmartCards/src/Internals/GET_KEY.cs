namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Structure used when requesting key
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal struct GET_KEY
    {
        /// <summary>
        /// Time-out when waiting for a key press. 
        /// 0x0000 for no time-out. Specified in 100 ms ticks. 
        /// 0x000A is used as a default time-out value if this element is not specified. 
        /// </summary>
        public ushort wWaitTime;

        /// <summary>
        /// Indicates if the user sends a key as is or as a string.
        /// Possible values:
        /// 0x00 Send the key “as is” (default)
        /// 0x01 Convert the key into a string
        /// Using this feature, BYTE is converted into 3 bytes ASCII string. For example, 0x0F is converted in to {‘0’, ‘x’, ‘0’, ‘F’ , ‘\0’)
        /// </summary>
        public byte bMode;

        /// <summary>
        /// X-axis where prompt display is to start
        /// </summary>
        public byte bPosX;

        /// <summary>
        /// Y-axis where prompt display is to start
        /// </summary>
        public byte bPosY;
    }
}
