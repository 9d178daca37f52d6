/*
 * Runs each SDK call in a child copy of the current executable. The child is started with
 * --native, the verb, the absolute SDK path and, for readiness, the expected version. Its exit
 * code and framed stdout message are turned into a MaintenanceStepResult. Install and uninstall
 * get five minutes and readiness gets 120 seconds; a child still running at the limit is killed
 * along with its process tree.
 */
using System.Diagnostics;
using System.Text;

namespace PRIBETIX.Maint;

/// <summary>Runs install/uninstall/ready calls in an isolated child with the exact copied WSDK.</summary>
internal sealed class NativeWsdkAdapter : IDisposable
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(120);
    private readonly string sdkPath;
    public bool LoadFailed { get; private set; }

    public NativeWsdkAdapter(string exactSdkPath) => sdkPath = Path.GetFullPath(exactSdkPath);

    public MaintenanceStepResult Install() => Run("install", null, CallTimeout, "wsdk_install");

    public MaintenanceStepResult Uninstall() => Run("uninstall", null, CallTimeout, "wsdk_uninstall");

    public MaintenanceStepResult VerifyInitializedAndReady(uint expectedVersion)
    {
        return Run("ready", expectedVersion.ToString(), ReadyTimeout,
            "WSDK readiness");
    }

    private MaintenanceStepResult Run(
        string verb,
        string? version,
        TimeSpan timeout,
        string what)
    {
        // Reset on every call, so it reflects only the most recent run; it is set only when the
        // child exits with ExitLoadFailed.
        LoadFailed = false;
        ProcessStartInfo start = new(Environment.ProcessPath ??
            throw new InvalidOperationException("The worker path is unknown."))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        start.ArgumentList.Add("--native");
        start.ArgumentList.Add(verb);
        start.ArgumentList.Add(sdkPath);
        if (version is not null) start.ArgumentList.Add(version);

        using Process child = Process.Start(start) ??
            throw new InvalidOperationException("The WSDK child process did not start.");
        // Reading starts before waiting so the child cannot block on a full stdout pipe.
        Task<string> output = child.StandardOutput.ReadToEndAsync();
        if (!child.WaitForExit(timeout))
        {
            // Errors from the kill and the short wait are ignored, and the timeout result is
            // returned either way, for example "wsdk_install did not finish within 300 seconds."
            try { child.Kill(true); _ = child.WaitForExit(5000); } catch { }
            return Failed(verb, $"{what} did not finish within {timeout.TotalSeconds:0} seconds.");
        }
        child.WaitForExit();
        string message = MaintenanceResult.Bound(
            ExtractMessage(output.GetAwaiter().GetResult()));
        if (child.ExitCode == 0) return MaintenanceStepResult.Success(message);
        if (child.ExitCode == NativeWsdkChild.ExitLoadFailed)
        {
            LoadFailed = true;
            return Failed(verb, "Unable to load exact-path WSDK: " + message);
        }
        return Failed(verb, string.IsNullOrEmpty(message)
            ? $"{what} failed with exit code {child.ExitCode}."
            : message);
    }

    /// <summary>Extracts a result/error frame field. Empty messages remain empty.</summary>
    internal static string ExtractMessage(string output)
    {
        // Returns the text between the start marker and the next end marker after it. If the start
        // marker is missing, or no end marker follows it, the whole output is returned unchanged.
        int record = output.IndexOf(NativeWsdkChild.MessageStart);
        int unit = record < 0 ? -1 : output.IndexOf(NativeWsdkChild.MessageEnd, record + 1);
        return unit >= 0 ? output.Substring(record + 1, unit - record - 1) : output;
    }

    /// <summary>
    /// A failed or timed-out readiness call becomes a verification failure, which the service
    /// reports as verification-failure; install and uninstall failures become native failures.
    /// </summary>
    private static MaintenanceStepResult Failed(string verb, string message) =>
        verb == "ready" ? MaintenanceStepResult.VerificationFailure(message)
            : MaintenanceStepResult.NativeFailure(message);

    public void Dispose()
    {
    }
}
