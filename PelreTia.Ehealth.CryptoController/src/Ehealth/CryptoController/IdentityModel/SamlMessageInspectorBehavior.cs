namespace PelreTia.Ehealth.CryptoController.IdentityModel
{
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// Inspector attaching a custom addressing/security message behaviors
    /// </summary>
    internal class SamlMessageInspectorBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Saml message inspector instance
        /// </summary>
        public SamlMessageInspector CurrentSamlInspector { get; private set; }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            // no implementation
        }

        /// <summary>
        /// Apply a client behavior message inspector containing operation callers
        /// addressing settings and saml token alteration
        /// </summary>
        /// <param name="endpoint">Service endpoint</param>
        /// <param name="clientRuntime">Client runtime</param>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Create saml inspector
            if (this.CurrentSamlInspector == null)
            {
                // One inspector is kept for the behaviour and reused each time it is applied.
                this.CurrentSamlInspector = new SamlMessageInspector();
            }

            // Add a message inspector to runtime
            clientRuntime.MessageInspectors.Add(this.CurrentSamlInspector);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // no implementation
        }

        public void Validate(ServiceEndpoint endpoint)
        {
            // no implementation
        }
    }
}
