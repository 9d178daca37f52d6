using System.Runtime.InteropServices;

namespace PRIBETIX.Maint;

internal sealed class NativeWsdkAdapter : IDisposable
{
    private readonly IntPtr module;
    private bool initialized;

    /// <summary>
    /// A full path is resolved so the library loads from the exact file given instead of from a
    /// search path.
    /// </summary>
    public NativeWsdkAdapter(string exactSdkPath) =>
        module = NativeLibrary.Load(Path.GetFullPath(exactSdkPath));

    public MaintenanceStepResult Install()
    {
        try
        {
            // The bool argument of wsdk_install and wsdk_uninstall is marshalled as one byte with
            // cdecl calling.
            return Get<BoolArgumentDelegate>("wsdk_install")(true)
                ? MaintenanceStepResult.Success("Native wsdk_install(true) returned success.")
                : MaintenanceStepResult.NativeFailure("Native wsdk_install(true) returned false.");
        }
        catch (Exception ex)
        {
            return MaintenanceStepResult.NativeFailure("wsdk_install failed: " +
                MaintenanceResult.Bound(ex.Message));
        }
    }

    public MaintenanceStepResult Uninstall()
    {
        try
        {
            // False is passed to keep WSDK data in place; the message records that choice.
            return Get<BoolArgumentDelegate>("wsdk_uninstall")(false)
                ? MaintenanceStepResult.Success(
                    "Native wsdk_uninstall(false) returned success with WSDK data preserved for Inno policy.")
                : MaintenanceStepResult.NativeFailure("Native wsdk_uninstall(false) returned false.");
        }
        catch (Exception ex)
        {
            return MaintenanceStepResult.NativeFailure("wsdk_uninstall failed: " +
                MaintenanceResult.Bound(ex.Message));
        }
    }

    public MaintenanceStepResult VerifyInitializedAndReady(uint expectedVersion)
    {
        try
        {
            // Recorded so that Dispose calls wsdk_destroy only after a successful init.
            initialized = Get<BoolDelegate>("wsdk_init")();
            if (!initialized)
                return MaintenanceStepResult.VerificationFailure("wsdk_init returned false.");
            uint actual = Get<VersionDelegate>("wsdk_get_version")();
            if (actual != expectedVersion)
                return MaintenanceStepResult.VerificationFailure(
                    $"WSDK version mismatch: expected {expectedVersion}, found {actual}.");
            BoolDelegate ready = Get<BoolDelegate>("wsdk_is_scan_ready");
            // Readiness is polled every 250 ms for up to 60 seconds, about 240 calls; the
            // exception handler also covers a missing export.
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                if (ready())
                    return MaintenanceStepResult.Success(
                        $"WSDK {actual} initialized and reported scan readiness.");
                Thread.Sleep(250);
            }
            return MaintenanceStepResult.VerificationFailure(
                "WSDK initialized but did not report scan readiness within 60 seconds.");
        }
        catch (Exception ex)
        {
            return MaintenanceStepResult.VerificationFailure("WSDK readiness invocation failed: " +
                MaintenanceResult.Bound(ex.Message));
        }
    }

    /// <summary>
    /// The native module is never freed here; only wsdk_destroy is called, and errors from it are
    /// ignored.
    /// </summary>
    public void Dispose()
    {
        if (initialized)
        {
            try
            {
                Get<VoidDelegate>("wsdk_destroy")();
            }
            catch
            {
            }
            initialized = false;
        }
    }

    private T Get<T>(string name) where T : Delegate
    {
        IntPtr export = NativeLibrary.GetExport(module, name);
        return Marshal.GetDelegateForFunctionPointer<T>(export);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool BoolArgumentDelegate(
        [MarshalAs(UnmanagedType.I1)] bool value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool BoolDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint VersionDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VoidDelegate();
}
