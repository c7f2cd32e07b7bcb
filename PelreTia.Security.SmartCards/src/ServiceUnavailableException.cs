/*
 * Defines the exception for a smart card service that is unavailable. Each of its three
 * constructors sets the same HResult from an internal error code, so callers can recognise it by
 * HResult as well as by type.
 */
using System;
using PelreTia.Security.SmartCards.Internals;

namespace PelreTia.Security.SmartCards
{
    [Serializable]
    public sealed class ServiceUnavailableException : Exception
    {
        const int ServiceUnavailableExceptionHResult = unchecked((int)Constants.InternalErrorCodes.SmartCardManagerServiceUnavialable);

        internal ServiceUnavailableException() : this("Smart Card service is not available or not started. Please, check a service status in Windows Services console.")
        {
            HResult = ServiceUnavailableExceptionHResult;
        }

        internal ServiceUnavailableException(string message) : base(message)
        {
            HResult = ServiceUnavailableExceptionHResult;
        }

        /// <summary>
        /// Keeps the underlying failure as the inner exception while still stamping the
        /// service-unavailable HResult.
        /// </summary>
        internal ServiceUnavailableException(string message, Exception innerException)
            : base(message, innerException)
        {
            HResult = ServiceUnavailableExceptionHResult;
        }
    }
}
