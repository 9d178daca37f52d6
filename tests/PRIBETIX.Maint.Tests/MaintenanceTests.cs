/*
 * Tests the maintenance worker in three ways: Program.Main's exit codes and report text,
 * CommandLineOptions.TryParse's refusal of bad arguments, and the order of steps that Program.Run
 * calls on a fake platform recording each call. Args builds a valid list of name-value pairs that
 * each test changes.
 */
namespace PRIBETIX.Maint.Tests;

public class MaintenanceTests
{
    /// <summary>
    /// The default report path, in a shared temporary subfolder.
    /// </summary>
    private static readonly string Report = Path.Combine(Path.GetTempPath(), "pribetix-maint-tests", "report.json");

    /// <summary>Valid worker arguments with some changed or added (a name not yet present is added).</summary>
    private static string[] Args(params string[] changes)
    {
        var map = new Dictionary<string, string>
        {
            ["--operation"] = "diagnose", ["--install-dir"] = Path.GetTempPath(), ["--report-file"] = Report,
            ["--rollback-dir"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Watchdog", "PRIBETIX", "Maintenance", "rollback"),
            ["--product-id"] = "3", ["--partner-id"] = "7", ["--package-version"] = "1.9.52"
        };
        // Changes are read in pairs, so a trailing odd item is ignored. For example,
        // Args("--operation", "repair", "--x") replaces the operation and drops "--x".
        for (var i = 0; i + 1 < changes.Length; i += 2) map[changes[i]] = changes[i + 1];
        // The map is flattened to name, value, name, value, as the parser reads them.
        return map.SelectMany(p => new[] { p.Key, p.Value }).ToArray();
    }

    /// <summary>
    /// Runs the real Main against the temp folder as install folder: diagnose ends in 22 with a
    /// signature failure, and an unknown operation ends in 20. Each case writes its report to its
    /// own fresh folder.
    /// </summary>
    [Theory]
    [InlineData("diagnose", 22, "Signature validation failed")]
    [InlineData("format", 20, "Unsupported maintenance operation.")]
    public void EndsWithItsExitCodeAndReport(string operation, int exitCode, string cause)
    {
        string folder = Directory.CreateTempSubdirectory("pribetix-maint-").FullName;
        Assert.Equal(exitCode, Program.Main(Args("--operation", operation, "--report-file", Path.Combine(folder, "report.json"))));
        Assert.Contains(cause, File.ReadAllText(Path.Combine(folder, "report.json")));
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Each case names part of the expected message. A blank partner id, for example, replaces "7"
    /// with " " and must be refused with "Missing value".
    /// </summary>
    [Theory]
    [InlineData("Duplicate argument: --defer-product-start", "--defer-product-start", "--defer-product-start")]
    [InlineData("Unsigned test mode", "--allow-unsigned-local-test")]
    [InlineData("duplicate argument: --Operation", "--Operation", "repair")]
    [InlineData("Missing value", "--partner-id", " ")]
    [InlineData("rollback directory", "--rollback-dir", "/usr/share/Watchdog/PRIBETIX/Maintenance")]
    [InlineData("pre-staged", "--pre-staged-dir", "/opt/payload")]
    [InlineData("report path", "--report-file", "/etc/report.json")]
    [InlineData("cancellation path", "--cancellation-file", "/etc/cancel")]
    [InlineData("identity", "--partner-id", "-5")]
    [InlineData("Package version", "--package-version", "1.9.100")]
    public void RefusesInvalidArguments(string error, params string[] change)
    {
        // An odd change (a name without a value) is appended; a pair changes or joins the valid arguments.
        string[] args = change.Length % 2 == 1 ? Args().Concat(change).ToArray() : Args(change);
        Assert.False(CommandLineOptions.TryParse(args, out _, out string message));
        // The expected part is matched ignoring case, so "duplicate argument" also matches its
        // capitalised form.
        Assert.Contains(error, message, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The failure "Step:Status" makes that step return that status, and cancelAfter asks for
    /// cancellation once the named step has run. In calls, a name must have been called, and a name
    /// prefixed with "-" must not have been. For example, RemoveSdk:RebootRequired ends in 3010
    /// without Rollback or ClearRollbackState.
    /// </summary>
    [Theory]
    [InlineData("install-sdk", "", "", false, 0, "RemoveSdk InstallSdk RestoreTasks -Rollback")]
    [InlineData("install-sdk", "", "", true, 0, "RestoreTasks -RemoveSdk")]
    [InlineData("repair", "InstallSdk:NativeFailure", "", true, 25, "Rollback -RestoreTasks")]
    [InlineData("install-sdk", "", "StageRollback", false, 24, "ClearRollbackState -RemoveSdk -Rollback")]
    [InlineData("install-sdk", "", "VerifyRemoved", false, 24, "Rollback -InstallSdk")]
    [InlineData("install-sdk", "RemoveSdk:RebootRequired", "", false, 3010, "-Rollback -ClearRollbackState")]
    [InlineData("uninstall-sdk", "VerifyRemoved:RebootRequired", "", false, 3010, "DeleteTasks ClearRollbackState -Rollback")]
    [InlineData("finalize-install", "VerifyInstalled:VerificationFailure", "", false, 25, "StopAndSnapshot StageRollback Rollback -ClearRollbackState")]
    public void RunsTheMaintenanceBranches(string operation, string failure, string cancelAfter, bool amsi, int exitCode, string calls)
    {
        var platform = new FakePlatform(failure, cancelAfter, amsi);
        MaintenanceResult? report = null;
        // The factory hands Run the fake, and the report callback captures the result that Run
        // reports.
        Assert.Equal(exitCode, Program.Run(Args("--operation", operation), _ => platform, (_, r) => report = r));
        Assert.Equal(exitCode, report?.ExitCode);
        // The report asks for a reboot exactly when the exit code is 3010.
        Assert.Equal(exitCode == 3010, report?.RebootRequired);
        foreach (string call in calls.Split(' '))
            Assert.True(call.StartsWith('-') ? !platform.Calls.Contains(call[1..]) : platform.Calls.Contains(call), call + " in " + string.Join(",", platform.Calls));
    }

    /// <summary>Each step succeeds but the named one; cancellation is asked once the named step ran.</summary>
    private sealed class FakePlatform(string failure, string cancelAfter, bool amsi) : IMaintenancePlatform
    {
        public List<string> Calls { get; } = new();
        /// <summary>
        /// CallerMemberName gives each interface method its own name, so Calls records the order in
        /// which steps ran.
        /// </summary>
        private MaintenanceStepResult Step([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            Calls.Add(name);
            // "InstallSdk:NativeFailure" matches the step InstallSdk, and the text after the
            // colon, "NativeFailure", is parsed as its status. The colon keeps a step from
            // matching another step's name that begins with it.
            return failure.StartsWith(name + ":") ? new(Enum.Parse<MaintenanceStepStatus>(failure[(name.Length + 1)..]), name + " failed.") : MaintenanceStepResult.Success(name);
        }
        /// <summary>
        /// An empty cancelAfter never matches, because recorded names are always member names.
        /// </summary>
        public bool CancellationRequested => Calls.Contains(cancelAfter);
        public MaintenanceStepResult ValidateWorkerAndPayload(bool requireSignedWorker) => Step();
        public MaintenanceStepResult StopAndSnapshot() => Step();
        public MaintenanceStepResult StageRollback() => Step();
        public MaintenanceStepResult RemoveSdk() => Step();
        public MaintenanceStepResult VerifyRemoved(bool requireTasksAbsent) => Step();
        public MaintenanceStepResult InstallSdk() => Step();
        public MaintenanceStepResult VerifyInstalled() => Step();
        /// <summary>
        /// Returns the case's fixed value and is not recorded in Calls.
        /// </summary>
        public bool AmsiProviderRegistered() => amsi;
        public MaintenanceStepResult VerifyPribetixReadiness(bool requireRunningProduct) => Step();
        public MaintenanceStepResult DeleteTasks() => Step();
        public MaintenanceStepResult RestoreTasks(bool pointToInstallDirectory = false) => Step();
        public MaintenanceStepResult ClearRollbackState() => Step();
        public MaintenanceStepResult Rollback() => Step();
        public string DescribeState() => "fake";
        public void Dispose() { }
    }
}
