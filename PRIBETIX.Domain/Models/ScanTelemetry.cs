/*
 * Carries scanned, detected and clean counts from a scan as plain integers.
 */
namespace PRIBETIX.Domain.Models
{
    public class ScanTelemetry
    {
        public int ScannedCount { get; set; }
        public int DetectedCount { get; set; }
        public int CleanCount { get; set; }
    }
}
