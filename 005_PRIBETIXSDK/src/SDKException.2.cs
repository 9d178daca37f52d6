using System;
using System.Runtime.InteropServices;

namespace PRIBETIX.SDK
{
    /// <summary>
    /// Derives from SEHException, so a catch for SEHException around native calls also catches
    /// errors raised by this wrapper.
    /// </summary>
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
