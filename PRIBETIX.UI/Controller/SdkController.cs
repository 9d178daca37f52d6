/*
 * Connects the Sciter UI to the scanning SDK. OnEvent maps a route name to scans, cleanup actions,
 * database updates and protection toggles, and the SDK callbacks send progress and detections back
 * to the UI through ScriptCall. A single shared instance, created by GetInstance, holds the
 * per-scan state: id, detection and failure counters, stop and finalized flags, and status.
 * StartScan resets that state and the status and detection callbacks update it. Scans and database
 * updates run on background threads, and Status is set only by ScanStatusCallback, which drives
 * IsThereOnGoingScan. Protection toggles are saved to Registry only after the SDK call succeeds,
 * while cloud scanning and auto upload are plain settings read when a scan starts.
 */
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.Enums;
using PRIBETIX.SDK;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.Sciter;
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Sciter.Objects;
using SAV_SDK = PRIBETIX.SDK.SDKManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using PRIBETIX.Domain.Dto;
using System.Threading;
using PRIBETIX.UI.Services;
using System.IO;

namespace PRIBETIX.UI.Controller;

public class SdkController: BaseController
{
    /// <summary>
    /// Holds whichever background thread was started last, by UpdateDb or by StartScan; each start
    /// overwrites it, and being static it is shared rather than per instance.
    /// </summary>
    private static Thread updateThread = null;
    /// <summary>
    /// Guards creation of the shared instance in GetInstance and the Destroy call in
    /// DestroyIfCreated.
    /// </summary>
    private static readonly object Lock = new object();
    private readonly SAV_SDK _sdkManager;
    private static SdkController? _sdkController = null;
    private static readonly AnalyticsService analyticsSvc = AnalyticsService.GetInstance();
    /// <summary>
    /// Passed to FpReportService when false-positive reports are submitted; stays null unless a
    /// caller assigns it.
    /// </summary>
    public Func<bool>? OnProxyAuthRequired;
    /// <summary>
    /// Counts each ScanDetectionCallback for the current scan; DetectionCount subtracts
    /// _ignoredDetectionCount from it, and ResetScan zeroes both together with
    /// _failedScanObjectCount.
    /// </summary>
    private uint _totalDetectionCount = 0;
    private uint _ignoredDetectionCount = 0;
    private uint _failedScanObjectCount = 0;
    /// <summary>
    /// Set by StopScan and cleared by ResetScan; the scan thread checks it once, before asking the
    /// SDK to start scanning.
    /// </summary>
    private bool _isScanStopRequested = false;
    private string _currentScanId = string.Empty;
    /// <summary>
    /// Starts true so the first scan is allowed. StartScan sets it false after launching its
    /// thread, and only ResetScan sets it back to true, so the UI must send ScanReset between
    /// scans.
    /// </summary>
    private bool _isScanFinalized = true;
    /// <summary>
    /// Last duration reported by ScanStatusCallback, reused by the ScanStop analytics event.
    /// </summary>
    private TimeSpan _currentDuration = TimeSpan.Zero;

    /// <summary>
    /// Private, so GetInstance is the only way to obtain the controller.
    /// </summary>
    private SdkController(SAV_SDK sdkManager)
    {
        _sdkManager = sdkManager;
    }

    public string CurrentScanId => _currentScanId;

    /// <summary>
    /// Written only by ScanStatusCallback from the SDK's status codes, so it holds the enum's
    /// default value until the first callback arrives.
    /// </summary>
    public SCAN_UPDATE_STATUS Status { get; private set; }
    public SCAN_TYPE Type { get; private set; } = SCAN_TYPE.SCAN_SYSTEM;

    /// <summary>
    /// Only these three states count as an ongoing scan; any other status, such as STATUS_FINISHED,
    /// STATUS_FAILED or STATUS_CANCELLED, counts as not ongoing, which lets UpdateDb run again.
    /// </summary>
    public bool IsThereOnGoingScan => Status == SCAN_UPDATE_STATUS.STATUS_STARTED ||
                                      Status == SCAN_UPDATE_STATUS.STATUS_ENUMERATING ||
                                      Status == SCAN_UPDATE_STATUS.STATUS_PERFORMING;

    public bool IsScanFinalized => _isScanFinalized;
    public bool AnyDetection => DetectionCount > 0;
    public bool AnyFailedScanObject => FailedScanObjectCount > 0;
    public uint DetectionCount => _totalDetectionCount - _ignoredDetectionCount;
    public uint FailedScanObjectCount => _failedScanObjectCount;
    public bool IsScanStopRequested => _isScanStopRequested;

    /// <summary>
    /// Double-checked locking: the unlocked null check avoids taking the lock once the instance
    /// exists, and the second check inside the lock stops two threads from both constructing one.
    /// Only the first call uses its sdkManager argument; later calls return the existing instance
    /// and ignore it.
    /// </summary>
    public static SdkController GetInstance(SAV_SDK sdkManager)
    {
        if (_sdkController != null)
        {
            return _sdkController;
        }

        lock (Lock)
        {
            if (_sdkController == null)
            {
                _sdkController = new SdkController(sdkManager);
            }
        }

        return _sdkController;
    }

    /// <summary>
    /// Destroys the SDK through the existing instance if one was created, without creating one; the
    /// instance itself stays assigned afterwards.
    /// </summary>
    public static void DestroyIfCreated()
    {
        lock (Lock)
        {
            _sdkController?.Destroy();
        }
    }

    public uint GetSdkVersion()
    {
        return _sdkManager.GetVersion();
    }

    public void Destroy()
    {
        Logger.Info("Destroying SDK...");
        _sdkManager.Destroy();
    }

    /// <summary>
    /// Returns CLEAN_FAILED without calling the SDK for a null or whitespace path, and also when
    /// the SDK call throws, since the exception is only logged. The cleaned analytics event is sent
    /// in every case and carries the current scan id and the result name.
    /// </summary>
    private CLEAN_RESULT Clean(string path)
    {
        Logger.Info($"Deleting item... Path: {path}");

        CLEAN_RESULT result = CLEAN_RESULT.CLEAN_FAILED;
        try
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                result = _sdkManager.Clean(path);
            }
        }
        catch (Exception exception)
        {
            Logger.Error(exception, $"SDK call failed. Operation: {nameof(Clean)}");
        }

        if (result == CLEAN_RESULT.CLEAN_FAILED) Logger.Error($"Failed to clean object. Path: {path}");

        analyticsSvc.SendEventAsync("pribetix_malware_cleaned", new
        {
            scan_id = _currentScanId,
            path,
            result = result.ToString()
        });

        return result;
    }

    /// <summary>
    /// Returns true as soon as the update thread is started, not when the update succeeds; the
    /// SDK's result is only logged, and progress reaches the UI through DbUpdateCallback.
    /// </summary>
    public bool UpdateDb()
    {
        Logger.Info("Updating SDK database...");
        //We will not allow DB Update while a scan is in progress, because SDK may have locked the database file.
        if (IsThereOnGoingScan)
        {
            Logger.Warn("Skipping SDK database update due to an ongoing scan.");
            return false;
        }

        // A background thread does not keep the process alive on exit; a ThreadAbortException is
        // logged as a stop, not as a failure.
        updateThread = new Thread(() =>
        {
            try
            {
                if (!_sdkManager.Update(DbUpdateCallback))
                {
                    Logger.Error("Failed to update DB.");
                }
            }
            catch (ThreadAbortException e)
            {
                Logger.Info("Update thread has been stopped.\r\nExceptionState: {0}", (string?)e.ExceptionState);
            }
        })
        { IsBackground = true };
        updateThread.Start();

        return true;
    }

    public bool Install(bool installDriver)
    {
        Logger.Info("Installing SDK...");
        if (!_sdkManager.Install(installDriver))
        {
            Logger.Error("Failed to install SDK.");
            return false;
        }

        return true;
    }

    public bool Uninstall()
    {
        Logger.Info("Uninstalling SDK...");
        if (!_sdkManager.Uninstall(true))
        {
            Logger.Error("Failed to uninstall SDK.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Requires that no scan is running and that the previous one was finalized by ResetScan;
    /// otherwise it logs and returns without starting anything. The scan runs on a background
    /// thread, so this method returns before the SDK reports any status.
    /// </summary>
    private void StartScan(List<string>? paths = null)
    {
        var normalizedPaths = paths?.Select(p => new Uri(p).LocalPath).ToArray();
        if (IsThereOnGoingScan || !IsScanFinalized)
        {
            Logger.Error(new InvalidOperationException("An invalid operation exception occurred."), "There is already an ongoing scan.");
            return;
        }

        // Clears the counters and flags left by the previous scan before the new id is generated,
        // so detections counted from now on belong to this id.
        ResetScan();
        _currentScanId = Guid.NewGuid().ToString();

        Logger.Info("Starting scan with ID: " + _currentScanId);
        updateThread = new Thread(() =>
        {
            try
            {
                // If StopScan ran before this thread got going, the UI is told through the normal
                // status path that the scan was cancelled, with all counts zero, and the SDK scan
                // is never started.
                if (IsScanStopRequested)
                {
                    ScanStatusCallback((int)SCAN_UPDATE_STATUS.STATUS_CANCELLED, string.Empty, 0, 0, 0, 0, 0, 0, 0);
                    return;
                }

                // Cloud scanning and auto upload are read from the settings here, when the thread
                // starts, so toggling them during a scan affects only later scans.
                var scanOptions = new ScanOptions
                {
                    CloudScan = Registry.App.Settings.CloudScanner,
                    CloudUpload = Registry.App.Settings.AutoUpload
                };

                // A null or empty path list means a system scan. Type is
                // assigned on the worker thread, so it changes only once the thread actually runs.
                if (normalizedPaths == null || normalizedPaths.Length == 0)
                {
                    Type = SCAN_TYPE.SCAN_SYSTEM;
                    if (!_sdkManager.StartSystemScan(scanOptions, ScanStatusCallback, ScanDetectionCallback))
                    {
                        Logger.Error("Failed to start scan.");
                    }
                }
                else
                {
                    Type = SCAN_TYPE.SCAN_PATH;
                    if (!_sdkManager.StartPathScan(normalizedPaths, scanOptions, ScanStatusCallback, ScanDetectionCallback))
                    {
                        Logger.Error("Failed to start scan.");
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                Logger.Info("Scan thread has been stopped.\r\nExceptionState: {0}", (string?)e.ExceptionState);
            }
        })
        { IsBackground = true };
        updateThread.Start();

        // Set after Start. From this point StartScan refuses new scans until ScanReset calls
        // ResetScan, even after the SDK reports that the scan finished.
        _isScanFinalized = false;
    }

    public void StartSystemScan()
    {
        Logger.Info("Starting system scan...");
        StartScan();
    }

    public void StartCustomScan(List<string> paths)
    {
        Logger.Info($"Starting a path scan... Paths: {string.Join("|", paths)}");
        StartScan(paths);
    }

    /// <summary>
    /// Only sets the flag and asks the SDK to stop; Status changes later, when the SDK reports back
    /// through ScanStatusCallback. The flag also cancels a scan whose thread has not yet started
    /// the SDK scan.
    /// </summary>
    private void StopScan()
    {
        Logger.Info("Stopping scan...");
        _isScanStopRequested = true;
        _sdkManager.StopScan();
    }

    /// <summary>
    /// Applies each action the UI chose, in list order; an Action string other than the four
    /// handled here is skipped. Only delete actions affect the returned result.
    /// </summary>
    private CLEAN_RESULT ScanAction(List<ScanActionEventArgs> args)
    {
        Logger.Info("Applying scan actions...");
        var result = CLEAN_RESULT.CLEAN_FAILED;

        var quarantineCtrl = QuarantineController.GetInstance(_sdkManager);
        var whitelistCtrl = WhitelistController.GetInstance(_sdkManager);

        var reportObjectList = new List<FalsePositiveObject>();

        foreach (var arg in args)
        {
            switch (arg.Action)
            {
                // Quarantine and exclusion outcomes are neither checked nor reflected in the
                // return value.
                case "quarantine":
                    quarantineCtrl.Add(arg.Path, arg.Detection);
                    break;
                case "delete":
                    // The result becomes CLEAN_SUCCESS as soon as any one delete succeeds, and a
                    // later failure does not undo it. When no delete succeeds, CLEAN_FAILED is
                    // returned, even if deletes were attempted.
                    result = Clean(arg.Path) == CLEAN_RESULT.CLEAN_SUCCESS ? CLEAN_RESULT.CLEAN_SUCCESS : result;
                    break;
                case "exclude":
                    whitelistCtrl.Add(arg.Path);
                    break;
                // Publisher and Size are not known here, so they are sent as null and 0.
                case "report":
                    reportObjectList.Add(new FalsePositiveObject
                    {
                        ObjectPath = arg.Path,
                        Detection = arg.Detection,
                        Md5 = arg.Md5,
                        Publisher = null,
                        Size = 0,
                        FpSource = "Scan"
                    });
                    //Create exclusion against a false report, because in any case we think this is a false positive.
                    whitelistCtrl.Add(arg.Path);
                    break;
            }
        }

        // Submission runs on the thread pool so this call returns at once. The whitelist entries
        // added above stay in place whatever the submission outcome, and every reported object's
        // analytics event carries the same overall success flag.
        if (reportObjectList.Any())
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Logger.Info("Sending false positive list to cloud...");
                    var service = new FpReportService(OnProxyAuthRequired, reportObjectList);
                    var isServiceOk = service.Submit();

                    foreach (var reportObject in reportObjectList)
                    {
                        _ = analyticsSvc.SendEventAsync("pribetix_report_fp", new
                        {
                            object_path = reportObject.ObjectPath,
                            is_success = isServiceOk
                        });
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex,
                        "An error occurred while sending false positive detection list to cloud.");
                }
            });
        }

        return result;
    }

    /// <summary>
    /// Also called from the ScanReset route, and the only place that sets _isScanFinalized back to
    /// true. Status, Type and the scan id keep their values.
    /// </summary>
    private void ResetScan()
    {
        Logger.Info("Resetting scan...");
        _totalDetectionCount = 0;
        _ignoredDetectionCount = 0;
        _failedScanObjectCount = 0;
        _isScanFinalized = true;
        _isScanStopRequested = false;
    }

    /// <summary>
    /// Reads Status and the finalized flag without locking, so the result is a snapshot of whatever
    /// the callbacks last set.
    /// </summary>
    public ScanStatusDto GetScanStatus()
    {
        Logger.Info("Getting scan status...");
        return new ScanStatusDto
        {
            Status = (int)Status,
            IsThereOngoingScan = IsThereOnGoingScan,
            IsScanFinalized = IsScanFinalized
        };
    }

    private bool EnableRealtime()
    {
        Logger.Info("Enabling realtime protection..");
        if (!_sdkManager.EnableRealtime(RealtimeDetectionCallback))
        {
            Logger.Error("Failed to enable realtime protection.");
            return false;
        }
        return true;
    }

    private bool DisableRealtime()
    {
        Logger.Info("Disabling realtime protection...");
        if (!_sdkManager.DisableRealtime())
        {
            Logger.Error("Failed to disable realtime protection.");
            return false;
        }
        return true;
    }

    private bool EnableWebProtection()
    {
        Logger.Info("Enabling web protection..");
        if (!_sdkManager.EnableWebProtection(WebProtectionDetectionCallback))
        {
            Logger.Error("Failed to enable web protection.");
            return false;
        }
        return true;
    }

    private bool DisableWebProtection()
    {
        Logger.Info("Disabling web protection...");
        if (!_sdkManager.DisableWebProtection())
        {
            Logger.Error("Failed to disable web protection.");
            return false;
        }
        return true;
    }

    private bool EnableAutoUpdate()
    {
        Logger.Info("Enabling auto update...");
        // The configured interval, or 900000 when none is set, is divided by 1000 before being
        // passed, so the default gives 900; integer division drops any remainder, so 1500 gives 1.
        if (!_sdkManager.EnableAutoUpdate(DbUpdateCallback, (Registry.App.Sdk.UpdateInterval ?? 900000) / 1000))
        {
            Logger.Error("Failed to enable auto update.");
            return false;
        }
        return true;
    }

    private bool DisableAutoUpdate()
    {
        Logger.Info("Disabling auto update...");
        if (!_sdkManager.DisableAutoUpdate())
        {
            Logger.Error("Failed to disable auto update.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// With no argument it flips the saved setting; with an argument it applies that state. The
    /// setting is saved only when the SDK call succeeds, and the return value is the resulting
    /// state: true after enabling, false after disabling.
    /// </summary>
    public bool ToggleRealtime(bool? newState = null)
    {
        if (newState != null)
        {
            if (newState.Value)
            {
                if (EnableRealtime())
                {
                    Registry.App.Settings.RealtimeProtection = true;
                    Registry.Save();
                    return true;
                }
            }
            else
            {
                if (DisableRealtime())
                {
                    Registry.App.Settings.RealtimeProtection = false;
                    Registry.Save();
                    return false;
                }
            }
        }
        else if (!Registry.App.Settings.RealtimeProtection)
        {
            if (EnableRealtime())
            {
                Registry.App.Settings.RealtimeProtection = true;
                Registry.Save();
                return true;
            }
        }
        else
        {
            if (DisableRealtime())
            {
                Registry.App.Settings.RealtimeProtection = false;
                Registry.Save();
                return false;
            }
        }

        // Reached only when the SDK call failed, so the unchanged stored setting is returned; a
        // failed enable from off returns false.
        return Registry.App.Settings.RealtimeProtection;
    }

    /// <summary>
    /// Changes only the stored setting and makes no SDK call, so it cannot fail; the next scan's
    /// ScanOptions in StartScan picks the value up. With no argument it flips the current value.
    /// </summary>
    public bool ToggleCloudScanner(bool? newState = null)
    {
        if (newState != null)
        {
            if (newState.Value)
            {
                Logger.Info("Enabling cloud scanner...");
                Registry.App.Settings.CloudScanner = true;
                Registry.Save();
                return true;
            }
            else
            {
                Logger.Info("Disabling cloud scanner...");
                Registry.App.Settings.CloudScanner = false;
                Registry.Save();
                return false;
            }
        }

        if (!Registry.App.Settings.CloudScanner)
        {
            Logger.Info("Enabling cloud scanner...");
            Registry.App.Settings.CloudScanner = true;
            Registry.Save();
            return true;
        }
        else
        {
            Logger.Info("Disabling cloud scanner...");
            Registry.App.Settings.CloudScanner = false;
            Registry.Save();
            return false;
        }
    }

    /// <summary>
    /// Follows the same pattern as ToggleRealtime, for web protection: the setting is saved only
    /// after the SDK call succeeds, and the unchanged setting is returned on failure.
    /// </summary>
    public bool ToggleWebProtection(bool? newState = null)
    {
        if (newState != null)
        {
            if (newState.Value)
            {
                if (EnableWebProtection())
                {
                    Registry.App.Settings.WebProtection = true;
                    Registry.Save();
                    return true;
                }
            }
            else
            {
                if (DisableWebProtection())
                {
                    Registry.App.Settings.WebProtection = false;
                    Registry.Save();
                    return false;
                }
            }
        }
        else if (!Registry.App.Settings.WebProtection)
        {
            if (EnableWebProtection())
            {
                Registry.App.Settings.WebProtection = true;
                Registry.Save();
                return true;
            }
        }
        else
        {
            if (DisableWebProtection())
            {
                Registry.App.Settings.WebProtection = false;
                Registry.Save();
                return false;
            }
        }

        return Registry.App.Settings.WebProtection;
    }

    /// <summary>
    /// This follows the same rules as ToggleRealtime: the value is persisted only after the engine
    /// call succeeds.
    /// </summary>
    public bool ToggleAutoUpdate(bool? newState = null)
    {
        if (newState != null)
        {
            if (newState.Value)
            {
                if (EnableAutoUpdate())
                {
                    Registry.App.Settings.AutoUpdate = true;
                    Registry.Save();
                    return true;
                }
            }
            else
            {
                if (DisableAutoUpdate())
                {
                    Registry.App.Settings.AutoUpdate = false;
                    Registry.Save();
                    return false;
                }
            }
        }
        else if (!Registry.App.Settings.AutoUpdate)
        {
            if (EnableAutoUpdate())
            {
                Registry.App.Settings.AutoUpdate = true;
                Registry.Save();
                return true;
            }
        }
        else
        {
            if (DisableAutoUpdate())
            {
                Registry.App.Settings.AutoUpdate = false;
                Registry.Save();
                return false;
            }
        }

        // Reached only when the engine call failed, so the unchanged stored value is returned.
        return Registry.App.Settings.AutoUpdate;
    }

    /// <summary>
    /// Works like ToggleCloudScanner, for the auto upload setting, which becomes
    /// ScanOptions.CloudUpload when the next scan starts.
    /// </summary>
    public bool ToggleAutoUpload(bool? newState = null)
    {
        if (newState != null)
        {
            if (newState.Value)
            {
                Logger.Info("Enabling auto upload...");
                Registry.App.Settings.AutoUpload = true;
                Registry.Save();
                return true;
            }
            else
            {
                Logger.Info("Disabling auto upload...");
                Registry.App.Settings.AutoUpload = false;
                Registry.Save();
                return false;
            }
        }

        if (!Registry.App.Settings.AutoUpload)
        {
            Logger.Info("Enabling auto upload...");
            Registry.App.Settings.AutoUpload = true;
            Registry.Save();
            return true;
        }
        else
        {
            Logger.Info("Disabling auto upload...");
            Registry.App.Settings.AutoUpload = false;
            Registry.Save();
            return false;
        }
    }

    private void Reboot()
    {
        Logger.Warn("Rebooting the computer...");
        // The -r -t 0 arguments make shutdown.exe restart Windows with no delay.
        Utils.RunProcess("shutdown.exe", "-r -t 0");
    }

    /// <summary>
    /// Receives every scan status from the SDK. Storing Status here is what makes
    /// IsThereOnGoingScan true or false, and the finished branch saves LastScan as DateTime.Now
    /// ticks before sending analytics. Every status is forwarded to the UI, including the cancelled
    /// one that StartScan's thread reports itself.
    /// </summary>
    private void ScanStatusCallback(int status, string current_file,
        int total_count, int scanned_count, float percentage, int clean_count, int detected_count, int start_time, int duration)
    {
        Status = (SCAN_UPDATE_STATUS)status;
        _currentDuration = TimeSpan.FromSeconds(duration);

        if (Status == SCAN_UPDATE_STATUS.STATUS_FAILED)
        {
            var errorCode = _sdkManager.GetLastErrorCode();
            Logger.Error("Scan failed. ErrorCode: {0}", errorCode);
        }

        if (Status == SCAN_UPDATE_STATUS.STATUS_FINISHED)
        {
            Registry.App.Settings.LastScan = DateTime.Now.Ticks.ToString();
            Registry.Save();

            analyticsSvc.SendEventAsync("pribetix_scan_finished", new
            {
                scan_id = _currentScanId,
                total_count = total_count.ToString(),
                scanned_count = scanned_count.ToString(),
                clean_count = clean_count.ToString(),
                detected_count = detected_count.ToString(),
                duration = _currentDuration.ToString(@"hh\:mm\:ss")
            });
        }

        // The percentage is truncated to an int, so 99.9 shows as 99, and the duration in seconds
        // is formatted as hh:mm:ss; 3725 becomes 01:02:05.
        var callbackObject = new ScanStatusCallbackDto
        {
            Type = CallbackType.ScanStatusCallback.ToString(),
            Status = status,
            CurrentFile = current_file,
            TotalCount = total_count,
            ScannedCount = scanned_count,
            Percentage = (int)percentage,
            CleanCount = clean_count,
            DetectedCount = detected_count,
            StartTime = start_time,
            Duration = TimeSpan.FromSeconds(duration).ToString(@"hh\:mm\:ss"),
        };

        ScriptCall(new ScriptCallEventArgs("App.onScanStatus", callbackObject.ToSciterObject()));
    }

    /// <summary>
    /// Serves both UpdateDb and the SDK's auto update, so progress from either reaches the UI
    /// through App.onUpdateSdkProgress; it changes no controller state.
    /// </summary>
    private void DbUpdateCallback(int status, string current_file,
        int total_db_count, int downloaded_db_count, float percentage, int success_count, int failed_count, int start_time, int duration)
    {
        Logger.Info($"Database update callback received. Status: {status}");

        var callbackObject = new UpdateProgressCallbackDto
        {
            Type = CallbackType.ScanStatusCallback.ToString(),
            Status = status,
            CurrentFile = current_file,
            TotalDbCount = total_db_count,
            DownloadedDbCount = downloaded_db_count,
            Percentage = (int)percentage,
            SuccessCount = success_count,
            FailedCount = failed_count,
            StartTime = start_time,
            Duration = TimeSpan.FromSeconds(duration).ToString(@"hh\:mm\:ss")
        };

        ScriptCall(new ScriptCallEventArgs("App.onUpdateSdkProgress", callbackObject.ToSciterObject()));
    }

    /// <summary>
    /// Counts each detection for the current scan and gives the UI the configured DetectionAction
    /// as the default choice; the user's choices come back later through the ScanAction route.
    /// </summary>
    private void ScanDetectionCallback(string path, string virname, string md5)
    {
        Logger.Info($"Scan detection callback received. Path: {path}");

        _totalDetectionCount++;

        var callbackObject = new ScanDetectionCallbackDto
        {
            Type = CallbackType.ScanDetectionCallback.ToString(),
            Path = path,
            Detection = virname,
            Md5 = md5,
            DefaultAction = (int)Registry.App.Settings.DetectionAction,
        };

        ScriptCall(new ScriptCallEventArgs("App.onScanDetection", callbackObject.ToSciterObject()));

        analyticsSvc.SendEventAsync("pribetix_scan_detection", new
        {
            scan_id = _currentScanId,
            virus_name = virname,
            object_path = path,
            md5
        });
    }

    /// <summary>
    /// Realtime detections leave the scan counters untouched, carry no default action and have no
    /// scan id in their analytics event.
    /// </summary>
    private void RealtimeDetectionCallback(string path, string virname, string md5)
    {
        Logger.Info($"Realtime detection callback received. Path: {path}");

        var callbackObject = new ScanDetectionCallbackDto
        {
            Type = CallbackType.RealtimeDetectionCallback.ToString(),
            Path = path,
            Detection = virname,
            Md5 = md5,
        };

        ScriptCall(new ScriptCallEventArgs("App.onRealtimeDetection", callbackObject.ToSciterObject()));

        analyticsSvc.SendEventAsync("pribetix_realtime_detection", new
        {
            virus_name = virname,
            object_path = path,
            md5
        });
    }

    /// <summary>
    /// Forwards the detection to the UI only; unlike the other detection callbacks it sends no
    /// analytics event and changes no counters.
    /// </summary>
    private void WebProtectionDetectionCallback(string path, string virname, string md5)
    {
        Logger.Info($"Web Protection detection callback received. Path: {path}");
        Logger.Info($"Realtime detection callback received. Path: {path}");

        var callbackObject = new ScanDetectionCallbackDto
        {
            Type = CallbackType.WebProtectionDetectionCallback.ToString(),
            Path = path,
            Detection = virname,
            Md5 = md5,
        };

        ScriptCall(new ScriptCallEventArgs("App.onWebProtectionDetection", callbackObject.ToSciterObject()));
    }

    /// <summary>
    /// Dispatches on the part of the route before the first dot, so ScanStatus.refresh is handled
    /// as ScanStatus. Unknown routes, failed argument parsing and routes that return nothing all
    /// yield SciterValue.Null.
    /// </summary>
    public override SciterValue OnEvent(string route, SciterValue[] args)
    {
        switch (route.Split('.', 2, StringSplitOptions.None).FirstOrDefault())
        {
            case "ScanSystem":
                {
                    // The started event is sent even if StartScan refused because a scan was
                    // active or not yet finalized; in that case _currentScanId still holds the
                    // previous scan's id.
                    StartSystemScan();

                    analyticsSvc.SendEventAsync("pribetix_scan_system_started", new
                    {
                        scan_id = _currentScanId,
                        cloud_scan = Registry.App.Settings.CloudScanner.ToString(),
                        auto_upload = Registry.App.Settings.AutoUpload.ToString()
                    });

                    break;
                }
            case "ScanCustom":
                {
                    // If the arguments cannot be parsed as a string list, no scan starts and no
                    // event is sent.
                    if (args.TryParseToObjectList<string>(out var list))
                    {
                        StartCustomScan(list);

                        analyticsSvc.SendEventAsync("pribetix_scan_custom_started", new
                        {
                            scan_id = _currentScanId,
                            cloud_scan = Registry.App.Settings.CloudScanner.ToString(),
                            auto_upload = Registry.App.Settings.AutoUpload.ToString(),
                            paths = string.Join("|", list)
                        });
                    }
                    break;
                }
            case "ScanStop":
                {
                    StopScan();

                    analyticsSvc.SendEventAsync("pribetix_scan_cancelled", new
                    {
                        scan_id = _currentScanId,
                        duration = _currentDuration.ToString(@"hh\:mm\:ss")
                    });

                    break;
                }
            case "ScanAction":
                {
                    if (args.TryParseToObjectList<ScanActionEventArgs>(out var list))
                    {
                        return ScanAction(list).ToSciterObject();
                    }
                    break;
                }
            case "Clean":
                {
                    // With no argument path is null, and Clean returns CLEAN_FAILED without
                    // calling the SDK.
                    var path = args.FirstOrDefault()?.Get(string.Empty);
                    var result = Clean(path);

                    if (result == CLEAN_RESULT.CLEAN_FAILED)
                    {
                        ShowFailure(
                            "Delete Failed", 
                            "The following item(s) could not be deleted. Please try again. If the problem continues, contact our Technical Support team for assistance.",
                            new List<string> { path });
                    }

                    return result.ToSciterObject();
                }
            case "ScanReset":
                {
                    ResetScan();
                    break;
                }
            case "ScanStatus":
                {
                    return GetScanStatus().ToSciterObject();
                }
            case "CheckDbUpdate":
                {
                    // The analytics event is sent whether or not UpdateDb actually started an
                    // update.
                    UpdateDb();

                    analyticsSvc.SendEventAsync("pribetix_sdk_db_updated", null);

                    break;
                }
            case "Reboot":
                {
                    Reboot();
                    break;
                }
            case "ToggleRealtime":
                {
                    // No argument is passed, so each request from the UI flips the stored setting;
                    // the resulting state is what gets returned.
                    var result = ToggleRealtime();

                    analyticsSvc.SendEventAsync("pribetix_settings_changed", new
                    {
                        realtime_protection = result.ToString(),
                    });

                    return new SciterValue(result);
                }
            case "ToggleCloudScanner":
                {
                    var result = ToggleCloudScanner();

                    analyticsSvc.SendEventAsync("pribetix_settings_changed", new
                    {
                        cloud_scanner = result.ToString(),
                    });

                    return new SciterValue(result);
                }
            case "ToggleWebProtection":
                {
                    var result = ToggleWebProtection();

                    analyticsSvc.SendEventAsync("pribetix_settings_changed", new
                    {
                        web_protection = result.ToString(),
                    });

                    return new SciterValue(result);
                }
            case "ToggleAutoUpload":
                {
                    var result = ToggleAutoUpload();

                    analyticsSvc.SendEventAsync("pribetix_settings_changed", new
                    {
                        auto_upload = result.ToString(),
                    });

                    return new SciterValue(result);
                }
            case "ToggleAutoUpdate":
                {
                    var result = ToggleAutoUpdate();

                    analyticsSvc.SendEventAsync("pribetix_settings_changed", new
                    {
                        auto_update = result.ToString(),
                    });

                    return new SciterValue(result);
                }
        }
        return SciterValue.Null;
    }
}

/// <summary>
/// Filled from the ScanAction route arguments. Action must exactly match one of the lowercase
/// strings quarantine, delete, exclude or report; Detection is used only by quarantine and report,
/// and Md5 only by report.
/// </summary>
internal class ScanActionEventArgs : EventArgs
{
    public string Path { get; set; }
    public string? Detection { get; set; }
    public string? Md5 { get; set; }
    public string Action { get; set; }
}
