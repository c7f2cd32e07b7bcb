/*
 * Context scope values passed as numbers; zero is named None here.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal enum ScopeOption
    {
        None = 0,
        Terminal = 1,
        System = 2
    }
}
