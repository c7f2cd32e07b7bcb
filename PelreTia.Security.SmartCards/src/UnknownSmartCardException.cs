using System;
using PelreTia.Security.SmartCards.Internals;

namespace PelreTia.Security.SmartCards
{
    [Serializable]
    public sealed class UnknownSmartCardException : Exception
    {
        internal UnknownSmartCardException(string message) : base(message)
        {
            HResult = unchecked((int)Constants.InternalErrorCodes.UnknownSmartCard);
        }
    }
}
