namespace PelreTia.Ehealth.CryptoController.IdentityModel
{
    using System;
    using System.IdentityModel.Tokens;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceModel;
    using PelreTia.Security.SmartCards;

    /// <summary>
    /// Asks the WELTERIA security token service for a SAML token, with a WS-Trust request
    /// authenticated by the user's certificate.
    /// </summary>
    internal class SecurityTokenServiceClient
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(1);

        private readonly Uri _StsServiceBaseUri;

        internal SecurityTokenServiceClient(string stsServiceBaseUri)
        {
            _StsServiceBaseUri = new Uri(stsServiceBaseUri);
        }

        /// <summary>
        /// Gets a token for the target service, tied to the SAML assertion of the reply and to the
        /// reader that the certificate was read from.
        /// </summary>
        internal SecurityToken GetSecurityTokenFromStsByUserCertificate(X509Certificate2 userCertificate, Uri targetServiceUri)
        {
            var samlInspectorBehavior = new SamlMessageInspectorBehavior();
            var provider = Welteria.IdentityModel.SecurityTokenServiceClient.CreateIssuedSecurityTokenProvider(_StsServiceBaseUri, userCertificate, targetServiceUri);
            provider.IssuerChannelBehaviors.Add(samlInspectorBehavior);
            try
            {
                provider.Open();
                var issuedToken = (GenericXmlSecurityToken)provider.GetToken(RequestTimeout);
                var smartCardCertificate = userCertificate as X509SmartCardCertificate2;
                var certificateInfo = new AuthenticationCertificateInfo(smartCardCertificate != null ? smartCardCertificate.ReaderName : null);

                return new WelteriaAuthenticationToken(issuedToken, certificateInfo, samlInspectorBehavior.CurrentSamlInspector.LastSamlAssertionId);
            }
            catch (Exception ex) when (ex is EndpointNotFoundException || ex is TimeoutException)
            {
                throw new UnableContactIdentityProviderException(ex);
            }
            finally
            {
                provider.Close();
            }
        }
    }
}
