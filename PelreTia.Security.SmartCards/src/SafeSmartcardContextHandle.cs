namespace PelreTia.Security.SmartCards
{
    using System;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;
    using PelreTia.Security.SmartCards.Internals;

    /// <summary>
    /// A wrapper for native resource manager handle, representing a single connection with currently
    /// established resource manager context
    /// </summary>
    internal class SafeSmartcardContextHandle : SafeHandle
    {   
        public SafeSmartcardContextHandle() : base(IntPtr.Zero, true) {}

        /// <summary>
        /// Returns whether maintained context is invalid or not
        /// </summary>
        public override bool IsInvalid
        {
            [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
            get
            {
                // Zero is both the starting value and the invalid marker, so a failed establish
                // call leaves the handle invalid.
                return handle == IntPtr.Zero;
            }
        }
        
        /// <summary>
        /// Releases (closes) a resource manager context
        /// </summary>
        /// <returns></returns>
        protected override bool ReleaseHandle()
        {
            // Releasing calls the native release only for a valid handle, since SafeHandle skips
            // invalid ones.
            WinApiResultCodes result = (WinApiResultCodes)WinscardUnsafeMethods.ReleaseContext(this.handle);

            return result == WinApiResultCodes.SCARD_S_SUCCESS;
        }
    }
}
