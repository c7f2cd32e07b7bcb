/*
 * String and numeric constants used across the library: event log source and log names, dotted
 * object identifiers, keys for saved installer state, and internal error codes. All are
 * compile-time constants, so their values are copied into each caller when it is compiled, and
 * changing one needs those callers rebuilt.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Reviewed. Suppression is OK here.")]
    internal static class Constants
    {
        public const string EventSourceName = "EhealthCryptoController";
        public const string EventLogName = "Application";

        // ReSharper disable once InconsistentNaming
        public static class CryptoOids
        {
            /// <summary>
            /// OIDs are kept as dotted-decimal text.
            /// </summary>
            public const string TripleDesOid = "1.2.840.113549.3.7";
            public const string AesOid = "2.16.840.1.101.3.4.1.42";
            public const string DocumentDescription = "1.3.6.1.4.1.311.88.2.2";
        }

        // ReSharper disable once InconsistentNaming
        public static class InstallerStateSaver
        {
            public const string EccAssembly = "eccAssembly";
            public const string Application = "application";
            public const string TlibFile = "tlib";
        }

        // ReSharper disable InconsistentNaming
        public static class InternalErrorCodes
        {
            /// <summary>
            /// These codes are uint because each has the high bit set and exceeds int.MaxValue;
            /// they sit in a range apart from the SCARD codes.
            /// </summary>
            public const uint NoSmartcardReaders = 0xE8002004;
            public const uint SmartcardReaderNotFound = 0xE8002005;
            public const uint SmartCardManagerServiceUnavialable = 0xE8002006;
            public const uint SmartCardManagerServiceStopped = 0xE8002008;
            public const uint UnknownSmartCard = 0xE8002007;
        }

        // ReSharper restore InconsistentNaming
    }
}
