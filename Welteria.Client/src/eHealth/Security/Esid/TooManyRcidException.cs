/*
 * Exception raised when a composition matches more than one rc_id.
 */
using System;

namespace eHealth.Security.Esid
{
    public class TooManyRcidException : Exception
    {
        public TooManyRcidException() : base()
        { }
    }
}
