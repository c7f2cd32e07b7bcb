namespace PelreTia.Security.SmartCards
{
    using System;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Smartcard certificate instance, enhanced with reader's name and smartcard atr values
    /// </summary>
    public class X509SmartCardCertificate2 : X509Certificate2
    {
        /// <summary>
        /// Smartcard reader name
        /// </summary>
        public string ReaderName { get; private set; }

        /// <summary>
        /// This smartcard's ATR value string
        /// </summary>
        public string CardAtr { get; private set; }

        /// <summary>
        /// Constructs a new X509SmartCardCertificate2 instance
        /// </summary>
        /// <param name="certificate">The certificate, with its private key attached</param>
        /// <param name="readerName">The reader name, in which the smartcard identified by <paramref name="cardAtr"/> is present</param>
        /// <param name="cardAtr">The inserted smartcards's ATR string</param>
        internal X509SmartCardCertificate2(X509Certificate2 certificate, string readerName, string cardAtr) : base(certificate)
        {
            // An empty reader name is rejected just like null.
            if (string.IsNullOrEmpty(readerName))
            {
                throw new ArgumentNullException("readerName");
            }

            if (string.IsNullOrEmpty(cardAtr))
            {
                // The reported parameter name differs from the parameter's real name.
                throw new ArgumentNullException("atr");
            }

            this.ReaderName = readerName;
            this.CardAtr = cardAtr;
        }
    }
}
