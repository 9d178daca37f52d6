using Newtonsoft.Json;

namespace PRIBETIX.Domain.Models
{
    /// <summary>
    /// Defines a Cloud object which maps all URLs and Json fields on cloud.
    /// </summary>
    public class Cloud
    {
        // fields on json are mapped using JsonProperty infos on cloud json config

        /// <summary>
        /// Gets or sets the base URL for server API config call.
        /// </summary>
        /// <value> ConfigUrl. </value>
        [JsonProperty("su")]
        public string ConfigURL { get; set; }

        /// <summary>
        /// Gets or sets the base URL for cloud-side APIs.
        /// </summary>
        /// <value> FrontEndBaseUrl. </value>
        [JsonProperty("feu")]
        public string FrontEndBaseURL { get; set; }

        /// <summary>
        /// Gets or sets the URL for file upload.
        /// </summary>
        /// <value> FileUploadUrl. </value>
        [JsonProperty("fuu")]
        public string FileUploadURL { get; set; }

        /// <summary>
        /// Gets or sets the URL for false-positive reporting.
        /// </summary>
        /// <value> FalsePositiveBaseUrl. </value>
        [JsonProperty("fpu")]
        public string FalsePositiveBaseURL { get; set; }

        /// <summary>
        /// Gets or sets the base URL for license server API.
        /// </summary>
        /// <value> LicenseManagerUrl. </value>
        [JsonProperty("lmu")]
        public string LicenceManagerURL { get; set; }

        /// <summary>
        /// Gets or sets the maximum allowed HTTP request per consumer.
        /// </summary>
        /// <value> MaxHashRequestPerConsumer. </value>
        [JsonProperty("mhrpc")]
        public int MaxHashRequestPerConsumer { get; set; }

        /// <summary>
        /// Gets or sets the maximum allowed file upload size (in MB).
        /// </summary>
        /// <value> MaxFileSizeLimit. </value>
        [JsonProperty("msl")]
        public string MaxFileSizeLimit { get; set; }

        /// <summary>
        /// Gets or sets the maximum allowed concurrent file upload.
        /// </summary>
        /// <value> MaxConcurrentUpload.</value>
        [JsonProperty("mcu")]
        public int MaxConcurrentUpload { get; set; }

        /// <summary>
        /// Gets or sets the URL for sending generic stats.
        /// </summary>
        /// <value> GenericStatsUrl. </value>
        [JsonProperty("stats")]
        public string GenericStatsURL { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is allowed crash report.
        /// </summary>
        /// <value> IsAllowedErrorReport. </value>
        [JsonProperty("er")]
        public bool IsAllowedErrorReport { get; set; }

        /// <summary>
        /// Gets or sets the URL for crash report.
        /// </summary>
        /// <value> ErrorReportUrl. </value>
        [JsonProperty("eru")]
        public string ErrorReportURL { get; set; }

        /// <summary>
        /// Gets or sets the cloud-side config pull interval (in minutes).
        /// </summary>
        /// <value> ConfigPullInterval. </value>
        [JsonProperty("si")]
        public int ConfigPullInterval { get; set; }

        /// <summary>
        /// Gets or sets the URL for connection check.
        /// </summary>
        /// <value> ConnectionCheckUrl. </value>
        [JsonProperty("ccu")]
        public string ConnectionCheckURL { get; set; }

        /// <summary>
        /// Gets or sets the length (in days) of the default trial period.
        /// </summary>
        /// <value> DefaultTrialPeriod. </value>
        [JsonProperty("dtp")]
        public int DefaultTrialPeriod { get; set; }

        /// <summary>
        /// Gets or sets the URL to report problems.
        /// </summary>
        /// <value> ReportBugUrl. </value>
        [JsonProperty("fbu")]
        public string SupportURL { get; set; }

        /// <summary>
        /// Gets or sets the base URL to balance update download.
        /// </summary>
        /// <value> UpdateServerBaseUrl. </value>
        [JsonProperty("usbu")]
        public string UpdateServerBaseURL { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether debug mode is on.
        /// </summary>
        /// <value> DebugMode. </value>
        [JsonProperty("dm")]
        public bool DebugMode { get; set; }
    }

    /// <summary>
    /// Defines a License object which maps all fields relevant for licensing.
    /// </summary>
    public class License
    {
        /// <summary>
        /// Gets or sets the license check interval.
        /// </summary>
        /// <value> LicenseCheckInterval. </value>
        [JsonProperty("lci")]
        public int LicenseCheckInterval { get; set; }

        /// <summary>
        /// Gets or sets the license check interval on buy.
        /// </summary>
        /// <value> LicenseCheckIntervalOnBuy. </value>
        [JsonProperty("lci_buy")]
        public int LicenseCheckIntervalOnBuy { get; set; }

        /// <summary>
        /// Gets or sets the license remaining intervals.
        /// </summary>
        /// <value> LicenseRemainingIntervals. </value>
        [JsonProperty("lcri")]
        public int[] LicenseRemainingIntervals { get; set; }
    }
}
