namespace PRIBETIX.Domain.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Defines the Update model.
    /// </summary>
    public class Update
    {
        /// <summary>
        /// Gets or sets a value indicating whether the update is forced.
        /// </summary>
        /// <value>
        ///   <c>true</c> [will force]; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty("fUp")]
        public bool IsForced { get; set; }

        /// <summary>
        /// Gets or sets the new version.
        /// </summary>
        /// <value> LatestVersion. </value>
        [JsonProperty("lVer")]
        public string LatestVersion { get; set; }

        /// <summary>
        /// Gets or sets the Setup Build URL.
        /// </summary>
        /// <value> SetupUrl. </value>
        [JsonProperty("sUrl")]
        public string SetupURL { get; set; }

        /// <summary>
        /// Gets or sets the Setup MD5 hash.
        /// </summary>
        /// <value> SetupMd5. </value>
        [JsonProperty("sTk")]
        public string SetupMD5 { get; set; }

        /// <summary>
        /// Gets or sets additional parameters for install options.
        /// </summary>
        /// <value> InstallParameters. </value>
        [JsonProperty("iPrm")]
        public string Params { get; set; }
    }
}
