/*
 * Wraps a native smart card connection handle so that closing or finalizing the wrapper
 * disconnects it. A zero handle counts as invalid, and release disconnects with the card left as
 * it is.
 */
namespace PelreTia.Security.SmartCards
{
    using System;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;
    using PelreTia.Security.SmartCards.Internals;

    /// <summary>
    /// Represents a single smartcard connection handle
    /// </summary>
    internal class SafeSmartcardConnectionHandle : SafeHandle
    {
        /// <summary>
        /// Starts at zero and owns the handle, so release runs only after a connect call has filled
        /// in a non-zero value.
        /// </summary>
        public SafeSmartcardConnectionHandle() : base(IntPtr.Zero, true) {}

        public override bool IsInvalid
        {
            [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
            get
            {
                return handle == IntPtr.Zero;
            }
        }

        /// <summary>
        /// Releases (closes) a smartcard connection
        /// </summary>
        /// <returns></returns>
        protected override bool ReleaseHandle()
        {
            WinApiResultCodes result = (WinApiResultCodes)WinscardUnsafeMethods.Disconnect(this.handle, SmardcardDisposition.Leave);

            // Any result other than success reports the release as failed to the runtime.
            return result == WinApiResultCodes.SCARD_S_SUCCESS;
        }
    }
}
