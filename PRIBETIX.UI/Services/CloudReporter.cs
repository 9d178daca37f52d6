/*
 * Sends telemetry reports to the cloud stats endpoint for four events: installation,
 * uninstallation, a finished scan and realtime detections. Each method builds a query URL by
 * nesting URLBuilder calls around the stored GenericStatsURL and adds the ReportType number as
 * reportType. It then opens a client from ConnectionChecker.Connect and attaches the proxy
 * callback given to the constructor. Installation and uninstallation stats are GET requests that
 * carry their data only in the query string. Scan and realtime reports are serialized to JSON,
 * gzip-compressed and posted as one binary form field. Network failures inside each send are
 * caught and logged, so callers never get an exception from the request itself.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.Models;
using PRIBETIX.Domain.Net;
using PRIBETIX.Domain.Utils;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.Application;

namespace PRIBETIX.UI.Services;

internal class CloudReporter
{
    /// <summary>
    /// Callback passed on to every connection this reporter opens; if the constructor receives null
    /// it stays null and no extra handler is attached.
    /// </summary>
    private readonly Func<bool> onProxyAuthRequired;

    public CloudReporter(Func<bool> ProxyAuthRequiredEventHandler)
    {
        onProxyAuthRequired += ProxyAuthRequiredEventHandler;
    }

    public void SendInstallationStats()
    {
        // The innermost call runs first, so reportType is appended to the base URL before version,
        // beta flag and OS; for an installation report the reportType value is the integer of
        // ReportType.InstallationReport.
        string telemetryCollectorURL = URLBuilder
            .AddOS(
                URLBuilder.AddIsBeta(
                    URLBuilder.AddVersionString(
                        URLBuilder
                            .AddQueryParam(URLBuilder.BuildCloudTelemetryProviderURL(Registry.App.Cloud.GenericStatsURL), "reportType",
                                ((int)ReportType.InstallationReport).ToString()))));

        try
        {
            using WebClient connection = ConnectionChecker.Connect();
            // Connect already subscribes its own proxy handler, so this adds a second one rather
            // than replacing it.
            if (onProxyAuthRequired != null) connection.ProxyAuthRequired += onProxyAuthRequired;

            Logger.Debug("Sending installation stats to cloud... Url: {0}", telemetryCollectorURL);

            HttpResponse response = connection.GetData(telemetryCollectorURL);
            Logger.Debug("Response received from installation stats cloud. HttpStatusCode: {0} Response: {1}",
                response.StatusCode, response.StringResponseAsUTF8);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while sending installation statistics");
        }
    }

    public void SendUninstallationStats()
    {
        // Uninstall reports carry more fields than install reports: the licensed flag, the license
        // and the remaining license time are added between the version and OS parameters.
        string telemetryCollectorURL = URLBuilder
            .AddOS(
                URLBuilder.AddLicenseRemaining(
                    URLBuilder.AddLicense(
                        URLBuilder.AddIsLicensed(
                            URLBuilder.AddIsBeta(
                                URLBuilder.AddVersionString(
                                    URLBuilder.AddQueryParam(URLBuilder.BuildCloudTelemetryProviderURL(Registry.App.Cloud.GenericStatsURL), "reportType",
                                        ((int)ReportType.UninstallationReport).ToString())))))));

        try
        {
            using WebClient connection = ConnectionChecker.Connect();
            if (onProxyAuthRequired != null) connection.ProxyAuthRequired += onProxyAuthRequired;

            Logger.Debug("Sending uninstallation stats to cloud... Url: {0}", telemetryCollectorURL);

            HttpResponse response = connection.GetData(telemetryCollectorURL);
            Logger.Debug("Response received from uninstallation stats cloud. HttpStatusCode: {0} Response: {1}",
                response.StatusCode, response.StringResponseAsUTF8);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while sending uninstallation statistics");
        }
    }

    public void SendScanReportStats(ScanReport scanReport)
    {
        // The URL is built before the null check, so a null report returns with nothing sent.
        string telemetryCollectorURL = URLBuilder
            .AddOS(
                URLBuilder.AddIsBeta(
                    URLBuilder.AddIsLicensed(
                        URLBuilder.AddVersionString(
                            URLBuilder.AddQueryParam(URLBuilder.BuildCloudTelemetryProviderURL(Registry.App.Cloud.GenericStatsURL), "reportType",
                                ((int)ReportType.ScanReport).ToString())))));

        if (scanReport.IsNull())
        {
            Logger.Debug("Scan report model is empty. Ignoring process...");
            return;
        }

        // Only these report fields are copied, plus the user email read from the registry at send
        // time.
        var scanReportModel = new ScanReportModel
        {
            Time = scanReport.Time,
            ScanType = scanReport.ScanType,
            TotalFiles = scanReport.TotalFiles,
            ScannedFiles = scanReport.ScannedFiles,
            DetectionCount = scanReport.DetectionCount,
            CleanCount = scanReport.CleanCount,
            Detections = scanReport.Detections,
            Email = Registry.App.User.Email
        };

        // Pipeline is model to JSON text to UTF-8 bytes to gzip bytes; the receiver has to reverse
        // the same steps.
        string scanReportModelJson = JsonConvert.SerializeObject(scanReportModel);
        byte[] scanReportModelData = System.Text.Encoding.UTF8.GetBytes(scanReportModelJson);
        var compressionUtils = new CompressionUtils();

        // The compressed payload goes as a binary form field named "sr"; no text fields are sent,
        // hence the empty dictionary in PostForm.
        var paramPairs = new Dictionary<string, byte[]>
        {
            { "sr", compressionUtils.GzipCompress(scanReportModelData) }
        };
        try
        {
            using WebClient connection = ConnectionChecker.Connect();
            if (onProxyAuthRequired != null) connection.ProxyAuthRequired += onProxyAuthRequired;

            Logger.Debug("Sending scan reports to cloud... Url: {0}", telemetryCollectorURL);

            HttpResponse response = connection.PostForm(telemetryCollectorURL, new Dictionary<string, string>(), paramPairs);
            Logger.Debug("Response received from scan reporting cloud. HttpStatusCode: {0} Response: {1}",
                response.StatusCode, response.StringResponseAsUTF8);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while sending scan reports to cloud");
        }
    }

    public void SendRTDetectionStats(RealtimeReport realtimeReport)
    {
        string telemetryCollectorURL = URLBuilder
            .AddOS(
                URLBuilder.AddIsBeta(
                    URLBuilder.AddIsLicensed(
                        URLBuilder.AddVersionString(
                            URLBuilder.AddQueryParam(URLBuilder.BuildCloudTelemetryProviderURL(Registry.App.Cloud.GenericStatsURL), "reportType",
                                ((int)ReportType.RealtimeDetection).ToString())))));

        // Same order as the scan report: the URL is built first, then a null report ends the call
        // without a request.
        if (realtimeReport.IsNull())
        {
            Logger.Debug("Realtime report model is empty. Ignoring process...");
            return;
        }

        // Only the report version and detection objects are forwarded, together with the stored
        // user email.
        var realtimeReportModel = new RealtimeReportModel
        {
            ReportVersion = realtimeReport.ReportVersion,
            DetectionObjects = realtimeReport.DetectionObjects,
            Email = Registry.App.User.Email
        };

        string realtimeReportModelJson = JsonConvert.SerializeObject(realtimeReportModel);
        byte[] realtimeReportModelData = System.Text.Encoding.UTF8.GetBytes(realtimeReportModelJson);
        var compressionUtils = new CompressionUtils();

        // Realtime payloads use the form field name "rt", which is how they are told apart from
        // scan reports posted to the same URL.
        var paramPairs = new Dictionary<string, byte[]>
        {
            { "rt", compressionUtils.GzipCompress(realtimeReportModelData) }
        };
        try
        {
            using WebClient connection = ConnectionChecker.Connect();
            if (onProxyAuthRequired != null) connection.ProxyAuthRequired += onProxyAuthRequired;

            Logger.Debug("Sending realtime reports to cloud... Url: {0}", telemetryCollectorURL);

            HttpResponse response = connection.PostForm(telemetryCollectorURL, new Dictionary<string, string>(), paramPairs);
            Logger.Debug("Response received from realtime reporting cloud. HttpStatusCode: {0} Response: {1}",
                response.StatusCode, response.StringResponseAsUTF8);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while sending realtime report to cloud");
        }
    }
}
