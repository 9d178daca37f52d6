/*
 * Declares the .NET bindings to a native antivirus library and to a console-session helper,
 * covering install, initialisation, updates, scanning, cleaning, quarantine, whitelist, blacklist,
 * real-time and web protection. Every binding uses the cdecl calling convention and looks for its
 * DLL only in the directory of this assembly. Progress and detections come back from native code
 * through three delegate types, which the native side calls as function pointers. The class
 * enforces no call order, and it holds no state apart from three public permission values.
 */
using System.Security;
using System.Runtime.InteropServices;

namespace PRIBETIX.SDK
{
    /// <summary>
    /// Static entry points only: each method is an extern binding, so the class adds no checks,
    /// conversion or error handling between callers and native code.
    /// </summary>
    public class SDKMethods
    {
        /// <summary>
        /// Attribute arguments must be compile-time constants, which is why the library name is a
        /// const; changing it retargets every binding below except the console-session one.
        /// </summary>
        private const string DDL_NAME = "wsdk-antivirus.dll";

        #region Local (in-process) service control and initialization

        /// <summary>
        /// The command string is passed as a null-terminated UTF-16 pointer, and the call is bound
        /// to a separate DLL rather than the antivirus library.
        /// </summary>
        [DllImport("ConsoleSession.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool run_process_in_console([MarshalAs(UnmanagedType.LPWStr)] string cmd);

        /// <summary>
        /// I1 marshals the return value and argument as one-byte booleans; the default bool
        /// marshaling is the four-byte Win32 BOOL, which would not match a one-byte native bool.
        /// SetLastError makes the runtime save the native error code, which
        /// Marshal.GetLastWin32Error can read.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_install([MarshalAs(UnmanagedType.I1)] bool install_driver);

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_uninstall([MarshalAs(UnmanagedType.I1)] bool remove_data);

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_create_unique_id();

        /// <summary>
        /// CharSet.Unicode makes the char array travel as a UTF-16 buffer, and [Out] copies what
        /// native code writes back into it. No length is passed, so the caller must allocate an
        /// array large enough for whatever the native side writes.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_get_unique_id([Out] char[] cuid);

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_init();

        /// <summary>
        /// Returns nothing, so a failed teardown cannot be seen from managed code.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern void wsdk_destroy();

        /// <summary>
        /// The settings value is marshaled by value, so any field changed afterwards in managed
        /// code has no effect until this is called again.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_set_settings(WSDK_SETTING settings);

        #endregion

        #region Local (in-process) version and update control

        /// <summary>
        /// Returns a raw 32-bit value; any meaning of its bits is set by the native library.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern uint wsdk_get_version();

        /// <summary>
        /// The delegate is turned into a native function pointer only for this call; it stays valid
        /// while the call runs because the argument keeps it reachable.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_update(
            UpdateCallback update_callback);

        /// <summary>
        /// Native code may call the callback after this method returns, so the caller must keep the
        /// delegate referenced, for example in a field, until auto-update is disabled; otherwise
        /// the garbage collector can collect it and the callback would target freed memory. The
        /// interval is pointer-sized, matching a native size_t.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_auto_update_enable(
            UpdateCallback update_callback,
            nuint interval);

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_auto_update_disable();

        /// <summary>
        /// Signature must match the native callback exactly under cdecl; current_file arrives as a
        /// UTF-16 pointer and is copied into a new managed string for each call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void UpdateCallback(
            int status,
            [MarshalAs(UnmanagedType.LPWStr)] string current_file,
            int total_db_count,
            int downloaded_db_count,
            float percentage,
            int success_count,
            int failed_count,
            int start_time,
            int duration
        );

        #endregion

        #region Local (in-process) scan control

        /// <summary>
        /// Cloud permission values passed as the cloud_permissions argument of wsdk_scan_path and
        /// wsdk_scan_system.
        /// </summary>
        public static uint CLOUD_NO_PERMISSION = 0;
        public static uint CLOUDAV_SCAN = 1;
        public static uint CLOUDAV_UPLOAD = 2;

        /// <summary>
        /// The string array is marshaled as an array of UTF-16 string pointers, and path_count is
        /// passed on its own, so it must equal path.Length. Both callbacks are needed only while
        /// the scan call runs, unless native code reports after returning.
        /// </summary>
        [DllImport(DDL_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_scan_path(
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] path,
            uint path_count,
            uint cloud_permissions,
            StatusCallback status_callback,
            ScanCallback detection_callback);

        /// <summary>
        /// Same callbacks and permissions as wsdk_scan_path, but with no path list; the scope of
        /// the scan is chosen by the native library.
        /// </summary>
        [DllImport(DDL_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_scan_system(
            uint cloud_permissions,
            StatusCallback status_callback,
            ScanCallback detection_callback);

        /// <summary>
        /// Returns nothing, so callers learn that scanning ended only from the status callback or
        /// from the scan call returning.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern void wsdk_scan_stop();

        /// <summary>
        /// Returns a CLEAN_RESULT value by value, not a bool, so the outcome must be read from that
        /// result.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern CLEAN_RESULT wsdk_clean(
            [MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <summary>
        /// Real-time detections can arrive at any time after enabling, so the ScanCallback delegate
        /// must stay referenced until wsdk_disable_realtime is called.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_enable_realtime(ScanCallback callback);

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_disable_realtime();

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_is_scan_ready();

        /// <summary>
        /// Called once per detection with path, virus name and hash, each copied from a UTF-16
        /// pointer into a managed string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ScanCallback(
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            [MarshalAs(UnmanagedType.LPWStr)] string virname,
            [MarshalAs(UnmanagedType.LPWStr)] string md5
        );

        /// <summary>
        /// Same layout as UpdateCallback but with scan counts: total, scanned, clean and detected,
        /// plus a float percentage and integer start time and duration.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void StatusCallback(
            int status,
            [MarshalAs(UnmanagedType.LPWStr)] string current_file,
            int total_count,
            int scanned_count,
            float percentage,
            int clean_count,
            int detected_count,
            int start_time,
            int duration
        );

        #endregion

        #region Local (in-process) quarantine control

        /// <summary>
        /// The detection string is passed with the path so the quarantine record can keep it; both
        /// are UTF-16 pointers.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_add_quarantine(
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            [MarshalAs(UnmanagedType.LPWStr)] string detection);

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_restore_quarantine(
            [MarshalAs(UnmanagedType.LPWStr)] string path);

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_remove_quarantine(
            [MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <summary>
        /// Takes a raw buffer address and a length by reference, so native code can read the
        /// caller's size and write a value back into it; the layout of the buffer is defined
        /// natively.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_list_quarantines(nint ptr, ref nuint length);

        #endregion

        #region Local (in-process) whitelist control

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_add_whitelist(
            [MarshalAs(UnmanagedType.LPWStr)] string path);

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_remove_whitelist(
            [MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <summary>
        /// Same raw buffer and by-reference length pattern as wsdk_list_quarantines.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_list_whitelists(nint ptr, ref nuint length);

        #endregion

        #region Local (in-process) blacklist control

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_add_blacklist(
            [MarshalAs(UnmanagedType.LPWStr)] string path);

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_remove_blacklist(
            [MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <summary>
        /// Same raw buffer and by-reference length pattern as the other list calls.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_list_blacklists(nint ptr, ref nuint length);

        #endregion

        #region Local (in-process) web protection control

        /// <summary>
        /// As with real-time protection, the detection delegate must stay alive for as long as web
        /// protection is enabled.
        /// </summary>
        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_enable_web_protection(ScanCallback detection_callback);

        [DllImport(DDL_NAME, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool wsdk_disable_web_protection();

        #endregion
    }
}
