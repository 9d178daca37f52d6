namespace PRIBETIX.UI.Application
{
    /// <summary>
    /// Build configuration for local E2E installers.
    /// </summary>
    internal static class BuildFlavor
    {
        /// <summary>
        /// True only for the local E2E test package.
        /// </summary>
        internal static readonly bool AllowUnsignedApplicationFiles;
    }
}
