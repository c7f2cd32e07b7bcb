using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;

namespace Welteria.Client.Pkcs7
{
    /// <summary>
    /// A private key parameter that stands for the hardware key of a certificate, for the
    /// BouncyCastle signing and decryption used on legacy Windows (Vista and lower) only.
    /// </summary>
    internal class ETokenHardwareKeyParameters : AsymmetricKeyParameter
    {
        public X509Certificate2 Certificate { get; private set; }

        public ETokenHardwareKeyParameters(X509Certificate2 certificate) : base(true)
        {
            Certificate = certificate;
        }
    }
}
