/*
 * Support request sent as JSON with short keys: the user's form fields plus product name, version,
 * partner id, license key and status, remaining count, operating system and realtime protection
 * state.
 */
using Newtonsoft.Json;

namespace PRIBETIX.Domain.Models
{
    public class SupportFormData
    {
        [JsonProperty("e")]
        public string Email { get; set; }
        [JsonProperty("un")]
        public string Name { get; set; }
        [JsonProperty("up")]
        public string Phone { get; set; }
        [JsonProperty("afn")]
        public string Attachment { get; set; }
        [JsonProperty("m")]
        public string Message { get; set; }
        [JsonProperty("pn")]
        public string ProductName { get; set; }
        [JsonProperty("vs")]
        public string VersionString { get; set; }
        [JsonProperty("pi")]
        public int PartnerId { get; set; }
        [JsonProperty("il")]
        public bool IsLicensed { get; set; }
        [JsonProperty("lic")]
        public string LicenseKey { get; set; }
        /// <summary>
        /// Typed as a string, unlike the enum-typed Status of LicenseInfo, so it serializes as
        /// plain text.
        /// </summary>
        [JsonProperty("ls")]
        public string LicenseStatus { get; set; }
        [JsonProperty("rem")]
        public int Remaining { get; set; }
        [JsonProperty("os")]
        public string OperatingSystem { get; set; }
        [JsonProperty("isrt")]
        public bool IsRealTimeActivated { get; set; }
    }
}
