/*
 * WCF client plumbing for issued tokens, in two paths. On the issuer side,
 * SamlMessageInspectorBehavior attaches a SamlMessageInspector that keeps the SAML assertion ID
 * and body XML of the last reply, and GetWelteriaAuthenticationToken reads those values after
 * GetToken to build a WelteriaAuthenticationToken. On the service side, ConfigureChannelFactory
 * swaps the factory's ClientCredentials for IssuedSecurityTokenClientCredentials.
 * CreateChannelWithIssuedToken then stores a token on those credentials and opens a channel, and
 * the channel gets that token through InternalSecurityTokenManager and
 * InternalSecurityTokenProvider. ConfigureChannelFactory has to run before
 * CreateChannelWithIssuedToken, otherwise verification throws.
 */
using System;
using System.ComponentModel;
using Welteria.Common;
using System.IdentityModel.Tokens;
using System.IdentityModel.Selectors;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.Xml;

namespace Welteria.IdentityModel
{
    /// <summary>
    /// Endpoint behavior that attaches a SAML message inspector to the client runtime.
    /// </summary>
    internal sealed class SamlMessageInspectorBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Stays null until WCF first applies this behavior to a client runtime. After that it is
        /// the single inspector shared by every runtime this behavior is applied to.
        /// </summary>
        public SamlMessageInspector CurrentSamlInspector { get; private set; }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Reusing the inspector keeps it the same object that GetWelteriaAuthenticationToken later
            // reads back from this behavior.
            if (CurrentSamlInspector == null)
            {
                CurrentSamlInspector = new SamlMessageInspector();
            }
            clientRuntime.MessageInspectors.Add(CurrentSamlInspector);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    internal sealed class SamlMessageInspector : IClientMessageInspector
    {
        public string LastSamlAssertionId { get; private set; }
        public string LastResponseSecurityTokenResponse { get; private set; }
        /// <summary>
        /// Only the assertion ID is cleared for each reply. LastResponseSecurityTokenResponse is
        /// replaced only when a key identifier is found, so it can still hold an earlier reply's
        /// XML.
        /// </summary>
        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            LastSamlAssertionId = null;
            // A WCF message can be read only once, so the reply is buffered and the inspection
            // reads a copy. 13000 bytes is the buffer limit, and a larger reply fails in this
            // call.
            MessageBuffer mb = reply.CreateBufferedCopy(13000);
            Message replyCopy = mb.CreateMessage();
            // Only the body is read, so the loaded document's root is the first body element
            // rather than the SOAP envelope, and the XPath below searches beneath it.
            XmlDictionaryReader dr = replyCopy.GetReaderAtBodyContents();
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            XmlWriter writer = XmlWriter.Create(stringBuilder);
            writer.WriteNode(dr, true);
            writer.Close();
            string requestSecurityToken = stringBuilder.ToString();
            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver, LoadXml does not fetch any external resource that the reply refers
            // to.
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(requestSecurityToken);
            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
            xmlNamespaceManager.AddNamespace("t", @"http://schemas.xmlsoap.org/ws/2005/02/trust");
            xmlNamespaceManager.AddNamespace("o", @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            // Selects the first KeyIdentifier under
            // RequestedAttachedReference/SecurityTokenReference whose ValueType marks a SAML
            // assertion ID. The "t" and "o" prefixes are bound to the WS-Trust 2005/02 and
            // WS-Security extension namespaces. A reply that uses other namespaces gives no match.
            string xPath = "descendant::t:RequestedAttachedReference/o:SecurityTokenReference/o:KeyIdentifier[@ValueType=\"http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.0#SAMLAssertionID\"]";
            XmlNode keyIdentifierNode = xmlDocument.DocumentElement.SelectSingleNode(xPath, xmlNamespaceManager);
            if (keyIdentifierNode != null)
            {
                LastSamlAssertionId = keyIdentifierNode.InnerText;
                System.Text.StringBuilder stringBuilderRestr = new System.Text.StringBuilder();
                XmlWriter restrWriter = XmlWriter.Create(stringBuilderRestr);
                // Saves the whole body document, not only the key identifier, so the token can
                // later carry the complete response XML.
                xmlDocument.Save(restrWriter);
                restrWriter.Flush();
                restrWriter.Close();
                LastResponseSecurityTokenResponse = stringBuilderRestr.ToString();
            }
            // The original reply was consumed by the buffering, so WCF is handed a fresh copy from
            // the buffer. Without this, later processing would get a message that has already been
            // read.
            reply = mb.CreateMessage();
            mb.Close();
        }

        /// <summary>
        /// Requests are not inspected. Null is returned as the correlation state.
        /// </summary>
        public object BeforeSendRequest(ref Message request, System.ServiceModel.IClientChannel channel)
        {
            return null;
        }
    }

    /// <summary>
    /// Defines a security token manager (System.IdentityModel.Selectors.SecurityTokenManager) to process token requirements for a client's credentials. 
    /// </summary>    
    internal sealed class InternalSecurityTokenManager : ClientCredentialsSecurityTokenManager
    {
        /// <summary>
        /// The credentials that created this manager. IssuedClientSecurityToken is read from them
        /// at the time a provider is requested, not when the manager is built.
        /// </summary>
        private IssuedSecurityTokenClientCredentials _SecurityTokenClientCredentials;

        public InternalSecurityTokenManager(IssuedSecurityTokenClientCredentials credentials) : base(credentials)
        {
            this._SecurityTokenClientCredentials = credentials;
        }

        /// <summary>
        /// A requirement with no token type gets a provider that hands back the stored issued
        /// token. Any other requirement goes to the standard behavior. If no token has been stored,
        /// the provider constructor throws ArgumentNullException.
        /// </summary>
        public override SecurityTokenProvider CreateSecurityTokenProvider(SecurityTokenRequirement tokenRequirement)
        {
            if (tokenRequirement.TokenType == null)
                return new InternalSecurityTokenProvider(this._SecurityTokenClientCredentials.IssuedClientSecurityToken);

            return base.CreateSecurityTokenProvider(tokenRequirement);
        }
    }

    /// <summary>
    /// Defines a type that is used to provide a security token to a WCF client or service. This class extends the System.IdentityModel.Selectors.SecurityTokenProvider class. 
    /// </summary>
    internal sealed class InternalSecurityTokenProvider : SecurityTokenProvider
    {
        /// <summary>
        /// Set once by the constructor. GetTokenCore returns it unchanged whatever the timeout, so
        /// the token is never renewed.
        /// </summary>
        private SecurityToken ClientSecurityToken { get; set; }
        public InternalSecurityTokenProvider(SecurityToken token)
        {
            if (token == null)
                throw new ArgumentNullException("Security token cannot be null.");

            this.ClientSecurityToken = token;
        }

        protected override SecurityToken GetTokenCore(TimeSpan timeout)
        {
            return this.ClientSecurityToken;
        }
    }

    /// <summary>
    /// Defines a type that is used to provide credentials that are used by clients or services  to obtain a security token. This class extends System.ServiceModel.Description.ClientCredentials.
    /// </summary>
    internal sealed class IssuedSecurityTokenClientCredentials : ClientCredentials
    {
        public SecurityToken IssuedClientSecurityToken { get; set; }
        /// <summary>
        /// SupportInteractive is false, so WCF shows no interactive credential selection for these
        /// credentials.
        /// </summary>
        public IssuedSecurityTokenClientCredentials()
        {
            this.SupportInteractive = false;
        }

        /// <summary>
        /// Copies the settings of the given credentials, such as the client certificate, through
        /// the base copy constructor. IssuedClientSecurityToken is left null.
        /// </summary>
        public IssuedSecurityTokenClientCredentials(ClientCredentials otherClientCredentials)
            : base(otherClientCredentials)
        {

        }

        public IssuedSecurityTokenClientCredentials(SecurityToken token, ClientCredentials otherClientCredentials)
            : base(otherClientCredentials)
        {
            this.IssuedClientSecurityToken = token;
            this.SupportInteractive = false;
        }


        /// <summary>
        /// WCF calls this to get the token manager. That manager reads the token from this same
        /// credentials object.
        /// </summary>
        public override SecurityTokenManager CreateSecurityTokenManager()
        {
            return new InternalSecurityTokenManager(this);
        }

        /// <summary>
        /// The clone keeps the current token as well as the base settings, so a copy hands out the
        /// same token.
        /// </summary>
        protected override ClientCredentials CloneCore()
        {
            return new IssuedSecurityTokenClientCredentials(this.IssuedClientSecurityToken, this);
        }
    }

    /// <summary>
    /// Extension methods that prepare a ChannelFactory for issued tokens and create channels with
    /// them, plus the issuer-side helper that builds a WelteriaAuthenticationToken.
    /// </summary>
    public static class IdentityModelExtensions
    {
        /// <summary>
        /// Converts Windows Client Credentials to IssuedSecurityTokenClientCredentials.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="channelFactory">The windows client credentials.</param>
        public static void ConfigureChannelFactory<T>(this ChannelFactory<T> channelFactory)
        {
            if (channelFactory == null)
            {
                throw new ArgumentNullException("channelFactory");
            }

            // Only a factory that is Created or Opening is accepted. Endpoint behaviors are
            // applied when the factory opens, so a swap made after that would have no effect.
            if (channelFactory.State != CommunicationState.Created && channelFactory.State != CommunicationState.Opening)
            {
                throw new InvalidOperationException("Cannels is not in correct state.");
            }
            // If the endpoint has no ClientCredentials behavior, nothing changes and a later
            // CreateChannelWithIssuedToken fails verification. A second call replaces an existing
            // IssuedSecurityTokenClientCredentials with a new copy, and any token already set on
            // it is dropped.
            ClientCredentials configuredCredentials = channelFactory.Endpoint.Behaviors.Find<ClientCredentials>();
            if (configuredCredentials != null)
            {
                // Remove works by exact type, so the behavior that was found is removed before its
                // replacement is added. Otherwise the endpoint would hold two credentials
                // behaviors.
                channelFactory.Endpoint.Behaviors.Remove(configuredCredentials.GetType());

                IssuedSecurityTokenClientCredentials clientCredentials = new IssuedSecurityTokenClientCredentials(configuredCredentials);
                channelFactory.Endpoint.Behaviors.Add(clientCredentials);
            }
        }

        /// <summary>
        /// Create the WCF channel with issued security token.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="channelFactory">The windows client credentials.</param>
        /// <param name="token">The security token.</param>
        public static T CreateChannelWithIssuedToken<T>(this ChannelFactory<T> channelFactory, SecurityToken token) where T : class
        {
            // Throws unless ConfigureChannelFactory has already replaced the credentials.
            VerifyChannelFactory<T>(channelFactory);

            IssuedSecurityTokenClientCredentials credentials = channelFactory.Endpoint.Behaviors.Find<IssuedSecurityTokenClientCredentials>();
            if (credentials != null)
            {
                // The token is set on the factory's shared credentials, which a channel reads when
                // it opens, so the channel is opened here, one caller at a time, with this token.
                lock (credentials)
                {
                    credentials.IssuedClientSecurityToken = token;
                    // The token stays on the shared credentials after this returns, so a channel
                    // created later from this factory by other means uses the last token set here.
                    // The channel is returned already open.
                    T channel = channelFactory.CreateChannel();
                    ((ICommunicationObject)channel).Open();
                    return channel;
                }
            }
            return channelFactory.CreateChannel();
        }
        /// <summary>
        /// Verify ChannelFactory configuration.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="channelFactory">The channel factory.</param>
        internal static void VerifyChannelFactory<T>(ChannelFactory<T> channelFactory)
        {
            // Checks run in order: the factory, its endpoint, its behaviors, and then the type of
            // credentials. Each failure throws with its own message.
            if (channelFactory == null)
            {
                throw new ArgumentNullException("channelFactory");
            }

            if (channelFactory.Endpoint == null)
            {
                throw new InvalidOperationException("Endpoint could not be null for current ChannelFactory.");
            }

            if (channelFactory.Endpoint.Behaviors == null)
            {
                throw new InvalidOperationException("Endpoint configuration doesn't contains behaviors configured for current ChannelFactory.");
            }

            // The first ClientCredentials behavior on the endpoint has to be an
            // IssuedSecurityTokenClientCredentials. A plain ClientCredentials fails this check.
            if (channelFactory.Endpoint.Behaviors.Find<ClientCredentials>() as IssuedSecurityTokenClientCredentials == null)
            {
                throw new InvalidOperationException("ChannelFactory is not configured properly to use special ClientCredentials object.");
            }
        }

        /// <summary>
        /// The behavior is looked up first, but its inspector is read only after GetToken. GetToken
        /// runs the issuer exchange, which creates the inspector and lets AfterReceiveReply capture
        /// the assertion ID. Reading the inspector before the call would give stale values or none.
        /// </summary>
        internal static WelteriaAuthenticationToken GetWelteriaAuthenticationToken(this System.ServiceModel.Security.Tokens.IssuedSecurityTokenProvider provider, TimeSpan timeout)
        {
            SamlMessageInspectorBehavior samlInspectorBehavior = provider.IssuerChannelBehaviors.Find<SamlMessageInspectorBehavior>();
            System.IdentityModel.Tokens.SecurityToken issToken = provider.GetToken(timeout);
            WelteriaAuthenticationToken authenticationToken = null;

            // Stays an empty string when no inspector behavior is attached to the issuer channel.
            // In that case no exception is raised, and the token carries an empty ID and null
            // response XML.
            string lastSamlAssertionId = String.Empty;
            string lastResponseSecurityTokenResponse = null;
            AuthenticationCertificateInfo certInfo = null;
            if (samlInspectorBehavior != null && samlInspectorBehavior.CurrentSamlInspector != null)
            {
                // bind to the SAML assertion
                lastSamlAssertionId = samlInspectorBehavior.CurrentSamlInspector.LastSamlAssertionId;
                // An inspector was attached, but the last reply had no SAML assertion ID key
                // identifier.
                if (String.IsNullOrEmpty(lastSamlAssertionId))
                {
                    throw new Exception("Unable retrieve a SamlAssertionID.");
                }
                lastResponseSecurityTokenResponse = samlInspectorBehavior.CurrentSamlInspector.LastResponseSecurityTokenResponse;
            }
            // The issuer channel's client certificate is the one the token was obtained with.
            // Without a certificate, certInfo stays null.
            var incomingClientCredentials = provider.IssuerChannelBehaviors.Find<ClientCredentials>();
            // bind to the token in the endpoint response
            if (incomingClientCredentials != null && incomingClientCredentials.ClientCertificate != null &&
                incomingClientCredentials.ClientCertificate.Certificate != null)
            {
                var cert = incomingClientCredentials.ClientCertificate.Certificate;

                // Only the smart card certificate subtype carries a reader name and an ATR. Any
                // other certificate is recorded by its hash string alone.
                PelreTia.Security.SmartCards.X509SmartCardCertificate2 certExt = cert as PelreTia.Security.SmartCards.X509SmartCardCertificate2;
                if (certExt != null)
                {
                    certInfo = new AuthenticationCertificateInfo(
                           cert.GetCertHashString(),
                        certExt.ReaderName,
                        certExt.CardAtr
                        );
                }
                else
                {
                    certInfo = new AuthenticationCertificateInfo(cert.GetCertHashString());
                }
            }

            // The cast throws InvalidCastException if the issuer returns a token that is not a
            // GenericXmlSecurityToken.
            authenticationToken = new WelteriaAuthenticationToken((GenericXmlSecurityToken)issToken, certInfo,
                        lastSamlAssertionId, lastResponseSecurityTokenResponse);
            return authenticationToken;
        }
    }
}
