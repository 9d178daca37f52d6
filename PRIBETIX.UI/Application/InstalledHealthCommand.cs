/*
 * Runs a headless health check of the installed SDK and records the outcome as JSON. Run reads the
 * result path from the arguments, initializes the SDK and polls for scan readiness for up to 60
 * seconds. It writes an InstalledHealthResult from its finally block whether the check succeeded,
 * failed or threw. WriteResult accepts only paths under a fixed results directory and writes
 * through a temporary file. The returned code is 2 for a missing path, 0 for success and 1
 * otherwise.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using PRIBETIX.SDK;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.UI.Application;

internal static class InstalledHealthCommand
{
    private const string AllowedResultDirectory = @"C:\Watchdog-E2E\Results";
    /// <summary>
    /// Upper bound for the readiness poll, measured from just after the SDK version is read.
    /// </summary>
    private static readonly TimeSpan ScanReadyTimeout = TimeSpan.FromSeconds(60);

    internal static int Run(string[] args)
    {
        var resultPath = InstalledHealthArguments.GetResultPath(args);
        if (string.IsNullOrWhiteSpace(resultPath))
        {
            Logger.Error("Installed health check requires /HEALTHRESULT=<absolute path>.");
            return 2;
        }

        var result = new InstalledHealthResult();
        var sdk = SDKManager.Instance;
        try
        {
            sdk.Init();
            result.SdkInitialized = sdk.IsInitialized();
            result.SdkVersion = sdk.GetVersion().ToString();

            var readyDeadline = DateTime.UtcNow.Add(ScanReadyTimeout);
            // The do/while checks readiness at least once. At 250 ms per sleep, 60 seconds allows
            // roughly 240 checks.
            do
            {
                result.ScanReady = sdk.IsScanReady();
                if (result.ScanReady)
                {
                    break;
                }

                Thread.Sleep(250);
            }
            while (DateTime.UtcNow < readyDeadline);

            result.Succeeded = result.SdkInitialized && result.ScanReady;
            result.Message = result.Succeeded
                ? "WSDK initialized and reported scan readiness."
                : "WSDK did not report scan readiness within 60 seconds.";
        }
        catch (Exception ex)
        {
            // Succeeded stays false here, so the exit code becomes 1 and the JSON carries the
            // exception message.
            result.Message = "Installed PRIBETIX health check failed: " + ex.Message;
            Logger.Error(ex, result.Message);
        }
        finally
        {
            result.CompletedAtUtc = DateTime.UtcNow.ToString("o");
            WriteResult(resultPath, result);
            // Destroy runs only when initialization was reported, and only after the result file
            // has been written.
            if (result.SdkInitialized)
            {
                sdk.Destroy();
            }
        }

        return result.Succeeded ? 0 : 1;
    }

    private static void WriteResult(string resultPath, InstalledHealthResult result)
    {
        var fullResultPath = Path.GetFullPath(resultPath);
        var allowedRoot = Path.GetFullPath(AllowedResultDirectory) + Path.DirectorySeparatorChar;
        if (!fullResultPath.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The health result path must be inside " + AllowedResultDirectory + '.');
        }

        var parentDirectory = Path.GetDirectoryName(fullResultPath);
        if (string.IsNullOrWhiteSpace(parentDirectory))
        {
            throw new InvalidOperationException("The health result path must have a parent directory.");
        }

        Directory.CreateDirectory(parentDirectory);
        // Writing to "<path>.tmp" and then moving it over the target replaces the final file in
        // one move instead of writing it in place. An existing result is overwritten.
        var temporaryPath = fullResultPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryPath, fullResultPath, overwrite: true);
    }

    /// <summary>
    /// Serialized with the camelCase names set in the attributes. String fields start empty, so
    /// unset values are still written.
    /// </summary>
    private sealed class InstalledHealthResult
    {
        [JsonPropertyName("succeeded")]
        public bool Succeeded { get; set; }

        [JsonPropertyName("sdkInitialized")]
        public bool SdkInitialized { get; set; }

        [JsonPropertyName("scanReady")]
        public bool ScanReady { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("sdkVersion")]
        public string SdkVersion { get; set; } = string.Empty;

        [JsonPropertyName("completedAtUtc")]
        public string CompletedAtUtc { get; set; } = string.Empty;
    }
}
