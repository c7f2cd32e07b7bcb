/*
 * Share modes for connecting to a reader; Direct reaches the reader even when no card is present.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum ShareMode : uint
    {
        Exclusive = 0x00000001,
        Shared = 0x00000002,
        Direct = 0x00000003
    }
}
