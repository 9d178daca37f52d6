/*
 * Holds the dot as one shared string constant.
 */
namespace PRIBETIX.Shared.Helpers {
    public static class Delimiter {
        public const string DOT = ".";
    }
}
