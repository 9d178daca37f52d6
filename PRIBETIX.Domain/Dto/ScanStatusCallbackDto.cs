/*
 * Progress callback for a running scan, with total, scanned, clean and detected counts, a
 * percentage, the current file, and an int start time beside a string duration.
 */
namespace PRIBETIX.Domain.Dto;

/// <summary>
/// Dto for scan status (Progress info)
/// </summary>
public class ScanStatusCallbackDto : BaseCallbackDto
{
    public int Status { get; set; }
    public string CurrentFile { get; set; }
    public int TotalCount { get; set; }
    public int ScannedCount { get; set; }
    public int Percentage { get; set; }
    public int CleanCount { get; set; }
    public int DetectedCount { get; set; }
    public int StartTime { get; set; }
    public string Duration { get; set; }
}
