using System;

namespace PRIBETIX.Shared.Extensions {
    public static class ObjectExtensions {
        public static bool IsNull(this object value) => value == null;
        public static bool IsNotNull(this object value) => value != null;

        /// <summary>
        /// The exception with its type, message, stack trace and inner exceptions.
        /// </summary>
        public static string TraceDetailedInformation(this Exception exception) => exception?.ToString() ?? string.Empty;
    }
}
