/*
 * Wraps any failure while canonicalizing and hashing a composition node.
 */
using System;

namespace eHealth.Security.Esid
{
    public class ComputeHashException : Exception
    {
        public ComputeHashException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
