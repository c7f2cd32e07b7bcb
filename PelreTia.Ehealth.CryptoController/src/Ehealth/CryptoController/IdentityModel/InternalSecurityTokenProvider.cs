namespace PelreTia.Ehealth.CryptoController.IdentityModel
{
    using System;
    using System.IdentityModel.Selectors;
    using System.IdentityModel.Tokens;

    /// <summary>
    /// Overriden security token provider
    /// </summary>
    internal class InternalSecurityTokenProvider : SecurityTokenProvider
    {
        /// <summary>
        /// Client security token
        /// </summary>
        private SecurityToken ClientSecurityToken { get; set; }
        
        /// <summary>
        /// Constructs a new InternalSecurityTokenProvider instance
        /// </summary>
        /// <param name="token">Any security token</param>
        public InternalSecurityTokenProvider(SecurityToken token)
        {
            if (token == null)
            {
                // The text is passed as the parameter name, not as the message.
                throw new ArgumentNullException("Security token cannot be null.");
            }

            this.ClientSecurityToken = token;
        }

        /// <summary>
        /// Gets a client's security token
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        protected override SecurityToken GetTokenCore(TimeSpan timeout)
        {
            // The same token is returned on every request and the timeout is ignored.
            return this.ClientSecurityToken;
        }
    }
}
