/*
 * One scan report row: file name, numeric report time, report type and result text.
 */
namespace PRIBETIX.Domain.Dto;

public class ScanReportRowDto
{
    public string FileName { get; set; }
    public long ReportTime { get; set; }
    public string ReportType { get; set; }
    public string ScanResult { get; set; }
}
