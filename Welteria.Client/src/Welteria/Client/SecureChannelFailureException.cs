/*
 * An exception for failure to set up a secured channel with the remote server. Every public
 * constructor sets HResult to Constants.InternalErrorCodes.SecureChannelFailure, so callers can
 * test the code as well as the type. The parameterless constructor supplies a fixed message.
 */
using System;
using System.Runtime.Serialization;

namespace Welteria.Client
{
    /// <summary>
    /// Exception indicating that the client was unable to establish secure SSL ("https") channel with remote server.
    /// </summary>
    [Serializable]
    public class SecureChannelFailureException : Exception
    {
        private const int SecureChannelFailureExceptionHResult = unchecked((int)Constants.InternalErrorCodes.SecureChannelFailure);

        /// <summary>
        /// HResult is not set here; the base deserialization restores it together with the message.
        /// </summary>
        protected SecureChannelFailureException(SerializationInfo serializationInfo, StreamingContext context) : base(serializationInfo, context) { }
        public SecureChannelFailureException() : base("Unable to secure the communication channel with the remote server.") { HResult = SecureChannelFailureExceptionHResult; }
        public SecureChannelFailureException(string message) : base(message) { HResult = SecureChannelFailureExceptionHResult; }
        public SecureChannelFailureException(string message, Exception innerException) : base(message, innerException) { HResult = SecureChannelFailureExceptionHResult; }
    }
}
