namespace PRIBETIX.SDK
{
    /// <summary>
    /// Options for scans started through SDKManager
    /// </summary>
    public class ScanOptions
    {
        public bool CloudScan { get; set; }

        /// <summary>
        /// Only has effect when CloudScan is true; on its own it leaves the scan without cloud
        /// permissions.
        /// </summary>
        public bool CloudUpload { get; set; }
    }
}
