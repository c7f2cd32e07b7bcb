/*
 * Interop types for MDProxy: a SafeHandle that owns an instance and frees it through
 * MDProxyRelease, and the minidriver's RSA decrypt info laid out in field order for marshaling.
 */
using System;
using System.Runtime.InteropServices;

namespace Welteria.Client.Interop
{
    /// <summary>
    /// An MDProxy instance, released with MDProxyRelease.
    /// </summary>
    internal sealed class MDProxyInstanceHandle : SafeHandle
    {
        /// <summary>
        /// IntPtr.Zero is the invalid value and ownsHandle is true, so disposal or finalization
        /// releases the instance.
        /// </summary>
        public MDProxyInstanceHandle() : base(IntPtr.Zero, true) {}

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle()
        {
            // Release counts as successful only when MDProxyRelease returns 0.
            return MDProxy.MDProxyRelease(handle) == 0;
        }
    }

    /// <summary>
    /// The card minidriver's CARD_RSA_DECRYPT_INFO (version 1).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CARD_RSA_DECRYPT_INFO
    {
        public uint dwVersion;
        public byte bContainerIndex;
        public uint dwKeySpec;
        public IntPtr pbData;
        public uint cbData;
    }
}
