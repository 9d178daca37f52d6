/*
 * Builds and uploads a false positive report. The constructor serializes the reported objects to
 * JSON and attaches them together with client information, both gzip-compressed into one
 * dictionary. Submit posts that dictionary as attachments, with no text fields, to the false
 * positive cloud endpoint and returns true only for HTTP 200. Proxy authentication is left to the
 * handler given to the constructor.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using PRIBETIX.Domain.Net;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Domain.Utils;
using PRIBETIX.Shared;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.UI.Services
{
    public class FpReportService
    {
        #region Fields

        public Func<bool> OnProxyAuthenticationRequired;
        private readonly CompressionUtils _compressionUtils;
        /// <summary>
        /// Maps each attachment name to its compressed bytes; Add throws if a name repeats.
        /// </summary>
        private readonly Dictionary<string, byte[]> _dataList;
        #endregion

        #region Ctor

        public FpReportService(Func<bool> proxyAuthRequiredEventHandler, List<FalsePositiveObject> fpReportObjects)
        {
            OnProxyAuthenticationRequired += proxyAuthRequiredEventHandler;

            // A LogCollector is built from brand and SDK paths, although only CollectClientInfo is
            // used here.
            var logCollector = new LogCollector(RebrandManager.Paths.LocalAppDataPath, RebrandManager.Paths.LogFilePath, Constants.Sdk.LOG_FILE_PATH, Constants.Sdk.UPDATE_LOG_FILE_PATH, Constants.Sdk.REPORTS_DIR);

            _compressionUtils = new CompressionUtils();
            _dataList = new Dictionary<string, byte[]>();
            // A null list serializes to "null" and an empty one to "[]", so the "fp" attachment is
            // present in either case.
            var jsonObject = JsonConvert.SerializeObject(fpReportObjects);

            // Unlike the client info key, "fp" carries no .gz suffix.
            AppendData("fp", Encoding.UTF8.GetBytes(jsonObject));
            AppendData("ClientInfo.txt.gz", logCollector.CollectClientInfo());
        }

        #endregion

        /// <summary>
        /// Append data to error data list with compression 
        /// </summary>
        /// <param name="type">Data compression content type</param>
        /// <param name="data">Data byte array</param>
        public void AppendData(string type, byte[] data)
        {
            // Null or empty input is logged and skipped, so a failed CollectClientInfo leaves the
            // report with only the "fp" entry.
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

            _dataList.Add(type, _compressionUtils.GzipCompress(data, type));

        }

        public bool Submit()
        {
            var url = URLBuilder.BuildCloudURL(PRIBETIX.Domain.Config.Registry.App.Cloud.FalsePositiveBaseURL, _dataList);
            HttpResponse response;

            using(var client = ConnectionChecker.Connect())
            {
                if(OnProxyAuthenticationRequired != null)
                {
                    client.ProxyAuthRequired += OnProxyAuthenticationRequired;
                }

                Logger.Debug("Sending false positive report to cloud... Url: {0}", url);
                // The text form is empty; everything the cloud receives besides the URL is in the
                // attachments.
                response = client.PostForm(url, new Dictionary<string, string>(), _dataList);
                
                Logger.Debug("Response received from false positive report cloud. HttpStatusCode: {0} Response: {1}", response.StatusCode, response.StringResponseAsUTF8);
            }

            // Only 200 counts as success; the client is already disposed at this point.
            if(response.StatusCode != HttpStatusCode.OK)
            {
                Logger.Debug("False positive report cloud responded an with an error code. Sending error report has been cancelled. HttpStatusCode: {0}, Response: {1}", response.StatusCode, response.StringResponseAsUTF8);
                return false;
            }
            return true;
        }
    }
}
