/*
 * Identifies the certificate that a token was obtained with. It holds the certificate hash string
 * and, for smart card certificates, the reader name and the card ATR.
 */
namespace Welteria.Common
{
    internal class AuthenticationCertificateInfo
    {
        public string AuthenticationCertificateThumbprint { get; private set; }
        public string SmartCardReader { get; private set; }
        public string CardAtrString { get; private set; }
        
        /// <summary>
        /// Used for certificates that did not come from a smart card. SmartCardReader and
        /// CardAtrString stay null.
        /// </summary>
        internal AuthenticationCertificateInfo(string certificateHash): this(certificateHash, null, null)
        {
        }

        internal AuthenticationCertificateInfo(string certificateHash, string readerName, string cardAtrString)
        {
            this.AuthenticationCertificateThumbprint = certificateHash;
            this.SmartCardReader = readerName;
            this.CardAtrString = cardAtrString;
        }
    }
}
