using System;

namespace PelreTia.Security.SmartCards
{
    public class SmartCardReaderStateChangedEventArgs : EventArgs
    {
        public string ReaderName { get; private set; }
        public ReaderState State { get; private set; }
        /// <summary>
        /// The ATR of an inserted card; empty for an ejection.
        /// </summary>
        public string SmartCardIdentifier { get; private set; }

        internal SmartCardReaderStateChangedEventArgs(string readerName, ReaderState state, string smartCardIdentifier)
        {
            ReaderName = readerName;
            State = state;
            SmartCardIdentifier = smartCardIdentifier;
        }
    }
}
