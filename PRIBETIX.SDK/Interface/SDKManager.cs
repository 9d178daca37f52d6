using System;
using System.Runtime.InteropServices;
using PRIBETIX.SDK.Exceptions;


namespace PRIBETIX.SDK.Interface
{
    /// <summary>
    /// Process-wide wrapper over the native engine. Every member forwards to SDKMethods, so call
    /// Init once before using the others.
    /// </summary>
    public class SDKManager
    {
        private static bool _isInitialized = false;
        private static readonly Object Lock = new();

        private static SDKManager _sdkManager = null;
        // The engine calls these back after the call that handed them over has returned, so a
        // field holds each one and the garbage collector cannot free it while the engine holds it.
        private static SDKMethods.StatusCallback _scanStatusCallback = null;
        private static SDKMethods.ScanCallback _scanDetectionCallback = null;
        private static SDKMethods.ScanCallback _realtimeCallback = null;
        private static SDKMethods.UpdateCallback _updateCallback = null;
        private static SDKMethods.UpdateCallback _autoUpdateCallback = null;

        /// <summary>
        /// Private so that Instance is the only way to get an object.
        /// </summary>
        private SDKManager()
        {

        }
        public static SDKManager Instance
        {
            get
            {
                //Double check lock(위험하지만 성능을 위해 사용)
                if (_sdkManager == null)
                {
                    lock (Lock)
                    {
                        // Checked again under the lock because another thread may have created the
                        // instance while this one waited. This keeps it to a single object.
                        if (_sdkManager == null)
                        {
                            _sdkManager = new SDKManager();
                        }
                    }
                }

                return _sdkManager;
            }
        }

        public delegate void GetDetectionEvent(string path, string virname, string md5);
        public delegate void GetStatusEvent(int status, string current_file, int total_count, int scanned_count, float percentage, int clean_count, int detected_count, int start_time, int duration);
        public delegate void GetUpdateEvent(int status, string current_file, int total_db_count, int downloaded_db_count, float percentage, int success_count, int failed_count, int start_time, int duration);


        /// <summary>
        /// WSDK 초기화
        /// </summary>
        public void Init()
        {
            //Double check lock(위험하지만 성능을 위해 사용)
            if (_isInitialized)
            {
                return;
            }

            lock (Lock)
            {
                // Checked again under the lock so wsdk_init runs at most once, even when several
                // threads call Init together.
                if (!_isInitialized)
                {
                    if (!SDKMethods.wsdk_init())
                    {
                        // The flag stays false here, so a later Init call tries wsdk_init again
                        // instead of returning early.
                        throw new SDKException("Failed to initialize WSDK!");
                    }
                    // Set only after a successful native init, so IsInitialized never reports a
                    // failed start as ready.
                    _isInitialized = true;
                }
            }

        }

        /// <summary>
        /// WSDK 초기화 여부
        /// </summary>
        public bool IsInitialized()
        {
            return _isInitialized;
        }

        /// <summary>
        /// WSDK 설치
        /// </summary>
        /// <param name="installDriver"> 드라이버 설치 여부 </param>
        /// <returns></returns>
        public bool Install(bool installDriver)
        {
            // Pass true to install the driver along with the engine.
            return SDKMethods.wsdk_install(installDriver);
        }

        /// <summary>
        /// WSDK 제거
        /// </summary>
        /// <param name="onlyDriver"> 드라이버만 제거할 경우 true </param>
        /// <returns></returns>
        public bool Uninstall(bool onlyDriver)
        {
            // Pass true to remove just the driver.
            return SDKMethods.wsdk_uninstall(onlyDriver);
        }

        public void Destroy()
        {
            SDKMethods.wsdk_destroy();
        }

        /// <summary>
        /// 엔진 버전
        /// </summary>
        /// <returns>file format: 0xa.0xb.0xc.0xd, 0xa: major version, 0xb: minor version, 0xc: build, 0xd: api version</returns>
        public uint GetVersion()
        {
            return SDKMethods.wsdk_get_version();
        }

        public bool Clean(string path)
        {
            return SDKMethods.wsdk_clean(path);
        }

        public bool SetSettings(WSDK_SETTING settings)
        {
            return SDKMethods.wsdk_set_settings(settings);
        }

        /// <summary>
        /// 엔진이 준비 상태인지 확인
        /// </summary>
        /// <returns></returns>
        public bool IsScanReady()
        {
            return SDKMethods.wsdk_is_scan_ready();
        }
        /// <summary>
        /// 시스템 스캔을 시작
        /// </summary>
        /// <param name="scanOptions"></param>
        /// <param name="statusCallback"> 스캔 상태 표시 콜백 </param>
        /// <param name="detectionCallback"> 악성코드 감지 콜백 </param>
        /// <returns></returns>
        public bool StartSystemScan(ScanOptions scanOptions, GetStatusEvent statusCallback, GetDetectionEvent detectionCallback)
        {
            // Wraps the managed callbacks in the native callback types. A null callback throws
            // here, before any scan starts.
            var status = new SDKMethods.StatusCallback(statusCallback.Invoke);
            var callback = new SDKMethods.ScanCallback(detectionCallback.Invoke);

            // Without CloudScan the engine gets CLOUD_NO_PERMISSION. CloudUpload is ignored in
            // that case.
            uint cloud_scan = SDKMethods.CLOUD_NO_PERMISSION;
            if(scanOptions.CloudScan)
            {
                cloud_scan = SDKMethods.CLOUDAV_SCAN;
                if(scanOptions.CloudUpload)
                {
                    // The upload bit is only ever combined with the scan bit, so the value is
                    // CLOUDAV_SCAN or CLOUDAV_SCAN | CLOUDAV_UPLOAD.
                    cloud_scan |= SDKMethods.CLOUDAV_UPLOAD;
                }
            }

            _scanStatusCallback = status;
            _scanDetectionCallback = callback;
            return SDKMethods.wsdk_scan_system(cloud_scan, status, callback);
        }
        /// <summary>
        /// 경로 탐색 스캔 시작
        /// </summary>
        /// <param name="pathList"> 스캔할 경로(복수 선택 가능) </param>
        /// <param name="scanOptions"></param>
        /// <param name="statusCallback"> 스캔 상태 표시 콜백 </param>
        /// <param name="detectionCallback"> 악성코드 감지 콜백 </param>
        /// <returns></returns>
        public bool StartPathScan(string[] pathList, ScanOptions scanOptions, GetStatusEvent statusCallback, GetDetectionEvent detectionCallback)
        {
            var status = new SDKMethods.StatusCallback(statusCallback.Invoke);
            var callback = new SDKMethods.ScanCallback(detectionCallback.Invoke);

            // Same cloud flag rules as StartSystemScan.
            uint cloud_scan = SDKMethods.CLOUD_NO_PERMISSION;
            if(scanOptions.CloudScan)
            {
                cloud_scan = SDKMethods.CLOUDAV_SCAN;
                if(scanOptions.CloudUpload)
                {
                    cloud_scan |= SDKMethods.CLOUDAV_UPLOAD;
                }
            }

            // The count comes from the array itself. A null pathList throws before the native
            // call, and three paths pass 3.
            _scanStatusCallback = status;
            _scanDetectionCallback = callback;
            return SDKMethods.wsdk_scan_path(pathList, pathList.Length, cloud_scan, status, callback);
        }
        /// <summary>
        /// 스캔 중지
        /// </summary>
        public void StopScan()
        {
            SDKMethods.wsdk_scan_stop();
        }

        public bool AddQuarantine(string path, string detection)
        {
            return SDKMethods.wsdk_add_quarantine(path, detection);
        }
        public bool RestoreQuarantine(string path)
        {
            return SDKMethods.wsdk_restore_quarantine(path);
        }
        public bool DeleteQuarantine(string path)
        {
            return SDKMethods.wsdk_remove_quarantine(path);
        }
        public bool AddWhitelist(string path)
        {
            return SDKMethods.wsdk_add_whitelist(path);
        }
        public bool RemoveWhitelist(string path)
        {
            return SDKMethods.wsdk_remove_whitelist(path);
        }
        public bool AddBlacklist(string path)
        {
            return SDKMethods.wsdk_add_blacklist(path);
        }
        public bool RemoveBlacklist(string path)
        {
            return SDKMethods.wsdk_remove_blacklist(path);
        }

        /// <summary>
        /// 실시간 감시 활성화
        /// </summary>
        /// <param name="detectionCallback"> 악성코드 감지 콜백 </param>
        /// <returns></returns>
        public bool EnableRealtime(GetDetectionEvent detectionCallback)
        {
            // Detections found by live protection arrive through this callback.
            _realtimeCallback = new SDKMethods.ScanCallback(detectionCallback.Invoke);
            return SDKMethods.wsdk_enable_realtime(_realtimeCallback);
        }
        /// <summary>
        /// 실시간 감시 비활성화
        /// </summary>
        /// <returns></returns>
        public bool DisableRealtime()
        {
            return SDKMethods.wsdk_disable_realtime();
        }

        /// <summary>
        /// 최신 버전 업데이트
        /// </summary>
        /// <param name="updateCallback"> 업데이트 상태 표시 콜백 </param>
        /// <returns></returns>
        public bool Update(GetUpdateEvent updateCallback)
        {
            _updateCallback = new SDKMethods.UpdateCallback(updateCallback.Invoke);
            return SDKMethods.wsdk_update(_updateCallback);
        }
        public bool EnableAutoUpdate(GetUpdateEvent updateCallback, int interval)
        {
            _autoUpdateCallback = new SDKMethods.UpdateCallback(updateCallback.Invoke);
            // interval is passed to the native side unchanged. It is not checked here.
            return SDKMethods.wsdk_auto_update_enable(_autoUpdateCallback, interval);
        }

        /// <summary>
        /// 자동 업데이트 비활성화
        /// </summary>
        /// <returns></returns>
        public bool DisableAutoUpdate()
        {
            return SDKMethods.wsdk_auto_update_disable();
        }

        public bool RunAsUser(string command)
        {
            // Runs the command through run_process_in_console and returns whether that call
            // reported success.
            return SDKMethods.run_process_in_console(command);
        }


        public int GetLastErrorCode()
        {

            // Returns the Win32 error recorded by the most recent platform call on this thread.
            // Read it right after the failing call, before any other native call replaces it.
            return Marshal.GetLastWin32Error();
        }
    }
}
