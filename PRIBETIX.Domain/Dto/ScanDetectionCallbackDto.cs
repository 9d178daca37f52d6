/*
 * Callback payload for one detected file: its path, detection name, MD5 hash and default action
 * code.
 */
namespace PRIBETIX.Domain.Dto;

/// <summary>
/// Dto for single detection
/// </summary>
public class ScanDetectionCallbackDto : BaseCallbackDto
{
    public string Path { get; set; }
    public string Detection { get; set; }
    public string Md5 { get; set; }
    public int DefaultAction { get; set; }
}
