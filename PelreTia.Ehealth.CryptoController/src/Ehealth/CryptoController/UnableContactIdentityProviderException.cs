namespace PelreTia.Ehealth.CryptoController
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Unable to connect to a configured identity provider (PB)
    /// </summary>
    [Serializable]
    public class UnableContactIdentityProviderException : Exception
    {
        private const int UnableContactIdentityProviderExceptionHResult = unchecked((int)Welteria.Client.Constants.InternalErrorCodes.AuthenticationServiceUnavailable);

        /// <summary>
        /// Constructs a new UnableContactIdentityProviderException instance
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected UnableContactIdentityProviderException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Constructs a new UnableContactIdentityProviderException instance
        /// </summary>
        internal UnableContactIdentityProviderException()
            : base(PelreTia.Ehealth.CryptoController.Resources.Messages.StsException_General)
        {
            // Each constructor sets the same HResult so callers can match it without checking the
            // message.
            this.HResult = UnableContactIdentityProviderExceptionHResult;
        }

        /// <summary>
        /// Constructs a new UnableContactIdentityProviderException instance
        /// </summary>
        /// <param name="innerException">A service exception instance</param>
        public UnableContactIdentityProviderException(Exception innerException) : base(PelreTia.Ehealth.CryptoController.Resources.Messages.StsException_General, innerException)
        {
            // The general message is used while the service error stays available as the inner
            // exception.
            this.HResult = UnableContactIdentityProviderExceptionHResult;
        }

        /// <summary>
        /// Constructs a new UnableContactIdentityProviderException instance
        /// </summary>
        /// 
        /// <param name="message">Detailed message about a cause of an exception</param>
        /// <param name="innerException">A service exception instance</param>
        public UnableContactIdentityProviderException(string message, Exception innerException) : base(message, innerException)
        {
            // The caller's message replaces the general one; the HResult stays fixed.
            this.HResult = UnableContactIdentityProviderExceptionHResult;
        }
    }
}
