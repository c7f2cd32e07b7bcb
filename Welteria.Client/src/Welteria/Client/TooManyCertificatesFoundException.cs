using System;
using System.Runtime.Serialization;

namespace Welteria.Client
{
    /// <summary>
    /// Exception used indicating that search for digital certificates found more than one certificate matching given criteria.
    /// </summary>
    [SerializableAttribute()]
    public class TooManyCertificatesFoundException : Exception
    {
        /// <summary>
        /// Fixed HResult marking more than one certificate matching the search criteria.
        /// </summary>
        private const int TooManyCertificatesFoundExceptionHResult = unchecked((int)Constants.InternalErrorCodes.TooManyCertificates);

        /// <summary>
        /// Deserialization constructor; the HResult comes from the serialized data.
        /// </summary>
        protected TooManyCertificatesFoundException(SerializationInfo serializationInfo, StreamingContext context) : base(serializationInfo, context) { }
        /// <summary>
        /// Constructors set the same HResult in each case.
        /// </summary>
        public TooManyCertificatesFoundException() : base("Too many certificates match the specified criteria.") { HResult = TooManyCertificatesFoundExceptionHResult; }
        public TooManyCertificatesFoundException(string message) : base(message) { HResult = TooManyCertificatesFoundExceptionHResult; }
    }
}
