using System.Text.Json;
using System.Runtime.Versioning;

namespace PRIBETIX.Maint;

public static class Program
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private const int MaxReportBytes = 65536;

    [SupportedOSPlatform("windows")]
    public static int Main(string[] args) => Run(args, options => new WindowsMaintenancePlatform(options), WriteReport);

    public static int Run(
        string[] args,
        Func<CommandLineOptions, IMaintenancePlatform> platformFactory,
        Action<string, MaintenanceResult> reportWriter
    )
    {
        if (!CommandLineOptions.TryParse(args, out var options, out var parseError))
        {
            var invalid = new MaintenanceResult
            {
                Operation = "Invalid",
                ExitCode = 20,
                Status = "invalid-arguments",
                Phase = "parse",
                Cause = MaintenanceResult.Bound(parseError),
                FinalState = "not-evaluated",
            };
            // On a parse failure there are no options, so the report path is found directly in the
            // raw arguments to still record the invalid-arguments result.
            TryWrite(CommandLineOptions.FindReportArgument(args), invalid, reportWriter);
            return invalid.ExitCode;
        }

        MaintenanceResult result;
        try
        {
            using var platform = platformFactory(options);
            // Restart is on unless the product start was deferred.
            result = new MaintenanceService(platform).Execute(options.Operation, options.RequireSignedWorker, !options.DeferProductStart);
        }
        catch (Exception ex)
        {
            result = MaintenanceResult.Create(options.Operation);
            result.ExitCode = 23;
            result.Status = "unexpected-failure";
            result.Phase = "startup";
            result.Cause = MaintenanceResult.Bound(ex.Message);
            result.FinalState = "not-evaluated";
        }
        // The report is written after the platform has been disposed, so disposal failures land in
        // the result as exit code 23.
        TryWrite(options.ReportFile, result, reportWriter);
        return result.ExitCode;
    }

    private static void TryWrite(string? path, MaintenanceResult result, Action<string, MaintenanceResult> writer)
    {
        // Empty or disallowed report paths are skipped silently; the exit code is still returned.
        if (string.IsNullOrWhiteSpace(path) || !CommandLineOptions.IsAllowedReport(path))
        {
            return;
        }
        try
        {
            writer(path, result);
        }
        catch
        {
            // Reporting is never a substitute for or replacement for the helper exit code.
        }
    }

    private static void WriteReport(string path, MaintenanceResult result)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(result, JsonOptions);
        // Oversized reports drop all evidence and keep one marker entry, then serialize again, so
        // the size check is applied only once.
        if (json.Length > MaxReportBytes)
        {
            result.Evidence.Clear();
            result.AddEvidence("Evidence omitted because the support report exceeded its size bound.");
            json = JsonSerializer.SerializeToUtf8Bytes(result, JsonOptions);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Report path has no parent directory."));
        // Writing to a sibling temporary file and then moving it over the target means a reader
        // never sees a half-written report; a failure before the move leaves the previous report
        // in place.
        var temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, json);
        File.Move(temporaryPath, path, overwrite: true);
    }
}
