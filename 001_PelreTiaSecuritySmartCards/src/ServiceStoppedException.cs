using System;

namespace PelreTia.Security.SmartCards
{
    [Serializable]
    sealed class ServiceStoppedException : Exception
    {
        /// <summary>
        /// Fixed HResult lets callers tell this failure apart from other exceptions without
        /// checking the type.
        /// </summary>
        const int ServiceStoppedExceptionHResult = unchecked((int)0xE8002008);

        internal ServiceStoppedException() : this("Smart Card service is stoppped.")
        {
        }

        internal ServiceStoppedException(string message) : base(message)
        {
            HResult = ServiceStoppedExceptionHResult;
        }
    }
}
