/*
 * Sequential mirror of a native certificate context: encoding type, the encoded certificate bytes,
 * certificate info and owning store.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Pack = 0)]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal struct CertificateContext
    {
        public CertificateEncodingType dwCertEncodingType;
        /// <summary>
        /// pbCertEncoded points at cbCertEncoded bytes of the encoded certificate.
        /// </summary>
        public IntPtr pbCertEncoded;

        [MarshalAs(UnmanagedType.U4)]
#pragma warning disable CS0169, CS0649
        public int cbCertEncoded;
#pragma warning restore CS0169, CS0649
        public IntPtr pCertInfo;
        public IntPtr hCertStore;
    }
}
