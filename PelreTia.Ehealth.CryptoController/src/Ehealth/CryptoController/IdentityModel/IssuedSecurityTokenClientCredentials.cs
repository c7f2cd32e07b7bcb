namespace PelreTia.Ehealth.CryptoController.IdentityModel
{
    using System.IdentityModel.Selectors;
    using System.IdentityModel.Tokens;
    using System.ServiceModel.Description;

    /// <summary>
    /// Custom service client credentials
    /// </summary>
    internal class IssuedSecurityTokenClientCredentials : ClientCredentials
    {
        /// <summary>
        /// Client's issued security token
        /// </summary>
        public SecurityToken IssuedClientSecurityToken { get; private set; }

        /// <summary>
        /// Constructs a new IssuedSecurityTokenClientCredentials instance
        /// </summary>
        public IssuedSecurityTokenClientCredentials()
        {
            // Interactive credential prompts are turned off so token acquisition never waits for
            // the user.
            this.SupportInteractive = false;
        }

        /// <summary>
        /// Constructs a new IssuedSecurityTokenClientCredentials instance
        /// </summary>
        /// <param name="token">Any security token</param>
        public IssuedSecurityTokenClientCredentials(SecurityToken token)
        {
            // A null token is accepted here but makes the token provider throw when one is
            // requested.
            this.IssuedClientSecurityToken = token;
            this.SupportInteractive = false;
        }

        /// <summary>
        /// Creates a new internal customized security token manager
        /// </summary>
        /// <returns></returns>
        public override SecurityTokenManager CreateSecurityTokenManager()
        {
            // The manager reads the issued token from these credentials when a channel asks for
            // one.
            return new InternalSecurityTokenManager(this);
        }

        /// <summary>
        /// Creates a copy of custom client credentials
        /// </summary>
        /// <returns></returns>
        protected override ClientCredentials CloneCore()
        {
            // Clones share the same token object rather than copying it.
            return new IssuedSecurityTokenClientCredentials(this.IssuedClientSecurityToken);
        }
    }
}
