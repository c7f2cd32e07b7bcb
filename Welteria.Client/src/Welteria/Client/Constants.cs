/*
 * Shared constants for the client. The OID strings are compared against certificate and
 * cryptographic values, the subject patterns are used as case-insensitive regular expressions in
 * CertificatesHelper, and the configuration keys, event log names, installer state keys and error
 * codes are plain identifiers. The constant values are not computed anywhere.
 */
namespace Welteria.Client
{
    internal static class Constants
    {
        /// <summary>
        /// OIDs identifying certificate purposes.
        /// </summary>
        internal static class CertificateOids
        {
            /// <summary>
            /// FindSuitableCertificate maps CertificatePurpose.Authentication, Signing and
            /// Encryption to these three values. A certificate is kept only if one of its enhanced
            /// key usage OIDs equals the mapped value exactly, as an ordinal string match.
            /// </summary>
            internal const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";
            internal const string DocumentSigning = "1.3.6.1.4.1.311.10.3.12";
            internal const string FileSystemEncryption = "1.3.6.1.4.1.311.10.3.4";
        }

        /// <summary>
        /// Health care professional certificates related constants.
        /// </summary>
        internal static class Certificates
        {
            /// <summary>
            /// The subject must end with ", OU=Zdravotnicky pracovnik, O=NCZI, C=SK". Before that
            /// suffix there must be a second OU whose value uses only the listed character class. A
            /// subject with just the trailing OU and no OU before it does not match.
            /// </summary>
            internal const string HealthProCertificateSubjectPattern = "^.*OU=[a-z,A-Z,0-9,-,_, \"]+,\\sOU=Zdravotnicky\\spracovnik,\\sO=NCZI,\\sC=SK$";
            /// <summary>
            /// A patient's certificate is any certificate that is not a health professional's.
            /// </summary>
            internal const string PatientCertificateSubjectPattern = "^(?!.*,\\sOU=Zdravotnicky\\spracovnik,\\sO=NCZI,\\sC=SK$)";
            internal const string HealthProIdentifierSubjectKey = "SERIALNUMBER";
            internal const string SubjectAlternativeNameOid = "2.5.29.17";
        }

        /// <summary>
        /// Except for ComponentConfigurationDomain, each key is that domain string followed by a
        /// dot and a setting name. A key that is renamed here has to keep matching the stored
        /// configuration.
        /// </summary>
        internal static class ConfigKeys
        {
            internal const string ComponentConfigurationDomain = "ehealth.welteria.cryptoController";
            internal const string UseCertificatesFromUserStore = "ehealth.welteria.cryptoController.useCertificatesFromUserStore";
            internal const string PatientPresenceConfirmationServiceUri = "ehealth.welteria.cryptoController.patientPresenceConfirmationServiceUri";
            internal const string EidClientAppUri = "ehealth.welteria.cryptoController.eidClientAppUri";
            internal const string WelteriaAuthServiceUri = "ehealth.welteria.cryptoController.WelteriaStsServiceBaseUri";
            internal const string UserResponseTimeout = "ehealth.welteria.cryptoController.userResponseTimeout";
            internal const string NcziServicesCertificatesCacheFile = "ehealth.welteria.cryptoController.nzisServicesCertificatesFile";
        }
        /// <summary>
        /// Dedicated object identifiers.
        /// </summary>
        internal static class CryptoOids
        {
            internal const string TripleDesOid = "1.2.840.113549.3.7";
            internal const string AesOid = "2.16.840.1.101.3.4.1.42";
            internal const string DocumentName = "1.3.6.1.4.1.311.88.2.1";
            internal const string DocumentDescription = "1.3.6.1.4.1.311.88.2.2";


            internal const string Sha256 = "2.16.840.1.101.3.4.2.1";
            internal const string Sha256WithRsaEncryption = "1.2.840.113549.1.1.11";
            internal const string Sha1 = "1.3.14.3.2.26";
        }
        internal const int EsidMaximumLength = 8192;

        /// <summary>
        /// Settings related to E-Health cryptographic controller event logging.
        /// </summary>
        internal const string EventSourceName = "EhealthCryptoController";
        internal const string EventLogName = "Application";

        internal static class InstallerStateSaver
        {
            internal const string EccAssembly = "eccAssembly";
            internal const string Application = "application";
            internal const string TlibFile = "tlib";
        }

        internal static class InternalErrorCodes
        {
            /// <summary>
            /// The eight internal error codes are consecutive values that differ only in the last
            /// byte. A new code should not reuse one of them.
            /// </summary>
            internal const uint CertificateNotFound = 0xE800CC01;
            internal const uint RequestedOperationFailed = 0xE800CC02;
            internal const uint AuthenticationServiceUnavailable = 0xE800CC03;
            internal const uint UnknownServiceIdentifier = 0xE800CC04;
            internal const uint TooManyCertificates = 0xE800CC05;
            internal const uint TrustFailure = 0xE800CC06;
            internal const uint SecureChannelFailure = 0xE800CC07;
            internal const uint PatientAuthenticationFailure = 0xE800CC08;            
        }

        internal static class RemoteErrorCodes
        {
            internal const string InvalidScope = "InvalidScope";
        }
    }
}
