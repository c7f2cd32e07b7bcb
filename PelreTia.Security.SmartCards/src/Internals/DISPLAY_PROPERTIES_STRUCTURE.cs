/*
 * Packed record of a reader display's size: maximum characters per line and number of lines, two
 * 16-bit fields, four bytes in all.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Reviewed. Suppression is OK here.")]
    internal struct DISPLAY_PROPERTIES_STRUCTURE
    {
        internal ushort wLcdMaxCharacters;
        internal ushort wLcdMaxLines;
    }
}
