namespace PelreTia.Ehealth.CryptoController.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Unable to get a list of certificates
    /// </summary>
    [Serializable]
    public class TooManyCertificatesFoundException : Exception
    {
        /// <summary>
        /// The custom facility code is shared in style with the other library exceptions so callers
        /// can tell them apart by HResult.
        /// </summary>
        private const int TooManyCertificatesFoundExceptionHResult = unchecked((int)Welteria.Client.Constants.InternalErrorCodes.TooManyCertificates);

        /// <summary>
        /// Constructs a new TooManyCertificatesFoundException instance
        /// </summary>
        /// <param name="serializationInfo"></param>
        /// <param name="context"></param>
        protected TooManyCertificatesFoundException(SerializationInfo serializationInfo, StreamingContext context)
            : base(serializationInfo, context)
        {            
        }

        /// <summary>
        /// Constructs a new TooManyCertificatesFoundException instance
        /// </summary>
        public TooManyCertificatesFoundException() : base(string.Format("(HRESULT:0x{0:X8}) A smart card not inserted in none of available readers.", TooManyCertificatesFoundExceptionHResult))
        {
            // The default message speaks of a card not inserted, not of too many certificates.
            this.HResult = TooManyCertificatesFoundExceptionHResult;
        }

       /// <summary>
        /// Constructs a new TooManyCertificatesFoundException instance
       /// </summary>
        /// <param name="message"></param>
        public TooManyCertificatesFoundException(string message) : base(String.Format("(HRESULT:0x{1:X8}) {0}.", message, TooManyCertificatesFoundExceptionHResult))
       {
           // The code is formatted into the message and also set as HResult, so both carry it.
           this.HResult = TooManyCertificatesFoundExceptionHResult;
       }
    }
}
