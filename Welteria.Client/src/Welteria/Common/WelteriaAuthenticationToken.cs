/*
 * A sealed issued-token type. It copies an existing GenericXmlSecurityToken and adds the
 * authentication certificate details, the SAML assertion ID and the captured token response XML.
 */
using System.IdentityModel.Tokens;

namespace Welteria.Common
{
    /// <summary>
    /// Issued security token bound to the authentication certificate and SAML assertion it was obtained with.
    /// </summary>
    public sealed class WelteriaAuthenticationToken : GenericXmlSecurityToken
    {
        internal AuthenticationCertificateInfo AuthenticationCertificateDetails { get; private set; }
        internal string SamlAssertionId { get; private set; }
        internal string FullRequestSecurityTokenResponse { get; private set; }

        /// <summary>
        /// Every member of the base token is passed to the base constructor, so the XML, proof
        /// token, validity period, references and policies match the original. The three extra
        /// values may be null or empty, as GetWelteriaAuthenticationToken supplies them.
        /// </summary>
        internal WelteriaAuthenticationToken(GenericXmlSecurityToken baseToken, AuthenticationCertificateInfo validityChainInfo, string samlAssertionId, string rstr)
            : base(baseToken.TokenXml, baseToken.ProofToken, baseToken.ValidFrom, baseToken.ValidTo, baseToken.InternalTokenReference, baseToken.ExternalTokenReference, baseToken.AuthorizationPolicies)
        {
            this.AuthenticationCertificateDetails = validityChainInfo;
            this.SamlAssertionId = samlAssertionId;
            this.FullRequestSecurityTokenResponse = rstr;
        }
    }
}
