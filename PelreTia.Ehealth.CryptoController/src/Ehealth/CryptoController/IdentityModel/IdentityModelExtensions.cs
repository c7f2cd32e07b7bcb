namespace PelreTia.Ehealth.CryptoController.IdentityModel
{
    using System.IdentityModel.Tokens;
    using System.ServiceModel;

    public static class IdentityModelExtensions
    {
        /// <summary>
        /// Creates a channel that presents the given issued token: the factory's client credentials
        /// are swapped for a copy of them that carries the token, so their settings reach the channel.
        /// </summary>
        public static T CreateChannelWithIssuedToken<T>(this ChannelFactory<T> channelFactory, SecurityToken token) where T : class
        {
            Welteria.IdentityModel.IdentityModelExtensions.ConfigureChannelFactory(channelFactory);
            return Welteria.IdentityModel.IdentityModelExtensions.CreateChannelWithIssuedToken(channelFactory, token);
        }
    }
}
