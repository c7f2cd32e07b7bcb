namespace PelreTia.Ehealth.CryptoController
{
    using System.IdentityModel.Tokens;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The crypto controller's operations as COM callers see them.
    /// </summary>
    [ComVisible(true)]
    public interface IEhealthCryptoController
    {
        /// <summary>
        /// Members are exposed to COM in declaration order, so reordering or inserting one changes
        /// the layout that existing COM clients bind to.
        /// </summary>
        byte[] SignByHealthProfessional(byte[] data);
        string SignXmlDocumentByHealthProfessional(string xml);
        SecurityToken GetSamlTokenForHealthProfessional(string targetServiceIdentifier);
        string GetPatientPresencConfirmation(string transactionIdentifier);
        byte[] EncryptForNzis(byte[] data);
        string CreateSeid(string identifier, SecurityToken token);
    }
}
