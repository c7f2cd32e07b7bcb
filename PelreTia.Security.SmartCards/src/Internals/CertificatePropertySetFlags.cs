/*
 * Flags for setting a certificate property; None passes no flag bits.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System;

    [Flags]
    internal enum CertificatePropertySetFlags
    {
        None = 0,
        NoCryptRelease = 1,
    }
}
