using System;
using System.Runtime.Serialization;

namespace Welteria.Client
{
    /// <summary>
    /// The protected constructor only restores what was serialized, including the HResult stored
    /// with it.
    /// </summary>
    [Serializable]
    public class CertificateNotFoundException : Exception
    {
        /// <summary>
        /// The code exceeds int.MaxValue. unchecked reinterprets the bits, so 0xE800CC01 becomes
        /// -402600959 instead of failing to compile.
        /// </summary>
        private const int CertificateNotFoundExceptionHResult = unchecked((int)Constants.InternalErrorCodes.CertificateNotFound);

        protected CertificateNotFoundException(SerializationInfo serializationInfo, StreamingContext context) : base(serializationInfo, context) { }
        public CertificateNotFoundException(string message) : base(message) { HResult = CertificateNotFoundExceptionHResult; }
    }

    [Serializable]
    public class RequestedOperationFailedException : Exception
    {
        private const int RequestedOperationFailedExceptionHResult = unchecked((int)Constants.InternalErrorCodes.RequestedOperationFailed);

        protected RequestedOperationFailedException(SerializationInfo serializationInfo, StreamingContext context) : base(serializationInfo, context) { }
        /// <summary>
        /// The message is read from innerException, so a null argument throws
        /// NullReferenceException here.
        /// </summary>
        public RequestedOperationFailedException(Exception innerException) : base(innerException.Message, innerException) { HResult = RequestedOperationFailedExceptionHResult; }
        public RequestedOperationFailedException(string message) : base(message) { HResult = RequestedOperationFailedExceptionHResult; }
        public RequestedOperationFailedException(string message, Exception innerException) : base(message, innerException) { HResult = RequestedOperationFailedExceptionHResult; }
    }

    [Serializable]
    public class UnknownServiceIdentifierException : Exception
    {
        private const int UnknownServiceIdentifierExceptionHResult = unchecked((int)Constants.InternalErrorCodes.UnknownServiceIdentifier);

        protected UnknownServiceIdentifierException(SerializationInfo serializationInfo, StreamingContext context) : base(serializationInfo, context) { }
        public UnknownServiceIdentifierException(string message) : base(message) { HResult = UnknownServiceIdentifierExceptionHResult; }
    }

    /// <summary>
    /// The security token service (identity provider) could not be reached.
    /// </summary>
    [Serializable]
    public class UnableContactIdentityProviderException : Exception
    {
        /// <summary>
        /// Shares the authentication-service-unavailable code. There is no separate code for this
        /// exception name.
        /// </summary>
        private const int UnableContactIdentityProviderExceptionHResult = unchecked((int)Constants.InternalErrorCodes.AuthenticationServiceUnavailable);

        protected UnableContactIdentityProviderException(SerializationInfo serializationInfo, StreamingContext context) : base(serializationInfo, context) { }
        public UnableContactIdentityProviderException(string message, Exception innerException) : base(message, innerException) { HResult = UnableContactIdentityProviderExceptionHResult; }
    }
}
