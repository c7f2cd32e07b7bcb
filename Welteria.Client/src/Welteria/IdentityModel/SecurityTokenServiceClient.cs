using System;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using Welteria.Client;

namespace Welteria.IdentityModel
{
    /// <summary>
    /// Asks the Welteria security token service for a SAML token, with a WS-Trust request
    /// authenticated by the user's certificate.
    /// </summary>
    internal sealed class SecurityTokenServiceClient
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(1);

        private readonly Uri _StsServiceBaseUri;

        internal SecurityTokenServiceClient(string stsServiceBaseUri)
        {
            _StsServiceBaseUri = new Uri(stsServiceBaseUri);
        }

        /// <summary>
        /// Gets a token for the target service; the token is bound to the certificate it was
        /// requested with and to the SAML assertion of the reply.
        /// </summary>
        internal SecurityToken GetSecurityTokenFromStsByUserCertificate(X509Certificate2 userCertificate, Uri targetServiceUri)
        {
            var provider = CreateIssuedSecurityTokenProvider(_StsServiceBaseUri, userCertificate, targetServiceUri);
            provider.IssuerChannelBehaviors.Add(new SamlMessageInspectorBehavior());
            try
            {
                provider.Open();
                return provider.GetWelteriaAuthenticationToken(RequestTimeout);
            }
            catch (Exception ex) when (ex is EndpointNotFoundException || ex is TimeoutException)
            {
                throw new UnableContactIdentityProviderException(String.Format("Unable to contact the security token service \"{0}\". {1}", _StsServiceBaseUri, ex.Message), ex);
            }
            finally
            {
                provider.Close();
            }
        }

        /// <summary>
        /// A WS-Trust (February 2005, the namespace that SamlMessageInspector reads) token provider
        /// for the target service that authenticates to the STS with the user's certificate.
        /// </summary>
        internal static IssuedSecurityTokenProvider CreateIssuedSecurityTokenProvider(Uri stsServiceBaseUri, X509Certificate2 userCertificate, Uri targetServiceUri)
        {
            var issuerBinding = new WS2007HttpBinding(SecurityMode.TransportWithMessageCredential);
            issuerBinding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
            issuerBinding.Security.Message.EstablishSecurityContext = false;

            var credentials = new ClientCredentials();
            credentials.ClientCertificate.Certificate = userCertificate;

            var provider = new IssuedSecurityTokenProvider
            {
                IssuerAddress = new EndpointAddress(stsServiceBaseUri),
                IssuerBinding = issuerBinding,
                TargetAddress = new EndpointAddress(targetServiceUri),
                MessageSecurityVersion = MessageSecurityVersion.WSSecurity11WSTrustFebruary2005WSSecureConversationFebruary2005WSSecurityPolicy11BasicSecurityProfile10,
                SecurityAlgorithmSuite = SecurityAlgorithmSuite.Default,
                // Trust and secure conversation are February 2005, this serializer's defaults.
                SecurityTokenSerializer = new WSSecurityTokenSerializer(SecurityVersion.WSSecurity11, true),
            };
            provider.IssuerChannelBehaviors.Add(credentials);
            return provider;
        }
    }
}
