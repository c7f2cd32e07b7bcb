/*
 * Exception raised when an eHtalk message yields no all_compositions element to hash.
 */
using System;

namespace eHealth.Security.Esid
{
    public class AllCompositionsElementNotFoundException : Exception
    {
        public AllCompositionsElementNotFoundException()
            : base()
        { }
    }
}
