/*
 * Attribute identifiers for reading reader or card attributes: the ATR, vendor name and serial
 * number.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum SmartcardAttribute
    {
        AtrString = 0x00090303,
        VendorName = 0x00010100,
        SerialNumber = 0x00010103
    }
}
