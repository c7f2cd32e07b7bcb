using System;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;
using System.EnterpriseServices;
using System.Runtime.InteropServices;
using System.Xml;
using System.IO;
using System.Text;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceModel.Channels;
using Welteria.Client;
using Welteria.Services.Contracts;
using Welteria.Client.DistributionService;
using PelreTia.Ehealth.CryptoController.Resources;
using PelreTia.Ehealth.CryptoController.IdentityModel;
using System.IdentityModel.Tokens;
using System.Configuration;
using System.Reflection;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using PelreTia.Security.SmartCards;
using System.Net.Security;
using System.Net;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;


namespace PelreTia.Ehealth.CryptoController
{
    /// <summary>
    /// Represents a component that encapsulate all operations that manages activities related to cryptography, such as signing and
    /// encryption using certificates and smart cards. Also this component responsible for communication with the Identity and Access
    /// Management service to obtain SAML protocol security tokens for client applications willing to 
    /// use eHealth base services and others such as PPC service.
    /// </summary>
    [Serializable]
    [ComponentAccessControl(false)]
    [JustInTimeActivation(true)]
    [ComVisible(true)]    
    [ClassInterface(ClassInterfaceType.None)]
    [ObjectPooling(Enabled = false)]
    [Synchronization(SynchronizationOption.Required)]
    public partial class EhealthCryptoController : ServicedComponent, IEhealthCryptoController
    {
        #region Properties

        private SecurityTokenServiceClient StsClient { get; set; }

        private SmartCardManager SCManager { get; set; }

        private DistributionServiceClient CertificatesDistributionService {get;set;}
        
        private Configuration _Configuration;

        /// <summary>
        /// Gets a list of all keys and values in underlying config file
        /// </summary>
        private KeyValueConfigurationCollection Settings
        {
            get
            {
                if(_Configuration != null && _Configuration.HasFile)
                    return _Configuration.AppSettings.Settings;
                
                return null;
            }
        }
        
        private Uri _PatientPresenceConfirmationServiceAddress;

        /// <summary>
        /// One handler for every instance, since it keeps only the shared list below up to date.
        /// </summary>
        private static readonly SmartcardReaderStateChangeHandler _SmartcardReaderStateChangedHandler = new SmartcardReaderStateChangeHandler(SCManager_ReaderStateChanged);

        private CertificateStoreType _CertificateStoreType = CertificateStoreType.SmartCard;

        /// <summary>
        /// Shared by all instances, since COM+ deactivates an instance after each call and the
        /// token is checked on a later one.
        /// </summary>
        private static Dictionary<string, List<string>> _SmartCardBasedIssuedTokensList = new Dictionary<string, List<string>>();
        
        #endregion

        #region Constructors

        public EhealthCryptoController()
        {}

        #endregion
        
        #region Private Methods

        /// <summary>
        /// Initializes the component
        /// </summary>
        void InitializeComponent()
        {
            try
            {
                //if the Event Log source does not exists we simply create it
                if (!EventLog.SourceExists("EhealthCryptoController"))
                    EventLog.CreateEventSource("EhealthCryptoController", "Application");
            }
            catch (System.Security.SecurityException se)
            {
                throw new System.InvalidOperationException(
                    string.Format(@"EventLog source ""{0}"" does not exists and cannot be created due to following security exception: {1}.", "EhealthCryptoController", se.Message), se);
            }
            
            try
            {
                //load the configuration from expected file
                LoadConfiguration();                

                //STS endpoint intitialization
                if (Settings.AllKeys.Contains("WelteriaStsServiceBaseUri"))
                    StsClient = new SecurityTokenServiceClient(Settings["WelteriaStsServiceBaseUri"].Value);

                //certs w/ service eID stuff
                if (Settings.AllKeys.Contains("nzisServicesCertificatesFile"))
                {
                    var val = Settings["nzisServicesCertificatesFile"].Value;
                    CertificatesDistributionService = new DistributionServiceClient(val);                    
                }


                if (Settings.AllKeys.Contains("useCertificatesFromUserStore"))
                {
                    bool useUserStore = false;
                    string settingVal = Settings["useCertificatesFromUserStore"].Value;                    
                    bool userStoreKeyParsed = bool.TryParse(settingVal, out useUserStore);

                    if (!userStoreKeyParsed)
                    {
                        WriteToEventLog(
                            EventLogEntryType.Error
                            , "Cannot convert a value \"{0}\" specified in the configuration file for the key \"{1}\" to Boolean. This configuration key has been ignored. Configuration file \"{2}\".\n\nCryptoController will use a Smart Cards.", 
                            settingVal, 
                            "useCertificatesFromUserStore", 
                            this._Configuration.FilePath);

                        _CertificateStoreType = CertificateStoreType.SmartCard;
                    }

                    else if (useUserStore)
                    {                        
                        _CertificateStoreType = CertificateStoreType.UserStore;
                        WriteToEventLog(EventLogEntryType.Warning, "CryptoController will use only the User Store of the system for looking for a required user certificates.", settingVal, "useCertificatesFromUserStore");                             
                    }
                }
                

                SCManager = SmartCardManager.GetManager();

                // Each activation runs this; removing first keeps one subscription per manager.
                SCManager.ReaderStateChanged -= _SmartcardReaderStateChangedHandler;
                SCManager.ReaderStateChanged += _SmartcardReaderStateChangedHandler;                
            }
            catch(System.IO.FileNotFoundException fnfex)
            {
                throw fnfex;
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }        

        protected override void Activate()
        {            
            // Runs on every JIT activation, so initialization repeats per activation; the
            // configuration is loaded once because LoadConfiguration returns early when
            // _Configuration is already set.
            try
            {
                base.Activate();
                InitializeComponent();
            }
            catch (System.IO.FileNotFoundException fnfex)
            {
                // Keeps FileNotFoundException as its own type so a missing config file stays
                // distinguishable from other activation failures; the original is kept as the
                // inner exception.
                throw new System.IO.FileNotFoundException(string.Format("EhealthCryptoController activation failed. {0}", fnfex.Message), fnfex);
            }
            catch (System.Exception ex)
            {
                throw new Exception(string.Format("EhealthCryptoController activation failed. {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Object pooling is disabled by attribute as well; returning false keeps each deactivated
        /// instance from going back to a pool, so every activation gets a fresh object.
        /// </summary>
        protected override bool CanBePooled()
        {
            return false;
        }

        #endregion

        #region IEhealthCryptoController implementation

        /// <summary>
        /// A COM-wrapping friendly method providing signing via 
        /// a key of a health professional that is presenting in a local smart card.
        /// </summary>
        /// <param name="data">Target data</param>
        /// <returns>A signed byte stream</returns>
        public byte[] SignByHealthProfessional(byte[] data)
        {
            byte[] signedData = null;
            
            try
            {
                //retrieve certificate with a content commitment/signing role and Health Professional card type
                X509Certificate2 healthproCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Signing, _CertificateStoreType);

                if (healthproCert == null)
                {
                    throw new CertificateNotFoundException(Messages.CertificateNotFound_HealthPro);
                }

                ContentInfo contentInfo = new ContentInfo(data);
                // Passing true produces a detached signature, so the encoded CMS holds only the
                // signature and the caller must keep the original data to verify it.
                SignedCms signedCms = new SignedCms(contentInfo, true);
                CmsSigner cmsSigner = new CmsSigner(healthproCert);
                
                // The false argument stops any user prompt for choosing a certificate; the signer
                // is always the health professional certificate found above.
                signedCms.ComputeSignature(cmsSigner, false);                

                signedData = signedCms.Encode();
            }
            catch (CertificateNotFoundException certNotFoundEx)
            {
                throw certNotFoundEx;
            }
            catch (Exception ex)
            {
                throw new RequestedOperationFailedException(Messages.CouldNotSign_HealthPro, ex);
            }
            finally
            {
               // Marks the object for deactivation when the call returns, so the next call
               // activates it again and re-runs InitializeComponent.
               ContextUtil.DeactivateOnReturn = true;
            }

            return signedData;
        }

        /// <summary>
        /// A COM-wrapping friendly method providing signing via 
        /// a key of a health professional that is presenting in a local smart card.
        /// </summary>
        /// <param name="xml">Target XML instance</param>
        /// <returns>A string representation of signed XML instance</returns>
        public string SignXmlDocumentByHealthProfessional(string xml)
        {
            string signedDocumentXml = string.Empty;

            try
            {
                //retrieve certificate with a content commitment/signing role and Health Professional card type
                X509Certificate2 healthproCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Signing, _CertificateStoreType);

                if (healthproCert == null)
                {
                    throw new CertificateNotFoundException(Messages.CertificateNotFound_HealthPro);
                }

                // The cast requires the certificate's private key to be RSA; any other key type
                // fails here with an InvalidCastException.
                RSACryptoServiceProvider key = (RSACryptoServiceProvider)healthproCert.PrivateKey;

                signedDocumentXml = SignXmlDocument(xml, key);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                ContextUtil.DeactivateOnReturn = true;
            }

            return signedDocumentXml;
        }
        
        /// <summary>
        /// A COM-wrapping friendly method providing a retrieval of a SAML protocol authentication security token via 
        /// a key of a health professional that is presenting in a local smart card.
        /// </summary>
        /// <param name="targetServiceIdentifier">A service identifier or service unique base address</param>
        /// <returns>A SAML protocol authentication security token</returns>
        public SecurityToken GetSamlTokenForHealthProfessional(string targetServiceIdentifier)
        {
            SecurityToken result = null;
            // A missing certificate is recorded here and thrown after the try block, so it escapes
            // the generic catch below and reaches the caller with its own type.
            Exception exceptionThrown = null;
            
            try
            {
                //retrieve certificate with a client authentication role and Health Professional card type                
                X509Certificate2 healthproCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Authentication, _CertificateStoreType);
                
                if (healthproCert != null)
                {
                    Uri serviceUri = GetServiceUri(targetServiceIdentifier);
                    result = StsClient.GetSecurityTokenFromStsByUserCertificate(healthproCert, serviceUri);

                    // Records the token's assertion ID against the reader its certificate came
                    // from, which is what IsTokenRelationshipToSmartCardValid checks later.
                    SetIssuedTokenValidity(result);
                }
                else
                {
                    string cnfExMessage = "Could not find a health professional authentication certificate.";

                    switch (_CertificateStoreType)
                    {
                        case CertificateStoreType.SmartCard:

                            // With no card present, the caller gets SmartCardNotPresentException
                            // rather than a certificate error, so it can ask for a card instead of
                            // a different one.
                            if (SCManager.IsSmartcardPresent == false)
                            {
                                exceptionThrown = new SmartCardNotPresentException();
                            }
                            else
                            {
                                cnfExMessage = "Could not find a health professional authentication certificate. Please check if an HPRO card is inserted.";
                                exceptionThrown = new CertificateNotFoundException(cnfExMessage);
                            }

                            break;

                        case CertificateStoreType.UserStore:
                            cnfExMessage = "Could not find a health professional authentication certificate. Please check if authentication certificate is imported in current user certificate store.";
                            exceptionThrown = new CertificateNotFoundException(cnfExMessage);
                            break;
                    }
                }
            }
            catch (CertificateNotFoundException certNotFoundEx)
            {
                throw certNotFoundEx;
            }
            catch (UnableContactIdentityProviderException unableConIdpEx)
            {
                throw unableConIdpEx;
            }
            catch (FaultException fltEx)
            {
                // Only a predefined sender fault with subcode InvalidScope gets the scope-specific
                // message; every other fault is wrapped unchanged.
                if (fltEx.Code != null && fltEx.Code.IsPredefinedFault && fltEx.Code.IsSenderFault)
                {
                    if (fltEx.Code.SubCode != null && fltEx.Code.SubCode.Name == "InvalidScope")
                    {
                        throw new RequestedOperationFailedException("Requested authentication scope is invalid. Please check if a service identifier specified in the authentication request is correct.");
                    }
                }

                throw new RequestedOperationFailedException(fltEx);
            }
            catch (SecurityNegotiationException secNegEx)
            {
                // Only negotiation failures caused by a WebException get their own message; any
                // other SecurityNegotiationException is wrapped unchanged.
                if (secNegEx.InnerException != null && secNegEx.InnerException is System.Net.WebException)
                {
                    string errMessage = secNegEx.Message;
                    
                    switch(((System.Net.WebException)secNegEx.InnerException).Status)
                    {
                        case System.Net.WebExceptionStatus.TrustFailure:
                            errMessage = "Unable to establish tusted security connection to the WELTERIA authentication service. Please check if you trust all WELTERIA certification authorities.";
                            break;

                        case System.Net.WebExceptionStatus.SecureChannelFailure:
                            errMessage = "Unable to establish security connection to the WELTERIA authentication service. This may occure when you remove a HPRO card from a reader during authentication process or card become unavailable.";
                            break;

                        default: errMessage = System.String.Format("Unable to establish security connection to the WELTERIA authentication service. {0}", secNegEx.Message);
                            break;
                    }

                    throw new RequestedOperationFailedException(errMessage, secNegEx);
                }

                throw new RequestedOperationFailedException(secNegEx);
            }
            catch (Exception ex)
            {
                throw new RequestedOperationFailedException(ex);
            }
                    
            // Thrown outside the try so this exception is not wrapped by the catch blocks above.
            if(exceptionThrown != null) throw exceptionThrown;

            return result;
        }

        /// <summary>
        /// A COM-wrapping friendly method providing encryption for nZIS services.
        /// </summary>
        /// <param name="data">Target data</param>
        /// <returns>A encrypted byte stream</returns>
        public byte[] EncryptForNzis(byte[] data)
        {           
            byte[] encrData = null;

            try
            {
                ContentInfo contentInfo = new ContentInfo(data);
                // This OID selects AES-256 in CBC mode as the content-encryption algorithm, as the
                // comment in CreateSeid also states.
                AlgorithmIdentifier algIdentifier = new AlgorithmIdentifier(new Oid(Constants.CryptoOids.AesOid));
                EnvelopedCms ecms = new EnvelopedCms(contentInfo, algIdentifier);

                //retrieve certificates of all nZIS services as recipients
                CmsRecipientCollection collection = new CmsRecipientCollection();
                X509Certificate2[] recipientCerts = CertificatesDistributionService.GetCertificatesForNzisBaseServices();                
                
                // Each service certificate gets its own recipient entry, so any one of the nZIS
                // services can decrypt the same envelope with its own key.
                foreach (var cert in recipientCerts)
                {
                    collection.Add(new CmsRecipient(cert));
                }

                // Encrypt is given an explicit collection; an empty collection from the
                // distribution service makes Encrypt fail, and that error is wrapped as an
                // encryption failure.
                ecms.Encrypt(collection);

                encrData = ecms.Encode();
            }
            catch (CertificateNotFoundException certNotFoundEx)
            {
                throw certNotFoundEx;
            }
            catch (Exception ex)
            {
                throw new RequestedOperationFailedException(Messages.CouldNotEncrypt_Service, ex);
            }
            finally
            {
                ContextUtil.DeactivateOnReturn = true;
            }

            return encrData;
        }

        #endregion

        /// <summary>        
        /// A COM-wrapping friendly method providing a creation of Signed Enveloped ID as described in Ehealth EDL specification document.
        /// </summary>
        /// <param name="identifier">A patient identifier</param>
        /// <param name="token">A (SAML2 WELTERIA) authentication token for nZIS services that is obtained on behalf of a health professional</param>
        /// <returns>A BASE64 encoded string representation of a Signed Enveloped ID</returns>
        public string CreateSeid(string identifier, SecurityToken token)
        {            
            if (token == null) throw new ArgumentNullException("token");

            // Only tokens issued by this controller expose a SAML assertion ID; other token types
            // make GetIssuedTokenSamlAssertionId throw before any encryption work.
            string assertionId = GetIssuedTokenSamlAssertionId(token);
            
            if (assertionId == null)
                throw new Exception("Could not retrieve the assertion ID of the specified token. This may occur if the token has not been obtained by CryptoController.");
            
            string result = null;

            try
            {
                var encoding = new UnicodeEncoding();

                // Create a new ContentInfo object with the contingent patient data to be encrypted
                var contentInfo = new ContentInfo(encoding.GetBytes(identifier));

                // Initialize recipients collection, the SEAP certificates are added to cms recipients collection
                CmsRecipientCollection seapCollection = new CmsRecipientCollection();
                
                var seapCerts = CertificatesDistributionService.GetCertificatesForEsidEncryption();

                // Checked first so a missing SEAP certificate is reported as
                // CertificateNotFoundException, not as an Encrypt failure.
                if (seapCerts == null || seapCerts.Length == 0)
                    throw new CertificateNotFoundException("No encryption certificates for SEID has been specified. Please check if an HPRO card is present or certificate is in current user certificate store.");

                foreach (var cert in seapCerts)
                {
                    seapCollection.Add(new CmsRecipient(cert));
                } 

                // AES-256 content encryption algorithm
                var alg = new AlgorithmIdentifier(new Oid(Constants.CryptoOids.AesOid));

                // Create a new EnvelopedCms object and encrypt
                var ecms = new EnvelopedCms(contentInfo, alg);
                
                // Encrypt for the SEAP recipients
                ecms.Encrypt(seapCollection);

                // The signing certificate is looked up only after encryption, so a missing card is
                // detected after the envelope is already built; the envelope is then discarded.
                var signingCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Signing, _CertificateStoreType);
                if (signingCert == null)
                {
                    string cnfExMessage = "Could not find a health professional signing certificate.";

                    switch (_CertificateStoreType)
                    {
                        case CertificateStoreType.SmartCard:
                            cnfExMessage = "Could not find a health professional signing certificate. Please check if an HPRO card is inserted.";
                            break;

                        case CertificateStoreType.UserStore:
                            cnfExMessage = "Could not find a health professional signing certificate. Please check if signing certificate is imported in current user certificate store.";
                            break;
                    }

                    throw new CertificateNotFoundException(cnfExMessage);
                }

                // The signature covers the encoded envelope, not the plain identifier: the order
                // is encrypt first, then sign.
                ContentInfo enveloped = new ContentInfo(ecms.Encode());
                //Create a new CmsSigner object
                var cmsSigner = new CmsSigner(signingCert);

                // Puts the token's assertion ID in a signed document-description attribute, tying
                // the SEID to the token it was made with. The extractor reads it back through OID
                // 1.3.6.1.4.1.311.88.2.2.
                Pkcs9DocumentDescription descriptionOfDocument = new Pkcs9DocumentDescription(assertionId);
                cmsSigner.SignedAttributes.Add(descriptionOfDocument);

                // Create the SignedCms object over the enveloped data
                var signedCms = new SignedCms(enveloped);

                // Compute the signature without prompting the user
                signedCms.ComputeSignature(cmsSigner, false);

                result = Convert.ToBase64String(signedCms.Encode());
                 
            }
            catch (CertificateNotFoundException certNotFoundEx)
            {
                throw certNotFoundEx;
            }
            catch (Exception ex)
            {
                // Wraps every other failure in a plain Exception with the original kept as the
                // inner exception.
                throw new Exception(String.Format("Unable to create a SEID. {0}", ex.Message), ex);
            }

            return result;
        }
        
       /// <summary>
       /// Extracts a patient identifier from an Signed Enveloped Id. The extracted ID is Base64 encoded. 
       /// Decoding need to be done by the accepting service
       /// </summary>
       /// <param name="base64EncodedSeid">A string representation of Signed Enveloped ID</param>
       /// <returns>A encrypted patient identifier</returns>
        public string ExtractPatientIdentifierFromSeid(string base64EncodedSeid)
        {    
            // An empty string is rejected with ArgumentNullException in the same way as null.
            if(String.IsNullOrEmpty(base64EncodedSeid))
                throw new ArgumentNullException("base64EncodedSeid");
            
            string result = null;

            try
            {
                //Convert Base64 encoded string 
                byte[] signedBytes = Convert.FromBase64String(base64EncodedSeid);

                //retrieve the health professional encryption certificate
                var encryptionCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Encryption, _CertificateStoreType);

                if (encryptionCert == null)
                {
                    string cnfExMessage = "Could not find a health professional encrypting certificate.";

                    switch (_CertificateStoreType)
                    {
                        case CertificateStoreType.SmartCard:
                            cnfExMessage = "Could not find a health professional encrypting certificate. Please check if an HPRO card is inserted.";
                            break;

                        case CertificateStoreType.UserStore:
                            cnfExMessage = "Could not find a health professional encrypting certificate. Please check if encrypting certificate is imported in current user certificate store.";
                            break;
                    }

                    throw new CertificateNotFoundException(cnfExMessage);
                }

                //Decode signed message
                SignedCms signedCms = new SignedCms();
                signedCms.Decode(signedBytes);

                // The false argument verifies the signer certificate chain as well as the
                // signature value; an invalid signature throws here and is wrapped below.
                signedCms.CheckSignature(false);

                // Exactly one signer is required, so the signed attributes are read only from
                // SignerInfos[0].
                if (signedCms.SignerInfos.Count != 1)
                {
                    throw new ArgumentException("SEID must be signed exactly by one signer!");
                }

                CryptographicAttributeObject descriptionOfDocumentAttribute = null;
                foreach (CryptographicAttributeObject attr in signedCms.SignerInfos[0].SignedAttributes)
                {
                    if (attr.Oid.Value == Constants.CryptoOids.DocumentDescription) //signer_attr.oid= attribute (descrition of document)
                    {
                        descriptionOfDocumentAttribute = attr;
                        break;
                    }
                }

                string documentName = string.Empty;

                // If no signer attribute has the document-description OID,
                // descriptionOfDocumentAttribute is still null here and this loop throws, which is
                // wrapped as an extraction failure.
                foreach (AsnEncodedData value in descriptionOfDocumentAttribute.Values)
                {
                    if (value is Pkcs9DocumentDescription)
                    {
                        documentName = ((Pkcs9DocumentDescription)value).DocumentDescription;
                        break;
                    }
                }

                //decrypt signed message by the crypt private key and get the patient id

                var encryptedBytes = signedCms.ContentInfo.Content;

                //Create payload object
                var ecms = new EnvelopedCms();
                // Decode message
                ecms.Decode(encryptedBytes);


                var recCollection = new X509Certificate2Collection();
                // Decryption only looks in this one-certificate collection, so it succeeds only if
                // the health professional encryption certificate is one of the envelope's
                // recipients.
                recCollection.Add(encryptionCert);

                ecms.Decrypt(recCollection);

                var encoding = new UnicodeEncoding();
                // Decodes as UTF-16 to match the encoding used in CreateSeid.
                result = encoding.GetString(ecms.ContentInfo.Content);
            }
            catch (CertificateNotFoundException certNotFoundEx)
            {
                throw certNotFoundEx;
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Unable to extract a patient identifier from specified SEID. {0}", ex.Message), ex);
            }            

            return result;
        }
        
        /// <summary>
        /// Validates a relationship of specified SAML authentication token to the same smart-card that it was originally
        /// issued with. This method only validates the time slot in which specified token has been issued. If the smart card 
        /// has been reinserted into a reader and the token had used between times when the smart card has been removed and 
        /// reinserted than this method will return false.
        /// </summary>
        /// <param name="token">SAML authentication token</param>
        /// <returns>true if time slot in which the specified smart card token has been issued is not reused. Otherwise - false</returns>
        public bool IsTokenRelationshipToSmartCardValid(SecurityToken token)
        {            
            bool result = false;

            if (!(token is WelteriaAuthenticationToken))
                throw new ArgumentException("Specified security token has not been obtained by CryptoController.");

            var t = token as WelteriaAuthenticationToken;
            var scReader = t.AuthenticationCertificateDetails == null ? null : t.AuthenticationCertificateDetails.SmartCardReader;

            // A token whose certificate did not come from a card reader is always reported as
            // valid.
            if (String.IsNullOrEmpty(scReader)) return true;

            // Reader entries are cleared on eject and recreated empty on insert, so a token issued
            // before the card was reinserted is no longer found and the result is false.
            if (_SmartCardBasedIssuedTokensList.ContainsKey(scReader))
            {
                if (_SmartCardBasedIssuedTokensList[scReader] != null)
                    result = _SmartCardBasedIssuedTokensList[scReader].Contains(t.SamlAssertionId);
            }
            
            return result;
        }

        #region IEhealthCryptoController Implementation

        byte[] IEhealthCryptoController.SignByHealthProfessional(byte[] data)
        {
            return this.SignByHealthProfessional(data);
        }

        string IEhealthCryptoController.SignXmlDocumentByHealthProfessional(string xml)
        {
            return this.SignXmlDocumentByHealthProfessional(xml);
        }

        SecurityToken IEhealthCryptoController.GetSamlTokenForHealthProfessional(string targetServiceIdentifier)
        {
            return this.GetSamlTokenForHealthProfessional(targetServiceIdentifier);
        }

        string IEhealthCryptoController.GetPatientPresencConfirmation(string transactionIdentifier)
        {
            return this.GetPatientPresenceConfirmation(transactionIdentifier);
        }

        byte[] IEhealthCryptoController.EncryptForNzis(byte[] data)
        {
            return this.EncryptForNzis(data);
        }

        string IEhealthCryptoController.CreateSeid(string identifier, SecurityToken token)
        {
            return this.CreateSeid(identifier, token);
        }

        #endregion

        #region Obsolete Methods

        /// <summary>
        /// A COM-wrapping friendly method providing a retrieval of a SAML protocol authentication security token via 
        /// the specified user certificate.
        /// </summary>        
        /// <param name="targetServiceIdentifier">A service identifier or service unique base address</param>
        /// <returns>A SAML protocol authentication security token</returns>
        public SecurityToken GetSamlTokenByUserCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string targetServiceIdentifier)
        {            
            SecurityToken result = null;

            try
            {
                Uri serviceUri = GetServiceUri(targetServiceIdentifier);
                // Unlike GetSamlTokenForHealthProfessional, the token is not registered with
                // SetIssuedTokenValidity here, so the reader check has no record of it.
                result = StsClient.GetSecurityTokenFromStsByUserCertificate(certificate, serviceUri);
            }
            catch (CertificateNotFoundException certNotFoundEx)
            {
                throw certNotFoundEx;
            }
            catch (UnableContactIdentityProviderException unableConIdpEx)
            {
                throw unableConIdpEx;
            }
            catch (Exception ex)
            {
                throw new RequestedOperationFailedException(ex);
            }

            return result;
        }

        #endregion
        

        private static void SCManager_ReaderStateChanged(object sender, SmartCardReaderStateChangedEventArgs args)
        {
            switch (args.State)
            {
                case ReaderState.CardEjected:

                    // Removing the reader entry on eject invalidates every token issued with that
                    // card.
                    if (_SmartCardBasedIssuedTokensList.ContainsKey(args.ReaderName))
                        _SmartCardBasedIssuedTokensList.Remove(args.ReaderName);

                    break;

                case ReaderState.CardInserted:

                    // Insertion always starts an empty list, so tokens issued during an earlier
                    // insertion stay invalid even when the same card returns.
                    if (_SmartCardBasedIssuedTokensList.ContainsKey(args.ReaderName))
                        _SmartCardBasedIssuedTokensList[args.ReaderName] = new List<string>();
                    else
                        _SmartCardBasedIssuedTokensList.Add(args.ReaderName, new List<string>());

                    break;
            }            
        }

        /// <summary>
        /// Adds specified token to a collection of tokens that were issued with a smartcard 
        /// as a private key source provider that is currently present in reader.
        /// </summary>
        /// <param name="token">A valid SAML2-based security token that has passed cerificate authentication process.</param>
        private void SetIssuedTokenValidity(SecurityToken token)
        {
            if (token == null)
                throw new ArgumentNullException("token");

            if (!(token is WelteriaAuthenticationToken))
                throw new ArgumentException("Expected a valid WelteriaAuthenticationToken.");
            
            var t = token as WelteriaAuthenticationToken;

            // Tokens from user-store certificates carry no reader name and are not tracked.
            if(t.AuthenticationCertificateDetails == null || String.IsNullOrEmpty(t.AuthenticationCertificateDetails.SmartCardReader))
                return;
            
            if (_SmartCardBasedIssuedTokensList.ContainsKey(t.AuthenticationCertificateDetails.SmartCardReader) == false)
                _SmartCardBasedIssuedTokensList.Add(t.AuthenticationCertificateDetails.SmartCardReader, new List<string>());

            // Keeps each assertion ID only once per reader even if the same token is registered
            // twice.
            if(_SmartCardBasedIssuedTokensList[t.AuthenticationCertificateDetails.SmartCardReader].Contains(t.SamlAssertionId) == false)
                _SmartCardBasedIssuedTokensList[t.AuthenticationCertificateDetails.SmartCardReader].Add(t.SamlAssertionId);
        }

        /// <summary>
        /// A helper method. Retrieves an assertion ID from specified security token that HAS BEEN OBTAINED via this controller.
        /// </summary>
        /// <param name="token">A valid SAML2-based security token that has passed cerificate authentication process.</param>
        /// <returns>Assertion ID of specified SAML2 token</returns>
        private string GetIssuedTokenSamlAssertionId(SecurityToken token)
        {            
            if (!(token is WelteriaAuthenticationToken))
                throw new Exception("This security token has not been obtained via this controller.");

            var t = token as WelteriaAuthenticationToken;
            return t.SamlAssertionId;
        }
        
        /// <summary>
        /// Obtains a URI of a Patient Presence Confirmation service from a configuration file.
        /// </summary>
        /// <returns>A Patient Presence Confirmation service URI</returns>
        private Uri GetPatientPresenceConfirmationServiceUri()
        {
            RequestedOperationFailedException exceptionToBeThrown = null;
            string errorMessage = string.Empty;
            
            // The address is read from configuration once and then cached on the instance.
            if (this._PatientPresenceConfirmationServiceAddress == null)
            {
                if (Settings.AllKeys.Contains("patientPresenceConfirmationServiceUri") == false)
                {
                    exceptionToBeThrown = new RequestedOperationFailedException("Cannot find a patient presence confirmation service URI in the current configuration.");
                    exceptionToBeThrown.Data.Add("CurrentConfigFile", this._Configuration.FilePath);
                    exceptionToBeThrown.Data.Add("MissingConfigKey", "patientPresenceConfirmationServiceUri");
                    
                    throw exceptionToBeThrown;
                }
                
                _PatientPresenceConfirmationServiceAddress = new Uri(Settings["patientPresenceConfirmationServiceUri"].Value);
            }

            return _PatientPresenceConfirmationServiceAddress;
        }
        
        /// <summary>
        /// Obtains a SAML protocol authentication security token via a patient authentication certificate.
        /// </summary>
        /// <param name="targetServiceIdentifier">A target service URI</param>        
        /// <returns>A SAML protocol authentication security token</returns>
        private SecurityToken GetSamlTokenForPatient(Uri targetServiceIdentifier)
        {
            SecurityToken result = null;

            try
            {
                X509Certificate2 patientCert = CertificatesHelper.GetPatientCertificate(CertificatePurpose.Authentication, _CertificateStoreType);
                result = StsClient.GetSecurityTokenFromStsByUserCertificate(patientCert, targetServiceIdentifier);
            }
            catch (CertificateNotFoundException certNotFoundEx)
            {
                throw certNotFoundEx;
            }
            catch (UnableContactIdentityProviderException unableConIdpEx)
            {
                throw unableConIdpEx;
            }
            catch (Exception ex)
            {
                throw new RequestedOperationFailedException(ex);
            }

            return result;
        }
        
        private Uri GetServiceUri(string serviceIdentifier)
        {
            string tempUriString = string.Empty;

            // A configured key takes precedence; otherwise the identifier itself is used as a URI,
            // and a malformed string makes the Uri constructor throw UriFormatException.
            if (Settings.AllKeys.Contains(serviceIdentifier))
            {
                tempUriString = Settings[serviceIdentifier].Value;
            }
            else
            {
                tempUriString = serviceIdentifier;
            }

            if (string.IsNullOrEmpty(tempUriString))
            {
                throw new UnknownServiceIdentifierException(String.Format(Messages.UnknownService, serviceIdentifier));
            }

            return new Uri(tempUriString);
        }
        
        private string SignXmlDocument(string xml, RSA key)
        {
            XmlDocument doc = new XmlDocument();
            // Whitespace must be kept as loaded, or the signed text would differ from what a
            // verifier reads and the digest would not match.
            doc.PreserveWhitespace = true;
            // A null resolver stops external DTDs and entities from being fetched while the XML is
            // parsed.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            SignedXml signedXml = new SignedXml(doc);

            signedXml.SigningKey = key;

            Reference reference = new Reference();
            // An empty reference URI signs the whole document.
            reference.Uri = "";

            // The enveloped-signature transform leaves the Signature element out of the digest,
            // which lets it be appended inside the signed root below.
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);

            signedXml.AddReference(reference);
            signedXml.ComputeSignature();

            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // The signature must be appended after ComputeSignature; adding it to the root earlier
            // would change the content being digested.
            doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

            MemoryStream stream = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(stream);
            doc.Save(writer);
            writer.Flush();
            // Rewinds the stream after the flush so the reader starts from the first written byte.
            stream.Position = 0;

            StreamReader reader = new StreamReader(stream);

            string xmlStr = reader.ReadToEnd();

            return xmlStr;

        }
        
        /// <summary>
        /// Loads the configuration from the config file placed beside this assembly.
        /// </summary>
        private void LoadConfiguration()
        {
            if (this._Configuration == null)
            {
                var configMap = new ExeConfigurationFileMap();

                AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
                Uri assemblyCodeLocation = new Uri(assemblyName.EscapedCodeBase);

                // The config file is the assembly file name plus ".config" in the same folder, for
                // example Crypto.dll gives Crypto.dll.config.
                string configFilePath = string.Format("{0}.config", assemblyCodeLocation.LocalPath);

                //throws an exception in case we cannot find a config file
                if (!File.Exists(configFilePath))
                    throw new System.IO.FileNotFoundException(string.Format("Could not find configuration file '{0}'.", configFilePath));

                configMap.ExeConfigFilename = configFilePath;

                _Configuration = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);                
            }
        }
        
        private string GetPatientPresenceConfirmation(SecurityToken patientAuthenticationSecurityToken, string transactionIdentifier)
        {
            Uri ppcServiceUri = GetPatientPresenceConfirmationServiceUri();

            WS2007FederationHttpBinding binding = new WS2007FederationHttpBinding(WSFederationHttpSecurityMode.TransportWithMessageCredential);
            // Sets up a secure conversation session over the issued token, so later calls on the
            // channel use the session instead of sending the SAML token each time.
            binding.Security.Message.EstablishSecurityContext = true;            
            binding.Security.Mode = WSFederationHttpSecurityMode.TransportWithMessageCredential;

            ChannelFactory<IPatientPresenceConfirmationService> channelFactory = new ChannelFactory<IPatientPresenceConfirmationService>(binding, new EndpointAddress(ppcServiceUri.AbsoluteUri));
            // Turns off interactive credential selection, so the channel uses only the supplied
            // token and never prompts.
            channelFactory.Credentials.SupportInteractive = false;
                        
            IPatientPresenceConfirmationService ppcService = IdentityModelExtensions.CreateChannelWithIssuedToken(channelFactory, patientAuthenticationSecurityToken);

            string result = ppcService.GetConfirmation("8000054545454545", transactionIdentifier);
            return result;
        }

        private void WriteToEventLog(EventLogEntryType entryType, string messageFormat, params object[] args)
        {
            // The "EhealthCryptoController" source must exist; InitializeComponent creates it
            // under the Application log before any write.
            EventLog.WriteEntry("EhealthCryptoController", 
                                                    string.Format(messageFormat, args), 
                                                    entryType);
        }
    }

}
