using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using PelreTia.Security.SmartCards;
using Welteria.Client.DistributionService;
using Welteria.Client.Pkcs7;
using Welteria.Client.XmlSigning;
using Welteria.Common;
using Welteria.IdentityModel;
using Welteria.Services.Contracts;
using eHealth.Security.Esid;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using AttributeX = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using System.Security.Cryptography.Pkcs;

namespace Welteria.Client
{
    /// <summary>
    /// Provides a set of cryptographic operations based on certificate system on the base of BSP profile specification.
    /// </summary>
    public class EhealthCryptoController : IEhealthCryptoController
    {
        #region Constant private members
        /// <summary>
        /// Contains a timeout appeared in seconds to wait for the result of user challenge-response.
        /// </summary>
        private int _UserResponseTimeout = 90;
        #endregion

        #region Static initialization for custom algorithms

        /// <summary>
        /// Runs once per AppDomain before the first use of the class. It registers the RSA-SHA256
        /// XML signature description that SignXmlDocument relies on.
        /// </summary>
        static EhealthCryptoController()
        {
            //Windows Vista and lower does not provide SHA256 natively.
            //To prevent the situation "Unable to create from OID ... etc.", an algorithm will be defined here.
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription),
                new string[] { "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256" });
        }

        #endregion //Static initialization for custom algorithms

        #region Private fields
        /// <summary>
        /// Specifies a type of certificate's stores that will be used to obtain a user certificates.
        /// </summary>
        private CertificateStoreType _CertificateStoreType = CertificateStoreType.SmartCard;

        private Uri _PatientPresenceConfirmationServiceAddress;

        private Uri _WelteriaAuthenticationServiceBaseUri;

        private Dictionary<String, List<String>> _SmartCardBasedIssuedTokensList = new Dictionary<string, List<string>>();
        private SecurityToken _WelteriaServiceAuthenticationToken;

        private SmartcardReaderStateChangeHandler _SmartcardReaderStateChangedHandler;

        #endregion //Private fields

        #region Properties

        /// <summary>
        /// Gets the loaded configuration of this component.
        /// </summary>
        [Obsolete("This member will be removed in the future release!")]
        protected Configuration Configuration { get; private set; }

        /// <summary>
        /// Gets a path of the currently used configuration file.
        /// </summary>
        [Obsolete("This member will be removed in the future release!")]
        public string CurrentConfigurationFile
        {
            get
            {
                return Configuration.FilePath;
            }
        }

        /// <summary>
        /// Gets a type of certificate's stores that is used to obtain a user certificates.
        /// </summary>
        public CertificateStoreType CertificateStoreType
        {
            get
            {
                return _CertificateStoreType;
            }
        }

        /// <summary>
        /// Gets a version of this component.
        /// </summary>
        [Obsolete("This member will be removed in the future release!")]
        public static Version ComponentVersion
        {
            get
            {
                AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
                return assemblyName.Version;
            }
        }

        /// <summary>
        /// Gets a host name of the authentication service.
        /// </summary>
        [Obsolete("This member will be removed in the future release!")]
        public string AuthenticationServerName
        {
            get
            {
                if (_WelteriaAuthenticationServiceBaseUri == null)
                {
                    // The base URI is read lazily on first access and then shared with
                    // AuthenticationServerPort.
                    string baseUri = Settings[Constants.ConfigKeys.WelteriaAuthServiceUri].Value;
                    _WelteriaAuthenticationServiceBaseUri = new Uri(baseUri);
                }
                return _WelteriaAuthenticationServiceBaseUri.DnsSafeHost;
            }
        }

        /// <summary>
        /// Gets a port of the authentication service.
        /// </summary>
        [Obsolete("This member will be removed in the future release!")]
        public int AuthenticationServerPort
        {
            get
            {
                if (_WelteriaAuthenticationServiceBaseUri == null)
                {
                    string baseUri = Settings[Constants.ConfigKeys.WelteriaAuthServiceUri].Value;
                    _WelteriaAuthenticationServiceBaseUri = new Uri(baseUri);
                }
                return _WelteriaAuthenticationServiceBaseUri.Port;
            }
        }

        [Obsolete("This member will be removed in the future release!")]
        protected DistributionServiceClient CertificatesDistributionService { get; private set; }

        private SecurityTokenServiceClient StsClient { get; set; }

        private SmartCardManager SCManager { get; set; }

        /// <summary>
        /// Gets the application settings of the loaded configuration or <code>null</code> if there are none.
        /// </summary>
        [Obsolete("This member will be removed in the future release!")]
        protected KeyValueConfigurationCollection Settings
        {
            get
            {
                // Returns null when the configuration has no file or no appSettings section, so
                // callers that use Settings must handle null.
                if (Configuration != null && Configuration.HasFile && Configuration.AppSettings != null)
                {
                    return Configuration.AppSettings.Settings;
                }
                return null;
            }
        }

        #endregion //Properties

        #region Constructor

        /// <summary>
        /// Creates a new instance of <code>EhealthCryptoController</code>.
        /// </summary>
        public EhealthCryptoController()
        {
            try
            {
                this.InitializeComponent();
            }
            catch (FileNotFoundException ex)
            {
                throw new FileNotFoundException(
                    string.Format("Unable to initialize EhealthCryptoController . {0}", ex.Message),
                    ex);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    string.Format("Unable to initialize EhealthCryptoController . {0}", ex.Message),
                    ex);
            }
        }

        /// <summary>
        /// Initializes current instance of EhealthCryptoController class.
        /// </summary>
        private void InitializeComponent()
        {
            #region EventLog source

            try
            {
                //Create an EventLogSource without having to specify a EventLog object.
                if (EventLog.SourceExists(Constants.EventSourceName) == false)
                {
                    EventLog.CreateEventSource(Constants.EventSourceName, Constants.EventLogName);
                }
            }
            catch (System.Security.SecurityException ex)
            {
                throw new InvalidOperationException(
                    string.Format("EventLog source \"{0}\" does not exists and cannot be created due to following security exception: {1}.",
                        Constants.EventSourceName, ex.Message),
                    ex);
            }

            #endregion //EventLog source

            try
            {
                this.LoadConfiguration();

                #region Security token service (Welteria)

                if (Settings.AllKeys.Contains(Constants.ConfigKeys.WelteriaAuthServiceUri))
                {
                    //A base URI of NZIS security token service that is responsible for the user authentication and returns user roles. 
                    string welteriaStsServiceBaseUri = Settings[Constants.ConfigKeys.WelteriaAuthServiceUri].Value;
                    StsClient = new SecurityTokenServiceClient(welteriaStsServiceBaseUri);
                }

                #endregion

                #region Distribution service

                if (this.Settings.AllKeys.Contains(Constants.ConfigKeys.NcziServicesCertificatesCacheFile))
                {
                    var distributionServiceFile = this.Settings[Constants.ConfigKeys.NcziServicesCertificatesCacheFile].Value;
                    this.CertificatesDistributionService = new DistributionServiceClient(distributionServiceFile);
                }
                else throw new ConfigurationException(
                    string.Format("Current configuration file does not contain the key \"{0}\".",
                                  Constants.ConfigKeys.NcziServicesCertificatesCacheFile));

                #endregion //Distribution service

                #region User response timeout handling

                if (this.Settings.AllKeys.Contains(Constants.ConfigKeys.UserResponseTimeout))
                {
                    string userResponseTimeoutKeyValue = this.Settings[Constants.ConfigKeys.UserResponseTimeout].Value;

                    int userResponseTimeout;
                    bool userResponseParsed = int.TryParse(userResponseTimeoutKeyValue, out userResponseTimeout);
                    if (userResponseParsed)
                    {
                        _UserResponseTimeout = userResponseTimeout;
                    }
                    else
                    {
                        WriteToEventLog(EventLogEntryType.Error,
                                        "Cannot convert a value \"{0}\" specified in the configuration file for the key \"{1}\" to integer (as seconds). This configuration key has been ignored. Configuration file \"{2}\".\n\nCryptoController will use default timeout for user response {3} seconds.",
                                        userResponseTimeoutKeyValue, Constants.ConfigKeys.UserResponseTimeout,
                                        Configuration.FilePath, _UserResponseTimeout);
                        this._CertificateStoreType = CertificateStoreType.SmartCard;
                    }
                }

                #endregion //User response timeout handling

                #region Certificate store type handling

                if (this.Settings.AllKeys.Contains(Constants.ConfigKeys.UseCertificatesFromUserStore))
                {
                    bool useUserStore = false;
                    string useUserStoreKeyValue =
                        this.Settings[Constants.ConfigKeys.UseCertificatesFromUserStore].Value;
                    bool userStoreKeyParsed = bool.TryParse(useUserStoreKeyValue, out useUserStore);
                    if (!userStoreKeyParsed)
                    {
                        WriteToEventLog(EventLogEntryType.Error,
                                        "Cannot convert a value \"{0}\" specified in the configuration file for the key \"{1}\" to Boolean. This configuration key has been ignored. Configuration file \"{2}\".\n\nCryptoController will use a Smart Cards.",
                                        useUserStoreKeyValue, Constants.ConfigKeys.UseCertificatesFromUserStore,
                                        Configuration.FilePath);
                        this._CertificateStoreType = CertificateStoreType.SmartCard;
                    }
                    else if (useUserStore)
                    {
                        this._CertificateStoreType = CertificateStoreType.UserStore;

                        WriteToEventLog(EventLogEntryType.Warning,
                                        "CryptoController will use only the User Store of the system for looking for a required user certificates.",
                                        useUserStoreKeyValue, Constants.ConfigKeys.UseCertificatesFromUserStore);
                    }
                }

                if (this.CertificateStoreType == CertificateStoreType.SmartCard)
                {
                    SCManager = SmartCardManager.GetManager();

                    _SmartcardReaderStateChangedHandler = new SmartcardReaderStateChangeHandler(SCManager_ReaderStateChanged);
                    SCManager.ReaderStateChanged += _SmartcardReaderStateChangedHandler;
                }

                #endregion //Certificate store type handling

            }
            catch (PelreTia.Security.SmartCards.ServiceUnavailableException ex)
            {
                if (_CertificateStoreType == CertificateStoreType.SmartCard)
                {
                    WriteToEventLog(EventLogEntryType.Error,
                                    "Component initialization failed. {0}", ex.Message);
                    throw ex;
                }

                //Just ignore an exception and put a message to the event log

                WriteToEventLog(EventLogEntryType.Warning,
                                "{0}\n\nError has been ignored because CryptoController is running in the smart card less mode.", ex.Message);
            }
            catch (FileNotFoundException ex)
            {
                WriteToEventLog(EventLogEntryType.Error,
                                "Component initialization failed. {0}", ex.Message);
                throw ex;
            }
            catch (Exception ex)
            {
                WriteToEventLog(EventLogEntryType.Error,
                                "Component initialization failed. {0}", ex.Message);
                throw ex;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Creates a digital signature using health professional signing certificate.
        /// </summary>
        /// <param name="data">Data to be signed.</param>
        /// <returns>Digital signature for the specified data.</returns>
        /// <exception cref="ArgumentNullException">The parameter data is null.</exception>
        /// <exception cref="ArgumentException">The parameter data has a length of zero.</exception>
        /// <exception cref="CertificateNotFoundException">
        /// Signing certificate for HPRO could not be found.
        /// </exception>
        /// <exception cref="System.Exception">
        /// An unexpected error has occured.
        /// </exception>
        public byte[] SignByHealthProfessional(byte[] data)
        {
            byte[] signedData = null;
            Exception controllerException = null;

            try
            {
                X509Certificate2 authCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Signing, this.CertificateStoreType);
                if (authCert != null)
                {
                    signedData = SignData(data, authCert, null);
                }
                else
                {
                    string errorMessage = @"Could not find a health professional signing certificate.";
                    switch (this._CertificateStoreType)
                    {
                        case CertificateStoreType.UserStore:
                            errorMessage =
                                @"Could not find a health professional signing certificate. Please check if signing certificate is imported in current user certificate store.";
                            controllerException = new CertificateNotFoundException(errorMessage);
                            break;
                        case CertificateStoreType.SmartCard:
                            {
                                //Display more specific error message.
                                if (!SCManager.IsSmartcardReaderPresent)
                                {
                                    controllerException = new NoSmartcardReadersException();
                                }
                                else if (!SCManager.IsSmartcardPresent)
                                {
                                    controllerException = new SmartCardNotPresentException();
                                }
                                else
                                {
                                    errorMessage =
                                        @"Could not find a health professional signing certificate. Please check if an HPRO card is inserted.";
                                    controllerException = new CertificateNotFoundException(errorMessage);
                                }
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (controllerException != null)
            {
                throw controllerException;
            }

            return signedData;
        }

        /// <summary>
        /// Creates a digital signature for a specified XML document and signs it by a health profession signing certificate.
        /// </summary>
        /// <param name="xml">Xml document that should be signed (well-formed XML document).</param>
        /// <returns>A signed XML document.</returns>
        /// <exception cref="ArgumentNullException">The parameter xml is null.</exception>
        /// <exception cref="ArgumentException">The parameter xml has a length of zero.</exception>
        /// <exception cref="CertificateNotFoundException">
        /// Signing certificate for HPRO could not be found.
        /// </exception>
        public string SignXmlDocumentByHealthProfessional(string xml)
        {
            string signedXmlDocument = string.Empty;
            Exception controllerException = null;

            try
            {
                X509Certificate2 authCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Signing, this.CertificateStoreType);
                if (authCert != null)
                {
                    signedXmlDocument = SignXmlDocument(xml, authCert);
                }
                else
                {
                    string errorMessage = @"Could not find a health professional signing certificate.";
                    switch (this._CertificateStoreType)
                    {
                        case CertificateStoreType.UserStore:
                            errorMessage =
                                @"Could not find a health professional signing certificate. Please check if signing certificate is imported in current user certificate store.";
                            controllerException = new CertificateNotFoundException(errorMessage);
                            break;
                        case CertificateStoreType.SmartCard:
                            {
                                //Display more specific error message.
                                if (!SCManager.IsSmartcardReaderPresent)
                                {
                                    controllerException = new NoSmartcardReadersException();
                                }
                                else if (!SCManager.IsSmartcardPresent)
                                {
                                    controllerException = new SmartCardNotPresentException();
                                }
                                else
                                {
                                    errorMessage =
                                        @"Could not find a health professional signing certificate. Please check if an HPRO card is inserted.";
                                    controllerException = new CertificateNotFoundException(errorMessage);
                                }
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (controllerException != null)
            {
                throw controllerException;
            }

            return signedXmlDocument;
        }

        /// <summary>
        /// Obtains security token for health professional from the NZIS security token service by the specified target NZIS web service identifier or target URI.
        /// </summary>
        /// <param name="targetServiceIdentifier">NZIS web service identifier or valid URI (absolute).</param>
        /// <returns>Security token for health professional.</returns>
        /// <exception cref="CertificateNotFoundException">
        /// Authentication certificate for HPRO could not be found.
        /// </exception>
        public SecurityToken GetSamlTokenForHealthProfessional(string targetServiceIdentifier)
        {
            SecurityToken token = null;
            Exception controllerException = null;

            #region Operation: get a token from the Welteria service

            try
            {
                X509Certificate2 authCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Authentication, this._CertificateStoreType);
                if (authCert != null)
                {
                    Uri targetTokenUri = GetServiceUri(targetServiceIdentifier);
                    token = StsClient.GetSecurityTokenFromStsByUserCertificate(authCert, targetTokenUri);
                    // Registering the token under its reader lets later operations detect that the
                    // card was removed or swapped after issuance.
                    this.SetIssuedTokenValidity(token);
                }
                else
                {
                    //Return an exception with more specific message if operation fails because certificate has not been found.
                    string errorMessage = @"Could not find a health professional authentication certificate.";
                    switch (this._CertificateStoreType)
                    {
                        case CertificateStoreType.UserStore:
                            errorMessage =
                                @"Could not find a health professional authentication certificate. Please check if authentication certificate is imported in current user certificate store.";
                            controllerException = new CertificateNotFoundException(errorMessage);
                            break;
                        case CertificateStoreType.SmartCard:
                            if (!SCManager.IsSmartcardReaderPresent)
                            {
                                controllerException = new NoSmartcardReadersException();
                            }
                            else if (!SCManager.IsSmartcardPresent)
                            {
                                controllerException = new SmartCardNotPresentException();
                            }
                            else
                            {
                                errorMessage =
                                    @"Could not find a health professional authentication certificate. Please check if an HPRO card is inserted.";
                                controllerException = new CertificateNotFoundException(errorMessage);
                            }
                            break;
                    }

                }
            }
            //We don't want to catch and rethrow a well known exceptions.
            catch (CertificateNotFoundException ex)
            {
                throw ex;
            }
            catch (UnableContactIdentityProviderException ex)
            {
                throw ex;
            }
            catch (UnknownServiceIdentifierException ex)
            {
                throw ex;
            }
            catch (TrustFailureException ex)
            {
                throw ex;
            }
            catch (SecureChannelFailureException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new RequestedOperationFailedException(ex);
            }

            #endregion //Operation: get a token from the Welteria service

            if (controllerException != null)
            {
                throw controllerException;
            }
            
            return token;
        }

        /// <summary>
        /// Extracts an identifier of a health professional from the health professional authentication certificate.
        /// </summary>
        /// <returns>A health professional's identifier.</returns>
        /// <exception cref="CertificateNotFoundException">
        /// Authentication certificate for HPRO could not be found.
        /// </exception>
        public string GetHealthProfessionalIdentifier()
        {
            Exception controllerException = null;
            string hprIdentifier = null;

            X509Certificate2 authCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Authentication, this.CertificateStoreType);
            if (authCert != null)
            {
                hprIdentifier = ExtractHealthProfessionalIdentifierFromCertificate(authCert);
            }
            else
            {
                //Return an exception with more specific message if operation fails because certificate has not been found.
                string errorMessage = @"Could not find a health professional authentication certificate.";
                switch (this._CertificateStoreType)
                {
                    case CertificateStoreType.UserStore:
                        errorMessage =
                            @"Could not find a health professional authentication certificate. Please check if authentication certificate is imported in current user certificate store.";
                        controllerException = new CertificateNotFoundException(errorMessage);
                        break;
                    case CertificateStoreType.SmartCard:
                        if (!SCManager.IsSmartcardReaderPresent)
                        {
                            controllerException = new NoSmartcardReadersException();
                        }
                        else if (!SCManager.IsSmartcardPresent)
                        {
                            controllerException = new SmartCardNotPresentException("Health professional smart card not found.");
                        }
                        else
                        {
                            errorMessage =
                                @"Could not find a health professional authentication certificate. Please check if an HPRO card is inserted.";
                            controllerException = new CertificateNotFoundException(errorMessage);
                        }
                        break;
                }
                // Reached only when no certificate was found; controllerException has been set for
                // both store types.
                throw controllerException;
            }

            return hprIdentifier;
        }

        /// <summary>
        /// Gets a patient's demographic data with the help of confirmation card or face-to-face confirmation.
        /// </summary>
        /// <param name="personData">Specifies what personal data patient wants to requests.  It is possible to specifiy patient data in broken hexadecimal format as well. Example: personData = (PatientData)0x00ff</param>
        /// <param name="confirmationLevel">Indicates a confirmation level for the required operation. If is set to <code>NoPinRequired</code> then confirmation card (eID card) will not require a user PIN challenge; <code>ChallengeResponse</code> challenge-response mechanism is enforced; <code>PinRequired</code> a PIN code is required when performing a patient presence confirmation.</param>
        /// <param name="challenge">Into this parameter of type string you may specifiy a string you do pass to a confirmation card that is then going to be displayed at the card reader. Also a text is going to be displayed at eservice application if the challenge-response input is enforced.</param>
        /// <returns>Returns a JSON key-value pair string that contains requested patient information.</returns>
        /// <exception cref="RequestedOperationFailedException">The requested operation has failed because of the following reasons:<list type="definition">
        /// <item>1. An authentication certificate for HPRO not found.</item>
        /// <item>2. Authentication service refused token request.</item>
        /// <item>3. Certificate could not be verified to create a trust.</item>
        /// <item>4. Some other unexpected error has occured.</item></list></exception>
        /// <exception cref="ConfigurationErrorsException">An error occured while trying to read a configuration file. Profile could not be retrieved.</exception>
        public string GetPatientData(PatientData personData, PresenceConfirmationLevel confirmationLevel = PresenceConfirmationLevel.None, string challenge = null)
        {
            // Stays NoPinRequired when confirmationLevel is None, because the confirmation is
            // still initialised with some level below.
            ConfirmationLevelEnum confirmationLevelEnum = Services.Contracts.ConfirmationLevelEnum.NoPinRequired;
            var patientDataRequest = new PatientDataRequest()
            {
                RequestedDataTypes = Welteria.Services.Contracts.PatientDataType.None
            };

            // Each client-side PatientData flag is mapped one by one to its contract flag. A flag
            // with no mapping here is dropped without a message.
            if (personData.HasFlag(PatientData.BirthNumber))
            {
                patientDataRequest.RequestedDataTypes |= Services.Contracts.PatientDataType.BirthNumber;
            }
            if (personData.HasFlag(PatientData.JruzIdentifier))
            {
                patientDataRequest.RequestedDataTypes |= Services.Contracts.PatientDataType.JruzIdentifier;
            }
            if (personData.HasFlag(PatientData.PersonComputerNumber))
            {
                patientDataRequest.RequestedDataTypes |= Services.Contracts.PatientDataType.PersonComputerNumber;
            }
            if (personData.HasFlag(PatientData.PersonMeaninglessIdentifier))
            {
                patientDataRequest.RequestedDataTypes |= Services.Contracts.PatientDataType.PersonMeaninglessIdentifier;
            }

            if (confirmationLevel != PresenceConfirmationLevel.None)
            {
                // Any level other than None adds the confirmation flag to the requested data, in
                // addition to the data flags mapped above.
                patientDataRequest.RequestedDataTypes |= Services.Contracts.PatientDataType.PresenceConfirmation;

                switch (confirmationLevel)
                {
                    case PresenceConfirmationLevel.NoPinRequired:
                        {
                            confirmationLevelEnum = Services.Contracts.ConfirmationLevelEnum.NoPinRequired;
                            break;
                        }
                    case PresenceConfirmationLevel.ChallengeResponse:
                        {
                            confirmationLevelEnum = Services.Contracts.ConfirmationLevelEnum.TextChallengeResponse;

                            // start a dialog to ask for a challange response
                            PromptForResponse response = new PromptForResponse(_UserResponseTimeout);

                            // The challenge text and the user's typed response are both sent, so
                            // the service can compare them. The response comes from a dialog that
                            // waits at most _UserResponseTimeout seconds.
                            patientDataRequest.ConfirmationChallengeText = challenge; //Could be null.
                            patientDataRequest.ConfirmationChallengeResponseText = response.GetResponse(challenge);
                            break;
                        }
                    case PresenceConfirmationLevel.PinRequired:
                        {
                            confirmationLevelEnum = Services.Contracts.ConfirmationLevelEnum.PinRequired;
                            break;
                        }
                }
            }

            var serviceClient = this.GetWelteriaServiceClient();
            // The confirmation must be initialised on the service first. The returned address is
            // what the local eID client is pointed at.
            var tcTokenAddress = serviceClient.InitializeConfirmation(confirmationLevelEnum);
            this.StartEClientApp(tcTokenAddress);

            // The card can be removed while the eID client is running, so the token-to-card link
            // is checked again after StartEClientApp returns and before patient data is requested.
            bool isValid = this.IsTokenRelationshipToSmartCardValid(_WelteriaServiceAuthenticationToken);
            if (!isValid)
            {
                throw new RequestedOperationFailedException("Relationship between authentication token and smartcard has been broaken. " + 
                    "This may occure when you removed your card during the operation.");
            }

            var result = serviceClient.GetPatientData(patientDataRequest);
            // The service returns the patient data as Base64 of content encrypted for this
            // professional. It is decoded, decrypted with the professional's encryption
            // certificate and read as UTF-8 JSON.
            result = Encoding.UTF8.GetString(DecryptDataForHealthProfessional(Convert.FromBase64String(result)));
            return result;
        }

        /// <summary>
        /// Encrypts a specified binary data by using certificates that has been obtained from the NZIS distribution service for services.
        /// </summary>
        /// <param name="data">Data that needs to be encrypted.</param>
        /// <returns>Encrypted data for services.</returns>
        /// <exception cref="CertificateNotFoundException">
        /// There are no NZIS enterprise services certificates to encrypt.
        /// </exception>
        /// <exception cref="RequestedOperationFailedException">Data could not be encrypted.</exception>
        public byte[] EncryptForNzis(byte[] data)
        {
            byte[] encryptedData = null;
            // All distribution-service certificates become recipients. An empty list is rejected
            // before any encryption is attempted.
            X509Certificate2[] certs = this.CertificatesDistributionService.GetCertificatesForNzisBaseServices();
            if (certs == null || certs.Length == 0)
            {
                throw new CertificateNotFoundException("No encryption certificates of NZIS services has been specified.");
            }
            try
            {
                encryptedData = EncryptData(data, certs);
            }
            catch (Exception ex)
            {
                // Any encryption failure is wrapped in RequestedOperationFailedException, with the
                // original exception kept as the inner exception.
                throw new RequestedOperationFailedException(Resources.Messages.CouldNotEncrypt_Service, ex);
            }
            return encryptedData;
        }

        /// <summary>
        /// Decrypts an encrypted data using health professional encryption certificate.
        /// </summary>
        /// <param name="encryptedData">Data encrypted by the service using health professional certificate.</param>
        /// <returns>The data decrypted with health professional's certificate.</returns>
        /// <exception cref="ArgumentNullException">The parameter encryptedData is null.</exception>
        /// <exception cref="CryptographicException">An invalid operation error has occured.</exception>
        /// <exception cref="CertificateNotFoundException">
        /// Health professional key transport/encryption certificate not found.
        /// </exception>
        public byte[] DecryptDataForHealthProfessional(byte[] encryptedData)
        {
            X509Certificate2 encryptionCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Encryption,
                                                                                      this._CertificateStoreType);
            // The exception thrown when no certificate is found depends on the store type: with
            // smart cards, a missing reader or a missing card is reported before a missing
            // certificate.
            if (encryptionCert == null)
            {
                Exception controllerException = null;
                switch (this._CertificateStoreType)
                {
                    case CertificateStoreType.UserStore:
                        controllerException =
                            new CertificateNotFoundException(
                                "Could not find a health professional encryption certificate. Please check if authentication certificate is imported in current user certificate store.");
                        break;
                    case CertificateStoreType.SmartCard:
                        if (!SCManager.IsSmartcardReaderPresent)
                        {
                            controllerException = new NoSmartcardReadersException();
                        }
                        else if (!SCManager.IsSmartcardPresent)
                        {
                            controllerException = new SmartCardNotPresentException("Health professional smart card not found.");
                        }
                        else
                        {
                            controllerException = new CertificateNotFoundException(
                                "Could not find a health professional encryption certificate. Please check if an HPRO card is inserted.");
                        }
                        break;
                }
                throw controllerException;
            }

            byte[] decryptedData = null;
            try
            {
                decryptedData = DecryptData(encryptedData, encryptionCert);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return decryptedData;
        }

        /// <summary>
        /// Creates a second-level encrypted identifier (SEID).
        /// </summary>
        /// <param name="identifier">Identifier that must be encrypted.</param>
        /// <param name="token">Issued authentication token from the security token service.</param>
        /// <param name="eHtalkMessage">A message that is included into the identifier.</param>
        /// <returns>Encrypted second-level identifier encoded as Base64 string.</returns>
        public string CreateEsid(string identifier, SecurityToken token, string eHtalkMessage)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentNullException("identifier", "Identifier could not be null or empty string.");
            }
            if (token == null)
            {
                throw new ArgumentNullException("token", "Token could not be null.");
            }

            // Both arguments were checked above, so the token is always present here and the
            // assertion id is always taken from it.
            string assertionId = null;
            if (token != null)
            {
                assertionId = this.GetIssuedTokenSamlAssertionId(token);
            }

            X509Certificate2 cert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Signing,
                                                                                        this._CertificateStoreType);
            if (cert == null)
            {
                Exception controllerException = null;
                switch (this._CertificateStoreType)
                {
                    case CertificateStoreType.UserStore:
                        controllerException =
                            new CertificateNotFoundException(
                                "Could not find a health professional signing certificate. Please check if authentication certificate is imported in current user certificate store.");
                        break;
                    case CertificateStoreType.SmartCard:
                        if (!SCManager.IsSmartcardReaderPresent)
                        {
                            controllerException = new NoSmartcardReadersException();
                        }
                        else if (!SCManager.IsSmartcardPresent)
                        {
                            controllerException = new SmartCardNotPresentException("Health professional smart card not found.");
                        }
                        else
                        {
                            controllerException = new CertificateNotFoundException(
                                "Could not find a health professional signing certificate. Please check if an HPRO card is inserted.");
                        }
                        break;
                }
                throw controllerException;
            }

            // The ESID is signed with the professional's signing certificate and encrypted for the
            // certificates from the distribution service.
            X509Certificate2[] encryptionCerts = this.CertificatesDistributionService.GetCertificatesForEsidEncryption();
            EsidByCC esidByCc = new EsidByCC(identifier, assertionId, eHtalkMessage);
            byte[] seidByCc = esidByCc.Encode(cert, encryptionCerts);
            string seidEncodedInBase64 = Convert.ToBase64String(seidByCc);
            return seidEncodedInBase64;
        }

        /// <summary>
        /// Extracts the patient identifier from the specified second-level encrypted identifier and returns the cloned compositions hash list.
        /// </summary>
        /// <param name="base64EncodedEsid">The second-level encrupted identifier encoded as Base64 string.</param>
        /// <param name="patientIdentifier">The patient identifier extracted from the ESID.</param>
        /// <param name="compositionsHashList">The compositions hash list extracted from the ESID.</param>
        public void ExtractPatientIdentifierFromEsid(string base64EncodedEsid,
                                                     out string patientIdentifier,
                                                     out CompositionHashCollection compositionsHashList,
                                                     out EsidSignatureStatus signatureStatus)
        {
            if (string.IsNullOrEmpty(base64EncodedEsid))
            {
                throw new ArgumentNullException("base64EncodedEsid");
            }

            // The decoded size is estimated from the Base64 length before any decoding work is
            // done: every 4 characters carry 3 bytes, and up to 2 bytes of padding are subtracted.
            // With integer division, 10924 characters give 2731 * 3 - 2 = 8191 and pass, while
            // 10928 characters give 2732 * 3 - 2 = 8194 and are rejected.
            if (base64EncodedEsid.Length / 4 * 3 - 2 > 8192)
            {
                throw new ArgumentException(string.Format("Security check failed. ESID maximum length {0} bytes has exceeded!", (int)8192));
            }

            X509Certificate2 encryptionCert = CertificatesHelper.GetHealthProfessionalCertificate(CertificatePurpose.Encryption,
                                                                                                  this._CertificateStoreType);
            if (encryptionCert == null)
            {
                Exception controllerException = null;
                switch (this._CertificateStoreType)
                {
                    case CertificateStoreType.UserStore:
                        controllerException =
                            new CertificateNotFoundException(
                                "Could not find a health professional encryption certificate. Please check if authentication certificate is imported in current user certificate store.");
                        break;
                    case CertificateStoreType.SmartCard:
                        if (!SCManager.IsSmartcardReaderPresent)
                        {
                            controllerException = new NoSmartcardReadersException();
                        }
                        else if (!SCManager.IsSmartcardPresent)
                        {
                            controllerException = new SmartCardNotPresentException("Health professional smart card not found.");
                        }
                        else
                        {
                            controllerException = new CertificateNotFoundException(
                                "Could not find a health professional encryption certificate. Please check if an HPRO card is inserted.");
                        }
                        break;
                }
                throw controllerException;
            }

            //Make local validation of the encryption certificate. This is to ensure that this certificate has an appropriate validation status for further operations.
            encryptionCert.Verify();

            byte[] encodedEsid = Convert.FromBase64String(base64EncodedEsid);
            // Decryption uses the professional's encryption certificate. The state of the
            // signature is returned through signatureStatus rather than as an exception.
            EsidByCC esidByCc = eHealth.Security.Esid.Esid.Deserialize<EsidByCC>(encodedEsid, encryptionCert, out signatureStatus);
            patientIdentifier = esidByCc.IDPrZS;
            // The hash list is cloned, so the caller gets its own copy independent of the
            // deserialized ESID.
            compositionsHashList = (CompositionHashCollection)esidByCc.CompositionHashList.Clone();
        }

        /// <summary>
        /// Checks a relationship strength between specified <code>SecurityToken</code> object and currently active smart card for which the specified token has been obtained.
        /// </summary>
        /// <param name="token">A token that needs to be checked against relationship.</param>
        /// <returns></returns>
        public bool IsTokenRelationshipToSmartCardValid(SecurityToken token)
        {
            bool isValid = false;
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            if(false == token is WelteriaAuthenticationToken)
            {
                throw new ArgumentException("Specified security token has not been obtained by CryptoController.");
            }

            WelteriaAuthenticationToken tk = token as WelteriaAuthenticationToken;

            string cardReaderOfIssuedToken = tk.AuthenticationCertificateDetails.SmartCardReader;
            // A token whose certificate did not come from a smart-card reader, for example from
            // the user store, has no card to lose, so it is always accepted.
            if (string.IsNullOrEmpty(cardReaderOfIssuedToken))
            {
                return true;
            }

            // A token counts as valid only while its SAML assertion id is listed under the reader
            // it was issued from. The list is filled in SetIssuedTokenValidity and emptied by card
            // insertion or removal events.
            if (_SmartCardBasedIssuedTokensList.ContainsKey(cardReaderOfIssuedToken) 
                && _SmartCardBasedIssuedTokensList[cardReaderOfIssuedToken] != null)
            {
                isValid = _SmartCardBasedIssuedTokensList[cardReaderOfIssuedToken].Contains(tk.SamlAssertionId);
            }

            return isValid;
        }
        #endregion

        #region Obsoleted public methods

        /// <summary>
        /// Obtains a security token from the NZIS security token service just by a user certificate. This is needed for testing and debug purposes only. 
        /// You must use <code>GetSamlTokenForHealthProfessional</code> method in a production environment.
        /// </summary>
        /// <param name="certificate">A client (user) certificate that may be used to obtain an access to NZIS enterprise web services.</param>
        /// <param name="targetServiceIdentifier">An NZIS service identifier or URI (absolute) to which token is addressed.</param>
        /// <returns>Security token for health professional.</returns>
        [Obsolete("GetSamlTokenByUserCertificate is deprecated and it's only for a debug purpose and to perform a load tests. This method could be removed anytime! Please use GetSamlTokenForHealthProfessional instead.")]
        public SecurityToken GetSamlTokenByUserCertificate(X509Certificate2 certificate, string targetServiceIdentifier)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }
            if (String.IsNullOrEmpty(targetServiceIdentifier))
            {
                throw new ArgumentNullException("targetServiceIdentifier");
            }

            SecurityToken token = null;

            #region Get token from the security token service

            try
            {
                Uri targetTokenUri = GetServiceUri(targetServiceIdentifier);
                token = StsClient.GetSecurityTokenFromStsByUserCertificate(certificate, targetTokenUri);
            }
            //We don't want to catch and rethrow a previous exceptions.
            catch (CertificateNotFoundException ex)
            {
                throw ex;
            }
            catch (UnableContactIdentityProviderException ex)
            {
                throw ex;
            }
            catch (UnknownServiceIdentifierException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new RequestedOperationFailedException(ex);
            }
            #endregion //Get token from the security token service

            return token;
        }

        /// <summary>
        /// Creates a second-level encrypted identifier (SEID).
        /// </summary>
        /// <param name="identifier">Identifier that must be encrypted.</param>
        /// <param name="token">Issued authentication token from the security token service. Provided token could be <code>null</code>.</param>
        /// <param name="eHtalkMessage">A message that is included into the identifier.</param>
        /// <param name="signerCertificate">A certificate of signer.</param>
        /// <returns>Encrypted second-level identifier encoded as Base64 string.</returns>
        /// <exception cref="ArgumentNullException">The parameter identifier is null or has a length of zero.</exception>
        [Obsolete("CreateEsidByCertificate is deprecated and it should be used only for load tests. This method could be removed anytime! Please use \"CreateEsid\" instead.")]
        public string CreateEsidByCertificate(string identifier, SecurityToken token, string eHtalkMessage, X509Certificate2 signerCertificate)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentNullException("identifier");
            }

            string assertionId = null;
            // Here the token may be null, in which case the ESID is encoded with a null assertion
            // id.
            if (token != null)
            {
                assertionId = GetIssuedTokenSamlAssertionId(token);
            }

            X509Certificate2[] encryptionCerts = this.CertificatesDistributionService.GetCertificatesForEsidEncryption();

            EsidByCC esidByCc = new EsidByCC(identifier, assertionId, eHtalkMessage);
            byte[] seidByCc = esidByCc.Encode(signerCertificate, encryptionCerts);
            string seidEncodedInBase64 = Convert.ToBase64String(seidByCc);

            return seidEncodedInBase64;
        }

        /// <summary>
        /// Creates a digital signature for a specified XML document and signs it by a health profession signing certificate.
        /// </summary>
        /// <param name="xml">Xml document that should be signed (well-formed XML document).</param>
        /// <param name="signerCertificate">What signer certificate should be used to sign a well-formed XML document.</param>
        /// <returns>A signed XML document.</returns>
        /// <remarks>This method should be used only for debug or load testing!</remarks>
        [Obsolete("This method is deprecated and it should be used only for load tests. This method could be removed anytime!")]
        public string SignXmlDocumentByHealthProfessional(string xml, X509Certificate2 signerCertificate)
        {
            string signedXmlDocument = string.Empty;
            Exception exception = null;

            if (signerCertificate == null)
            {
                // The certificate is already checked here, so the lookup-failure branch below is
                // never entered.
                throw new ArgumentNullException("signerCertificate", "You must specity a signer ceritificate.");
            }

            try
            {
                X509Certificate2 authCert = signerCertificate;
                if (authCert != null)
                {
                    signedXmlDocument = SignXmlDocument(xml, authCert);
                }
                else
                {
                    string errorMessage = @"Could not find a health professional signing certificate.";
                    switch (this._CertificateStoreType)
                    {
                        case CertificateStoreType.UserStore:
                            errorMessage =
                                @"Could not find a health professional signing certificate. Please check if signing certificate is imported in current user certificate store.";
                            exception = new CertificateNotFoundException(errorMessage);
                            break;
                        case CertificateStoreType.SmartCard:
                            {
                                //Display more specific error message.
                                if (!SCManager.IsSmartcardPresent)
                                {
                                    exception = new SmartCardNotPresentException();
                                }
                                else
                                {
                                    errorMessage =
                                        @"Could not find a health professional signing certificate. Please check if an HPRO card is inserted.";
                                    exception = new CertificateNotFoundException(errorMessage);
                                }
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (exception != null)
            {
                throw exception;
            }

            return signedXmlDocument;
        }

        #endregion //Public obsolete methods

        #region Private/protected methods
        /// <summary>
        /// Gets a certificate of the health professional with a specified purpose.
        /// </summary>
        /// <returns><code>X509Certificate2</code> instance if certificate with aspecified purpose found otherwise <code>null</code>.</returns>
        [Obsolete("This member will be removed in the future release!")]
        protected X509Certificate2 GetHealthProfessionalCertificate(CertificatePurpose purpose)
        {
            return CertificatesHelper.GetHealthProfessionalCertificate(purpose, this.CertificateStoreType);
        }

        private void SCManager_ReaderStateChanged(object sender, SmartCardReaderStateChangedEventArgs args)
        {
            ReaderState rs = args.State;
            switch (rs)
            {
                case ReaderState.CardInserted:
                    {
                        // Each insertion starts an empty token list for the reader, even if the
                        // reader already had one. Tokens issued for a card that was in the reader
                        // earlier therefore no longer validate.
                        if (_SmartCardBasedIssuedTokensList.ContainsKey(args.ReaderName))
                        {
                            _SmartCardBasedIssuedTokensList[args.ReaderName] = new List<string>();
                        }
                        else
                        {
                            _SmartCardBasedIssuedTokensList.Add(args.ReaderName, new List<string>());
                        }

                        // A failure to identify the card is only logged, so the token bookkeeping
                        // done above stays in effect.
                        try
                        {
                            //Leave using around the smart card instance because SmartCard instance is a COM instance from a AxActiveX wrapper.
                            using (SmartCard tempCard = SCManager.GetCard(args.ReaderName))
                            {
                                // The warning is logged only for a card that is present but not
                                // recognised; a null card is skipped.
                                if (tempCard != null && !tempCard.IsIntroduced)
                                {
                                    WriteToEventLog(EventLogEntryType.Warning, @"Unknown smart card has been inserted into the reader ""{0}"". If inserted card is a health professional card, please verify if you have instaled appropriate card software.", args.ReaderName);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            WriteToEventLog(EventLogEntryType.Warning,
                                "CryptoController has detected a card insertion in the reader \"{0}\" but unable to determine a card type.\n\nError: {1}", args.ReaderName, ex.Message);
                        }

                        break;
                    }

                case ReaderState.CardEjected:
                    {
                        // Removing the reader's entry makes IsTokenRelationshipToSmartCardValid
                        // return false for every token issued through this reader, until a new
                        // token is added by SetIssuedTokenValidity.
                        if (_SmartCardBasedIssuedTokensList.ContainsKey(args.ReaderName))
                        {
                            _SmartCardBasedIssuedTokensList.Remove(args.ReaderName);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Adds a new key-value pair into the _SmartCardBasedIssuedTokensList dictionary object.
        /// </summary>
        /// <param name="token"></param>
        /// <remarks>If a reader has been emptied then a whole list is (i.e. key and value) is deleted.</remarks>
        private void SetIssuedTokenValidity(SecurityToken token)
        {
            if(null == token)
            {
                throw new ArgumentNullException("token");
            }
            if (false == token is WelteriaAuthenticationToken)
            {
                throw new ArgumentException("Expected a valid WelteriaAuthenticationToken.");
            }
            
            WelteriaAuthenticationToken issuedToken = token as WelteriaAuthenticationToken;

            // Tokens issued without a reader name are never recorded.
            // IsTokenRelationshipToSmartCardValid accepts them without a lookup.
            if (string.IsNullOrEmpty(issuedToken.AuthenticationCertificateDetails.SmartCardReader))
            {
                //If there is no smart card in the specified reader then a token could not be stored in the collection.
                return;
            }

            if (_SmartCardBasedIssuedTokensList.ContainsKey(issuedToken.AuthenticationCertificateDetails.SmartCardReader) == false)
            {
                _SmartCardBasedIssuedTokensList.Add(issuedToken.AuthenticationCertificateDetails.SmartCardReader, new List<string>());
            }

            // Assertion ids are stored once per reader; requesting the same token again does not
            // add a duplicate.
            if (true == (!_SmartCardBasedIssuedTokensList[issuedToken.AuthenticationCertificateDetails.SmartCardReader].Contains(issuedToken.SamlAssertionId)))
            {
                _SmartCardBasedIssuedTokensList[issuedToken.AuthenticationCertificateDetails.SmartCardReader].Add(issuedToken.SamlAssertionId);
            }

        }

        private string GetIssuedTokenSamlAssertionId(SecurityToken token)
        {
            if (!(token is WelteriaAuthenticationToken))
            {
                throw new Exception("This security token has not been obtained via this controller.");
            }

            WelteriaAuthenticationToken welteriaToken = token as WelteriaAuthenticationToken;

            return welteriaToken.SamlAssertionId;
        }

        /// <summary>
        /// Gets an URI of the service that is used for the patient presence confirmation.
        /// </summary>
        private Uri GetPatientPresenceConfirmationServiceUri()
        {
            RequestedOperationFailedException ex = null;
            string errorFormatMessage = string.Empty;

            // The address is read from configuration once and then cached for the lifetime of this
            // instance.
            if (this._PatientPresenceConfirmationServiceAddress == null)
            {
                if (false == this.Settings.AllKeys.Contains(Constants.ConfigKeys.PatientPresenceConfirmationServiceUri))
                {
                    ex = new RequestedOperationFailedException(String.Format("Cannot find a patient presence confirmation service URI in the current configuration. Please check, if key \"{0}\" is pressent in your config file.", Constants.ConfigKeys.PatientPresenceConfirmationServiceUri));
                    ex.Data.Add("CurrentConfigFile", Configuration.FilePath);
                    ex.Data.Add("MissingConfigKey", Constants.ConfigKeys.PatientPresenceConfirmationServiceUri);
                    throw ex;
                }

                this._PatientPresenceConfirmationServiceAddress = new Uri(Settings[Constants.ConfigKeys.PatientPresenceConfirmationServiceUri].Value);
            }

            return this._PatientPresenceConfirmationServiceAddress;
        }

        /// <summary>
        /// Extracts an identifier of a health professional from the specified health professional authentication certificate.
        /// </summary>
        /// <param name="hProAuthCertificate"></param>
        /// <returns>A health professional's identifier.</returns>
        /// <exception cref="ArgumentNullException">
        /// The parameter hProAuthCertificate is null.
        /// </exception>
        /// <exception cref="Exception">
        /// The certificate has no information about identifier.
        /// </exception>
        private string ExtractHealthProfessionalIdentifierFromCertificate(X509Certificate2 hProAuthCertificate)
        {
            string hprIdentifier = null;
            if (hProAuthCertificate == null)
            {
                throw new ArgumentNullException("hProAuthCertificate");
            }

            //Subject contains information how it has been issued.
            if (hProAuthCertificate.SubjectName != null && !string.IsNullOrEmpty(hProAuthCertificate.SubjectName.Name))
            {
                // The subject is split on commas and equals signs, so an attribute value that
                // contains either character is cut short. Attribute names are trimmed of the space
                // that follows each comma.
                string[] splittedSubject = hProAuthCertificate.SubjectName.Name.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string oneProperty in splittedSubject)
                {
                    string[] propAndValue = oneProperty.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    // The first SERIALNUMBER attribute found in the subject is used as the
                    // identifier.
                    if (propAndValue != null && propAndValue.Length > 1 && propAndValue[0].Trim() == "SERIALNUMBER")
                    {
                        //Attribute "SERIALNUMBER" (OID 2.5.4.5) holds the identifier of a certificate holder.
                        hprIdentifier = propAndValue[1];
                        break;
                    }
                }
            }

            //Subject as a GUID could be encoded into the UPN attribute.
            if (hprIdentifier == null)
            {
                // Fallback: the part of the UPN before the first '@' is used. A UPN of "abc@x"
                // gives "abc".
                string upn = hProAuthCertificate.GetNameInfo(X509NameType.UpnName, false);
                string[] splittedUpn = upn.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                if (splittedUpn.Length > 0)
                {
                    hprIdentifier = splittedUpn[0];
                }
            }

            // An exception is thrown when neither the subject nor the UPN yields a value.
            if (hprIdentifier == null)
            {
                throw new Exception("Could not obtain the identifier of a health professional from certificate. Please verify if the certificate has been issued correctly or you are using a correct certificate.");
            }

            return hprIdentifier;
        }

        private Uri GetServiceUri(string serviceIdentifier)
        {
            string uri = string.Empty;

            // A configured key name maps to its URI; any other value is taken as the URI itself,
            // and new Uri throws if it is not a valid absolute URI.
            if (this.Settings.AllKeys.Contains(serviceIdentifier))
            {
                uri = this.Settings[serviceIdentifier].Value;
            }
            else
            {
                uri = serviceIdentifier;
            }

            // A key that is present with an empty value, or an empty identifier, ends here as
            // UnknownServiceIdentifierException.
            if (string.IsNullOrEmpty(uri))
            {
                throw new UnknownServiceIdentifierException(String.Format(Resources.Messages.UnknownService, serviceIdentifier));
            }

            return new Uri(uri);
        }

        private string SignXmlDocument(string xml, X509Certificate2 cert)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Whitespace is kept because it is part of the signed content; reformatting it later
            // would break verification.
            xmlDoc.PreserveWhitespace = true;
            // With a null resolver, external entities and DTDs referenced by the input are not
            // fetched while the XML is loaded.
            xmlDoc.XmlResolver = null;

            //Load the passed XML file into the document object.
            xmlDoc.LoadXml(xml);

            //Create a SignedXml object.
            SignedXml signedXml = new SignedXml(xmlDoc);

            //Add the key to the SignedXml document.
            signedXml.SigningKey = cert.PrivateKey as RSACryptoServiceProvider;

            //Create a reference to be signed.
            Reference reference = new Reference();
            // An empty Uri references the whole document. The enveloped transform keeps the
            // signature element out of its own digest.
            reference.Uri = "";

            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            XmlDsigEnvelopedSignatureTransform env = new
                XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);
            signedXml.AddReference(reference);

            // Add a KeyInfo.
            signedXml.KeyInfo = new KeyInfo();

            // Only the end-entity certificate is included in KeyInfo, not the chain.
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert, X509IncludeOption.EndCertOnly));

            // Exclusive canonicalization is used for SignedInfo.
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            // This signature method URI is registered in the static constructor so that
            // CryptoConfig can resolve it on older Windows.
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            //// Compute the signature.
            signedXml.ComputeSignature();

            //Get the XML representation of the signature and save it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the element to the XML document.
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));

            //prepare the output
            MemoryStream stream = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(stream);
            xmlDoc.Save(writer);
            // Force the writer to flush stream contents.
            writer.Flush();
            // The stream is rewound after the flush, so the reader starts at the first written
            // byte.
            stream.Position = 0;

            StreamReader sr = new StreamReader(stream);

            string signedXmlContent = sr.ReadToEnd();
            return signedXmlContent;
        }

        /// <summary>
        /// Loads current assembly configuration.
        /// </summary>
        private void LoadConfiguration()
        {
            #region Configuration load

            // The host executable's configuration is opened first. The assembly's own .config file
            // is used only when the host has no usable appSettings.
            if (Configuration == null)
            {
                try
                {
                    Configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                }
                catch (Exception ex)
                {
                    throw new ConfigurationErrorsException(string.Format("Configuration could not be loaded. {0}",
                                                                         ex.Message), ex);
                }
            }

            if (Settings == null)
            {
                AssemblyName thisAssemblyName = Assembly.GetExecutingAssembly().GetName();
                Uri asmPath = new Uri(thisAssemblyName.EscapedCodeBase);
                string asmConfigFilePath = String.Format("{0}.config", asmPath.LocalPath);

                // A missing assembly .config file surfaces as FileNotFoundException, which the
                // constructor passes on as its own FileNotFoundException.
                if (!File.Exists(asmConfigFilePath))
                {
                    throw new FileNotFoundException("Configuration file \"" + asmConfigFilePath + "\" not found.");
                }

                Configuration = ConfigurationManager.OpenMappedExeConfiguration(
                                    new ExeConfigurationFileMap { ExeConfigFilename = asmConfigFilePath },
                                    ConfigurationUserLevel.None);
            }

            // Reached when neither the host configuration nor the assembly configuration provides
            // appSettings.
            if (Settings == null)
            {
                throw new ConfigurationErrorsException("CryptoController unable to read the configuration settings. Please check if the configuration file is present and contains a necessary config section and keys.");
            }

            #endregion
        }

        private string GetPatientPresenceConfirmation(ConfirmationLevelEnum confirmationLevel, string chalenge)
        {
            string patientPresenceConfirmation = null;

            try
            {
                var client = this.GetWelteriaServiceClient();
                // The token-to-card link is checked both before the confirmation starts and again
                // after the eID client returns, because the card can be pulled out while the
                // client is running.
                bool isValid = this.IsTokenRelationshipToSmartCardValid(_WelteriaServiceAuthenticationToken);
                
                if (!isValid)
                {
                    throw new RequestedOperationFailedException("Relationship between authentication token and smartcard has been broaken. " + 
                        "This may occure when you removed your card during the operation.");
                }

                var tcTokenAddress = client.InitializeConfirmation(confirmationLevel);

                string response = null;
                if (confirmationLevel == ConfirmationLevelEnum.TextChallengeResponse)
                {
                    // start a dialog to ask for a challange response
                    PromptForResponse dlg = new PromptForResponse(_UserResponseTimeout);
                    // The dialog may return null, and that value is passed on to GetConfirmation
                    // as it is.
                    response = dlg.GetResponse(chalenge); // may be null
                }

                this.StartEClientApp(tcTokenAddress);

                isValid = this.IsTokenRelationshipToSmartCardValid(_WelteriaServiceAuthenticationToken);
                if (!isValid)
                {
                    throw new RequestedOperationFailedException("Relationship between authentication token and smartcard has been broaken. " +
                        "This may occure when you removed your card during the operation.");
                }

                patientPresenceConfirmation = client.GetConfirmation(chalenge, response);
            }
            catch (Exception ex)
            {
                // On any failure the cached token is dropped, so the next call obtains a new one
                // instead of reusing one that may be bound to a card that is gone.
                _WelteriaServiceAuthenticationToken = null;
                throw ex;
            }

            return patientPresenceConfirmation;
        }

        private IPatientPresenceConfirmationService GetWelteriaServiceClient()
        {
            var securityToken = GetAuthenticationTokenForPpcServices();
            var serviceAddress = this.GetPatientPresenceConfirmationServiceUri();

            var binding = GetPpcServiceBinding();
            var factory = new ChannelFactory<IPatientPresenceConfirmationService>(binding, new EndpointAddress(serviceAddress.AbsoluteUri));

            // Support for interactive credential prompts is turned off, so the channel never opens
            // a credential dialog on its own.
            factory.ConfigureChannelFactory();
            factory.Credentials.SupportInteractive = false;

            // The channel is created with the issued SAML token, which the federation binding
            // presents to the service.
            var serviceClient = IdentityModelExtensions.CreateChannelWithIssuedToken(factory, securityToken);
            return serviceClient;
        }

        private WS2007FederationHttpBinding GetPpcServiceBinding()
        {
            WS2007FederationHttpBinding wsFederationHttpBinding = new WS2007FederationHttpBinding(WSFederationHttpSecurityMode.TransportWithMessageCredential);
            // A security context is established, so the issued token is exchanged once per channel
            // instead of being sent with every message.
            wsFederationHttpBinding.Security.Message.EstablishSecurityContext = true;
            // Security mode must be overriden after the creation of message and before the usage of:
            // ApplyConfiguration (if used)
            // AddBindingParameters (AddBindingParameters is called when(if) this binding 
            // has been loaded into the service or channel factory
            // If the ApplyConfiguration or AddAddBindingParameters are called the upon models will throw an invalid
            // operation exception.
            wsFederationHttpBinding.Security.Mode = WSFederationHttpSecurityMode.TransportWithMessageCredential;
            // Both timeouts are 3 minutes.
            wsFederationHttpBinding.ReceiveTimeout = new TimeSpan(0, 3, 0);
            wsFederationHttpBinding.SendTimeout = new TimeSpan(0, 3, 0);
            // 6553600 bytes equals 6.25 MB, the maximum size of one received message.
            wsFederationHttpBinding.MaxReceivedMessageSize = 6553600; //6,25 Megabytes
            // 524288000 bytes equals 500 MB, the total buffer pool size.
            wsFederationHttpBinding.MaxBufferPoolSize = 524288000; //500 Megabytes

            //ReaderQuotas shoud be enlarged for decrypted SOAP message to allow reading of clear-text data (Base64String)
            //or to be precise to make possible a decryption of big objects.
            wsFederationHttpBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            // The other reader quotas are set explicitly, so the binding does not depend on its
            // default values.
            wsFederationHttpBinding.ReaderQuotas.MaxDepth = 32;
            wsFederationHttpBinding.ReaderQuotas.MaxBytesPerRead = 4096;
            wsFederationHttpBinding.ReaderQuotas.MaxNameTableCharCount = 16384;

            return wsFederationHttpBinding;
        }

        /// <summary>
        /// Writes an event into Windows Event Log under EhealthCryptoController event source name.
        /// </summary>
        /// <param name="entryType"></param>
        /// <param name="messageFormat"></param>
        /// <param name="args"></param>
        private void WriteToEventLog(EventLogEntryType entryType, string messageFormat, params object[] args)
        {
            // messageFormat is passed through string.Format, so any braces in the text must be
            // escaped as {{ and }}.
            EventLog.WriteEntry(Constants.EventSourceName, string.Format(messageFormat, args), entryType);
        }

        #endregion //Private methods

        #region Internal members

        /// <summary>
        /// Determination of legacy windows operating system (Vista or lower).
        /// </summary>
        /// <returns>True if legacy otherwise false.</returns>
        internal static bool IsLegacyWindowsVersion()
        {
            // Only the NT family is checked. XP is matched by its exact build number 2600; any 6.0
            // build counts as legacy.
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT)
            {
                //Windows XP (major 5)
                if (os.Version.Major == 5 && os.Version.Minor == 1 && os.Version.Build == 2600)
                {
                    return true;
                }
                //Windows visat (major 6) minor 0 or legacy win2k (major 6 minor 0 build 19999)
                if (os.Version.Major == 6 && os.Version.Minor == 0)
                {
                    return true;
                }
            }

            return false;
        }

        private byte[] CreateSeid(string identifier, SecurityToken token, X509Certificate2 signerCertificate)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }
            if (signerCertificate == null)
            {
                throw new ArgumentNullException("signerCertificate");
            }

            // GetIssuedTokenSamlAssertionId throws for tokens not obtained as
            // WelteriaAuthenticationToken. A null assertion id is rejected separately.
            string assertionId = GetIssuedTokenSamlAssertionId(token);
            if (assertionId == null)
            {
                throw new Exception("Could not retrieve the assertion ID of the specified token. This may occur if the token has not been obtained by CryptoController.");
            }

            byte[] seid = null;

            try
            {
                X509Certificate2[] encryptionCerts = this.CertificatesDistributionService.GetCertificatesForEsidEncryption();
                if (encryptionCerts == null || encryptionCerts.Length == 0)
                {
                    throw new CertificateNotFoundException("No encryption certificates for SEID has been specified. Please check if an HPRO card is present or certificate is in current user certificate store.");
                }

                // UnicodeEncoding is UTF-16 little-endian, so the identifier is encrypted as 2
                // bytes per character.
                UnicodeEncoding encoding = new UnicodeEncoding();
                byte[] uidEncrypted = EncryptData(encoding.GetBytes(identifier), encryptionCerts);

                // The encrypted identifier is signed, and the token's assertion id is added as a
                // signed attribute, which binds the SEID to the token it was created with.
                seid = SignData(uidEncrypted, signerCertificate, new SignedAttribute[] { new SignedAttribute(Constants.CryptoOids.DocumentDescription, assertionId) });
            }
            catch (CertificateNotFoundException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Unable to create a SEID. {0}", ex.Message), ex);
            }

            return seid;
        }

        #region Encryption

        internal static byte[] EncryptData(byte[] dataToEncrypt, X509Certificate2[] certs)
        {
            // Encryption with no recipients would produce data nobody can open, so an empty or
            // null list is rejected.
            if (certs == null || certs.Length == 0)
            {
                throw new ArgumentNullException("certs", "Unable encrypt data. No encryption certificates has been specified.");
            }

            // EnvelopedCms.Encrypt is not used on Windows XP or Vista. The BouncyCastle path
            // produces the same enveloped structure there.
            if (EhealthCryptoController.IsLegacyWindowsVersion())
            {
                //Current Windows OS algorithm is not supported in Vista or below namely in Windows XP when calling
                //"EnvelopedCms.Encrypt" method.
                return EncryptDataUsingBcc(dataToEncrypt, certs);
            }

            byte[] encryptedData = null;

            // Every certificate becomes its own recipient, so any one of the matching private keys
            // can decrypt the result.
            CmsRecipientCollection recipients = new CmsRecipientCollection();
            foreach (var cert in certs)
            {
                recipients.Add(new CmsRecipient(cert));
            }

            ContentInfo contentInfo = new ContentInfo(dataToEncrypt);
            AlgorithmIdentifier aid = new AlgorithmIdentifier(new Oid(Constants.CryptoOids.AesOid));

            try
            {
                EnvelopedCms enCms = new EnvelopedCms(contentInfo, aid);
                enCms.Encrypt(recipients);

                encryptedData = enCms.Encode();
            }
            catch (CryptographicException ex)
            {
                throw ex;
            }

            return encryptedData;
        }

        internal static byte[] EncryptDataUsingBcc(byte[] dataToEncrypt, X509Certificate2[] certs)
        {
            byte[] encryptedData = null;
            List<X509Certificate> bccRecipients = new List<X509Certificate>();

            X509CertificateParser certParser = new X509CertificateParser();
            foreach (var cert in certs)
            {
                bccRecipients.Add(certParser.ReadCertificate(cert.RawData));
            }

            var edGenerator = new CmsEnvelopedDataGenerator();
            foreach (var bccRecipient in bccRecipients)
            {
                edGenerator.AddKeyTransRecipient(bccRecipient);
            }

            CmsProcessable data = new CmsProcessableByteArray(dataToEncrypt);

            var encAlgorithm = CmsEnvelopedGenerator.Aes256Cbc;
            CmsEnvelopedData ed = edGenerator.Generate(data, encAlgorithm);

            encryptedData = ed.ContentInfo.GetDerEncoded();

            return encryptedData;
        }

        #endregion //Encryption

        #region Decryption

        /// <summary>
        /// Decrypts data using a specified key transport certificate (encryption) of a recipient.
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="recipient"></param>
        /// <returns></returns>
        internal static byte[] DecryptData(byte[] encryptedData, X509Certificate2 recipient)
        {
            if (encryptedData == null)
            {
                throw new ArgumentNullException("encryptedData", "No encrypted data specified.");
            }
            if (recipient == null)
            {
                throw new ArgumentNullException("recipient", "Recipient certificate has not been specified.");
            }

            // On the older Windows versions detected by IsLegacyWindowsVersion, decryption goes
            // through BouncyCastle, which uses the certificate's key via
            // ETokenHardwareKeyParameters.
            if (EhealthCryptoController.IsLegacyWindowsVersion())
            {
                return DecryptDataUsingBcc(encryptedData, recipient);
            }

            EnvelopedCms edata = new EnvelopedCms();
            edata.Decode(encryptedData);

            X509Certificate2Collection recipientCollection = new X509Certificate2Collection();
            recipientCollection.Add(recipient);

            bool found = false; //A recipient may be not found.

            //Only key transport recipients matching the specified certificate are decrypted.
            foreach (RecipientInfo recInfo in edata.RecipientInfos)
            {
                if (recInfo.Type == RecipientInfoType.KeyTransport)
                {
                    switch (recInfo.RecipientIdentifier.Type)
                    {
                        // For issuer and serial number, both values must equal those of the
                        // recipient certificate. Otherwise found stays false and the next
                        // RecipientInfo is tried.
                        case SubjectIdentifierType.IssuerAndSerialNumber:
                            X509IssuerSerial issuerSerial = (X509IssuerSerial)recInfo.RecipientIdentifier.Value;
                            found = issuerSerial.IssuerName == recipient.IssuerName.Name &&
                                     issuerSerial.SerialNumber == recipient.SerialNumber;
                            break;
                        case SubjectIdentifierType.SubjectKeyIdentifier:
                            // For a subject key identifier, the identifier value is compared with
                            // the certificate's subject key identifier extension.
                            X509SubjectKeyIdentifierExtension keyIdentifier = recipient.Extensions["2.5.29.14"] as X509SubjectKeyIdentifierExtension;
                            found = keyIdentifier != null && string.Equals((string)recInfo.RecipientIdentifier.Value, keyIdentifier.SubjectKeyIdentifier, StringComparison.OrdinalIgnoreCase);
                            break;
                    }

                    if (found)
                    {
                        // Only the first matching key-transport recipient is decrypted; the loop
                        // stops as soon as decryption succeeds.
                        edata.Decrypt(recInfo, recipientCollection);
                        break; //We have found a recipient and have decrypted the data .
                    }
                }
            }

            // Data that has no recipient matching the certificate raises a CryptographicException
            // instead of returning empty content.
            if (!found)
            {
                throw new CryptographicException("Unable to decrypt data. Recipient does not match.");
            }

            return edata.ContentInfo.Content;
        }

        internal static byte[] DecryptDataUsingBcc(byte[] encryptedData, X509Certificate2 recipient)
        {
            byte[] decryptedData = null;
            CmsEnvelopedData cmsED = new CmsEnvelopedData(encryptedData);
            X509CertificateParser certParser = new X509CertificateParser();
            X509Certificate recipientCert = certParser.ReadCertificate(recipient.RawData);
            RecipientID recID = new RecipientID();
            recID.Issuer = recipientCert.IssuerDN;
            recID.SerialNumber = recipientCert.SerialNumber;
            bool found = false;
            // Recipients are selected by the issuer and serial number of the given certificate. If
            // several match, the content of the last one is kept.
            foreach (RecipientInformation recipients in cmsED.GetRecipientInfos().GetRecipients(recID))
            {
                found = true;
                var asn1Obj = Asn1Object.FromByteArray(encryptedData);
                // The content type is parsed from the outer ASN.1 sequence; the result is not
                // needed for decryption.
                var asn1Seq = Asn1Sequence.GetInstance(asn1Obj);

                CmsContentType cmsContentType = PkcsHelper.GetContentType(asn1Seq.Parser);

                // The private key is used through the certificate, so it does not have to be
                // exportable.
                var bsParams = new ETokenHardwareKeyParameters(recipient);
                decryptedData = recipients.GetContent(bsParams);
            }

            // Fails when no recipient matched or the content came back null.
            if (decryptedData == null || found == false)
            {
                throw new CryptographicException("Data could not be decrypted, recipient not found! Please ensure that the encrypted data has been intended for the specified recipient.");
            }

            return decryptedData;
        }

        #endregion

        #region Signing

        /// <summary>
        /// Signs data.
        /// </summary>
        /// <param name="dataToSign"></param>
        /// <param name="signerCertificate"></param>
        /// <param name="signedAttributes">Could be <code>null</code>.</param>
        /// <returns></returns>
        internal static byte[] SignData(byte[] dataToSign, X509Certificate2 signerCertificate, SignedAttribute[] signedAttributes)
        {
            byte[] signedData = null;

            // On legacy Windows, signing also goes through BouncyCastle, using the key behind the
            // certificate.
            if (IsLegacyWindowsVersion())
            {
                return SignDataUsingBC(dataToSign, signerCertificate, signedAttributes);
            }

            ContentInfo ci = new ContentInfo(dataToSign);
            SignedCms sCms = new SignedCms(ci);
            CmsSigner signer = new CmsSigner(signerCertificate);
            signer.DigestAlgorithm = new Oid(Constants.CryptoOids.Sha256);

            if (signedAttributes != null)
            {
                foreach (SignedAttribute attr in signedAttributes)
                {
                    // Only the attribute with this OID is carried over, as a
                    // Pkcs9DocumentDescription holding the assertion id. Any other attribute is
                    // ignored on this path.
                    if (attr.AttributeOid.Value == Constants.CryptoOids.DocumentDescription)
                    {
                        signer.SignedAttributes.Add(new Pkcs9DocumentDescription(attr.AttributeValue));
                    }

                }
            }

            // The second argument false means the signer is used as given, without asking the user
            // to choose a certificate.
            sCms.ComputeSignature(signer, false);

            // The content is embedded, not detached, so the encoded result holds both the data and
            // the signature.
            signedData = sCms.Encode();

            return signedData;
        }

        internal static byte[] SignDataUsingBC(byte[] dataToSign, X509Certificate2 signerCertificate, SignedAttribute[] signedAttributes)
        {
            byte[] signedData = null;

            CmsSignedDataGenerator signedDataGenerator = new CmsSignedDataGenerator();

            //Create Cert Collection
            X509CertificateParser certParser = new X509CertificateParser();
            X509Certificate signerCert = certParser.ReadCertificate(signerCertificate.RawData);

            List<X509Certificate> certs = new List<X509Certificate>();
            certs.Add(signerCert);
            Org.BouncyCastle.X509.Store.X509CollectionStoreParameters parameters = new Org.BouncyCastle.X509.Store.X509CollectionStoreParameters(certs);
            Org.BouncyCastle.X509.Store.IX509Store x509Store = Org.BouncyCastle.X509.Store.X509StoreFactory.Create(
        "CERTIFICATE/COLLECTION",
        parameters);

            signedDataGenerator.AddCertificates(x509Store);

            //Sign and streem out the content!
            var pkp = new ETokenHardwareKeyParameters(signerCertificate);

            Asn1EncodableVector attrSet = new Asn1EncodableVector();

            if (signedAttributes != null)
            {
                foreach (var a in signedAttributes)
                {
                    // Here every supplied attribute is added as a PrintableString value under its
                    // own OID.
                    attrSet.Add(CreateSignedAttribute(a.AttributeOid.Value, a.AttributeValue));
                }
            }

            AttributeTable attributeTable = new AttributeTable(attrSet);

            signedDataGenerator.AddSigner(pkp, signerCert, Constants.CryptoOids.Sha256WithRsaEncryption, attributeTable, null);

            //This could be heavy when the payload starts to grow ...
            CmsProcessable data = new CmsProcessableByteArray(dataToSign);

            // Passing true embeds the content, which matches the attached SignedCms output of the
            // non-legacy path.
            var cmsSignedData = signedDataGenerator.Generate(CmsSignedGenerator.Data, data, true);
            signedData = cmsSignedData.ContentInfo.GetDerEncoded();

            return signedData;
        }

        private static AttributeX CreateSignedAttribute(string attributeOid, string attributeValue)
        {
            DerObjectIdentifier oid = new DerObjectIdentifier(attributeOid);
            // DerPrintableString allows only a restricted character set, so an attribute value
            // must fit within it.
            Asn1Set values = new DerSet(new DerPrintableString(attributeValue));

            return new AttributeX(oid, values);
        }

        private SecurityToken GetAuthenticationTokenForPpcServices()
        {
            if (!ValidateWelteriaServiceToken())
            {
                var tokenAddress = this.GetPatientPresenceConfirmationServiceUri();
                // The token is requested for the confirmation service's own address, which acts as
                // the target identifier.
                _WelteriaServiceAuthenticationToken = this.GetSamlTokenForHealthProfessional(tokenAddress.AbsoluteUri);
            }

            return _WelteriaServiceAuthenticationToken;
        }

        private bool ValidateWelteriaServiceToken()
        {
            bool isValidToken = false;
            if (_WelteriaServiceAuthenticationToken != null)
            {
                // A cached token is reused only if it stays valid for at least 5 more minutes, so
                // it cannot expire during the confirmation round trip that follows. A token valid
                // until 10:04 is renewed at 10:00, while one valid until 10:06 is kept.
                if (DateTime.UtcNow.AddMinutes(5) < _WelteriaServiceAuthenticationToken.ValidTo)
                {
                    //If the proper smart card has been removed at this moment the method returns false.
                    isValidToken = IsTokenRelationshipToSmartCardValid(_WelteriaServiceAuthenticationToken);
                }
            }

            return isValidToken;
        }

        private void StartEClientApp(string tcTokenAddress)
        {
            try
            {
                string redirectAddress = "https://notneeded.com";
                string tcTokenUrl = string.Empty;

                if (false == this.Settings.AllKeys.Contains(Constants.ConfigKeys.EidClientAppUri))
                {
                    RequestedOperationFailedException ex = new RequestedOperationFailedException(String.Format("Cannot find a eID client application URI in the current configuration."));
                    ex.Data.Add("CurrentConfigFile", Configuration.FilePath);
                    ex.Data.Add("MissingConfigKey", Constants.ConfigKeys.EidClientAppUri);
                    throw ex;
                }
                try
                {
                    string eidClientAppBeginning = this.Settings[Constants.ConfigKeys.EidClientAppUri]?.Value;
                    tcTokenUrl = eidClientAppBeginning + "?tcTokenUrl=" + HttpUtility.UrlEncode(tcTokenAddress);
                }
                catch (Exception ex)
                {
                    throw new UriFormatException(string.Format("Unable to assembly local eID client URI. Please, check the configuration file. Error detail: [0}", ex.Message), ex);
                }

                HttpWebRequest request = this.CreateRequest(tcTokenUrl);

                // follow all redirects
                for (int i = 0; i < 30; i++)
                {
                    HttpWebResponse response = null;
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        string msg = "Unable to connect to the remote server";
                        // Only a failure whose message is exactly "Unable to connect to the remote
                        // server" is reported as the eID client not running; any other
                        // WebException is rethrown as it is.
                        if (msg.Equals(ex.Message))
                        {
                            msg = "eClientApp is NOT running. Start eClientApp and try again.";
                            throw new Exception(msg);
                        }
                        throw;
                    }
                    try
                    {
                        string location = response.Headers.Get("Location");
                        // found
                        if (response.StatusCode == HttpStatusCode.SeeOther)
                        {
                            if (location == null)
                            {
                                throw new Exception("eClientApp does not provide Location header.");
                            }
                            request = CreateRequest(location);
                            continue;
                        }

                        // go on with normal authentication
                        if (response.StatusCode == HttpStatusCode.Found && redirectAddress.Equals(location, StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }

                        // Any other status is treated as an error, and the response body is put
                        // into the exception message.
                        Stream stream = response.GetResponseStream();
                        StreamReader reader = new StreamReader(stream);
                        string responseText = reader.ReadToEnd();
                        reader.Close();
                        stream.Close();

                        // handle result
                        throw new Exception("eClientApp returned error: " + responseText);
                    }
                    finally
                    {
                        response.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure here, including a missing configuration key, reaches the caller
                // wrapped in RequestedOperationFailedException.
                throw new RequestedOperationFailedException(string.Format("Communication with local eID client failed. {0}", ex.Message), ex);
            }
        }

        private bool CheckResult(string resultMajor)
        {
            // The outcome is decided only by the end of the string. Anything other than a trailing
            // "resultmajor#ok" counts as failure.
            if (resultMajor.EndsWith("resultmajor#ok"))
            {
                return true;
            }
            if (resultMajor.EndsWith("resultmajor#error"))
            {
                return false;
            }

            return false;
        }

        private HttpWebRequest CreateRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Automatic redirects are off so the loop can inspect each 303 or 302 and its Location
            // header itself.
            request.AllowAutoRedirect = false;
            // Timeout is in milliseconds: 120000 ms is 2 minutes per request.
            request.Timeout = 120000; // 2 minutes

            return request;
        }
        #endregion //Signing
        #endregion //Internal members
    }
}
