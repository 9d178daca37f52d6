/*
 * Builds a support submission and posts it to the support URL. It holds the form fields, an
 * optional user attachment, recent scan reports, client info, registry exports and logs. The
 * constructor gathers every item into one dictionary keyed by upload name, gzip-compressing each
 * one, and Send turns that dictionary into text fields plus file parts. The outcome is reported
 * through OnSubmitCompleted, and OnProxyAuthRequired, when set, is hooked to the connection for
 * proxy login.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using static PRIBETIX.Domain.Config.Registry;
using PRIBETIX.Domain.Dto;
using PRIBETIX.Domain.Net;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Domain.Utils;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Logging;
using Logger = PRIBETIX.Shared.Logging.Logger;
using Sdk = PRIBETIX.Shared.Constants.Sdk;

namespace PRIBETIX.UI.Services;

public class SupportService
{
    private readonly LogCollector _logCollector;
    private readonly CompressionUtils _compressionUtils;
    /// <summary>
    /// Maps each upload name to its gzip-compressed bytes; AddDataToReport is the only code that
    /// writes to it.
    /// </summary>
    private readonly Dictionary<string, byte[]> _supportFormDataList;

    public event EventHandler<bool> OnSubmitCompleted;
    public Func<bool> OnProxyAuthRequired;

    public SupportService(Dictionary<string, string> supportFormData)
    {
        _logCollector = new LogCollector(RebrandManager.Paths.LocalAppDataPath,
                                         RebrandManager.Paths.LogFilePath,
                                         Sdk.LOG_FILE_PATH,
                                         Sdk.UPDATE_LOG_FILE_PATH,
                                         Sdk.REPORTS_DIR);

        _supportFormDataList = new Dictionary<string, byte[]>();
        _compressionUtils = new CompressionUtils();

        // Keys are unique: an item named as one attached before it (the user's attachment named
        // like a collected log, say) is left out.
        AttachSupportData(supportFormData);
        // The indexer throws KeyNotFoundException when "afn" is absent, so callers must always
        // send that key. A null or empty value just skips the attachment.
        AttachSupportAttachment(supportFormData["afn"]);
        AttachScanReports(3);
        AttachClientInfo();
        AttachRegistryExports();
        AttachLogs();
    }

    /// <summary>
    /// Connection and posting errors are not caught here, so OnSubmitCompleted is not raised for
    /// them. Any status other than 200 OK raises it with false.
    /// </summary>
    public void Send()
    {
        var url = App.Cloud.SupportURL;
        var textFormDataList = FormDataBuilder.BuildSupportFormData(_supportFormDataList);

        HttpResponse response;

        using (var http = ConnectionChecker.Connect())
        {
            if (OnProxyAuthRequired != null)
            {
                // The handler is attached only to this connection, which is disposed right after
                // the post.
                http.ProxyAuthRequired += OnProxyAuthRequired;
            }

            Logger.Debug("Sending request to feedback cloud...");
            response = http.PostForm(url, textFormDataList, _supportFormDataList);
            Logger.Debug("Response received from feedback cloud. HttpStatusCode: {0} Response: {1}", response.StatusCode, response.StringResponseAsUTF8);
        }

        if (response.StatusCode != HttpStatusCode.OK)
        {
            Logger.Error("Feedback cloud responded with an error code. Sending feedback has been cancelled. HttpStatusCode: {0}, Response: {1}", response.StatusCode, response.StringResponseAsUTF8);
            SubmitCompleted(false);
            return;
        }

        SubmitCompleted(true);
    }

    private void AttachSupportData(Dictionary<string, string> supportFormData)
    {
        // All form fields, including "afn", are sent as one JSON object under the name "fb".
        var feedbackData = Newtonsoft.Json.JsonConvert.SerializeObject(supportFormData);

        AddDataToReport("fb", Encoding.UTF8.GetBytes(feedbackData));
    }

    private void AttachSupportAttachment(string path)
    {
        if (path.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            // The upload is named after the file plus .gz, so C:\docs\shot.png becomes
            // "shot.png.gz". A read failure is logged, and the submission goes on without the
            // file.
            AddDataToReport($"{Path.GetFileName(path)}.gz", _logCollector.ReadFile(path));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while adding attachment to feedback. Path {0}", path);
        }
    }

    private void AttachScanReports(int top)
    {
        AddDataToReport(_logCollector.CollectScanReport(top));
    }

    private void AttachClientInfo()
    {
        AddDataToReport("ClientInfo.txt.gz", _logCollector.CollectClientInfo());
    }

    private void AttachLogs()
    {
        AddDataToReport("app.log.gz", _logCollector.CollectUILogs());
        AddDataToReport(_logCollector.CollectSdkLogs());
    }

    private void AttachRegistryExports()
    {
        AddDataToReport("lm_sdk.reg.gz", _logCollector.CollectAppRegistry("lm_sdk.reg"));
        AddDataToReport("lm_app.reg.gz", _logCollector.CollectAppRegistry("lm_app.reg"));
    }

    /// <summary>
    /// An empty name or empty data is skipped with a warning. Otherwise the data is gzip-compressed
    /// and stored under the name as given, so callers must add the .gz suffix themselves.
    /// </summary>
    private void AddDataToReport(string type, byte[] data)
    {
        if (type.IsNullOrEmpty())
        {
            Logger.Warn("DataType is null or empty. Will be ignored.");
            return;
        }

        if (data.IsNullOrEmpty())
        {
            Logger.Warn("Data is null or empty. Will be ignored. DataType: {0}", type);
            return;
        }

        _supportFormDataList.TryAdd(type, _compressionUtils.GzipCompress(data));
    }

    /// <summary>
    /// Each entry's name gets .gz appended, so a key "sdk.log" is stored as "sdk.log.gz".
    /// </summary>
    private void AddDataToReport(Dictionary<string, byte[]> dataList)
    {
        if (dataList.IsNullOrEmpty())
        {
            Logger.Warn("Data list is null or empty. Will be ignored.");
            return;
        }

        foreach (var (type, data) in dataList)
        {
            AddDataToReport($"{type}.gz", data);
        }
    }

    protected virtual void SubmitCompleted(bool arg)
    {
        OnSubmitCompleted?.Invoke(this, arg);
    }
}
