/*
 * What happens to the card when a connection or transaction ends; the Description attributes give
 * readable text for each value, which System.ComponentModel lets code read by reflection.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;
    using System.ComponentModel;

    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Reviewed. Suppression is OK here.")]
    internal enum SmardcardDisposition : uint
    {
        [Description("Do not do anything special.")]
        Leave = 0x00000000,
        [Description("Reset the card.")]
        Reset = 0x00000001,
        [Description("Power down the card.")]
        Unpower = 0x00000002,
        [Description("Eject the card.")]
        Eject = 0x00000003
    }
}
