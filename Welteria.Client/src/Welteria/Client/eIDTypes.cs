/*
 * Public exception types for eID card and reader problems. Each one has internal constructors
 * only, so these exceptions can be created only inside this assembly but can be caught outside it.
 * The shorter constructor in each type passes a fixed default message to the fuller one, and the
 * fuller one stores the extra diagnostic values as read-only properties.
 */
using System;

namespace Welteria.Client
{
    /// <summary>
    /// Represents error caused incorect number of eID cards detected.
    /// </summary>
    public class IncorrectNumberOfEIDCardsException : Exception
    {
        /// <summary>
        /// The error code and the card count are stored exactly as given and are not checked
        /// against each other.
        /// </summary>
        public NumberOfEIDCardsDetectedErrorCode DetectedCardsErrorCode { get; private set; }
        public int NumberOfCardsDetected { get; private set; }
        internal IncorrectNumberOfEIDCardsException(NumberOfEIDCardsDetectedErrorCode errorCode, int numberOfCardsDetected)
            : this(errorCode, numberOfCardsDetected, "Incorrect number of EID cards detected. Check DetectedCardsErrorCode property for more details.")
        {
        }

        internal IncorrectNumberOfEIDCardsException(NumberOfEIDCardsDetectedErrorCode errorCode, int numberOfCardsDetected, string message)
            : base(message)
        {
            this.DetectedCardsErrorCode = errorCode;
            this.NumberOfCardsDetected = numberOfCardsDetected;
        }
    }


    /// <summary>
    /// Represents error caused feature that is required as not supported by a reader.
    /// </summary>
    public class FeaturesNotSuportedByReaderException : Exception
    {
        /// <summary>
        /// Gets the name of reader that caused the exception.
        /// </summary>
        public string ReaderName { get; private set; }
        /// <summary>
        /// The one-argument form supplies a default message. The reader name is still validated by
        /// the two-argument constructor it chains to.
        /// </summary>
        internal FeaturesNotSuportedByReaderException(string readerName)
            : this(readerName, "A reader dose not support required feature(s).")
        {
        }

        internal FeaturesNotSuportedByReaderException(string readerName, string message)
            : base(message)
        {
            // An empty name is rejected as well as null. Both cases throw ArgumentNullException
            // from inside the exception's own constructor, so the code that tried to raise this
            // exception gets that exception instead.
            if (null == readerName || 0 == readerName.Length)
            {
                throw new ArgumentNullException("readerName");
            }
            this.ReaderName = readerName;
        }
    }


    /// <summary>
    /// Represents error caused by incorrect challenge format.
    /// </summary>
    public class IncorrectChallengeFormatException : Exception
    {
        /// <summary>
        /// Along with the error code, the exception carries the display limits, so a caller can
        /// reformat the challenge to fit within MaxNumberOfCharactersPerRow and MaxNumberOfRows.
        /// </summary>
        public ChallengeFormatErrorCode FormatErrorCode { get; private set; }
        public int MaxNumberOfCharactersPerRow { get; private set; }
        public int MaxNumberOfRows { get; private set; }
        internal IncorrectChallengeFormatException(ChallengeFormatErrorCode errorCode, int maxCharactersPerRow, int maxRows)
            : this(errorCode, maxCharactersPerRow, maxRows, "Incorrect challenge format. Check FormatErrorCode property for more details.")
        {
        }

        internal IncorrectChallengeFormatException(ChallengeFormatErrorCode errorCode, int maxCharactersPerRow, int maxRows, string message)
            : base(message)
        {
            this.FormatErrorCode = errorCode;
            this.MaxNumberOfCharactersPerRow = maxCharactersPerRow;
            this.MaxNumberOfRows = maxRows;
        }
    }


    /// <summary>
    /// Represents error caused by eID card not present situation
    /// </summary>
    public class eIDCardNotFoundException : Exception
    {
        /// <summary>
        /// Has no payload. Only the message separates it from a generic exception.
        /// </summary>
        internal eIDCardNotFoundException()
            : this("An eID card not found.")
        {
        }

        internal eIDCardNotFoundException(string message)
            : base(message)
        {
        }

    }
}
