/*
 * Wraps failures to parse the eHtalk message XML, keeping the parser's exception as the inner
 * cause.
 */
using System;

namespace eHealth.Security.Esid
{
    public class UnableToLoadEhtalkMessageXmlDataException : Exception
    {
        public UnableToLoadEhtalkMessageXmlDataException(string message, Exception innerErr) : base(message, innerErr)
        {}
    }
}
