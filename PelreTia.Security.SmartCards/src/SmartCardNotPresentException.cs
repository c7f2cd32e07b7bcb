using System;

namespace PelreTia.Security.SmartCards
{
    /// <summary>
    /// Exception for attempts to use a smart cards that probably not inserted in any of available readers within a PC/SC infrastructure.
    /// </summary>
    public sealed class SmartCardNotPresentException : Exception
    {
        /// <summary>
        /// HRESULT value assigned to every <see cref="SmartCardNotPresentException">SmartCardNotPresentException</see>.
        /// </summary>
        private const int SmartcardNotPresentExecptionHResult = -402653183;
        

        /// <summary>
        /// Initializes a new instance of <see cref="SmartCardNotPresentException">SmartCardNotPresentException</see> class.
        /// </summary>
        public SmartCardNotPresentException():
            base("A smart card not inserted in none of available readers.")
        {
            // Both constructors set the same fixed HResult, so callers can recognise this
            // exception by its HResult as well as by its type.
            this.HResult = SmartcardNotPresentExecptionHResult;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="SmartCardNotPresentException">SmartCardNotPresentException</see> class with a specified error message.
        /// </summary>
        /// <param name="message">A message that describes the error.</param>
        public SmartCardNotPresentException(string message):
            base(message)
        {
            this.HResult = SmartcardNotPresentExecptionHResult;
        }
    }
}
