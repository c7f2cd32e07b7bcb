/*
 * Defines an internal exception for a stopped smart card service. The parameterless constructor
 * supplies a default message and chains to the constructor that sets the HResult.
 */
using System;
using PelreTia.Security.SmartCards.Internals;

namespace PelreTia.Security.SmartCards
{
    [Serializable]
    sealed class ServiceStoppedException : Exception
    {
        const int ServiceStoppedExceptionHResult = unchecked((int)Constants.InternalErrorCodes.SmartCardManagerServiceStopped);

        internal ServiceStoppedException() : this("Smart Card service is stoppped.")
        {
        }

        internal ServiceStoppedException(string message) : base(message)
        {
            HResult = ServiceStoppedExceptionHResult;
        }
    }
}
