using PRIBETIX.Shared;
using PRIBETIX.Shared.Logging;

using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Reflection;

using static PRIBETIX.SDK.SDKMethods;

namespace PRIBETIX.SDK
{
    public class SDKManager
    {
        /// <summary>
        /// Public callback shapes. Each is wrapped in the matching SDKMethods delegate before it
        /// reaches native code.
        /// </summary>
        public delegate void GetUpdateEvent(int status, string current_file, int total_db_count, int downloaded_db_count, float percentage, int success_count, int failed_count, int start_time, int duration);
        public delegate void GetDetectionEvent(string path, string virname, string md5);
        public delegate void GetStatusEvent(int status, string current_file, int total_count, int scanned_count, float percentage, int clean_count, int detected_count, int start_time, int duration);

        /// <summary>
        /// Static, so initialisation state is shared across the process.
        /// </summary>
        private static bool _isInitialized = false;

        private static readonly object Lock = new object();

        // static class methods that need to keep a reference otherwise they will be destroyed if the local reference goes out of scope
        private static SDKManager _sdkManager = null;
        private static ScanCallback _realtimeCallback = null;
        private static ScanCallback _webProtectionCallback = null;
        private static UpdateCallback _autoUpdateCallback = null;
        private static StatusCallback _scanStatusCallback = null;
        private static ScanCallback _scanDetectionCallback = null;
        private static UpdateCallback _updateCallback = null;
        private static nint _sdkLibrary = IntPtr.Zero;

        /// <summary>
        /// This runs before any static member is used, so the resolver is in place before the first
        /// wsdk call made from this class. The runtime accepts one resolver per assembly, so
        /// registering another in this assembly would throw.
        /// </summary>
        static SDKManager()
        {
            NativeLibrary.SetDllImportResolver(typeof(SDKManager).Assembly, ResolveSdkLibrary);
        }

        private SDKManager()
        {
        }

        /// <summary>
        /// Handles only the SDK library name. Returning IntPtr.Zero sends every other library back
        /// to the default search. The handle is loaded once and reused for later imports.
        /// </summary>
        private static nint ResolveSdkLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName != "wsdk-antivirus.dll")
            {
                return IntPtr.Zero;
            }

            if (_sdkLibrary != IntPtr.Zero)
            {
                return _sdkLibrary;
            }

            // Changes the current directory for the whole process, not just this call. It is set
            // before the load so that relative lookups made during loading start in the SDK
            // directory.
            Directory.SetCurrentDirectory(Constants.Sdk.DIRECTORY);
            _sdkLibrary = NativeLibrary.Load(Constants.Sdk.DLL_PATH);
            return _sdkLibrary;
        }

        // property to return singleton object
        public static SDKManager Instance
        {
            // The unlocked read skips the lock once the instance exists. The locked recheck stops
            // two first callers from creating two instances.
            get
            {
                if (_sdkManager != null)
                {
                    return _sdkManager;
                }

                lock (Lock)
                {
                    if (_sdkManager == null)
                    {
                        _sdkManager = new SDKManager();
                    }
                }

                return _sdkManager;
            }
        }

        /// <summary>
        /// Once initialised, repeated calls return early. The flag is checked again under the lock
        /// so two threads cannot both run wsdk_init. It is set only after success, so a failed init
        /// throws and a later call tries again.
        /// </summary>
        public void Init()
        {
            if (_isInitialized)
            {
                return;
            }

            lock (Lock)
            {
                if (_isInitialized)
                {
                    return;
                }

                var initSuccess = wsdk_init();
                if (!initSuccess)
                {
                    throw new SDKException("Failed to initialize WSDK!");
                }

                _isInitialized = true;
            }
        }

        public bool IsInitialized() => _isInitialized;

        /// <summary>
        /// Install WSDK.
        /// </summary>
        /// <returns>True if success</returns>
        public bool Install(bool installDriver) => wsdk_install(installDriver);

        /// <summary>
        /// Uninstall WSDK.
        /// </summary>
        /// <returns>True if success</returns>
        public bool Uninstall(bool removeData) => wsdk_uninstall(removeData);

        /// <summary>
        /// Called before uninstall to release SDK resources.
        /// </summary>
        public void Destroy() => wsdk_destroy();

        /// <summary>
        /// Create a unique client ID for this AV solution
        /// </summary>
        public void CreateCUID() => wsdk_create_unique_id();

        /// <summary>
        /// Get sdk version
        /// </summary>
        /// <returns>version int</returns>
        public uint GetVersion() => wsdk_get_version();

        public CLEAN_RESULT Clean(string path) => wsdk_clean(path);

        /// <summary>
        /// Set SDK settings.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns>True if success</returns>
        public bool SetSettings(WSDK_SETTING settings) => wsdk_set_settings(settings);

        /// <summary>
        /// Check if scanning engine is ready.
        /// </summary>
        /// <returns>True if scan ready, false if scan engine not ready</returns>
        public bool IsScanReady() => wsdk_is_scan_ready();

        /// <summary>
        /// Scan the complete system
        /// </summary>
        /// <param name="statusCallback">Scan status callback</param>
        /// <returns>True if success</returns>
        public bool StartSystemScan(ScanOptions scanOptions, GetStatusEvent statusCallback, GetDetectionEvent detectionCallback)
        {
            // A null callback fails here, before the scan starts.
            var statusExternalCallback = new SDKMethods.StatusCallback(statusCallback.Invoke);
            var detectionExternalCallback = new SDKMethods.ScanCallback(detectionCallback.Invoke);

            // Cloud is off by default and turned on by CloudScan. Upload is added only on top of a
            // cloud scan, so CloudUpload alone leaves CLOUD_NO_PERMISSION.
            var scanFlag = CLOUD_NO_PERMISSION;

            if (scanOptions.CloudScan)
            {
                scanFlag = CLOUDAV_SCAN;

                if (scanOptions.CloudUpload)
                {
                    scanFlag = CLOUDAV_SCAN | CLOUDAV_UPLOAD;
                }
            }

            // Stored in static fields before the native call so the delegates stay reachable while
            // the engine calls back. A new scan replaces the previous pair, and the earlier
            // callbacks are no longer held.
            _scanStatusCallback = statusExternalCallback;
            _scanDetectionCallback = detectionExternalCallback;

            return wsdk_scan_system(scanFlag, statusExternalCallback, detectionExternalCallback);
        }

        /// <summary>
        /// Scan custom paths
        /// </summary>
        /// <param name="pathList">Path string array</param>
        /// <param name="statusCallback">Scan status callback</param>
        /// <returns>True if success</returns>
        public bool StartPathScan(string[] pathList, ScanOptions scanOptions, GetStatusEvent statusCallback, GetDetectionEvent detectionCallback)
        {
            // Follows the same flag and callback rules as StartSystemScan.
            var statusExternalCallback = new SDKMethods.StatusCallback(statusCallback.Invoke);
            var detectionExternalCallback = new SDKMethods.ScanCallback(detectionCallback.Invoke);

            var scanFlag = CLOUD_NO_PERMISSION;

            if (scanOptions.CloudScan)
            {
                scanFlag = CLOUDAV_SCAN;

                if (scanOptions.CloudUpload)
                {
                    scanFlag = CLOUDAV_SCAN | CLOUDAV_UPLOAD;
                }
            }

            _scanStatusCallback = statusExternalCallback;
            _scanDetectionCallback = detectionExternalCallback;

            // The count is taken from the array, so a null pathList throws here, and an empty
            // array passes zero paths.
            return wsdk_scan_path(pathList, (uint)pathList.Length, scanFlag, statusExternalCallback, detectionExternalCallback);
        }

        /// <summary>
        /// Stop scan
        /// </summary>
        public void StopScan() => wsdk_scan_stop();

        /// <summary>
        /// Add a new item to quarantine
        /// </summary>
        /// <param name="path">File to be quarantined</param>
        /// <param name="detection">Detection name</param>
        /// <returns>True if success</returns>
        public bool AddQuarantine(string path, string detection) => wsdk_add_quarantine(path, detection);

        /// <summary>
        /// Restore a quarantined item
        /// </summary>
        /// <param name="path">Path of file to restore</param>
        /// <returns></returns>
        public bool RestoreQuarantine(string path) => wsdk_restore_quarantine(path);

        /// <summary>
        /// Delete a quarantined item
        /// </summary>
        /// <param name="path">Path of file to delete</param>
        /// <returns></returns>
        public bool DeleteQuarantine(string path) => wsdk_remove_quarantine(path);

        /// <summary>
        /// Get quarantine list.
        /// </summary>
        /// <returns>List of quarantine items</returns>
        public List<QUARANTINE_ITEM> GetQuarantineList()
        {
            // Uses two calls. The first, with a null buffer, only reports the item count. The
            // second fills a buffer of count times the marshalled struct size. Either failure
            // carries the native error as a Win32Exception.
            nuint count = 0;
            nint item_array = nint.Zero;
            List<QUARANTINE_ITEM> quarantine_list = new List<QUARANTINE_ITEM>();

            if (!wsdk_list_quarantines(item_array, ref count))
            {
                var err = Marshal.GetLastWin32Error();
                throw new SDKException("ListQuarantines failed.", new Win32Exception(err));
            }

            var item_size = Marshal.SizeOf(typeof(QUARANTINE_ITEM));
            // The cast and the product are both checked, so a count that is too large throws
            // OverflowException instead of wrapping. For example, 4 items of 520 bytes allocate
            // 2,080 bytes.
            item_array = Marshal.AllocHGlobal(checked((int)count * item_size));
            try
            {
                if (!wsdk_list_quarantines(item_array, ref count))
                {
                    var err = Marshal.GetLastWin32Error();
                    throw new SDKException("Could not get quarantine list from SDK.", new Win32Exception(err));
                }

                for (int i = 0; i < (int)count; i++)
                {
                    // Items sit back to back, so item i starts at i * item_size. Each one is
                    // copied into a managed struct before the finally frees the buffer.
                    var current_item = item_array + i * item_size;
                    quarantine_list.Add((QUARANTINE_ITEM)Marshal.PtrToStructure(current_item, typeof(QUARANTINE_ITEM)));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(item_array);
            }

            return quarantine_list;
        }

        /// <summary>
        /// Add whitelist item.
        /// </summary>
        /// <param name="path">Path to exclude from scanning</param>
        /// <returns>True if success</returns>
        public bool AddWhitelist(string path) => wsdk_add_whitelist(path);

        /// <summary>
        /// Remove whitelist item.
        /// </summary>
        /// <param name="path">Path to remove from whitelist</param>
        /// <returns>True if success</returns>
        public bool RemoveWhitelist(string path) => wsdk_remove_whitelist(path);

        /// <summary>
        /// Get whitelist list.
        /// </summary>
        /// <returns>List of whitelist items</returns>
        public List<WHITELIST_BLACKLIST_ITEM> GetWhitelist()
        {
            // Follows the same two-call and overflow rules as GetQuarantineList, for allow-list
            // items.
            nuint count = 0;
            nint item_array = nint.Zero;
            List<WHITELIST_BLACKLIST_ITEM> whitelist = new List<WHITELIST_BLACKLIST_ITEM>();

            if (!wsdk_list_whitelists(item_array, ref count))
            {
                var err = Marshal.GetLastWin32Error();
                throw new SDKException("GetWhitelist failed.", new Win32Exception(err));
            }

            var item_size = Marshal.SizeOf(typeof(WHITELIST_BLACKLIST_ITEM));
            item_array = Marshal.AllocHGlobal(checked((int)count * item_size));
            try
            {
                if (!wsdk_list_whitelists(item_array, ref count))
                {
                    var err = Marshal.GetLastWin32Error();
                    throw new SDKException("GetWhitelist failed.", new Win32Exception(err));
                }

                for (int i = 0; i < (int)count; i++)
                {
                    var current_item = item_array + i * item_size;
                    whitelist.Add((WHITELIST_BLACKLIST_ITEM)Marshal.PtrToStructure(current_item, typeof(WHITELIST_BLACKLIST_ITEM)));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(item_array);
            }

            return whitelist;
        }

        /// <summary>
        /// Add blacklist item.
        /// </summary>
        /// <param name="path">Path to detect</param>
        /// <returns>True if success</returns>
        public bool AddBlacklist(string path) => wsdk_add_blacklist(path);

        /// <summary>
        /// Remove blacklist item.
        /// </summary>
        /// <param name="path">Path to remove from blacklist</param>
        /// <returns>True if success</returns>
        public bool RemoveBlacklist(string path) => wsdk_remove_blacklist(path);

        /// <summary>
        /// Get blacklist list.
        /// </summary>
        /// <returns>List of blacklist items</returns>
        public List<WHITELIST_BLACKLIST_ITEM> GetBlacklist()
        {
            // Follows the same two-call and overflow rules as GetQuarantineList, for block-list
            // items.
            nuint count = 0;
            nint item_array = nint.Zero;
            List<WHITELIST_BLACKLIST_ITEM> blacklist = new List<WHITELIST_BLACKLIST_ITEM>();

            if (!wsdk_list_blacklists(item_array, ref count))
            {
                var err = Marshal.GetLastWin32Error();
                throw new SDKException("GetBlacklist failed.", new Win32Exception(err));
            }

            var item_size = Marshal.SizeOf(typeof(WHITELIST_BLACKLIST_ITEM));
            item_array = Marshal.AllocHGlobal(checked((int)count * item_size));
            try
            {
                if (!wsdk_list_blacklists(item_array, ref count))
                {
                    var err = Marshal.GetLastWin32Error();
                    throw new SDKException("GetBlacklist failed.", new Win32Exception(err));
                }

                for (int i = 0; i < (int)count; i++)
                {
                    var current_item = item_array + i * item_size;
                    blacklist.Add((WHITELIST_BLACKLIST_ITEM)Marshal.PtrToStructure(current_item, typeof(WHITELIST_BLACKLIST_ITEM)));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(item_array);
            }

            return blacklist;
        }

        /// <summary>
        /// Enable realtime protection
        /// </summary>
        /// <param name="detectionCallback">File operation detection callback</param>
        /// <returns></returns>
        public bool EnableRealtime(GetDetectionEvent detectionCallback)
        {
            // Stored before the native call and kept until DisableRealtime, so the delegate stays
            // reachable for as long as the engine can report detections. Calling this again
            // replaces it.
            _realtimeCallback = new SDKMethods.ScanCallback(detectionCallback.Invoke);
            return wsdk_enable_realtime(_realtimeCallback);
        }

        /// <summary>
        /// Disable realtime protection
        /// </summary>
        /// <returns></returns>
        public bool DisableRealtime()
        {
            // Cleared only after the native call returns, so the callback stays reachable while
            // realtime is shut down. It is cleared even if disabling fails.
            var result = wsdk_disable_realtime();
            _realtimeCallback = null;
            return result;
        }

        /// <summary>
        /// Update WSDK to the latest version.
        /// </summary>
        /// <param name="updateCallback"></param>
        /// <returns></returns>
        public bool Update(GetUpdateEvent updateCallback)
        {
            // Kept in a field so the delegate stays reachable after this method returns. Each call
            // replaces it, and nothing clears it.
            _updateCallback = new SDKMethods.UpdateCallback(updateCallback.Invoke);
            return wsdk_update(_updateCallback);
        }

        /// <summary>
        /// Set WSDK to automatically update on a given interval.
        /// </summary>
        /// <param name="updateCallback"></param>
        /// <param name="interval">Time interval used for automatic updates is given in seconds.The minimum auto update interval is 3600 seconds.</param>
        /// <returns></returns>
        public bool EnableAutoUpdate(GetUpdateEvent updateCallback, int interval)
        {
            _autoUpdateCallback = new SDKMethods.UpdateCallback(updateCallback.Invoke);
            // Negative intervals are clamped to 0 because the unsigned cast would otherwise wrap,
            // turning -1 into 2^64 - 1 in a 64-bit process. A value of 7200 passes through
            // unchanged. No minimum is enforced here.
            return wsdk_auto_update_enable(_autoUpdateCallback, (nuint)Math.Max(0, interval));
        }

        /// <summary>
        /// Disable the auto update option.
        /// </summary>
        /// <returns></returns>
        public bool DisableAutoUpdate()
        {
            // Cleared after the native call returns, even when disabling fails.
            var result = wsdk_auto_update_disable();
            _autoUpdateCallback = null;
            return result;
        }

        /// <summary>
        /// Start the web protection service to protect against web threats.
        /// </summary>
        /// <param name="detectionCallback"></param>
        /// <returns></returns>
        public bool EnableWebProtection(GetDetectionEvent detectionCallback)
        {
            // Kept in a field until DisableWebProtection for the same reason as the realtime
            // callback.
            _webProtectionCallback = new SDKMethods.ScanCallback(detectionCallback.Invoke);
            return wsdk_enable_web_protection(_webProtectionCallback);
        }

        /// <summary>
        /// Stop the web protection service.
        /// </summary>
        /// <returns></returns>
        public bool DisableWebProtection()
        {
            // Cleared after the native call returns, even when disabling fails.
            var result = wsdk_disable_web_protection();
            _webProtectionCallback = null;
            return result;
        }

        /// <summary>
        /// Run commands with current user privileges
        /// </summary>
        /// <param name="command">command should be exe path in quotes + static options for the SDK executable</param>
        /// <returns></returns>
        public bool RunAsUser(string command)
        {
            // Any exception is logged and reported as false, the same result as a native failure.
            try
            {
                return run_process_in_console(command);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RunAsUser failed.");
            }
            return false;
        }

        /// <summary>
        /// Get last error code.
        /// </summary>
        /// <returns></returns>
        public int GetLastErrorCode() => Marshal.GetLastWin32Error();
    }
}
