/*
 * An exception for a failed patient authentication. Its HResult is set from
 * Constants.InternalErrorCodes.PatientAuthenticationFailure, so callers can tell it apart by code
 * as well as by type. The two constructors without a message use a fixed default text.
 */
using System;
using System.Runtime.Serialization;

namespace Welteria.Client
{
    /// <summary>
    /// Exception indicating that the authentication of the user failed.
    /// </summary>
    [Serializable]
    public class PatientAuthenticationFailureException : Exception
    {
        private const int PatientAuthenticationFailureExceptionHResult = unchecked((int)Constants.InternalErrorCodes.PatientAuthenticationFailure);

        /// <summary>
        /// HResult is not set here; it comes back with the rest of the state that the base
        /// deserialization restores.
        /// </summary>
        protected PatientAuthenticationFailureException(SerializationInfo serializationInfo, StreamingContext context) : base(serializationInfo, context) { }
        public PatientAuthenticationFailureException() : base("Patient authentication failure.") { HResult = PatientAuthenticationFailureExceptionHResult; }
        public PatientAuthenticationFailureException(string message) : base(message) { HResult = PatientAuthenticationFailureExceptionHResult; }
        public PatientAuthenticationFailureException(string message, Exception innerException) : base(message, innerException) { HResult = PatientAuthenticationFailureExceptionHResult; }
        public PatientAuthenticationFailureException(Exception innerException) : base("Patient authentication failure.", innerException) { HResult = PatientAuthenticationFailureExceptionHResult; }
    }
}
