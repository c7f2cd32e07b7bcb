namespace PelreTia.Security.SmartCards.Internals
{
    internal static class CryptoHelper
    {
        /// <summary>
        /// Opens a context of the card's crypto service provider on a container; on failure the
        /// Win32 error is left for Marshal.GetLastWin32Error.
        /// </summary>
        internal static bool EstablishCryptoContext(string containerName, string providerName, out SafeCryptoProviderHandle cryptoProvider)
        {
            cryptoProvider = new SafeCryptoProviderHandle();
            return WincryptUnsafeMethods.CryptAcquireContext(ref cryptoProvider, containerName, providerName, CryptoProviderType.RsaFull, CryptContextflags.None);
        }
    }
}
