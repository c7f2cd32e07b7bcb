namespace PelreTia.Ehealth.CryptoController
{
    /// <summary>
    /// Where the authentication certificate of a token came from. The reader stays null for a
    /// certificate that was not read from a smart card.
    /// </summary>
    internal class AuthenticationCertificateInfo
    {
        public string SmartCardReader { get; private set; }

        internal AuthenticationCertificateInfo(string smartCardReader)
        {
            this.SmartCardReader = smartCardReader;
        }
    }
}
