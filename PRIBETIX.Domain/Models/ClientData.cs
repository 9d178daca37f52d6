/*
 * Holds details about the client machine, its domain membership, version and license, serialized
 * with short JSON keys. The three bool fields go through BoolConverter, so they appear as 1 or 0.
 * Remaining is nullable, so an absent count is null rather than zero.
 */
using Newtonsoft.Json;
using PRIBETIX.Shared.Helpers;

namespace PRIBETIX.Domain.Models
{
    public class ClientData
    {
        [JsonProperty("cn")]
        public string ComputerName { get; set; }

        [JsonProperty("un")]
        public string UserName { get; set; }

        [JsonProperty("cult")]
        public string Culture { get; set; }

        [JsonProperty("os")]
        public string OperatingSystem { get; set; }

        [JsonProperty("arc")]
        public string OSArchitecture { get; set; }

        /// <summary>
        /// Uses BoolConverter, like IsBeta and IsLicensed, so the JSON holds 1 or 0 rather than
        /// true or false.
        /// </summary>
        [JsonProperty("dm")]
        [JsonConverter(typeof(BoolConverter))]
        public bool IsDomainMember { get; set; }

        [JsonProperty("ds")]
        public NetJoinStatus DomainStatus { get; set; }

        [JsonProperty("dn")]
        public string DomainName { get; set; }

        [JsonProperty("v")]
        public string VersionString { get; set; }

        [JsonProperty("isB")]
        [JsonConverter(typeof(BoolConverter))]
        public bool IsBeta { get; set; }

        [JsonProperty("isL")]
        [JsonConverter(typeof(BoolConverter))]
        public bool IsLicensed { get; set; }

        [JsonProperty("rem")]
        public int? Remaining { get; set; }

        [JsonProperty("lic")]
        public string License { get; set; }
    }
}
