namespace PelreTia.Ehealth.CryptoController.IdentityModel
{
    using System;
    using System.IdentityModel.Tokens;
    using System.ServiceModel;
    using System.ServiceModel.Description;

    public static class IdentityModelExtensions
    {
        /// <summary>
        /// Creates a channel that presents the given issued token: the factory's client credentials
        /// are swapped for credentials that carry the token.
        /// </summary>
        public static T CreateChannelWithIssuedToken<T>(this ChannelFactory<T> channelFactory, SecurityToken token)
        {
            if (channelFactory == null)
                throw new ArgumentNullException("channelFactory");

            channelFactory.Endpoint.Behaviors.Remove<ClientCredentials>();
            channelFactory.Endpoint.Behaviors.Add(new IssuedSecurityTokenClientCredentials(token));

            return channelFactory.CreateChannel();
        }
    }
}
