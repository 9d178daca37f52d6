/*
 * Gathers crash details and selected diagnostic attachments, then posts them to the error report
 * cloud endpoint. The constructor reads the include flags on the form data and asks LogCollector
 * for each chosen item, gzip-compressing every non-empty one into a dictionary keyed by attachment
 * name. Submit builds the URL from that dictionary and adds text fields built from the form data
 * and the fatal error. It then posts the form with the attachments through a client from
 * ConnectionChecker and returns true only on HTTP 200. Attachments are fixed at construction, so
 * logs written after that are not included.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Net;
using PRIBETIX.Domain.Enums;
using PRIBETIX.Domain.Net;
using PRIBETIX.Domain.Utils;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.UI.Services
{
    public class ErrorReporter
    {
        #region Fields

        private readonly CompressionUtils compressionUtils;
        /// <summary>
        /// Maps each attachment name to its gzip-compressed bytes; names must be unique because
        /// Dictionary.Add throws on a repeated key.
        /// </summary>
        private readonly Dictionary<string, byte[]> errorReportDataList;

        /// <summary>
        /// Public and multicast: the constructor adds its handler with +=, and Submit attaches
        /// whatever the field then holds to the client's ProxyAuthRequired event.
        /// </summary>
        public Func<bool> OnProxyAuthenticationRequired;

        private readonly ErrorReportFormData bugReportFormData;

        #endregion

        #region Ctor

        /// <summary>
        /// Collection runs here, once, in a fixed order, and each Collect call may touch the disk
        /// or registry; the logCollector is not kept after the constructor returns.
        /// </summary>
        public ErrorReporter(Func<bool> ProxyAuthenticationRequiredEventHandler, ErrorReportFormData _bugReportFormData, LogCollector logCollector)
        {
            OnProxyAuthenticationRequired += ProxyAuthenticationRequiredEventHandler;

            bugReportFormData = _bugReportFormData;
            compressionUtils = new CompressionUtils();
            errorReportDataList = new Dictionary<string, byte[]>();

            //Bug report includes 1- User form data 2- crash with inner exception 3- client info 4- ui app.log 5- sdk app.log 6- current sdk version 7- windows version 
            if (_bugReportFormData.IncludeClientInfo)
            {
                AppendData("ClientInfo.txt.gz", logCollector.CollectClientInfo());
            }

            if (_bugReportFormData.IncludeUILogs)
            {
                AppendData("app.log.gz", logCollector.CollectUILogs());
            }

            if (_bugReportFormData.IncludeSDKLogs)
            {
                // The dictionary overload appends ".gz" to each file name, so "w.log" is stored
                // as "w.log.gz".
                AppendData(logCollector.CollectSdkLogs());
            }

            if (_bugReportFormData.IncludeSetupLogs)
            {
                AppendData(logCollector.CollectSetupLogs());
            }

            if (_bugReportFormData.IncludeScanReports)
            {
                AppendData(logCollector.CollectScanReport());
            }

            if (_bugReportFormData.IncludeRegistryFiles)
            {
                // Each CollectAppRegistry call runs the registry export for both keys before
                // reading its own file, so with this flag on the export runs twice.
                AppendData("lm_sdk.reg.gz", logCollector.CollectAppRegistry("lm_sdk.reg"));
                AppendData("lm_app.reg.gz", logCollector.CollectAppRegistry("lm_app.reg"));
            }
        }
        #endregion

        /// <summary>
        /// Append data to error data list with compression 
        /// </summary>
        /// <param name="type">Data compression content type</param>
        /// <param name="data">Data byte array</param>
        public void AppendData(string type, byte[] data)
        {
            // A missing name or payload is logged and skipped rather than thrown, which lets
            // collectors return null for files they could not read.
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

            // A repeated type makes Add throw ArgumentException; GzipCompress receives the type
            // along with the bytes.
            errorReportDataList.Add(type, compressionUtils.GzipCompress(data, type));

        }

        /// <summary>
        /// Append multiple data to error data list with compression
        /// </summary>
        /// <param name="dataList">Data list to be appended</param>
        public void AppendData(Dictionary<string, byte[]> dataList)
        {
            if (dataList.IsNullOrEmpty())
            {
                Logger.Warn("Data list is null or empty. Will be ignored.");
                return;
            }
            foreach (var item in dataList)
            {
                // For example, "ScanReport1.txt" is stored as "ScanReport1.txt.gz"; entries with
                // null or empty bytes are dropped one by one by the overload above.
                AppendData(item.Key + ".gz", item.Value);
            }
        }

        /// <summary>
        /// Uploads error report form data to cloud.
        /// </summary>
        /// <returns></returns>
        public bool Submit()
        {
            // The attachment dictionary is passed to the URL builder as well as to the post.
            var url = PRIBETIX.Domain.Utils.URLBuilder.BuildCloudURL(PRIBETIX.Domain.Config.Registry.App.Cloud.ErrorReportURL, errorReportDataList);
            var formData = CollectErrorFormData();
            HttpResponse response;
            // The using block disposes the client before the status check, so afterwards only the
            // stored response object is read.
            using(var client = ConnectionChecker.Connect())
            {
                if(OnProxyAuthenticationRequired != null)
                {
                    client.ProxyAuthRequired += OnProxyAuthenticationRequired;
                }
                Logger.Debug("Sending request to bug report cloud...");
                response = client.PostForm(url, formData, errorReportDataList);

                Logger.Debug("Response received from bug report cloud. HttpStatusCode: {0} Response: {1}", response.StatusCode, response.StringResponseAsUTF8);
            }
            // Any status other than 200, including other 2xx codes, counts as failure.
            if(response.StatusCode != HttpStatusCode.OK)
            {
                Logger.Debug("Error report cloud responded an with an error code. Sending error report has been cancelled. HttpStatusCode: {0}, Response: {1}", response.StatusCode, response.StringResponseAsUTF8);

                return false;
            }
            return true;
        }

        #region Privates

        private string GetExceptionIdentifier(Exception ex)
        {
            // An error reported with no exception is identified by its message.
            if (ex == null)
            {
                return bugReportFormData.FatalErrorArgs.CustomMessage;
            }

            // Passing true asks for file and line information; without symbol files
            // GetFileLineNumber returns 0.
            var st = new StackTrace(ex, true);
            // Get the top stack frame
            var frame = st.GetFrame(0);

            if (frame == null)
            {
                // An exception with no frames, such as one created but never thrown, is identified
                // by its message.
                return ex.Message;
            }

            foreach (StackFrame tmp in st.GetFrames())
            {
                if (tmp.GetFileLineNumber() > 0)
                {
                    frame = tmp;
                    break;
                }
            }

            string id = string.Format("{0}.{1} Line: {2}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name, frame.GetFileLineNumber());
            Logger.Debug("Exception identifier: {0}", id);
            return id;
        }


        /// <summary>
        /// FatalErrorArgs must be non-null; its Exception may be null.
        /// </summary>
        private Dictionary<string, string> CollectErrorFormData()
        {
            // When Exception is null the ?. yields null, so Message is the custom message followed
            // by a bare line break.
            return new Dictionary<string, string>()
            {
                {"Id", GetExceptionIdentifier(bugReportFormData.FatalErrorArgs.Exception) },
                {"Message", bugReportFormData.FatalErrorArgs.CustomMessage + "\r\n" + bugReportFormData.FatalErrorArgs.Exception?.ToString()},
                {"ComputerName", bugReportFormData.ComputerName},
                {"Email",  bugReportFormData.Email },
                {"UserMessage", bugReportFormData.UserMessage },
                {"OperatingSystem", bugReportFormData.OS },
                {"ProductName", bugReportFormData.ProductName},
                {"ProductVersion", bugReportFormData.Version},
                {"SDKVersion", bugReportFormData.SDKVersion}
            };
        }

        #endregion
    }
}
