namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Held as long so both int-cast and long-cast codes fit; the two forms give different values
    /// for the same code.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Reviewed. Suppression is OK here.")]
    internal enum WinApiResultCodes : long
    {
        SCARD_S_SUCCESS = 0x00000000,

        /// <summary>
        /// The cast to int sign-extends, so these members are negative numbers; a result read as a
        /// 32-bit signed code compares equal to them.
        /// </summary>
        SCARD_F_INTERNAL_ERROR = unchecked((int)0x80100001),             // An internal consistency check failed.
        SCARD_E_CANCELLED = unchecked((int)0x80100002),             // The action was cancelled by an SCardCancel request.
        SCARD_E_INVALID_HANDLE = unchecked((int)0x80100003),             // The supplied handle was invalid.
        SCARD_E_INVALID_PARAMETER = unchecked((int)0x80100004),             // One or more of the supplied parameters could not be properly interpreted.
        SCARD_E_INVALID_TARGET = unchecked((int)0x80100005),             // Registry startup information is missing or invalid.
        SCARD_E_NO_MEMORY = unchecked((int)0x80100006),             // Not enough memory available to complete this command.
        SCARD_F_WAITED_TOO_LONG = unchecked((int)0x80100007),             // An internal consistency timer has expired.
        SCARD_E_INSUFFICIENT_BUFFER = unchecked((int)0x80100008),             // The data buffer to receive returned data is too small for the returned data.
        SCARD_E_UNKNOWN_READER = unchecked((int)0x80100009),             // The specified reader name is not recognized.
        SCARD_E_TIMEOUT = unchecked((int)0x8010000A),             // The user-specified timeout value has expired.
        SCARD_E_SHARING_VIOLATION = unchecked((int)0x8010000B),             // The smart card cannot be accessed because of other connections outstanding.
        SCARD_E_NO_SMARTCARD = unchecked((int)0x8010000C),             // The operation requires a Smart Card, but no Smart Card is currently in the device.
        SCARD_E_UNKNOWN_CARD = unchecked((int)0x8010000D),             // The specified smart card name is not recognized.
        SCARD_E_CANT_DISPOSE = unchecked((int)0x8010000E),             // The system could not dispose of the media in the requested manner.
        SCARD_E_PROTO_MISMATCH = unchecked((int)0x8010000F),             // The requested protocols are incompatible with the protocol currently in use with the smart card.
        SCARD_E_NOT_READY = unchecked((int)0x80100010),             // The reader or smart card is not ready to accept commands.
        SCARD_E_INVALID_VALUE = unchecked((int)0x80100011),             // One or more of the supplied parameters values could not be properly interpreted.
        SCARD_E_SYSTEM_CANCELLED = unchecked((int)0x80100012),             // The action was cancelled by the system, presumably to log off or shut down.
        SCARD_F_COMM_ERROR = unchecked((int)0x80100013),             // An internal communications error has been detected.
        SCARD_F_UNKNOWN_ERROR = unchecked((int)0x80100014),             // An internal error has been detected, but the source is unknown.
        SCARD_E_INVALID_ATR = unchecked((int)0x80100015),             // An ATR obtained from the registry is not a valid ATR string.
        SCARD_E_NOT_TRANSACTED = unchecked((int)0x80100016),             // An attempt was made to end a non-existent transaction.
        SCARD_E_READER_UNAVAILABLE = unchecked((int)0x80100017),             // The specified reader is not currently available for use.
        SCARD_E_PCI_TOO_SMALL = unchecked((int)0x80100019),             // The PCI receive buffer was too small.
        SCARD_E_READER_UNSUPPORTED = unchecked((int)0x8010001A),             // The reader driver does not meet minimal requirements for support.
        SCARD_E_DUPLICATE_READER = unchecked((int)0x8010001B),             // The reader driver did not produce a unique reader name.
        SCARD_E_CARD_UNSUPPORTED = unchecked((int)0x8010001C),             // The smart card does not meet minimal requirements for support.

        /// <summary>
        /// These long-cast members keep the value positive, so they never equal the int-cast
        /// members with the same hex code below.
        /// </summary>
        NO_SERVICE = unchecked((long)0x8010001D),             // No smart card service
        SCARD_E_SERVICE_STOPPED = unchecked((long)0x8010001E),
        NO_READERS_AVAILABLE = unchecked((long)0x8010002E),             // No smart card reader available

        /// <summary>
        /// Same hex codes as above but sign-extended; compare a signed native result with these.
        /// </summary>
        SCARD_E_NO_SERVICE = unchecked((int)0x8010001D),             // The Smart card resource manager is not running.
        WINSCARD_E_SERVICE_STOPPED = unchecked((int)0x8010001E),             // The Smart card resource manager has shut down.
        SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E),             // Cannot find a smart card reader.

        SCARD_E_UNEXPECTED = unchecked((int)0x8010001F),             // An unexpected card error has occurred.
        SCARD_E_ICC_INSTALLATION = unchecked((int)0x80100020),             // No primary provider can be found for the smart card.
        SCARD_E_ICC_CREATEORDER = unchecked((int)0x80100021),             // The requested order of object creation is not supported.
        SCARD_E_UNSUPPORTED_FEATURE = unchecked((int)0x80100022),             // This smart card does not support the requested feature.
        SCARD_E_DIR_NOT_FOUND = unchecked((int)0x80100023),             // The identified directory does not exist in the smart card.
        SCARD_E_FILE_NOT_FOUND = unchecked((int)0x80100024),             // The identified file does not exist in the smart card.
        SCARD_E_NO_DIR = unchecked((int)0x80100025),             // The supplied path does not represent a smart card directory.
        SCARD_E_NO_FILE = unchecked((int)0x80100026),             // The supplied path does not represent a smart card file.
        SCARD_E_NO_ACCESS = unchecked((int)0x80100027),             // Access is denied to this file.
        SCARD_E_WRITE_TOO_MANY = unchecked((int)0x80100028),             // The smartcard does not have enough memory to store the information.
        SCARD_E_BAD_SEEK = unchecked((int)0x80100029),             // There was an error trying to set the smart card file object pointer.
        SCARD_E_INVALID_CHV = unchecked((int)0x8010002A),             // The supplied PIN is incorrect.
        SCARD_E_UNKNOWN_RES_MNG = unchecked((int)0x8010002B),             // An unrecognized error code was returned from a layered component.
        SCARD_E_NO_SUCH_CERTIFICATE = unchecked((int)0x8010002C),             // The requested certificate does not exist.
        SCARD_E_CERTIFICATE_UNAVAILABLE = unchecked((int)0x8010002D),             // The requested certificate could not be obtained.
        SCARD_E_COMM_DATA_LOST = unchecked((int)0x8010002F),             // A communications error with the smart card has been detected. Retry the operation.
        SCARD_E_NO_KEY_CONTAINER = unchecked((int)0x80100030),             // The requested key container does not exist on the smart card.
        SCARD_E_SERVER_TOO_BUSY = unchecked((int)0x80100031),             // The smart card resource manager is too busy to complete this operation.

        SCARD_W_UNSUPPORTED_CARD = unchecked((int)0x80100065),             // The reader cannot communicate with the smart card, due to ATR configuration conflicts
        SCARD_W_UNRESPONSIVE_CARD = unchecked((int)0x80100066),             // The smart card is not responding to a reset
        SCARD_W_UNPOWERED_CARD = unchecked((int)0x80100067),             // Power has been removed from the smart card, so that further communication is not possible
        SCARD_W_RESET_CARD = unchecked((int)0x80100068),             // The smart card has been reset, so any shared state information is invalid
        SCARD_W_REMOVED_CARD = unchecked((int)0x80100069),             // The smart card has been removed, so that further communication is not possible
        SCARD_W_SECURITY_VIOLATION = unchecked((int)0x8010006A),             // Access was denied because of a security violation
        SCARD_W_WRONG_CHV = unchecked((int)0x8010006B),             // The card cannot be accessed because the wrong PIN was presented
        SCARD_W_CHV_BLOCKED = unchecked((int)0x8010006C),             // The card cannot be accessed because the maximum number of PIN entry attempts has been reached
        SCARD_W_EOF = unchecked((int)0x8010006D),             // The end of the smart card file has been reached
        SCARD_W_CANCELLED_BY_USER = unchecked((int)0x8010006E),             // The user pressed "Cancel" on a Smart Card Selection Dialog
        SCARD_W_CARD_NOT_AUTHENTICATED = unchecked((int)0x8010006F),             // No PIN was presented to the smart card

        /// <summary>
        /// Cast to long, so this value is positive and will not match a sign-extended native
        /// result.
        /// </summary>
        SCARD_P_SHUTDOWN = unchecked((long)0x80100018),             // Operation has been canceled by resource manager shut down

        /// <summary>
        /// Not an error code; this is the wait time meaning no timeout.
        /// </summary>
        INFINITE = unchecked((long)0x7fffffffL),             // Infinite timeout

        /// <summary>
        /// Plain Win32 errors are small positive numbers and do not overlap the card codes.
        /// </summary>
        ERROR_INVALID_FUNCTION = 1,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_HANDLE = 6,
        ERROR_NOT_ENOUGH_MEMORY = 8,
        ERROR_INVALID_ACCESS = 12,
        ERROR_INVALID_DATA = 13,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_NO_MORE_ITEMS = 259,
        /// <summary>
        /// Crypto provider errors from the 0x8009 range, sign-extended like the card codes.
        /// </summary>
        NTE_PROV_TYPE_NO_MATCH = unchecked((int)0x8009001B),
        NTE_BAD_KEYSET = unchecked((int)0x80090016),
        NTE_KEYSET_NOT_DEF = unchecked((int)0x80090019), // Keyset does not exist
        NTE_NO_KEY = unchecked((int)0x8009000D),
        NTE_BAD_DATA = unchecked((int)0x80090005),
        NTE_PROVIDER_DLL_FAIL = unchecked((int)0x8009001d),
    }
}
