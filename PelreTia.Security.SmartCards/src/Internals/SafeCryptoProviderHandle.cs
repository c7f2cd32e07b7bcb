namespace PelreTia.Security.SmartCards.Internals
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// An HCRYPTPROV from CryptAcquireContext, released with CryptReleaseContext.
    /// </summary>
    internal sealed class SafeCryptoProviderHandle : SafeHandle
    {
        /// <summary>
        /// The handle starts at zero, which IsInvalid reports, so a handle that was never filled is
        /// never released.
        /// </summary>
        public SafeCryptoProviderHandle() : base(IntPtr.Zero, true) {}

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle()
        {
            return WincryptUnsafeMethods.CryptReleaseContext(handle, 0);
        }
    }
}
