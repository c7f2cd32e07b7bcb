/*
 * An exception for a trust failure concerning a certificate. Each public constructor sets HResult
 * to Constants.InternalErrorCodes.TrustFailure. The default message asks the user to check that
 * the issuing certification authorities are trusted.
 */
using System;
using System.Runtime.Serialization;

namespace Welteria.Client
{
    /// <summary>
    /// Exception indicates a trust failure. Be that the server certificante or a serviceCertificante.
    /// </summary>
    [Serializable]
    public class TrustFailureException : Exception
    {
        private const int TrustFailureExceptionHResult = unchecked((int)Constants.InternalErrorCodes.TrustFailure);

        /// <summary>
        /// HResult is restored by the base deserialization instead of being set here.
        /// </summary>
        protected TrustFailureException(SerializationInfo serializationInfo, StreamingContext context) : base(serializationInfo, context) { }
        public TrustFailureException() : base("Trust failure. Please check if you trust all WELTERIA certification authorities.") { HResult = TrustFailureExceptionHResult; }
        public TrustFailureException(string message) : base(message) { HResult = TrustFailureExceptionHResult; }
        public TrustFailureException(string message, Exception innerException) : base(message, innerException) { HResult = TrustFailureExceptionHResult; }
    }
}
