namespace PelreTia.Ehealth.CryptoController
{
    using System.IdentityModel.Tokens;

    /// <summary>
    /// WELTERIA authentication token
    /// </summary>
    public class WelteriaAuthenticationToken : GenericXmlSecurityToken
    {
        /// <summary>
        /// Authentication certificate details
        /// </summary>
        internal AuthenticationCertificateInfo AuthenticationCertificateDetails { get; private set; }

        /// <summary>
        /// Saml assertnio identifier
        /// </summary>
        internal string SamlAssertionId { get; private set; }

        /// <summary>
        /// Constructs a new WelteriaAuthenticationToken instance
        /// </summary>
        /// <param name="baseToken">A generic xml security token instance</param>
        /// <param name="validityChainInfo">Authentication certificate validity chain info</param>
        /// <param name="samlAssertionId">Saml assertion identifier</param>
        internal WelteriaAuthenticationToken(GenericXmlSecurityToken baseToken, AuthenticationCertificateInfo authenticationCertificateInfo, string samlAssertionId)
            : base(baseToken.TokenXml, baseToken.ProofToken, baseToken.ValidFrom, baseToken.ValidTo, baseToken.InternalTokenReference, baseToken.ExternalTokenReference, baseToken.AuthorizationPolicies)
        {
            // Wraps the issued token unchanged and adds the certificate details and SAML assertion
            // id for later message handling.
            this.AuthenticationCertificateDetails = authenticationCertificateInfo;
            this.SamlAssertionId = samlAssertionId;
        }
    }
}
