/*
 * Carries the cloud flags that SDKManager's scan methods turn into engine bits.
 */
namespace PRIBETIX.SDK.Interface
{
    public class ScanOptions
    {
        public bool CloudScan { get; set; }
        /// <summary>
        /// Has no effect unless CloudScan is also true.
        /// </summary>
        public bool CloudUpload { get; set; }

        public ScanOptions()
        {
        }
    }
}
