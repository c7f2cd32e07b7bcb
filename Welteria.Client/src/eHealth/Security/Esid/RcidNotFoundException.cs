/*
 * Exception raised when a composition has no rc_id selectable for its synthesised value.
 */
using System;

namespace eHealth.Security.Esid
{
    public class RcidNotFoundException : Exception
    {
        public RcidNotFoundException() : base()
        { }
    }
}
