namespace PelreTia.Ehealth.CryptoController.IdentityModel
{
    using System.IdentityModel.Selectors;
    using System.ServiceModel;
    using System.ServiceModel.Description;

    /// <summary>
    /// Custom, internal security token manager
    /// </summary>
    internal class InternalSecurityTokenManager : ClientCredentialsSecurityTokenManager
    {
        private IssuedSecurityTokenClientCredentials _SecurityTokenClientCredentials;

        /// <summary>
        /// Constructs a new InternalSecurityTokenManager instance
        /// </summary>
        /// <param name="credentials">Client's custome credentials</param>
        public InternalSecurityTokenManager(IssuedSecurityTokenClientCredentials credentials) : base(credentials)
        {
            // The typed reference is kept to reach the issued token, which the base class does not
            // expose.
            this._SecurityTokenClientCredentials = credentials;
        }

        /// <summary>
        /// Custom security token provider overriden
        /// 
        /// Used to provide a security token on service identity (PB) authentication
        /// </summary>
        /// <param name="tokenRequirement">Provider requirements</param>
        /// <returns></returns>
        public override SecurityTokenProvider CreateSecurityTokenProvider(SecurityTokenRequirement tokenRequirement)
        {
            // Null token required
            if (tokenRequirement.TokenType == null)
            {
                // A requirement with no token type gets the preset issued token; all others use
                // the default behaviour.
                return new InternalSecurityTokenProvider(this._SecurityTokenClientCredentials.IssuedClientSecurityToken);
            }

            return base.CreateSecurityTokenProvider(tokenRequirement);
        }
    }
}
