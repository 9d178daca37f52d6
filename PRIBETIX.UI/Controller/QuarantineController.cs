/*
 * Carries out quarantine actions requested by the UI through the SDK manager and reports each one
 * to analytics. OnEvent parses the arguments and calls Add, Restore, Delete, Report or List.
 * Restore and Delete return the original paths of items that failed, which are then shown with
 * ShowFailure. Report first restores the items, then whitelists and submits as false positives
 * only those whose restore succeeded.
 */
using PRIBETIX.UI.Services;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.SDK;
using PRIBETIX.Shared.Logging;
using PRIBETIX.Domain.Enums;
using PRIBETIX.Sciter.Helper;

namespace PRIBETIX.UI.Controller;

public class QuarantineController : BaseController
{
    private static readonly object Lock = new();
    private static readonly AnalyticsService analyticsSvc = AnalyticsService.GetInstance();
    private readonly SDKManager _sdkManager;

    private static QuarantineController? _quarantineController;

    /// <summary>
    /// Passed to FpReportService when a false-positive report is submitted.
    /// </summary>
    public System.Func<bool>? OnProxyAuthRequired;

    private QuarantineController(SDKManager sdkManager) => _sdkManager = sdkManager;

    /// <summary>
    /// Later calls return the first instance and ignore their sdkManager argument; the lock with
    /// ??= keeps racing first callers from creating two.
    /// </summary>
    public static QuarantineController GetInstance(SDKManager sdkManager)
    {
        if (_quarantineController is not null) return _quarantineController;

        lock (Lock)
        {
            _quarantineController ??= new QuarantineController(sdkManager);
        }

        return _quarantineController;
    }

    public bool Add(string? path, string? detection)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Logger.Error("Cannot add to quarantine: path is empty.");
            return false;
        }

        // A missing detection name becomes an empty string before it goes to the SDK.
        if (detection is null) detection = string.Empty;

        Logger.Info($"Adding to quarantine. Path: {path}");

        if (!TrySdk(() => _sdkManager.AddQuarantine(path, detection), "AddQuarantine"))
        {
            Logger.Error("Failed to add to quarantine.");
            return false;
        }

        analyticsSvc.SendEventAsync("pribetix_quarantine_added", new { threat_type = path, threat_name = detection });

        return true;
    }

    private const string RestoreFailedMessage = "The following item(s) could not be restored from quarantine. Please try again. If the problem continues, contact our Technical Support team for assistance.";

    /// <summary>
    /// Each item is tried on its own, so one failure does not stop the rest. The returned list
    /// holds the original Path of each failed item rather than its QuarantinePath, for display to
    /// the user.
    /// </summary>
    public List<string> Restore(List<QUARANTINE_ITEM> restoreObjectList)
    {
        var failedRestoreList = new List<string>();

        foreach (var item in restoreObjectList)
        {
            Logger.Info($"Restoring from quarantine. Path: {item.QuarantinePath}");

            if (!TrySdk(() => _sdkManager.RestoreQuarantine(item.QuarantinePath), "RestoreQuarantine"))
            {
                Logger.Error($"Failed to restore from quarantine.");
                failedRestoreList.Add(item.Path);
            }

            analyticsSvc.SendEventAsync("pribetix_quarantine_restored", new { threat_type = item.Path, threat_name = item.Detection });
        }

        return failedRestoreList;
    }

    public List<string> Delete(List<QUARANTINE_ITEM> deleteObjectList)
    {
        var failedDeleteList = new List<string>();

        // Same per-item handling as Restore: failures are collected by original Path and the loop
        // continues.
        foreach (var item in deleteObjectList)
        {
            Logger.Info($"Deleting from quarantine. Path: {item.QuarantinePath}");

            if (!TrySdk(() => _sdkManager.DeleteQuarantine(item.QuarantinePath), "DeleteQuarantine"))
            {
                Logger.Error($"Failed to delete from quarantine.");
                failedDeleteList.Add(item.Path);
            }

            analyticsSvc.SendEventAsync("pribetix_quarantine_removed", new { threat_type = item.Path, threat_name = item.Detection });
        }

        return failedDeleteList;
    }

    private void Report(List<QUARANTINE_ITEM> reportObjectList)
    {
        // Items that could not be restored stay in quarantine: they are shown as failed, and are
        // neither reported nor whitelisted.
        var failedRestoreList = Restore(reportObjectList);
        ShowFailure("Restore Failed", RestoreFailedMessage, failedRestoreList);
        // Filtering compares original paths, so any item that shares a Path with a failed one is
        // also left out.
        reportObjectList = reportObjectList.Where(item => !failedRestoreList.Contains(item.Path)).ToList();

        var fpObjectList = new List<FalsePositiveObject>();

        foreach (var item in reportObjectList)
        {
            fpObjectList.Add(new FalsePositiveObject
            {
                ObjectPath = item.Path,
                Md5 = item.MD5,
                Detection = item.Detection,
                Publisher = null,
                Size = item.Size,
                FpSource = "Quarantine"
            });

            analyticsSvc.SendEventAsync("pribetix_quarantine_reported", new { threat_type = item.Path, threat_name = item.Detection, threat_md5 = item.MD5 });
        }

        // Called even when the remaining list is empty.
        WhitelistController.GetInstance(_sdkManager).Add(reportObjectList.Select(r => r.Path).ToList());

        if (fpObjectList.Any())
        {
            // Submission runs on a thread pool thread so the UI call returns at once; any
            // exception is logged here since nothing else observes it.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Logger.Info("Reporting false positive objects...");
                    var service = new FpReportService(OnProxyAuthRequired, fpObjectList);
                    service.Submit();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to report false positive objects.");
                }
            });
        }
    }

    public List<QUARANTINE_ITEM> List()
    {
        Logger.Info("Listing quarantine items...");
        var quarantineItems = _sdkManager.GetQuarantineList();
        analyticsSvc.SendEventAsync("pribetix_quarantine_listed", new { threat_count = quarantineItems.Count.ToString() });
        return quarantineItems;
    }

    public override SciterValue OnEvent(string route, SciterValue[] args)
    {
        switch (route.Split('.', 2).FirstOrDefault())
        {
            case "Add":
                string addedPath;
                var pathValue = args.ElementAtOrDefault(0);
                // A missing first argument is replaced by SciterValue.Null so Get can still be
                // called. The value it gives then goes through Add's empty-path check.
                if (pathValue is null) pathValue = SciterValue.Null;

                addedPath = pathValue.Get(string.Empty);

                if (!Add(addedPath, args.ElementAtOrDefault(1)?.Get(string.Empty)))
                {
                    ShowFailure("Quarantine Failed", "The following item(s) could not be moved to quarantine. Please try again. If the problem continues, contact our Technical Support team for assistance.", [addedPath]);
                }
                break;

            case "Restore":
                // If the arguments do not parse into quarantine items, the route does nothing and
                // returns SciterValue.Null.
                if (args.TryParseToObjectList<QUARANTINE_ITEM>(out var restoreObjectList))
                {
                    ShowFailure("Restore Failed", RestoreFailedMessage, Restore(restoreObjectList));
                }
                break;

            case "Delete":
                if (args.TryParseToObjectList<QUARANTINE_ITEM>(out var deleteObjectList))
                {
                    ShowFailure("Delete Failed", "The following item(s) could not be deleted from quarantine. Please try again. If the problem continues, contact our Technical Support team for assistance.", Delete(deleteObjectList));
                }
                break;

            case "Report":
                if (args.TryParseToObjectList<QUARANTINE_ITEM>(out var reportObjectList))
                {
                    Report(reportObjectList);
                }
                break;

            case "List":
                return List().ToSciterObject();
        }

        return SciterValue.Null;
    }
}
