/*
 * Holds the serializable outcome of a maintenance run. Property order is fixed for JSON output,
 * and the defaults describe an unexpected failure until a caller overwrites them. AddEvidence and
 * Bound cap evidence entries and free text.
 */
using System.Text.Json.Serialization;

namespace PRIBETIX.Maint;

public sealed class MaintenanceResult
{
    private const int MaxEvidence = 32;
    private const int MaxText = 512;
    [JsonPropertyOrder(1)] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyOrder(2)] public string Operation { get; set; } = string.Empty;
    [JsonPropertyOrder(3)] public int ExitCode { get; set; } = MaintenanceExitCode.UnexpectedFailure;
    [JsonPropertyOrder(4)] public string Status { get; set; } = "unexpected-failure";
    [JsonPropertyOrder(5)] public string Phase { get; set; } = "created";
    [JsonPropertyOrder(6)] public string Cause { get; set; } = string.Empty;
    [JsonPropertyOrder(7)] public string FinalState { get; set; } = string.Empty;
    [JsonPropertyOrder(8)] public bool MutationStarted { get; set; }
    [JsonPropertyOrder(9)] public bool RollbackAttempted { get; set; }
    [JsonPropertyOrder(10)] public bool RollbackSucceeded { get; set; }
    [JsonPropertyOrder(11)] public bool RebootRequired { get; set; }
    /// <summary>
    /// Set once when the object is constructed, not when it is serialized.
    /// </summary>
    [JsonPropertyOrder(12)] public string TimestampUtc { get; set; } = DateTime.UtcNow.ToString("O");
    [JsonPropertyOrder(13)] public List<string> Evidence { get; } = new();

    public static MaintenanceResult Create(MaintenanceOperation operation) => new() { Operation = operation.ToString() };
    /// <summary>
    /// Blank values are dropped, and entries beyond 32 are ignored without error.
    /// </summary>
    public void AddEvidence(string value) { if (Evidence.Count < MaxEvidence && !string.IsNullOrWhiteSpace(value)) Evidence.Add(Bound(value)); }
    public static string Bound(string value)
    {
        var bounded = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Null becomes empty and line breaks become spaces before trimming, so "a\r\nb" becomes "a
        // b". Longer text keeps only its first 512 characters.
        return bounded.Length <= MaxText ? bounded : bounded[..MaxText];
    }
}
