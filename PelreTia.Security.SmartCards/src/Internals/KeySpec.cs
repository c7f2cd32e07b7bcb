/*
 * Key spec value -1, the all-ones marker for NCrypt keys.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum KeySpec
    {
        NCryptKey = -1
    }
}
