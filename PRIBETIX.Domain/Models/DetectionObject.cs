namespace PRIBETIX.Domain.Models
{
    /// <summary>
    /// Defines main db table used by PRIBETIX.
    /// </summary>
    public class DetectionObject
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value> Id. </value>
        public uint Id { get; set; }

        /// <summary>
        /// Gets or sets the hash (MD5 or SHA256) of the file.
        /// </summary>
        /// <value> Checksum. </value>
        public string MD5 { get; set; }

        /// <summary>
        /// Gets or sets the collected status by backend.
        /// </summary>
        /// <value> Status. </value>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the object (filepath/url) found.
        /// </summary>
        /// <value> Object. </value>
        public string Object { get; set; }

        /// <summary>
        /// Gets or sets the brand/company of the file.
        /// This is relevnt only for whitelisted applications because it references
        /// the signer of the binary (or publisher).
        /// </summary>
        /// <value> Publisher. </value>
        public string Publisher { get; set; }

        /// <summary>
        /// Gets or sets the file size.
        /// </summary>
        /// <value> FileSize. </value>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the threat uuid found.
        /// </summary>
        /// <value> Detection. </value>
        public string Detection { get; set; }

        /// <summary>
        /// Gets or sets the action performed on the threat.
        /// </summary>
        /// <value> Action. </value>
        public string Action { get; set; }

        /// <summary>
        /// Gets or sets the action result.
        /// </summary>
        /// <value> CleanResult. </value>
        public string CleanResult { get; set; }

        /// <summary>
        /// Gets or sets the file type (FileSystem, Memory, Startup, etc).
        /// </summary>
        /// <value> FileType. </value>
        public string FileType { get; set; }

        /// <summary>
        /// Gets or sets the detection source gathered from Shield (RTP/AMSI/Windows Event).
        /// </summary>
        /// <value> DetectionSource. </value>
        public string DetectionSource { get; set; }
    }
}
