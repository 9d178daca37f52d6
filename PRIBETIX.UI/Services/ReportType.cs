/*
 * Kinds of report, with Unknown as the default zero value.
 */
namespace PRIBETIX.UI.Services
{
    public enum ReportType
    {
        Unknown,
        InstallationReport,
        ScanReport,
        UninstallationReport,
        RealtimeDetection
    }
}
