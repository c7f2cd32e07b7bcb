namespace PelreTia.Security.SmartCards.Internals
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// advapi32.dll and crypt32.dll unmanaged functions
    /// </summary>
    internal static class WincryptUnsafeMethods
    {
        /// <summary>
        /// SetLastError lets callers read the failure with Marshal.GetLastWin32Error after a false
        /// return, as long as no other native call comes first.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CryptAcquireContext(
            ref SafeCryptoProviderHandle provider,
            string containerName,
            string providerName,
            CryptoProviderType providerType,
            CryptContextflags flags);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptReleaseContext(IntPtr provider, uint flags);

        /// <summary>
        /// The array is the output buffer. dataLength goes in as its size and comes back as the
        /// number of bytes written.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetProvParam(
            SafeCryptoProviderHandle provider,
            CryptoProviderParam param,
            byte[] data,
            ref int dataLength,
            CryptoProviderParamFlags flags);

        /// <summary>
        /// CryptGetProvParam writing into the buffer that starts at <paramref name="data"/>.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptGetProvParam", SetLastError = true)]
        internal static extern bool CryptGetProvParamX(
            SafeCryptoProviderHandle provider,
            CryptoProviderParam param,
            ref byte data,
            ref int dataLength,
            CryptoProviderParamFlags flags);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetUserKey(
            SafeCryptoProviderHandle provider,
            UserKeySpecification keySpecification,
            ref IntPtr key);

        /// <summary>
        /// flags is a plain int here, unlike the enum flags of the other imports; the shown callers
        /// pass 0.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetKeyParam(
            IntPtr key,
            UserKeyParam param,
            byte[] data,
            ref int dataLength,
            int flags);

        /// <summary>
        /// Returns IntPtr.Zero on failure, and callers check for it before reading the structure.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern IntPtr CertCreateCertificateContext(
            CertificateEncodingType encodingType,
            byte[] encodedCertificate,
            int encodedCertificateLength);
    }
}
