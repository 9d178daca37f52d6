/*
 * Progress callback for a database update, counting total, downloaded, succeeded and failed items,
 * with the current file, a percentage, an int start time and a string duration.
 */
namespace PRIBETIX.Domain.Dto;

/// <summary>
/// Dto for update progress (Progress info)
/// </summary>
public class UpdateProgressCallbackDto : BaseCallbackDto
{
    public int Status { get; set; }
    public string CurrentFile { get; set; }
    public int TotalDbCount { get; set; }
    public int DownloadedDbCount { get; set; }
    public int Percentage { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public int StartTime { get; set; }
    public string Duration { get; set; }
}
