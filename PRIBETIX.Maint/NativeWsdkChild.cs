/*
 * Runs a child mode that loads one native WSDK library, calls one of its exports and reports the
 * outcome both as an exit code and as one framed message on standard output. Run sets the output
 * encoding, validates the arguments with TryParse, loads the library from the resulting absolute
 * path and dispatches the verb to Call or VerifyReady. Each outcome passes through Say, which
 * writes the framed message and returns the exit code that Run hands back.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PRIBETIX.Maint;

internal static class NativeWsdkChild
{
    /// <summary>
    /// Must be the first argument: Program.Main routes here when it sees it, and TryParse rejects
    /// any argument list that lacks it.
    /// </summary>
    internal const string Switch = "--native";
    internal const int ExitLoadFailed = 10;
    internal const int ExitReturnedFalse = 11;
    internal const int ExitFailed = 12;
    internal const int ExitVerificationFailed = 13;
    internal const int ExitInvalidArguments = 14;
    internal const string InitFailedMessage = "wsdk_init returned false.";
    /// <summary>
    /// Say writes each message between these two control characters, so a reader of standard output
    /// can cut the message out of any other text on that stream.
    /// </summary>
    internal const char MessageStart = '\u001E';
    internal const char MessageEnd = '\u001F';
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool BoolArgumentDelegate([MarshalAs(UnmanagedType.I1)] bool value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool BoolDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint VersionDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VoidDelegate();
    internal static int Run(string[] args)
    {
        // If the encoding cannot be set, output continues in the default encoding instead of
        // failing the run.
        try { Console.OutputEncoding = new UTF8Encoding(false); }
        catch (IOException) { }
        string maintenanceRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Watchdog", "PRIBETIX", "Maintenance");
        if (!TryParse(args, AppContext.BaseDirectory, maintenanceRoot, out string verb, out string sdkPath, out uint expectedVersion)) return Say(ExitInvalidArguments, "Invalid native WSDK arguments.");
        // The absolute path was already proven to be under one fixed root; do not search a directory.
        IntPtr module;
        // Any load failure exits with 10 and carries the loader's message.
        try { module = NativeLibrary.Load(sdkPath); }
        catch (Exception ex) { return Say(ExitLoadFailed, ex.Message); }
        try
        {
            // Only ready can reach the default arm, because TryParse accepts no other verb; a
            // missing export or a throwing native call exits with 12.
            return verb switch
            {
                "install" => Call(module, "wsdk_install", true),
                "uninstall" => Call(module, "wsdk_uninstall", false),
                _ => VerifyReady(module, expectedVersion)
            };
        }
        catch (Exception ex) { return Say(ExitFailed, ex.Message); }
    }
    /// <summary>
    /// For example, --native ready C:\App\sdk\wsdk-antivirus.dll 7 yields verb ready and
    /// expectedVersion 7, while the same list without the 7 is rejected.
    /// </summary>
    internal static bool TryParse(string[] args, string baseDirectory, string maintenanceRoot, out string verb, out string sdkPath, out uint expectedVersion)
    {
        verb = string.Empty; sdkPath = string.Empty; expectedVersion = 0;
        if (args.Length < 3 || args.Length > 4 || args[0] != Switch) return false;
        verb = args[1];
        if (verb is not ("install" or "uninstall" or "ready")) return false;
        // ready needs a fourth argument that parses as uint, while install and uninstall must have
        // exactly three.
        if (verb == "ready" ? args.Length != 4 || !uint.TryParse(args[3], out expectedVersion) : args.Length != 3) return false;
        // A path that GetFullPath rejects fails the parse instead of throwing.
        try { sdkPath = Path.GetFullPath(args[2]); }
        catch { return false; }
        // The file name is compared case-insensitively, and the full path must lie under the sdk
        // folder beside the executable or under the maintenance root.
        return string.Equals(Path.GetFileName(sdkPath), "wsdk-antivirus.dll", StringComparison.OrdinalIgnoreCase)
            && (CommandLineOptions.IsUnder(sdkPath, Path.Combine(baseDirectory, "sdk"))
                || CommandLineOptions.IsUnder(sdkPath, maintenanceRoot));
    }
    /// <summary>
    /// install passes true and uninstall passes false; a true return exits 0 with a message such as
    /// Native wsdk_install(true) returned success., and a false return exits with 11.
    /// </summary>
    private static int Call(nint module, string export, bool argument)
    {
        if (!Get<BoolArgumentDelegate>(module, export)(argument)) return Say(ExitReturnedFalse, "Native " + export + "(" + argument.ToString().ToLowerInvariant() + ") returned false.");
        return Say(0, "Native " + export + "(" + argument.ToString().ToLowerInvariant() + ") returned success.");
    }
    /// <summary>
    /// Init failure, version mismatch and a readiness timeout all exit with 13; readiness is polled
    /// every 250 ms until the 60 second deadline.
    /// </summary>
    private static int VerifyReady(nint module, uint expectedVersion)
    {
        bool initialized = false;
        try
        {
            initialized = Get<BoolDelegate>(module, "wsdk_init")();
            if (!initialized) return Say(ExitVerificationFailed, InitFailedMessage);
            uint version = Get<VersionDelegate>(module, "wsdk_get_version")();
            if (version != expectedVersion) return Say(ExitVerificationFailed, "WSDK version mismatch: expected " + expectedVersion + ", found " + version + ".");
            BoolDelegate ready = Get<BoolDelegate>(module, "wsdk_is_scan_ready");
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                if (ready()) return Say(0, "WSDK " + version + " initialized and reported scan readiness.");
                Thread.Sleep(250);
            }
            return Say(ExitVerificationFailed, "WSDK initialized but did not report scan readiness within 60 seconds.");
        }
        finally
        {
            // Runs only after a successful wsdk_init, on every exit path including exceptions; its
            // own failure is swallowed so it cannot replace the result already chosen.
            if (initialized) { try { Get<VoidDelegate>(module, "wsdk_destroy")(); } catch { } }
        }
    }
    private static int Say(int exitCode, string message)
    {
        Console.Out.Write(MessageStart + MaintenanceResult.Bound(message) + MessageEnd);
        // Flushing makes sure the message has been written before the exit code is returned.
        Console.Out.Flush();
        return exitCode;
    }
    /// <summary>
    /// NativeLibrary.GetExport throws when the export is missing, so each lookup either yields a
    /// callable delegate or throws.
    /// </summary>
    private static T Get<T>(nint module, string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(module, name));
}
