/*
 * Cloud switches read when scan flags are built; CloudUpload has effect only alongside CloudScan.
 */
namespace PRIBETIX.SDK
{
    public class ScanOptions
    {
        public bool CloudScan { get; set; }
        public bool CloudUpload { get; set; }
    }
}
