using System;

namespace PRIBETIX.Shared.Extensions {
    public static class StringExtensions {
        public static bool IsNullOrEmpty(string value) => string.IsNullOrEmpty(value);
        public static bool IsNotNullOrEmpty(string value) => !string.IsNullOrEmpty(value);
        public static bool IsNotNullOrWhiteSpace(this string value) => !string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// How long ago a time stored as ticks was, in whole days: "Today", "Yesterday" or "3 days ago",
        /// with the days in digit; "Never" (digit -1) for no time. Ticks out of range throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string TimeAgo(this string ticks, out int digit) {
            digit = -1;
            if (!long.TryParse(ticks, out var value)) return "Never";
            digit = (DateTime.Today - new DateTime(value).Date).Days;
            return digit switch { 0 => "Today", 1 => "Yesterday", _ => $"{digit} days ago" };
        }
    }
}
