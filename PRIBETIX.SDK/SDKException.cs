/*
 * Exception for SDK failures, derived from SEHException so handlers that catch SEHException also
 * catch it; each constructor passes its arguments on to the base.
 */
using System;
using System.Runtime.InteropServices;

namespace PRIBETIX.SDK
{
    public class SDKException : SEHException
    {
        public SDKException()
        {
        }

        public SDKException(string message)
            : base(message)
        {
        }

        public SDKException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
