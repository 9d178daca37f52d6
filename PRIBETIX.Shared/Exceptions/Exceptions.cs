using System;

namespace PRIBETIX.Shared.Exceptions {
    /// <summary>
    /// An application file failed its signature check.
    /// </summary>
    public class DllIntegrityException : Exception {
        public DllIntegrityException(string message) : base(message) { }
    }

    /// <summary>
    /// The engine's client id is not stored.
    /// </summary>
    public class MissingCUIDException : Exception {
        public MissingCUIDException(string message) : base(message) { }
    }

    /// <summary>
    /// An error raised in the page, carrying the page's stack trace.
    /// </summary>
    public class ScriptException : Exception {
        private readonly string _stackTrace;

        public ScriptException(string message, string stackTrace) : base(message) {
            _stackTrace = stackTrace;
        }

        public override string StackTrace => _stackTrace;
    }
}
