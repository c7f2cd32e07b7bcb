/*
 * Defines the exception for a reader that cannot be found. One constructor covers an unnamed
 * reader, one puts the reader name in the message and one wraps an inner exception, and all three
 * set the same HResult from an internal error code.
 */
using System;
using PelreTia.Security.SmartCards.Internals;

namespace PelreTia.Security.SmartCards
{
    [Serializable]
    public sealed class SmartCardReaderNotFoundException : Exception
    {
        const int SmartcardReaderNotFoundExceptionHResult = unchecked((int)Constants.InternalErrorCodes.SmartcardReaderNotFound);

        internal SmartCardReaderNotFoundException() : base("Smart card reader not found.")
        {
            HResult = SmartcardReaderNotFoundExceptionHResult;
        }

        /// <summary>
        /// The reader name goes only into the message, not into a property, so callers cannot read
        /// it back separately.
        /// </summary>
        internal SmartCardReaderNotFoundException(string readerName) : base(
            String.Format("Smart card reader with name \"{0}\" has been not found.", readerName))
        {
            HResult = SmartcardReaderNotFoundExceptionHResult;
        }

        internal SmartCardReaderNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
            HResult = SmartcardReaderNotFoundExceptionHResult;
        }
    }
}
