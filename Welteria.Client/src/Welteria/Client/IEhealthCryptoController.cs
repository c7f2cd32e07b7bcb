/*
 * Declares the operations a crypto controller offers its callers: signing data and XML for the
 * health professional, getting a SAML token and the professional's identifier, reading patient
 * data from the card, encrypting for and decrypting from NZIS, and creating and reading an ESID.
 */
using System.IdentityModel.Tokens;
using eHealth.Security.Esid;

namespace Welteria.Client
{
    /// <summary>
    /// The crypto controller's operations.
    /// </summary>
    public interface IEhealthCryptoController
    {
        byte[] SignByHealthProfessional(byte[] data);
        string SignXmlDocumentByHealthProfessional(string xml);
        SecurityToken GetSamlTokenForHealthProfessional(string targetServiceIdentifier);
        string GetHealthProfessionalIdentifier();
        /// <summary>
        /// PatientData is a flags enum, so bits combine, e.g. BirthNumber | JruzIdentifier asks for
        /// 0x6; the defaults here are those compiled into callers that go through this interface.
        /// </summary>
        string GetPatientData(PatientData personData, PresenceConfirmationLevel confirmationLevel = PresenceConfirmationLevel.None, string challenge = null);
        byte[] EncryptForNzis(byte[] data);
        byte[] DecryptDataForHealthProfessional(byte[] encryptedData);
        string CreateEsid(string identifier, SecurityToken token, string eHtalkMessage);
        void ExtractPatientIdentifierFromEsid(string base64EncodedEsid, out string patientIdentifier, out CompositionHashCollection compositionsHashList, out EsidSignatureStatus signatureStatus);
        bool IsTokenRelationshipToSmartCardValid(SecurityToken token);
    }
}
