namespace PelreTia.Ehealth.CryptoController.IdentityModel
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// Records the SAML assertion id of the security token service's last reply, read as the
    /// Welteria client reads it.
    /// </summary>
    internal class SamlMessageInspector : IClientMessageInspector
    {
        private readonly Welteria.IdentityModel.SamlMessageInspector _Inspector = new Welteria.IdentityModel.SamlMessageInspector();

        public string LastSamlAssertionId
        {
            get { return _Inspector.LastSamlAssertionId; }
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            _Inspector.AfterReceiveReply(ref reply, correlationState);
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            return null;
        }
    }
}
