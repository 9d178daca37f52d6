namespace PRIBETIX.Shared.Extensions {
    public static class StringExtensions {
        public static bool IsNullOrEmpty(string value) => string.IsNullOrEmpty(value);
        public static bool IsNotNullOrEmpty(string value) => !string.IsNullOrEmpty(value);
        public static bool IsNotNullOrWhiteSpace(this string value) => !string.IsNullOrWhiteSpace(value);
    }
}
