/*
 * Defines a serializable exception for the case where no readers are present, with a fixed message
 * and an HResult taken from an internal error code.
 */
using System;
using PelreTia.Security.SmartCards.Internals;

namespace PelreTia.Security.SmartCards
{
    [Serializable]
    public sealed class NoSmartcardReadersException : Exception
    {
        /// <summary>
        /// The unchecked cast keeps the code's bits instead of failing when the value lies outside
        /// the int range.
        /// </summary>
        const int NoSmartcardReadersExceptionHResult = unchecked((int)Constants.InternalErrorCodes.NoSmartcardReaders);

        public NoSmartcardReadersException() : base("No smart card readers available.")
        {
            HResult = NoSmartcardReadersExceptionHResult;
        }
    }
}
