using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using PRIBETIX.Shared.Logging;
using PRIBETIX.Shared;
using System.Reflection;

namespace PRIBETIX.SDK
{
    /// <summary>
    /// This class manages the communication with the SDK
    /// </summary>
    public class SDKManager
    {
        /// <summary>
        /// This delegate is used when a scan, driven by this class, returns status
        /// to the UI
        /// </summary>
        public delegate void GetStatusEvent(int status, string current_file, int total_count, int scanned_count, float percentage,
                                            int clean_count, int detected_count, int start_time, int duration);

        /// <summary>
        /// This delegate is used when a scan, driven by this class or the SDK, returns
        /// a detection to the UI
        /// </summary>
        public delegate void GetDetectionEvent(string path, string virname, string md5);

        /// <summary>
        /// This delegate is used when for updates
        /// </summary>
        public delegate void GetUpdateEvent(int status, string current_file, int total_db_count, int downloaded_db_count, float percentage,
                                            int success_count, int failed_count, int start_time, int duration);

        /// <summary>
        /// Global lock
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Holds the singleton instance of SDKManager
        /// </summary>
        private static SDKManager _sdkManager = null;
        /// <summary>
        /// Indicates whether the SDK is inited or not
        /// </summary>
        private static bool _isInitialized;

        /// <summary>
        /// Real-time protection callback, this also needs to be reused when new instances for SDKManager
        /// is created by the CLI so that the unmanaged SDK events can be captured by managed code.
        /// </summary>
        private static SDKMethods.ScanCallback _realtimeCallback = null;
        /// <summary>
        /// Web protection callback, this also needs to be reused when new instances for SDKManager
        /// is created by the CLI so that the unmanaged SDK events can be captured by managed code.
        /// </summary>
        private static SDKMethods.ScanCallback _webProtectionCallback = null;
        /// <summary>
        /// Auto update callback, this also needs to be reused when new instances for SDKManager
        /// is created by the CLI so that the unmanaged SDK events can be captured by managed code.
        /// </summary>
        private static SDKMethods.UpdateCallback _autoUpdateCallback = null;

        /// <summary>
        /// SDK library handle.
        /// </summary>
        private static IntPtr _sdkLibrary = IntPtr.Zero;

        /// <summary>
        /// Runs once before any member of this type is used, so the resolver is in place before the
        /// first call into wsdk-antivirus.dll is bound.
        /// </summary>
        static SDKManager()
        {
            // Register DLL search resolver to handle the SDK's own library (wsdk-antivirus.dll)
            NativeLibrary.SetDllImportResolver(typeof(SDKManager).Assembly, ResolveSdkLibrary);
        }

        /// <summary>
        /// Resolves the SDK library by setting the current directory to the SDK directory
        /// and loading the DLL from there. The current working directory is a process-wide
        /// setting, thus it is not changed for each call.
        /// </summary>
        private static IntPtr ResolveSdkLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Returning IntPtr.Zero hands the name back to the default search, so other native
            // libraries such as ConsoleSession.dll load as usual.
            if (libraryName != "wsdk-antivirus.dll")
                return IntPtr.Zero;

            // The resolver can run once per imported function; reusing the handle keeps the
            // working directory from being set again and the library from loading twice.
            if (_sdkLibrary != IntPtr.Zero)
                return _sdkLibrary;

            // Set current working directory to SDK directory before loading
            Directory.SetCurrentDirectory(Shared.Constants.Sdk.DIRECTORY);

            // Load the DLL explicitly with full path - this happens before any SDK Methods are
            // called, thus making it robust against missing PATH
            _sdkLibrary = NativeLibrary.Load(Shared.Constants.Sdk.DLL_PATH);
            // The resolver runs before the first SDK call binds, so this directory change affects
            // the whole process from that point on, not just the SDK.
            return _sdkLibrary;
        }

        /// <summary>
        /// private constructor
        /// </summary>
        private SDKManager()
        {
        }
        
        /// <summary>
        /// Returns singleton instance
        /// </summary>
        public static SDKManager Instance
        {
            get
            {
                // Lock-free fast path once the instance exists; the lock is only taken while it
                // may still be null.
                if (_sdkManager != null)
                {
                    return _sdkManager;
                }

                lock (Lock)
                {
                    // Checked again inside the lock so that two threads racing past the first
                    // check still create just one instance.
                    if (_sdkManager == null)
                    {
                        _sdkManager = new SDKManager();
                    }
                }
                return _sdkManager;
            }
        }

        /// <summary>
        /// Initialize the SDK.
        /// </summary>
        /// <exception cref="SDKException"></exception>
        public void Init()
        {
            // Same double-checked pattern as Instance, so wsdk_init runs at most once across
            // threads after it has succeeded.
            if (_isInitialized) return;

            lock (Lock)
            {
                if (_isInitialized) return;
                // On failure the flag stays false and the exception propagates, so a later call
                // will try wsdk_init again.
                if (!SDKMethods.wsdk_init()) throw new SDKException("Failed to initialize WSDK!");
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Destroys the SDK.
        /// </summary>
        public void Destroy()
        {
            // Does not reset _isInitialized, so Init after Destroy returns early without calling
            // wsdk_init.
            SDKMethods.wsdk_destroy();
        }

        /// <summary>
        /// Creates a Client Unique ID(CUID). If exists, it will be updated.
        /// </summary>
        public void CreateCUID()
        {
            SDKMethods.wsdk_create_unique_id();
        }

        /// <summary>
        /// Retrieves the version of the Software Development Kit.
        /// </summary>
        /// <returns>Int value of the version</returns>
        public uint GetVersion()
        {
            return SDKMethods.wsdk_get_version();
        }

        /// <summary>
        /// Tries to clean a given file.
        /// </summary>
        public CLEAN_RESULT Clean(string path)
        {
            return SDKMethods.wsdk_clean(path);
        }

        /// <summary>
        /// Sends settings directly to the SDK. Must be set after instance created in order to ensure
        /// everything went smooth in SDK.
        /// </summary>
        public bool SetSettings(WSDK_SETTING settings)
        {
            return SDKMethods.wsdk_set_settings(settings);
        }
        
        /// <summary>
        /// Indicates whether the SDK is internally ready for a new scan.
        /// </summary>
        public bool IsScanReady()
        {
            return SDKMethods.wsdk_is_scan_ready();
        }

        /// <summary>
        /// Starts a full system scan.
        /// </summary>
        public bool StartSystemScan(ScanOptions scanOptions,
            GetStatusEvent statusCallback,
            GetDetectionEvent detectionCallback)
        {
            // These delegates are only referenced by locals; if the SDK calls them after
            // wsdk_scan_system returns, nothing here keeps them from being collected.
            var callback1 = new SDKMethods.StatusCallback(statusCallback);
            var callback2 = new SDKMethods.ScanCallback(detectionCallback);
            
            // Flags combine as bits: scan alone gives 1, scan plus upload gives 1 | 2 = 3, and
            // upload without scan stays 0.
            uint cloudScanMode = SDKMethods.CLOUD_NO_PERMISSION;
            if (scanOptions.CloudScan)
            {
                cloudScanMode = SDKMethods.CLOUDAV_SCAN;
                if (scanOptions.CloudUpload)
                {
                    cloudScanMode = SDKMethods.CLOUDAV_SCAN | SDKMethods.CLOUDAV_UPLOAD;
                }
            }
            
            // This import has no SetLastError, so GetLastErrorCode does not reflect a failure from
            // this call.
            return SDKMethods.wsdk_scan_system(cloudScanMode, callback1, callback2);
        }

        /// <summary>
        /// Starts a path scan.
        /// </summary>
        public bool StartPathScan(string[] pathList, 
            ScanOptions scanOptions,  
            GetStatusEvent statusCallback, 
            GetDetectionEvent detectionCallback)
        {
            var callback1 = new SDKMethods.StatusCallback(statusCallback);
            var callback2 = new SDKMethods.ScanCallback(detectionCallback);

            // Same permission mapping as StartSystemScan; the two must be changed together.
            uint cloudScanMode = SDKMethods.CLOUD_NO_PERMISSION;  
            if (scanOptions.CloudScan)
            {
                cloudScanMode = SDKMethods.CLOUDAV_SCAN;
                if (scanOptions.CloudUpload)
                {
                    cloudScanMode = SDKMethods.CLOUDAV_SCAN | SDKMethods.CLOUDAV_UPLOAD;
                }
            }
            // The array length is sent as the count; an empty array sends 0.
            return SDKMethods.wsdk_scan_path(pathList, pathList.Length, cloudScanMode, callback1, callback2);
        }

        /// <summary>
        /// Tries to stop a possibly ongoing scan.
        /// </summary>
        public void StopScan()
        {
            SDKMethods.wsdk_scan_stop();
        }

        /// <summary>
        /// Adds a detection to quarantine.
        /// </summary>
        public bool AddQuarantine(string path, string detection)
        {
            return SDKMethods.wsdk_add_quarantine(path, detection);
        }

        /// <summary>
        /// Restores a quarantine item to its original place.
        /// </summary>
        public bool RestoreQuarantine(string path)
        {
            return SDKMethods.wsdk_restore_quarantine(path);
        }

        /// <summary>
        /// Deletes an item from quarantine.
        /// </summary>
        public bool DeleteQuarantine(string path)
        {
            return SDKMethods.wsdk_remove_quarantine(path);
        }

        /// <summary>
        /// Lists glocal quarantine items.
        /// </summary>
        /// <returns>List of items</returns>
        /// <exception cref="SDKException"></exception>
        public List<QUARANTINE_ITEM> GetQuarantineList()
        {
            uint length = 0;
            IntPtr ptr = IntPtr.Zero;
            var items = new List<QUARANTINE_ITEM>();

            // First call with a null buffer asks the SDK only for the item count in length.
            if (!SDKMethods.wsdk_list_quarantines(ptr, ref length))
            {
                int ec = Marshal.GetLastWin32Error();
                throw new SDKException("ListQuarantines failed.", new Win32Exception(ec));
            }
            
            // Buffer size is element size times the count from the first call; with a count of 0
            // nothing is read back.
            ptr = Marshal.AllocHGlobal((int)(Marshal.SizeOf(typeof(QUARANTINE_ITEM))*length));
            // length is passed again by ref, so the loop below uses whatever count the second call
            // reports.
            if (!SDKMethods.wsdk_list_quarantines(ptr, ref length))
            {
                int ec = Marshal.GetLastWin32Error();
                throw new SDKException("Could not get quarantine list from SDK.", new Win32Exception(ec));
            }
            
            // Steps through the buffer one marshalled element at a time.
            for (int i = 0; i < length; i++)
            {
                items.Add((QUARANTINE_ITEM)Marshal.PtrToStructure(ptr, typeof(QUARANTINE_ITEM
                    ))!);
                // Advancing by the marshalled size, not the managed size, matches the layout the
                // SDK writes.
                ptr += Marshal.SizeOf(typeof(QUARANTINE_ITEM));
            }
            return items;
        }

        /// <summary>
        /// Adds a path to whitelist.
        /// </summary>
        public bool AddWhitelist(string path)
        {
            return SDKMethods.wsdk_add_whitelist(path);
        }

        /// <summary>
        /// Removes a path from the whitelist.
        /// </summary>
        public bool RemoveWhitelist(string path)
        {
            return SDKMethods.wsdk_remove_whitelist(path);
        }

        /// <summary>
        /// Lists global whitelist paths.
        /// </summary>
        /// <returns>List of paths</returns>
        /// <exception cref="SDKException"></exception>
        public List<WHITELIST_BLACKLIST_ITEM> GetWhitelist()
        {
            uint length = 0;
            IntPtr ptr = IntPtr.Zero;
            
            var items = new List<WHITELIST_BLACKLIST_ITEM>();
            
            // Two-call pattern as in GetQuarantineList: the first call reports the count, the
            // second fills the buffer.
            if (!SDKMethods.wsdk_list_whitelists(ptr, ref length))
            {
                int ec = Marshal.GetLastWin32Error();   
                throw new SDKException("GetWhitelist failed.", new Win32Exception(ec));
            }
            
            // Element size times the count from the first call.
            ptr = Marshal.AllocHGlobal((int)(Marshal.SizeOf(typeof(WHITELIST_BLACKLIST_ITEM))*length));
            if (!SDKMethods.wsdk_list_whitelists(ptr, ref length))
            {
                int ec = Marshal.GetLastWin32Error();
                throw new SDKException("GetWhitelist failed.", new Win32Exception(ec));
            }
            
            // Reads length elements as updated by the second call.
            for (int i = 0; i < length; i++)
            {
                items.Add((WHITELIST_BLACKLIST_ITEM)Marshal.PtrToStructure(ptr, typeof(WHITELIST_BLACKLIST_ITEM
                    ))!);
                ptr += Marshal.SizeOf(typeof(WHITELIST_BLACKLIST_ITEM));
            }
            return items;
        }

        /// <summary>
        /// Adds a path to blacklist.
        /// </summary>
        public bool AddBlacklist(string path)
        {
            return SDKMethods.wsdk_add_blacklist(path);
        }

        /// <summary>
        /// Removes a path from the blacklist.
        /// </summary>
        public bool RemoveBlacklist(string path)
        {
            return SDKMethods.wsdk_remove_blacklist(path);
        }

        /// <summary>
        /// Lists global blacklist paths.
        /// </summary>
        /// <returns>List of paths</returns>
        /// <exception cref="SDKException"></exception>
        public List<WHITELIST_BLACKLIST_ITEM> GetBlacklist()
        {
            uint length = 0;
            var ptr = IntPtr.Zero;

            var items = new List<WHITELIST_BLACKLIST_ITEM>();
            
            // Two-call pattern as in GetQuarantineList: the first call reports the count, the
            // second fills the buffer.
            if (!SDKMethods.wsdk_list_blacklists(ptr, ref length))
            {
                int ec = Marshal.GetLastWin32Error();
                throw new SDKException("GetBlacklist failed.", new Win32Exception(ec));
            }

            // Element size times the count from the first call.
            ptr = Marshal.AllocHGlobal((int)(Marshal.SizeOf(typeof(WHITELIST_BLACKLIST_ITEM))*length));
            if (!SDKMethods.wsdk_list_blacklists(ptr, ref length))
            {
                int ec = Marshal.GetLastWin32Error();
                throw new SDKException("GetBlacklist failed.", new Win32Exception(ec));
            }
            
            // Reads length elements as updated by the second call.
            for (int i = 0; i < length; i++)
            {
                items.Add((WHITELIST_BLACKLIST_ITEM)Marshal.PtrToStructure(ptr, typeof(WHITELIST_BLACKLIST_ITEM
                    ))!);
                ptr += Marshal.SizeOf(typeof(WHITELIST_BLACKLIST_ITEM));
            }
            return items;
        }

        /// <summary>
        /// Enables real time protection.
        /// </summary>
        public bool EnableRealtime(GetDetectionEvent detectionCallback)
        {
            // Kept in a static field so the delegate stays reachable while the SDK can still raise
            // real-time events, including across new instances made by the CLI.
            _realtimeCallback = new SDKMethods.ScanCallback(detectionCallback);
            return SDKMethods.wsdk_enable_realtime(_realtimeCallback);
        }

        /// <summary>
        /// Disables reaktime protection.
        /// </summary>
        public bool DisableRealtime()
        {
            // The reference is dropped only after the SDK has been told to stop, so no event
            // arrives on a collected delegate.
            var ret = SDKMethods.wsdk_disable_realtime();
            _realtimeCallback = null;
            return ret;
        }

        /// <summary>
        /// Updates the SDK's internal signature database.
        /// </summary>
        public bool Update(GetUpdateEvent updateCallback)
        {
            // The delegate is not stored; it is reachable only for the length of this call.
            return SDKMethods.wsdk_update(new SDKMethods.UpdateCallback(updateCallback));
        }

        /// <summary>
        /// Enables automatic update, will check signature db and download if needed.
        /// </summary>
        public bool EnableAutoUpdate(GetUpdateEvent updateCallback, int interval)
        {
            // Stored statically for the same reason as _realtimeCallback: the SDK calls it long
            // after this method returns.
            _autoUpdateCallback = new SDKMethods.UpdateCallback(updateCallback);
            return SDKMethods.wsdk_auto_update_enable(_autoUpdateCallback, interval);
        }

        /// <summary>
        /// Disables automatic update.
        /// </summary>
        public bool DisableAutoUpdate()
        {
            // Disabled in the SDK first, then released, so no pending update event can target a
            // freed delegate.
            var ret = SDKMethods.wsdk_auto_update_disable();
            _autoUpdateCallback = null;
            return ret;
        }

        /// <summary>
        /// Enables web protection.
        /// </summary>
        public bool EnableWebProtection(GetDetectionEvent detectionCallback)
        {
            // Stored statically so the web protection delegate outlives this call.
            _webProtectionCallback = new SDKMethods.ScanCallback(detectionCallback);
            return SDKMethods.wsdk_enable_web_protection(_webProtectionCallback);
        }

        /// <summary>
        /// Disables web protection.
        /// </summary>
        public bool DisableWebProtection()
        {
            // Disabled in the SDK before the delegate is released.
            var ret = SDKMethods.wsdk_disable_web_protection();
            _webProtectionCallback = null;
            return ret;
        }

        /// <summary>
        /// Runs through ConsoleSession.dll, not the SDK library; any managed exception, such as
        /// failure to load that library, is logged and reported as false.
        /// </summary>
        public bool RunAsUser(string command)
        {
            try
            {
                return SDKMethods.run_process_in_console(command);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RunAsUser failed.");
            }

            return false;
        }

        /// <summary>
        /// Used for getting last error code if any of SDK calls fail.
        /// </summary>
        public int GetLastErrorCode()
        {
            // Only meaningful straight after a call whose import sets SetLastError; any later
            // interop call may overwrite the value.
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Indicates whether the SDK is initialized or not.
        /// </summary>
        public bool IsInitialized()
        {
            return _isInitialized;
        }

        /// <summary>
        /// Installs SDK (driver, service and so on).
        /// </summary>
        public bool Install(bool installDriver)
        {
            return SDKMethods.wsdk_install(installDriver);
        }

        /// <summary>
        /// Uninstalls SDK.
        /// </summary>
        public bool Uninstall(bool onlyDriver)
        {
            return SDKMethods.wsdk_uninstall(onlyDriver);
        }
    }
}
