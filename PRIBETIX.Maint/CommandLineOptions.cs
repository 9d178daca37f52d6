/*
 * Parses and validates the maintenance worker's command line into a CommandLineOptions whose
 * setters are private, so only TryParse fills it. Value-less flags are handled first; every other
 * argument must be a --name followed by a non-blank value, and each name may appear once. After
 * the loop, the operation, directories, report and cancellation paths, ids and package version are
 * checked against fixed roots and values. The first failure sets error and returns false. IsUnder
 * is the shared containment test behind every path check.
 */
namespace PRIBETIX.Maint;

public sealed class CommandLineOptions
{
    public MaintenanceOperation Operation { get; private set; }
    public string InstallDirectory { get; private set; } = string.Empty;
    public string RollbackDirectory { get; private set; } = string.Empty;
    public string? PreStagedDirectory { get; private set; }
    public string? ReportFile { get; private set; }
    public string? CancellationFile { get; private set; }
    public int ProductId { get; private set; }
    public int PartnerId { get; private set; }
    public string PackageVersion { get; private set; } = string.Empty;
    public bool AllowUnsignedTestPackage { get; private set; }
    public bool DeferProductStart { get; private set; }
    /// <summary>
    /// True whenever AllowUnsignedTestPackage is false, and TryParse has no branch that sets that
    /// flag.
    /// </summary>
    public bool RequireSignedWorker => !AllowUnsignedTestPackage;

    public static bool TryParse(string[] args, out CommandLineOptions options, out string error)
    {
        options = new CommandLineOptions();
        error = string.Empty;
        if (args is null) return Fail("Arguments are required.", out error);
        string? operation = null;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var name = args[i];
            if (string.Equals(name, "--allow-unsigned-local-test", StringComparison.OrdinalIgnoreCase))
            {
                if (!seen.Add(name)) return Fail("Duplicate argument: " + name, out error);
                // This flag fails parsing on every use, first or repeated.
                return Fail("Unsigned test mode is not available in this build.", out error);
            }

            if (string.Equals(name, "--defer-product-start", StringComparison.OrdinalIgnoreCase))
            {
                if (!seen.Add(name)) return Fail("Duplicate argument: " + name, out error);
                options.DeferProductStart = true;
                continue;
            }

            // Rejects, in order, a token without the -- prefix, a name with no following token and
            // a repeated name; seen.Add runs only when the first two tests pass. For example, a
            // lone --operation fails because i + 1 equals args.Length.
            if (!name.StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length || !seen.Add(name)) return Fail("Invalid or duplicate argument: " + name, out error);
            // Pre-increment consumes the value, so the loop resumes at the next name.
            var value = args[++i];
            if (string.IsNullOrWhiteSpace(value)) return Fail("Missing value for " + name, out error);
            // seen already matches names case-insensitively, and lowercasing here lets
            // --Install-Dir reach the same case.
            switch (name.ToLowerInvariant())
            {
                case "--operation": operation = value; break;
                case "--install-dir": options.InstallDirectory = FullPath(value); break;
                case "--rollback-dir": options.RollbackDirectory = FullPath(value); break;
                case "--pre-staged-dir": options.PreStagedDirectory = FullPath(value); break;
                case "--report-file": options.ReportFile = FullPath(value); break;
                case "--cancellation-file": options.CancellationFile = FullPath(value); break;
                case "--product-id":
                    if (!int.TryParse(value, out var productId)) return Fail("Invalid product id.", out error);
                    options.ProductId = productId;
                    break;
                case "--partner-id":
                    if (!int.TryParse(value, out var partnerId)) return Fail("Invalid partner id.", out error);
                    options.PartnerId = partnerId;
                    break;
                case "--package-version": options.PackageVersion = value.Trim(); break;
                default: return Fail("Unsupported argument: " + name, out error);
            }
        }

        // These checks run only after every argument is read, so a missing --operation fails here
        // as unsupported and a missing --install-dir fails as an empty, non-absolute path.
        if (!TryOperation(operation, out var parsedOperation)) return Fail("Unsupported maintenance operation.", out error);
        options.Operation = parsedOperation;
        if (!Path.IsPathFullyQualified(options.InstallDirectory) || !Directory.Exists(options.InstallDirectory)) return Fail("The install directory must be an existing absolute path.", out error);
        // An absent --rollback-dir leaves an empty string, which IsUnder rejects, so this argument
        // is required in effect.
        if (!IsUnder(options.RollbackDirectory, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Watchdog", "PRIBETIX", "Maintenance"))) return Fail("The rollback directory is outside the PRIBETIX maintenance root.", out error);
        if (options.PreStagedDirectory is not null && !IsUnder(options.PreStagedDirectory, Path.GetTempPath())) return Fail("The pre-staged directory is outside the installer temporary root.", out error);
        if (options.ReportFile is not null && !IsAllowedReport(options.ReportFile)) return Fail("The report path is outside an allowed maintenance report root.", out error);
        if (options.CancellationFile is not null && !IsAllowedTransient(options.CancellationFile)) return Fail("The cancellation path is outside an allowed transient root.", out error);
        if (options.ProductId != MaintenanceManifest.ProductId || options.PartnerId <= 0) return Fail("Product or partner identity is invalid.", out error);
        // The value was trimmed on parse, so surrounding spaces pass but any other variant fails;
        // the or-expression returns true only on an exact match.
        return string.Equals(options.PackageVersion, "1.9.52", StringComparison.Ordinal) || Fail("Package version does not match the worker manifest.", out error);
    }

    /// <summary>
    /// Scans the raw arguments for the first --report-file and returns its full path without
    /// TryParse's root checks. A malformed path that makes GetFullPath throw yields null.
    /// </summary>
    public static string? FindReportArgument(string[]? args)
    {
        if (args is null) return null;
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (!string.Equals(args[i], "--report-file", StringComparison.OrdinalIgnoreCase)) continue;
            try { return FullPath(args[i + 1]); }
            catch { return null; }
        }
        return null;
    }

    private static bool TryOperation(string? value, out MaintenanceOperation operation)
    {
        // Unknown names and a null operation map to -1, and the result then rests on what
        // Enum.IsDefined reports for the chosen value.
        operation = value?.ToLowerInvariant() switch
        {
            "install-sdk" => MaintenanceOperation.InstallSdk,
            "finalize-install" => MaintenanceOperation.FinalizeInstall,
            "uninstall-sdk" => MaintenanceOperation.UninstallSdk,
            "diagnose" => MaintenanceOperation.Diagnose,
            "repair" => MaintenanceOperation.Repair,
            _ => (MaintenanceOperation)(-1)
        };
        return Enum.IsDefined(operation);
    }
    /// <summary>
    /// Trims whitespace first and then surrounding double quotes, so ' "C:\x" ' becomes C:\x;
    /// relative values resolve against the current directory.
    /// </summary>
    private static string FullPath(string value) => Path.GetFullPath(value.Trim().Trim('"'));
    /// <summary>
    /// Reports may sit under the application-data Watchdog\PRIBETIX folder, a wider root than the
    /// rollback check uses, or under the temp root.
    /// </summary>
    internal static bool IsAllowedReport(string path) => IsUnder(path, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Watchdog", "PRIBETIX")) || IsAllowedTransient(path);
    private static bool IsAllowedTransient(string path) => IsUnder(path, Path.GetTempPath());
    internal static bool IsUnder(string? path, string? root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
        var absolutePath = Path.GetFullPath(path);
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Appending the separator makes the root a strict prefix: with root C:\Temp, C:\Temp\a
        // passes, while C:\TempX\a and C:\Temp itself fail. GetFullPath collapses segments first,
        // so C:\Temp\..\Windows becomes C:\Windows and fails.
        return absolutePath.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    private static bool Fail(string message, out string error) { error = message; return false; }
}
