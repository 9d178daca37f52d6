/*
 * Event data for a fatal error: a custom message and the exception, both set once in the
 * constructor.
 */
using System;

namespace PRIBETIX.Shared.Logging {
    public class FatalErrorArgs : EventArgs {
        public FatalErrorArgs(string customMessage, Exception exception) {
            CustomMessage = customMessage;
            Exception = exception;
        }

        public string CustomMessage { get; }
        public Exception Exception { get; }
    }
}
