/*
 * Mirrors the native certificate key context: struct size, NCrypt key handle and key spec.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System;

    internal struct CERT_KEY_CONTEXT
    {
        internal int cbSize;
        internal IntPtr hNCryptKey;
        internal KeySpec dwKeySpec;
    }
}
