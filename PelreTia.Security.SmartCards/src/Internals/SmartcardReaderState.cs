namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// A bit mask: a reader reports several of these at once, so test bits rather than compare for
    /// equality.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum SmartcardReaderState : uint
    {
        SCARD_STATE_UNAWARE = 0x00000000,   // app wants status
        SCARD_STATE_IGNORE = 0x00000001,   // ignore reader
        SCARD_STATE_CHANGED = 0x00000002,   // reader state changed
        SCARD_STATE_UNKNOWN = 0x00000004,   // reader unknown
        SCARD_STATE_UNAVAILABLE = 0x00000008,   // status unavailable
        SCARD_STATE_EMPTY = 0x00000010,   // card removed
        SCARD_STATE_PRESENT = 0x00000020,   // card inserted
        SCARD_STATE_ATRMATCH = 0x00000040,   // ATR matches card
        SCARD_STATE_EXCLUSIVE = 0x00000080,   // exclusive mode
        SCARD_STATE_INUSE = 0x00000100,   // in use but not exclusive
        SCARD_STATE_MUTE = 0x00000200,   // unresponsive card
        /// <summary>
        /// UNAWARE is zero and cannot be tested with a bit check; compare the whole value instead.
        /// </summary>
        SCARD_STATE_UNPOWERED = 0x00000400,   // unpowered card
    }
}
