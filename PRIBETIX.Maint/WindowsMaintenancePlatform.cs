/*
 * Carries out each maintenance step on the installed Windows product and returns a
 * MaintenanceStepResult for the caller to act on. The paths come from the options. The rollback
 * folder is shared by StageRollback, Rollback, RestoreTasks and ClearRollbackState, and its
 * "staged" marker decides whether a saved state exists. StageRollback must run before InstallSdk
 * when no pre-staged folder is given, because InstallSdk then copies from the staged sdk copy.
 * Registry, task and service work goes through reg.exe, schtasks.exe and sc.exe, started by Tool.
 * StopAndSnapshot sets the snapshot text that DescribeState reports later.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PRIBETIX.Maint;

/// <summary>
/// The product installed on Windows: its signed payload, the copied WSDK in the install folder's sdk
/// folder (native calls through NativeWsdkAdapter's child), drivers, services, tasks and the rollback
/// folder.
/// </summary>
internal sealed class WindowsMaintenancePlatform : IMaintenancePlatform
{
    private readonly CommandLineOptions options;
    private readonly AuthenticodeVerifier verifier = new();
    private readonly string sdkDirectory;
    private readonly NativeWsdkAdapter adapter;
    /// <summary>
    /// StopAndSnapshot replaces this text, and DescribeState appends it, so a report can show how
    /// many processes were found at stop.
    /// </summary>
    private string snapshot = "no process snapshot";

    public WindowsMaintenancePlatform(CommandLineOptions options)
    {
        this.options = options;
        sdkDirectory = Path.Combine(options.InstallDirectory, MaintenanceManifest.SdkDirectoryName);
        // The adapter targets the engine DLL inside the install folder's sdk folder, whether or
        // not that file exists yet.
        adapter = new NativeWsdkAdapter(Path.Combine(sdkDirectory, MaintenanceManifest.SdkFileName));
    }

    /// <summary>
    /// This polls for the file on every read, and with no cancellation file set it is always false.
    /// </summary>
    public bool CancellationRequested => options.CancellationFile is not null && File.Exists(options.CancellationFile);

    public MaintenanceStepResult ValidateWorkerAndPayload(bool requireSignedWorker)
    {
        // The worker is checked only when asked for, with an empty path if the process path is
        // unknown. The payload is then checked in the pre-staged folder when one is given,
        // otherwise in the installed sdk folder.
        if (requireSignedWorker && verifier.Verify(Environment.ProcessPath ?? string.Empty, MaintenanceManifest.ExpectedPublisher) is { Succeeded: false } worker) return worker;
        return CheckPayload(options.PreStagedDirectory ?? sdkDirectory);
    }

    public MaintenanceStepResult StopAndSnapshot()
    {
        Process[] products = Process.GetProcessesByName(MaintenanceManifest.ProductProcessName);
        snapshot = products.Length + " PRIBETIX process(es) running at stop";
        // The event is set only when a product process runs and the event exists; if it is
        // missing, the wait below still runs.
        if (products.Length > 0 && EventWaitHandle.TryOpenExisting(MaintenanceManifest.ProductExitEventName, out EventWaitHandle? exit))
            using (exit) exit.Set();
        // Each process gets up to 60 seconds in turn, and All stops at the first that does not
        // exit. With no processes, All is true, so the step succeeds.
        return products.All(p => p.WaitForExit(TimeSpan.FromSeconds(60)))
            ? MaintenanceStepResult.Success(snapshot + "; stopped through the exit event.")
            : MaintenanceStepResult.VerificationFailure(snapshot + "; PRIBETIX did not exit after its exit event.");
    }

    public MaintenanceStepResult StageRollback()
    {
        // A staged state is kept, so a failed finalize rolls back to the state before the install.
        if (File.Exists(Staged("staged"))) return MaintenanceStepResult.Success("Rollback state loaded from " + options.RollbackDirectory);
        // This one call creates the rollback folder and its tasks subfolder.
        Directory.CreateDirectory(Staged("tasks"));
        // With no installed sdk folder, no copy is staged, and Rollback then skips the native
        // reinstall.
        if (Directory.Exists(sdkDirectory)) CopyDirectory(sdkDirectory, Staged("sdk"));
        // The exit code is ignored; Rollback imports the exported file only if it exists.
        Tool("reg.exe", out _, "export", @"HKLM\" + MaintenanceManifest.RegistryPath, Staged("wsdk.reg"), "/y");
        foreach (string task in MaintenanceManifest.TaskNames)
            if (Tool("schtasks.exe", out string xml, "/Query", "/TN", task, "/XML") == 0) File.WriteAllText(Path.Combine(Staged("tasks"), task + ".xml"), xml);
        // The marker is written last, so a staging that stopped part way is not taken as complete
        // by a later StageRollback or by Rollback.
        File.WriteAllText(Staged("staged"), DateTime.UtcNow.ToString("O"));
        return MaintenanceStepResult.Success("The sdk folder, the WSDK registry key and the PRIBETIX tasks are staged in " + options.RollbackDirectory);
    }

    public MaintenanceStepResult RemoveSdk()
    {
        // Native uninstall runs only while the engine DLL is present, and a native failure returns
        // before any file is deleted.
        if (File.Exists(Path.Combine(sdkDirectory, MaintenanceManifest.SdkFileName)) && adapter.Uninstall() is { Succeeded: false } native) return native;
        try { if (Directory.Exists(sdkDirectory)) Directory.Delete(sdkDirectory, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return MaintenanceStepResult.RebootRequired("The copied WSDK is still in use: " + ex.Message); }
        return MaintenanceStepResult.Success("The WSDK is uninstalled and its copy removed.");
    }

    public MaintenanceStepResult VerifyRemoved(bool requireTasksAbsent)
    {
        // The sdk folder and the tasks are hard failures, but driver files or services still
        // present only ask for a restart.
        if (Directory.Exists(sdkDirectory)) return MaintenanceStepResult.VerificationFailure("The copied WSDK is still present.");
        if (requireTasksAbsent && MaintenanceManifest.TaskNames.Any(TaskExists)) return MaintenanceStepResult.VerificationFailure("PRIBETIX tasks are still registered.");
        string[] remaining = Drivers(present: true);
        return remaining.Length > 0
            ? MaintenanceStepResult.RebootRequired("WSDK driver files or services remain until Windows restarts: " + string.Join(", ", remaining))
            : MaintenanceStepResult.Success("The WSDK, its driver files and services are absent.");
    }

    public MaintenanceStepResult InstallSdk()
    {
        // Without a pre-staged folder, the source is the sdk copy that StageRollback made, so
        // staging must come first.
        string source = options.PreStagedDirectory ?? Staged("sdk");
        // Only manifest entries are copied, overwriting existing files; other files in the target
        // stay and are caught by CheckPayload's check of the closed folders.
        foreach (PayloadEntry entry in MaintenanceManifest.Payload)
        {
            string target = Path.Combine(sdkDirectory, entry.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(source, entry.RelativePath), target, true);
        }
        // The native install runs only after every payload file is in place, and its result
        // becomes the step's result.
        return adapter.Install();
    }

    public MaintenanceStepResult VerifyInstalled()
    {
        if (CheckPayload(sdkDirectory) is { Succeeded: false } payload) return payload;
        // present: false lists the driver files and services that are missing.
        string[] missing = Drivers(present: false);
        return missing.Length == 0
            ? MaintenanceStepResult.Success("The WSDK payload, driver files and services are installed.")
            : MaintenanceStepResult.VerificationFailure("Missing: " + string.Join(", ", missing));
    }

    /// <summary>An AMSI provider whose in-process server lies in the install folder.</summary>
    public bool AmsiProviderRegistered()
    {
        using RegistryKey? providers = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\AMSI\Providers");
        // For each provider CLSID, the default value of its InprocServer32 key is unquoted,
        // env-expanded and tested against the install folder. A missing Providers key gives null,
        // and null == true is false.
        return providers?.GetSubKeyNames().Any(id =>
        {
            using RegistryKey? server = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\CLSID\" + id + @"\InprocServer32");
            return server?.GetValue(null) is string path && CommandLineOptions.IsUnder(Environment.ExpandEnvironmentVariables(path.Trim('"')), options.InstallDirectory);
        }) == true;
    }

    public MaintenanceStepResult VerifyPribetixReadiness(bool requireRunningProduct)
    {
        // The engine entry is the one whose relative path equals the SDK file name; if none
        // matches, a null version goes to TryGetNativeSdkVersion.
        PayloadEntry? engine = MaintenanceManifest.Payload.FirstOrDefault(e => e.RelativePath == MaintenanceManifest.SdkFileName);
        if (!MaintenanceManifest.TryGetNativeSdkVersion(engine?.FileVersion, out uint version)) return MaintenanceStepResult.VerificationFailure("The manifest holds no WSDK version.");
        MaintenanceStepResult ready = adapter.VerifyInitializedAndReady(version);
        // A failed readiness check, or one that needs no running product, is returned as is; only
        // a ready SDK with no product process becomes a failure.
        return !ready.Succeeded || !requireRunningProduct || Process.GetProcessesByName(MaintenanceManifest.ProductProcessName).Length > 0
            ? ready : MaintenanceStepResult.VerificationFailure("PRIBETIX is not running.");
    }

    public MaintenanceStepResult DeleteTasks()
    {
        // Tasks that do not exist are skipped, so only a delete that exits non-zero counts as
        // failed.
        string[] failed = MaintenanceManifest.TaskNames.Where(TaskExists).Where(t => Tool("schtasks.exe", out _, "/Delete", "/F", "/TN", t) != 0).ToArray();
        return failed.Length == 0 ? MaintenanceStepResult.Success("PRIBETIX tasks are deleted.")
            : MaintenanceStepResult.VerificationFailure("Tasks could not be deleted: " + string.Join(", ", failed));
    }

    public MaintenanceStepResult RestoreTasks(bool pointToInstallDirectory = false)
    {
        var failed = new List<string>();
        // One scratch file in the rollback folder is rewritten for each task and stays there until
        // ClearRollbackState removes the folder.
        string restored = Staged("task.restore");
        // Without a staged tasks folder, nothing is restored and the step succeeds.
        foreach (string file in Directory.Exists(Staged("tasks")) ? Directory.GetFiles(Staged("tasks"), "*.xml") : [])
        {
            string xml = File.ReadAllText(file);
            if (pointToInstallDirectory)
                xml = Regex.Replace(xml, @"<Command>[^<]*PRIBETIX\.exe""?</Command>", "<Command>\"" + Path.Combine(options.InstallDirectory, MaintenanceManifest.ProductFileName) + "\"</Command>", RegexOptions.IgnoreCase);
            File.WriteAllText(restored, xml);
            // The task name is taken back from the XML file's name without its extension.
            if (Tool("schtasks.exe", out _, "/Create", "/F", "/TN", Path.GetFileNameWithoutExtension(file), "/XML", restored) != 0) failed.Add(Path.GetFileNameWithoutExtension(file));
        }
        return failed.Count == 0 ? MaintenanceStepResult.Success("PRIBETIX tasks are restored.")
            : MaintenanceStepResult.VerificationFailure("Tasks could not be restored: " + string.Join(", ", failed));
    }

    public MaintenanceStepResult ClearRollbackState()
    {
        // This deletes the whole folder, marker included, so Rollback afterwards reports that
        // nothing is staged. A missing folder still counts as success.
        if (Directory.Exists(options.RollbackDirectory)) Directory.Delete(options.RollbackDirectory, true);
        return MaintenanceStepResult.Success("Rollback state is cleared.");
    }

    public MaintenanceStepResult Rollback()
    {
        if (!File.Exists(Staged("staged"))) return MaintenanceStepResult.VerificationFailure("No rollback state is staged.");
        // The current copy is deleted first so that files absent from the staged copy do not
        // survive.
        if (Directory.Exists(sdkDirectory)) Directory.Delete(sdkDirectory, true);
        if (Directory.Exists(Staged("sdk")))
        {
            CopyDirectory(Staged("sdk"), sdkDirectory);
            // A failed native reinstall returns before the registry key and tasks are restored.
            if (adapter.Install() is { Succeeded: false } native) return native;
        }
        // The import runs only when an export file was staged, and a non-zero exit counts as a
        // native failure.
        if (File.Exists(Staged("wsdk.reg")) && Tool("reg.exe", out _, "import", Staged("wsdk.reg")) != 0) return MaintenanceStepResult.NativeFailure("The WSDK registry key could not be restored.");
        // Tasks come back with their staged commands, not rewritten to the install folder.
        MaintenanceStepResult tasks = RestoreTasks(false);
        return tasks.Succeeded ? MaintenanceStepResult.Success("The staged WSDK, registry key and tasks are restored.") : tasks;
    }

    public string DescribeState() =>
        $"WSDK copy {(File.Exists(Path.Combine(sdkDirectory, MaintenanceManifest.SdkFileName)) ? "present" : "absent")}; " +
        $"rollback {(File.Exists(Staged("staged")) ? "staged" : "not staged")}; {snapshot}.";

    /// <summary>
    /// The adapter is the only resource this class disposes.
    /// </summary>
    public void Dispose() => adapter.Dispose();

    private string Staged(string name) => Path.Combine(options.RollbackDirectory, name);

    /// <summary>Hash, machine and signature of each manifest entry; the payload folders are closed.</summary>
    private MaintenanceStepResult CheckPayload(string folder)
    {
        foreach (PayloadEntry entry in MaintenanceManifest.Payload)
        {
            string path = Path.Combine(folder, entry.RelativePath);
            // An entry fails if it cannot be hashed, if its hash differs (ignoring case), or if
            // its PE flag or machine value differs; the first failing entry ends the check.
            if (!PayloadHasher.TryHash(path, out string hash, out ushort machine, out bool isPe) || !string.Equals(hash, entry.Hash, StringComparison.OrdinalIgnoreCase)
                || isPe != entry.IsPortableExecutable || machine != entry.Machine)
                return MaintenanceStepResult.VerificationFailure("Payload file does not match the manifest: " + path);
            // The publisher signature is checked only for entries that require it.
            if (entry.RequirePublisherSignature && verifier.VerifyPayloadFile(path) is { Succeeded: false } signature) return signature;
        }
        // Every file under an existing closed folder must be a manifest entry. The relative path
        // uses forward slashes and is compared ignoring case, and only the first extra file is
        // reported.
        string? extra = MaintenanceManifest.ClosedPayloadDirectories.Select(d => Path.Combine(folder, d)).Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
            .FirstOrDefault(f => !MaintenanceManifest.Payload.Any(e => string.Equals(Path.GetRelativePath(folder, f).Replace('\\', '/'), e.RelativePath, StringComparison.OrdinalIgnoreCase)));
        return extra is null ? MaintenanceStepResult.Success("Worker and payload verified in " + folder)
            : MaintenanceStepResult.VerificationFailure("Payload file outside the manifest: " + extra);
    }

    /// <summary>The installed driver files and driver services that are present (or absent).</summary>
    private static string[] Drivers(bool present) =>
        new[] { MaintenanceManifest.DriverInstalledName, MaintenanceManifest.WebDriverInstalledName }.Where(d => File.Exists(MaintenanceManifest.DriverPath(d)) == present)
            .Concat(new[] { MaintenanceManifest.DriverServiceName, MaintenanceManifest.WebDriverServiceName }.Where(s => (Tool("sc.exe", out _, "query", s) == 0) == present)).ToArray();

    /// <summary>
    /// A task exists when schtasks.exe /Query exits with 0.
    /// </summary>
    private static bool TaskExists(string task) => Tool("schtasks.exe", out _, "/Query", "/TN", task) == 0;

    /// <summary>
    /// Files are copied with overwrite, keeping their relative paths; empty folders are not copied,
    /// and target files absent from the source stay.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
        }
    }

    /// <summary>
    /// Each argument goes through ArgumentList, so quoting is left to the runtime. Standard output
    /// is read to the end before WaitForExit so a full pipe cannot stall the child, and only the
    /// exit code and standard output are returned.
    /// </summary>
    private static int Tool(string file, out string output, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start)!;
        output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }
}
