/*
 * Either hands the process to the native SDK child mode or runs a maintenance operation and turns
 * its result into the exit code. Run parses the arguments, builds the platform through the
 * supplied factory, executes the operation, and writes a JSON report through the supplied writer
 * when the report path is allowed. The factory and writer parameters let callers replace the
 * Windows platform and the file output.
 */
using System.Text.Json;

namespace PRIBETIX.Maint;

/// <summary>Maintenance executable exit policy.</summary>
public static class Program
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private const int MaxReportBytes = 64 * 1024;
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static int Main(string[] args) => args.Length > 0 && args[0] == NativeWsdkChild.Switch ? NativeWsdkChild.Run(args) : Run(args, options => new WindowsMaintenancePlatform(options), WriteReport);

    /// <summary>
    /// Parses, executes, persists, and translates a result into the stable exit code.
    /// </summary>
    public static int Run(string[] args, Func<CommandLineOptions, IMaintenancePlatform> platformFactory, Action<string, MaintenanceResult> reportWriter)
    {
        if (!CommandLineOptions.TryParse(args, out var options, out var error))
        {
            var result = new MaintenanceResult { Operation = "Invalid", ExitCode = MaintenanceExitCode.InvalidArguments, Status = "invalid-arguments", Phase = "parse", Cause = MaintenanceResult.Bound(error), FinalState = "not-evaluated" };
            // The report path is taken from the raw arguments because parsing failed and options
            // holds nothing usable.
            TryWrite(CommandLineOptions.FindReportArgument(args), result, reportWriter);
            return result.ExitCode;
        }
        MaintenanceResult outcome;
        // The platform is disposed even when Execute throws, and any exception from the factory or
        // from Execute is recorded as UnexpectedFailure with phase startup.
        try { using var platform = platformFactory(options); outcome = new MaintenanceService(platform).Execute(options.Operation, options.RequireSignedWorker, !options.DeferProductStart); }
        catch (Exception ex) { outcome = MaintenanceResult.Create(options.Operation); outcome.ExitCode = MaintenanceExitCode.UnexpectedFailure; outcome.Status = "unexpected-failure"; outcome.Phase = "startup"; outcome.Cause = MaintenanceResult.Bound(ex.Message); outcome.FinalState = "not-evaluated"; }
        TryWrite(options.ReportFile, outcome, reportWriter);
        return outcome.ExitCode;
    }
    private static void TryWrite(string? path, MaintenanceResult result, Action<string, MaintenanceResult> writer)
    {
        if (string.IsNullOrWhiteSpace(path) || !CommandLineOptions.IsAllowedReport(path)) return;
        try { writer(path, result); }
        catch
        {
            // A report is a diagnostic aid. Writing it must never turn a known exit
            // code into generic failure.
        }
    }
    private static void WriteReport(string path, MaintenanceResult result)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(result, JsonOptions);
        // An oversized report drops all evidence, replaces it with one note, and is serialized
        // again.
        if (json.Length > MaxReportBytes)
        {
            result.Evidence.Clear();
            result.AddEvidence("Evidence omitted because the support report exceeded its size bound.");
            json = JsonSerializer.SerializeToUtf8Bytes(result, JsonOptions);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Report path has no parent directory."));
        // Writing to a .tmp sibling and then moving it over the target leaves any partial write in
        // the temporary file instead of at the report path.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, json);
        File.Move(temp, path, true);
    }
}
