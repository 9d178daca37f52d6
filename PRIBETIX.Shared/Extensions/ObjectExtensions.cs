using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PRIBETIX.Shared.Extensions {
    public static class ObjectExtensions {
        public static bool IsNull(this object value) => value == null;
        public static bool IsNotNull(this object value) => value != null;

        /// <summary>
        /// The object's properties by their JSON names, each value as text.
        /// </summary>
        public static Dictionary<string, string> ToStringDictionary(this object value) =>
            JObject.FromObject(value).Properties().ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.Null ? null : p.Value.ToString());

        /// <summary>
        /// The exception with its type, message, stack trace and inner exceptions.
        /// </summary>
        public static string TraceDetailedInformation(this Exception exception) => exception?.ToString() ?? string.Empty;
    }
}
