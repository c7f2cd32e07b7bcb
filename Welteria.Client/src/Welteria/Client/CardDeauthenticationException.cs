/*
 * Exception for a failed smart card deauthentication; it keeps the integer result code in
 * ResultCode and puts the same code into the message text.
 */
using System;

namespace Welteria.Client
{
    /// <summary>
    /// Represents a failed smart card deauthentication.
    /// </summary>
    internal class CardDeauthenticationException: Exception
    {
        internal int ResultCode { get; private set; }
        internal CardDeauthenticationException(int mdProxyResultCode): base(String.Format("Smart card deauthentication failed with error code {0}.", mdProxyResultCode))
        {
            this.ResultCode = mdProxyResultCode;
        }
    }
}
