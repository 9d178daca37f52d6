/*
 * Serves saved scan reports, stored as JSON files, to a Sciter UI: OnEvent receives routes from
 * the UI and dispatches them to listing, opening or deleting reports. Listing turns every file in
 * the report directory into a summary row, newest first; opening returns one full report; deleting
 * removes files by name. One shared instance is built on the first GetInstance call. Each action
 * sends an analytics event, and read or delete failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PRIBETIX.Domain.Dto;
using PRIBETIX.Domain.Models;
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.Shared;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.Services;

namespace PRIBETIX.UI.Controller;

public class ReportController : BaseController
{
    /// <summary>
    /// Guards creation of the shared instance so concurrent first callers build only one
    /// controller.
    /// </summary>
    private static readonly object Lock = new();
    private static readonly AnalyticsService analyticsSvc = AnalyticsService.GetInstance();
    private readonly string _reportDir;
    private static ReportController _reportController;

    private ReportController(string reportDir)
    {
        if (reportDir.IsNullOrEmpty()) Logger.Error("Report files directory cannot be null or empty.");

        if (!Directory.Exists(reportDir))
            try
            {
                Logger.Info("Creating initial scan report directory... Directory: {0}", reportDir);
                Directory.CreateDirectory(reportDir);
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Failed to create scan report directory. Directory: {0}", reportDir);
            }

        _reportDir = reportDir;
    }

    public static ReportController GetInstance(string reportDir)
    {
        if (_reportController is not null) return _reportController;
        lock (Lock)
        {
            // Checked again under the lock because another thread may have created the instance
            // after the unlocked check; the reportDir of later calls is ignored.
            _reportController ??= new ReportController(reportDir);
        }
        return _reportController;
    }

    public List<ScanReportRowDto> List()
    {
        Logger.Info("Listing scan reports...");

        var reports = new List<ScanReportRowDto>();

        // A missing directory yields an empty list without sending the analytics event.
        if (!Directory.Exists(_reportDir)) return reports;

        try
        {
            var reportFiles = Directory.GetFiles(_reportDir);

            foreach (var file in reportFiles)
            {
                // A report that cannot be read is left out; the others are still listed.
                try
                {
                    using var reader = new StreamReader(file);
                    var report = (ScanReport)new JsonSerializer().Deserialize(reader, typeof(ScanReport));
                    // A file that deserializes to null is skipped rather than counted.
                    if (report is not null)
                    {
                        var time = DateTimeOffset.FromUnixTimeSeconds(report.Time.StartTime);
                        // SCAN_PATH scans are labelled Custom Scan and every other scan type
                        // System Scan; any detection count above zero marks the report Infected.
                        reports.Add(new ScanReportRowDto
                        {
                            FileName = Path.GetFileName(file),
                            ReportTime = report.Time.StartTime,
                            ReportType = report.ScanType == (int)SDK.SCAN_TYPE.SCAN_PATH ? "Custom Scan" : "System Scan",
                            ScanResult = report.DetectionCount > 0 ? "Infected" : "Clean"
                        });
                    }
                }
                catch (Exception exc)
                {
                    Logger.Error(exc, "An error occurred while reading scan report {0}.", file);
                }
            }
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "An error occurred while reading scan reports.");
        }
        
        // The count sent covers only the files that parsed into rows.
        analyticsSvc.SendEventAsync("pribetix_report_listed", new { ReportCount = reports.Count.ToString() });
        // ReportTime holds Unix seconds, so a report started at 1700000000 is listed before one
        // started at 1600000000.
        return reports.OrderByDescending(s => s.ReportTime).ToList();
    }

    public ScanReport Open(string id)
    {
        Logger.Info($"Opening a scan report... Id: {id}");
        try
        {
            // The id is a file name such as the FileName returned by List.
            var reportFilePath = Path.Combine(Constants.Sdk.REPORTS_DIR, id);
            var report = JsonConvert.DeserializeObject<ScanReport>(File.ReadAllText(reportFilePath));
            analyticsSvc.SendEventAsync("pribetix_report_opened",
                new {ReportType = ((SDK.SCAN_TYPE)report.ScanType).ToString(), ScanResult = report.DetectionCount > 0 ? "Infected" : "Clean"});
            return report;
        }
        catch (Exception exc)
        {
            // Any failure, including a missing file or a null id, ends here and the caller gets
            // null.
            Logger.Error(exc, $"An error occurred while reading scan report. Id: {id}");
        }

        return null;
    }

    public void Delete(List<string> reports)
    {
        foreach (var report in reports)
        {
            Logger.Info($"Deleting a scan report... Id: {report}");
            try
            {
                File.Delete(Path.Combine(Constants.Sdk.REPORTS_DIR, report));
            }
            catch (Exception exc)
            {
                Logger.Error(exc, $"An error occurred while deleting a scan report. Id: {report}");
            }
            
            // The removal event is sent after each attempt.
            analyticsSvc.SendEventAsync("pribetix_report_removed", new { FileName = report });
        }
    }

    public IEnumerable<byte[]> GetLatestScanReports(int reportCount)
    {
        Logger.Info("Getting latest scan reports...");
        // Only zero returns early; a negative count reaches Take, which yields an empty list.
        if (reportCount == 0)
        {
            Logger.Info("Scan report count is not specified. Returning an empty list...");
            return null;
        }

        Logger.Info("Getting latest scan reports...");

        var reports = new List<byte[]>();

        try
        {
            // Ordered by file write time, not by the scan start time stored inside each report.
            var files = new DirectoryInfo(Constants.Sdk.REPORTS_DIR)
                .GetFiles()
                .OrderByDescending(t => t.LastWriteTime)
                .ToList();

            if (files.IsNullOrEmpty())
            {
                Logger.Info("No scan report could be found.");
                return null;
            }

            Logger.Info($"Getting top {reportCount} scan reports");
            // With 10 files and a count of 3 the three most recently written are kept; with 2
            // files both are returned.
            files = files.Take(reportCount).ToList();
            foreach (var file in files)
            {
                reports.Add(File.ReadAllBytes(file.FullName));
            }

            return reports;
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "An error occurred while reading scan reports.");
        }

        return null;
    }

    public override SciterValue OnEvent(string route, SciterValue[] args)
    {
        // Only the text before the first dot selects the action, so "Open.x" dispatches as "Open";
        // unknown routes and Delete return SciterValue.Null.
        var method = route.Split('.', 2).FirstOrDefault();

        switch (method)
        {
            case "List":
                return List().ToSciterObject();
            case "Open":
                // The first argument's value is read as the report id; with no arguments the id is
                // null.
                return Open(args.FirstOrDefault()?.Get(""))
                    .ToSciterObject();
            case "Delete":
                // Nothing is deleted unless the arguments parse into a list of strings.
                if (args.TryParseToObjectList(out List<string> reports))
                {
                    Delete(reports);
                }

                break;
        }

        return SciterValue.Null;
    }
}
