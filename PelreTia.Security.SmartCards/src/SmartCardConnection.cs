using System;
using PelreTia.Security.SmartCards.Internals;

namespace PelreTia.Security.SmartCards
{
    /// <summary>
    /// A connection to the card in one reader; disposing it disconnects.
    /// </summary>
    internal sealed class SmartCardConnection : IDisposable
    {
        internal SafeSmartcardConnectionHandle SafeHandle { get; private set; }
        internal SmartCardProtocol ActiveProtocol { get; private set; }

        internal SmartCardConnection(SafeSmartcardConnectionHandle safeHandle, SmartCardProtocol activeProtocol)
        {
            SafeHandle = safeHandle;
            ActiveProtocol = activeProtocol;
        }

        /// <summary>
        /// The constructor accepts a null handle, so disposing a connection without one does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (SafeHandle != null)
                SafeHandle.Dispose();
        }
    }
}
