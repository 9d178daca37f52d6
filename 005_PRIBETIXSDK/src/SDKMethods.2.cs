using System;
using System.Runtime.InteropServices;
using PRIBETIX.Shared;

namespace PRIBETIX.SDK
{
    /// <summary>
    /// Raw P/Invoke surface. All SDK imports use the name wsdk-antivirus.dll, which the resolver in
    /// SDKManager maps to the SDK directory.
    /// </summary>
    public class SDKMethods
    {
        /// <summary>
        /// Bit flags combined in cloud_permissions: 0 means no cloud use, and upload only counts
        /// together with scan.
        /// </summary>
        public static uint CLOUD_NO_PERMISSION = 0;
        public static uint CLOUDAV_SCAN = 1;
        public static uint CLOUDAV_UPLOAD = 2;

        /// <summary>
        /// Must match the name checked in SDKManager.ResolveSdkLibrary, or the resolver falls
        /// through to the default search.
        /// </summary>
        private const string DDL_NAME = "wsdk-antivirus.dll";

        /// <summary>
        /// Cdecl must match the native callback signature; a mismatch would corrupt the stack when
        /// the SDK calls in.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void StatusCallback(
            int status,
            [MarshalAs(UnmanagedType.LPWStr)] string current_file,
            int total_count, int scanned_count, float percentage,
            int clean_count, int detected_count, int start_time, int duration);

        /// <summary>
        /// Also used for real-time and web protection detections, each holding the path, detection
        /// name and MD5 as wide strings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ScanCallback(
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            [MarshalAs(UnmanagedType.LPWStr)] string virname,
            [MarshalAs(UnmanagedType.LPWStr)] string md5);

        /// <summary>
        /// Same layout as StatusCallback, with database counts in place of file counts.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void UpdateCallback(
            int status,
            [MarshalAs(UnmanagedType.LPWStr)] string current_file,
            int total_db_count, int downloaded_db_count, float percentage,
            int success_count, int failed_count, int start_time, int duration);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call returned false.
        /// </summary>
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_install(bool install_driver);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_uninstall(bool only_driver);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_create_unique_id();
        
        /// <summary>
        /// The string is marshalled as input only, so any value the SDK writes into it does not
        /// reach managed code.
        /// </summary>
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_get_unique_id([MarshalAs(UnmanagedType.LPWStr)] string cuid);
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_init();
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern void wsdk_destroy();
 
        /// <summary>
        /// The struct is passed by value, so the SDK gets a copy and changes it makes do not come
        /// back.
        /// </summary>
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_set_settings(WSDK_SETTING settings);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern uint wsdk_get_version();
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_update(UpdateCallback update_callback); 
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_auto_update_enable(UpdateCallback update_callback, int interval);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_auto_update_disable();

        /// <summary>
        /// Resolved apart from the SDK resolver, through the default search limited to the assembly
        /// directory.
        /// </summary>
        [DllImport("ConsoleSession.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool run_process_in_console([MarshalAs(UnmanagedType.LPWStr)] string cmd);

        /// <summary>
        /// No SetLastError here, unlike most imports. CharSet.Auto means wide strings on Windows
        /// for the path array.
        /// </summary>
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_scan_path(
            string[] path, 
            int path_count,
            uint cloud_permissions,
            StatusCallback status_callback,
            ScanCallback detection_callback);

        /// <summary>
        /// No SetLastError, so the last error after this call is not captured.
        /// </summary>
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_scan_system(
            uint cloud_permissions,
            StatusCallback status_callback,
            ScanCallback detection_callback);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern void wsdk_scan_stop();

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern CLEAN_RESULT wsdk_clean([MarshalAs(UnmanagedType.LPWStr)] string path);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_enable_realtime(ScanCallback callback);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_disable_realtime();
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_is_scan_ready();
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_add_quarantine(
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            [MarshalAs(UnmanagedType.LPWStr)] string detection);
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_restore_quarantine([MarshalAs(UnmanagedType.LPWStr)] string path);
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_remove_quarantine([MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <summary>
        /// A null ptr asks only for the count; with a buffer, the SDK fills up to length items.
        /// </summary>
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_list_quarantines(IntPtr ptr, ref uint length);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_add_whitelist([MarshalAs(UnmanagedType.LPWStr)] string path);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_remove_whitelist([MarshalAs(UnmanagedType.LPWStr)] string path);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_list_whitelists(IntPtr ptr, ref uint length);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_add_blacklist([MarshalAs(UnmanagedType.LPWStr)] string path);
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_remove_blacklist([MarshalAs(UnmanagedType.LPWStr)] string path);
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_list_blacklists(IntPtr ptr, ref uint length);
        
        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_enable_web_protection(ScanCallback detection_callback);

        [DllImport(DDL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        internal static extern bool wsdk_disable_web_protection();
    }
}
