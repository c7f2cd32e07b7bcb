/*
 * Defines the exception raised when a reader lacks a required feature, carrying that reader's
 * name. The one-argument constructor supplies a default message and chains to the two-argument
 * one, which validates the name.
 */
using System;

namespace PelreTia.Security.SmartCards
{
    public class FeatureNotSupportedByReaderException : Exception
    {
        public string ReaderName { get; private set; }

        internal FeatureNotSupportedByReaderException(string readerName)
            : this(readerName, "A reader dose not support required feature(s).")
        {
        }

        internal FeatureNotSupportedByReaderException(string readerName, string message) : base(message)
        {
            // An empty reader name is rejected as well, though it is still reported as an
            // ArgumentNullException.
            if (String.IsNullOrEmpty(readerName))
            {
                throw new ArgumentNullException("readerName");
            }

            ReaderName = readerName;
        }
    }
}
