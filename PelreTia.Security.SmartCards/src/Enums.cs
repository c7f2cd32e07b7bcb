/*
 * Shared enums and event delegates for smart card readers: the keys a reader keypad can report,
 * the reader feature tags, card presence states and the key-reading mode. Most members carry
 * explicit numbers, so the number, not the name, is what a value means once it is converted to or
 * from an integer.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace PelreTia.Security.SmartCards
{
    public enum ReadKeyResuls
    {
        /// <summary>
        /// Each key is its character code widened to int, so a key byte maps straight onto a
        /// member: '5' is 53, OK is carriage return 13, Cancel is escape 27.
        /// </summary>
        Zero = '0',
        One = '1',
        Two = '2',
        Three = '3',
        Four = '4',
        Five = '5',
        Six = '6',
        Seven = '7',
        Eight = '8',
        Nine = '9',
        Asterisk = '*',
        Dot = '.',
        Cancel = (char)27,
        Backspace = (char)8,
        Menu = 'M',
        OK = (char)13
    }
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    // ReSharper disable InconsistentNaming
    public enum SmartCardReaderFeature : uint
    {
        FEATURE_VERIFY_PIN_START = 0x01,
        FEATURE_VERIFY_PIN_FINISH = 0x02,
        FEATURE_MODIFY_PIN_START = 0x03,
        FEATURE_MODIFY_PIN_FINISH = 0x04,
        FEATURE_GET_KEY_PRESSED = 0x05,
        FEATURE_VERIFY_PIN_DIRECT = 0x06,
        FEATURE_MODIFY_PIN_DIRECT = 0x07,
        FEATURE_MCT_READER_DIRECT = 0x08,
        FEATURE_MCT_UNIVERSAL = 0x09,
        FEATURE_IFD_PIN_PROPERTIES = 0x0A,
        FEATURE_ABORT = 0x0B,
        FEATURE_SET_SPE_MESSAGE = 0x0C,
        FEATURE_VERIFY_PIN_DIRECT_APP_ID = 0x0D,
        FEATURE_MODIFY_PIN_DIRECT_APP_ID = 0x0E,
        FEATURE_WRITE_DISPLAY = 0x0F,
        FEATURE_GET_KEY = 0x10,
        FEATURE_IFD_DISPLAY_PROPERTIES = 0x11,
        FEATURE_GET_TLV_PROPERTIES = 0x12,
        FEATURE_CCID_ESC_COMMAND = 0x13,
        FEATURE_EXECUTE_PACE = 0x20,

        /// <summary>
        /// These aliases repeat three feature values, so Enum.ToString on 0x0F, 0x10 or 0x05 may
        /// give either name; compare values, not names.
        /// </summary>
        Display = FEATURE_WRITE_DISPLAY,
        KeyPad = FEATURE_GET_KEY,
        KeyPadEntry = FEATURE_GET_KEY_PRESSED,
    }
    // ReSharper restore InconsistentNaming

    public delegate void SmartcardReaderStateChangeHandler(object sender, SmartCardReaderStateChangedEventArgs args);

    public delegate void SmartCardEjectedEventHandler(object sender, EventArgs args);

    public enum ReaderState
    {
        None,
        CardInserted,
        CardEjected
    }

    /// <summary>
    /// The bMode of the GET_KEY structure.
    /// </summary>
    public enum ReadKeyMode : byte
    {
        AsIs = 0,
        GraphicalString = 1
    }
}
