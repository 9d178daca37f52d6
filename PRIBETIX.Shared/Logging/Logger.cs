using System;
using System.IO;
using System.Threading;

namespace PRIBETIX.Shared.Logging {
    /// <summary>
    /// Process-wide file logger. Lines are written to the file given to Initialize; before that,
    /// and on any write failure, a line is dropped. Debug lines are written in debug mode only.
    /// </summary>
    public static class Logger {
        private static readonly object _lock = new();
        private static string _logFilePath;
        private static bool _debugMode;
        [ThreadStatic] private static bool _sendingBackgroundError;

        /// <summary>
        /// Raised by Fatal, after the line is written.
        /// </summary>
        public static event EventHandler<FatalErrorArgs> FatalOccurred;

        /// <summary>
        /// Set by the window: sends the fatal errors of background threads.
        /// </summary>
        public static Action<Exception, string> BackgroundErrorSender { get; set; }

        public static void Initialize(string logFilePath, bool debugMode) {
            Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
            _logFilePath = logFilePath;
            _debugMode = debugMode;
        }

        /// <summary>
        /// Deletes the log file left by earlier runs.
        /// </summary>
        public static void CleanLogs(string logFilePath) {
            try {
                if (File.Exists(logFilePath)) File.Delete(logFilePath);
            } catch (Exception) {
            }
        }

        public static void Debug(string message, params object[] args) {
            if (_debugMode) Write("DEBUG", null, message, args);
        }

        public static void Debug(Exception ex, string message, params object[] args) {
            if (_debugMode) Write("DEBUG", ex, message, args);
        }

        public static void Info(string message, params object[] args) => Write("INFO", null, message, args);

        public static void Warn(string message, params object[] args) => Write("WARN", null, message, args);

        public static void Warn(Exception ex, string message, params object[] args) => Write("WARN", ex, message, args);

        public static void Error(string message, params object[] args) => Write("ERROR", null, message, args);

        public static void Error(Exception ex, string message, params object[] args) => Write("ERROR", ex, message, args);

        /// <summary>
        /// Raises FatalOccurred; on a background thread, where the window cannot be asked, the error
        /// goes to BackgroundErrorSender instead where one is set (once: not for a fatal error that
        /// sending raises).
        /// </summary>
        public static void Fatal(Exception ex, string message, params object[] args) {
            var text = Write("FATAL", ex, message, args);
            if (BackgroundErrorSender == null || !Thread.CurrentThread.IsBackground) {
                FatalOccurred?.Invoke(null, new FatalErrorArgs(text, ex));
                return;
            }
            if (_sendingBackgroundError) return;
            try {
                _sendingBackgroundError = true;
                BackgroundErrorSender(ex, text);
            } finally {
                _sendingBackgroundError = false;
            }
        }

        private static string Write(string level, Exception ex, string message, object[] args) {
            var text = args == null || args.Length == 0 ? message : string.Format(message, args);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{Environment.CurrentManagedThreadId}] {text}";
            if (ex != null) line += Environment.NewLine + ex;
            lock (_lock) {
                if (_logFilePath == null) return text;
                try {
                    File.AppendAllText(_logFilePath, line + Environment.NewLine);
                } catch (Exception) {
                }
            }
            return text;
        }
    }
}
