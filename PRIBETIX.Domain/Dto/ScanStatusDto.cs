/*
 * Holds a scan status code plus flags for an ongoing scan and a finalized one.
 */
namespace PRIBETIX.Domain.Dto;

public class ScanStatusDto
{
    public int Status { get; set; }
    public bool IsThereOngoingScan { get; set; }
    public bool IsScanFinalized { get; set; }
}
