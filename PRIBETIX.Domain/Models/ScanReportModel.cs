/*
 * Describes a finished scan for JSON with snake_case keys set by JsonProperty: scan type, file
 * counts, detections keyed by string, and start, finish and duration held in Time.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PRIBETIX.Domain.Models
{
    public class ScanReport
    {
        [JsonProperty("time")]
        public Time Time { get; set; }
        [JsonProperty("scan_type")]
        public int ScanType { get; set; }
        [JsonProperty("total_files")]
        public int TotalFiles { get; set; }
        [JsonProperty("scanned_files")]
        public int ScannedFiles { get; set; }
        [JsonProperty("detection_count")]
        public int DetectionCount { get; set; }
        [JsonProperty("clean_count")]
        public int CleanCount { get; set; }
        [JsonProperty("detections")]
        public Dictionary<string, string> Detections { get; set; }
    }

    public class Time
    {
        [JsonProperty("start_time")]
        public long StartTime { get; set; }
        [JsonProperty("finish_time")]
        public long FinishTime { get; set; }
        [JsonProperty("duration")]
        public int Duration { get; set; }
    }

    public class ScanReportModel : ScanReport
    {
        /// <summary>
        /// Has no JsonProperty, so it serializes under its C# name, Email, beside the snake_case
        /// keys of the base class.
        /// </summary>
        public string Email { get; set; }
    }
}
