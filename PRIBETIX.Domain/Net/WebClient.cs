/*
 * Sends GET, binary POST, JSON POST, multipart form and blocking progress-reporting downloads
 * through one shared WebClientDecorator, and returns an HttpResponse instead of throwing. A
 * WebException is routed to HandleWebException. On a 407 it advances through system proxy,
 * settings proxy and then a one-time prompt, re-invoking the original call; on other errors it
 * probes connectivity and raises InternetConnection or NoInternetConnection. Proxy stage flags are
 * per instance and never reset, while the prompt outcome is static and shared by every instance.
 * Content-Type and Proxy are set on the shared client before each request, so later calls inherit
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PRIBETIX.Domain.Config;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.Domain.Net
{
    public class WebClient : IDisposable
    {
        #region Fields

        /// <summary>
        /// The same boundary must appear in the Content-Type header set by PostForm and in every
        /// part delimiter GetMultipartFormData writes. The final delimiter adds a trailing "--".
        /// </summary>
        private const string FormDataBoundary = "----------PRIBETIX-MULTIPARTBOUNDARYSTRING";
        private const string CHECK_INTERNET_URL = "http://captive.apple.com/hotspot-detect.html";
        /// <summary>
        /// Milliseconds. It is applied only as the read timeout of the captive-check response
        /// stream, after OpenRead has already connected.
        /// </summary>
        private const int CHECK_INTERNET_TIMEOUT = 1000;
        private const string HTTP_204_URL = "http://g.cn/generate_204";
        /// <summary>
        /// Milliseconds. It is the whole request timeout of the 204 probe.
        /// </summary>
        private const int HTTP_204_TIMEOUT = 1500;

        /// <summary>
        /// Static, so once any instance's prompt is declined or accepted, no instance in the
        /// process prompts again.
        /// </summary>
        private static bool proxyDialogCancelled = false;
        private static bool proxyDialogAccepted = false;
        /// <summary>
        /// Serializes calls to ProxyAuthRequired so that concurrent 407s on different instances
        /// show at most one prompt.
        /// </summary>
        private static object syncLock = new object();

        private bool disposed = false;
        /// <summary>
        /// Stage markers for 407 handling. Each one is set once and never cleared, so each proxy
        /// stage is tried at most once per instance.
        /// </summary>
        private bool systemProxySet;
        private bool settingsProxySet;
        private readonly WebClientDecorator webClient;
        /// <summary>
        /// Written by DownloadDataCompleted before it releases the wait handle, then read by
        /// DownloadData after WaitOne returns.
        /// </summary>
        private HttpResponse downloadedDataResponse;
        /// <summary>
        /// The callbacks of the current DownloadData call. Each call replaces them.
        /// </summary>
        private Action<int> DownloadProgressChanged;
        private Action<bool> DownloadCompleted;

        public event EventHandler InternetConnection;
        public event EventHandler NoInternetConnection;
        /// <summary>
        /// Returning true means the proxy user name and password in Registry.App.Proxy should be
        /// used; returning false declines, and no later 407 prompts again.
        /// </summary>
        public Func<bool> ProxyAuthRequired;

        #endregion Fields

        #region Constructors

        public WebClient()
        {
            webClient = new WebClientDecorator();
        }

        #endregion Constructors

        #region Publics

        /// <summary>
        /// Downloads synchronously. On a WebException the retry lambda calls GetData again, so a
        /// proxy retry goes back through the same exception handling and can move on to the next
        /// proxy stage.
        /// </summary>
        public HttpResponse GetData(string address)
        {
            try
            {
                Logger.Debug("Getting data from: {0}", address);
                byte[] data = webClient.DownloadData(new Uri(address));
                OnInternetConnection();
                var response = HttpResponse.CreateSuccess(data);
                // The body is decoded as UTF-8 here only for the debug log line.
                string strResponse = response.StringResponseAsUTF8;
                Logger.Debug("Data is received from address: {0}, ResponseAsString: {1}", address, strResponse);
                return response;
            }
            catch (WebException ex)
            {
                return HandleWebException(ex, address, $"An error occurred while getting string from address: {address}", () =>
                {
                    return GetData(address);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred while getting string from address: {0}", address);
                // Non-web failures, such as a UriFormatException from a malformed address, end
                // here with status Unused and no connection event.
                return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
            }
        }
        public HttpResponse PostData(string address, byte[] data)
        {
            byte[] response = null;

            try
            {
                // This is set on every call because the same client also sends JSON and multipart
                // requests with other content types.
                webClient.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
                // A null data array throws here, and the general catch turns that into an Unused
                // error.
                Logger.Debug("Data is posting to {0}. Data length: {1}", address, data.Length);
                response = webClient.UploadData(address, data);
                OnInternetConnection();
                Logger.Debug("Data is posted to {0}. Response length: {1}", address, response.Length);
                return HttpResponse.CreateSuccess(response);
            }
            catch (WebException ex)
            {
                return HandleWebException(ex, address, $"An error occurred while posting data. Address: {address}", () =>
                {
                    return PostData(address, data);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred while posting data to {0}", address);
                return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
            }
        }
        /// <summary>
        /// The JSON string is sent as UTF-8 bytes. Its WebExceptions go to the async handler, which
        /// retries only once per instance and only on a 407.
        /// </summary>
        public async Task<HttpResponse> PostJSONAsync(string address, string json)
        {
            try
            {
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                var result = await webClient.UploadDataTaskAsync(address, Encoding.UTF8.GetBytes(json));

                OnInternetConnection();
                Logger.Debug("JSON is posted to {0}.", address);
                return HttpResponse.CreateSuccess(result);
            }
            catch (WebException ex)
            {
                return await HandleWebExceptionAsync(ex, address, $"An error occurred while posting JSON. Address: {address}", () =>
                {
                    return PostJSONAsync(address, json);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred while posting JSON to {0}", address);
                return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
            }
        }
        public async Task<HttpResponse> PostObjectAsync<T>(string address, T obj) where T : new()
        {
            try
            {
                // Serialization errors are caught here. Failures during the post are already
                // turned into responses by PostJSONAsync.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                return await PostJSONAsync(address, json);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred while posting object to {0}", address);
                return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
            }
        }
        public HttpResponse PostForm(
            string address,
            Dictionary<string, string> formData,
            Dictionary<string, byte[]> fileData = null)
        {
            byte[] response = null;
            try
            {
                // The boundary in this header must match the delimiters built from the same
                // constant in GetMultipartFormData.
                webClient.Headers[HttpRequestHeader.ContentType] = $"multipart/form-data; boundary={FormDataBoundary}";
                byte[] data = GetMultipartFormData(formData, fileData);

                Logger.Debug("Form data is posting {0}.", address);
                response = webClient.UploadData(address, data);
                OnInternetConnection();
                Logger.Debug("Form data is posted {0}.", address);
                return HttpResponse.CreateSuccess(response);
            }
            catch (WebException ex)
            {
                return HandleWebException(ex, address, $"An error occurred while posting form data. Address: {address}", () =>
                {
                    return PostForm(address, formData, fileData);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred while posting form data to {0}", address);
                return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
            }
        }
        /// <summary>
        /// Blocks the caller until DownloadDataCompleted signals the wait handle, while progress is
        /// reported through onDownloadDataProgressChanged as the transfer runs. The result is the
        /// response that the handler stored in downloadedDataResponse.
        /// </summary>
        public HttpResponse DownloadData(string address, Action<int> onDownloadDataProgressChanged, Action<bool> onDownloadDataCompleted)
        {
            try
            {
                // The handler always signals in its finally block, so WaitOne returns before the
                // using block disposes the event.
                using var resetEvent = new AutoResetEvent(false);
                Logger.Debug("Getting data from: {0}", address);
                DownloadCompleted = onDownloadDataCompleted;
                DownloadProgressChanged = onDownloadDataProgressChanged;
                // Subscribed once per instance, however many downloads it makes.
                webClient.DownloadDataCompleted -= DownloadDataCompleted;
                webClient.DownloadProgressChanged -= DownloadDataProgressChanged;
                webClient.DownloadDataCompleted += DownloadDataCompleted;
                webClient.DownloadProgressChanged += DownloadDataProgressChanged;
                // The anonymous object carries the address and wait handle to
                // DownloadDataCompleted, which reads them back through dynamic.
                webClient.DownloadDataAsync(new Uri(address), new { Address = address, Waiter = resetEvent });
                // There is no timeout, so the caller waits as long as the download and any retry
                // in the handler take.
                resetEvent.WaitOne();
                // A failed download has raised its connection event in HandleWebException.
                if (downloadedDataResponse.IsSuccessStatusCode) OnInternetConnection();
                return downloadedDataResponse;
            }
            catch (WebException ex)
            {
                Logger.Error(ex, "An error occurred while downloading data from address: {0}", address);
                return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred while downloading data from address: {0}", address);
                return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
            }
        }
        #endregion Publics

        #region Privates

        /// <summary>
        /// Only the host and port of proxyUri are used. Credentials come from the saved proxy
        /// settings, and local addresses bypass the proxy.
        /// </summary>
        private IWebProxy GetProxyFromSettings(Uri proxyUri)
        {
            return new WebProxy(proxyUri.Host, proxyUri.Port)
            {
                BypassProxyOnLocal = true,
                Credentials = new NetworkCredential(
                    Registry.App.Proxy.UserName,
                    Registry.App.Proxy.Password)
            };
        }
        /// <summary>
        /// Builds the body in the order text fields, then files, then trailer. For example,
        /// {"a":"x"} with no files yields "--B\r\n" plus the a headers, "\r\n\r\nx\r\n", then
        /// "--B--\r\n". A null formData throws in the foreach, and PostForm catches it.
        /// </summary>
        private byte[] GetMultipartFormData(Dictionary<string, string> formData, Dictionary<string, byte[]> fileData)
        {
            using (var stream = new MemoryStream())
            {
                foreach (var item in formData)
                {
                    string postData =
                        $"--{FormDataBoundary}\r\n"
                        + $"Content-Disposition: form-data; name=\"{item.Key}\"\r\n"
                        + $"Content-Type: text/plain; charset=utf-8\r\n"
                        + $"Content-Transfer-Encoding: 8bit\r\n\r\n";

                    // The byte count equals the length of the encoded array, so the whole encoded
                    // header is written.
                    stream.Write(Encoding.UTF8.GetBytes(postData), 0, Encoding.UTF8.GetByteCount(postData));

                    stream.Write(Encoding.UTF8.GetBytes(item.Value), 0, Encoding.UTF8.GetByteCount(item.Value));

                    stream.Write(Encoding.UTF8.GetBytes("\r\n"), 0, Encoding.UTF8.GetByteCount("\r\n"));
                }

                // A null or empty fileData produces a body with only the text parts.
                if (fileData.IsNotNullOrEmpty())
                {
                    foreach (var item in fileData)
                    {
                        var file = item.Value;
                        string filePartHeader =
                            $"--{FormDataBoundary}\r\n"
                            + $"Content-Disposition: form-data; name=\"{item.Key}\"; filename=\"{item.Key}\"\r\n"
                            + $"Content-Type: application/octet-stream\r\n\r\n";

                        stream.Write(Encoding.UTF8.GetBytes(filePartHeader), 0, Encoding.UTF8.GetByteCount(filePartHeader));

                        stream.Write(file, 0, file.Length);

                        stream.Write(Encoding.UTF8.GetBytes("\r\n"), 0, Encoding.UTF8.GetByteCount("\r\n"));
                    }
                }

                string trailer = $"--{FormDataBoundary}--\r\n";
                stream.Write(Encoding.UTF8.GetBytes(trailer), 0, Encoding.UTF8.GetByteCount(trailer));
                // Rewinds before copying the whole stream into an array of its exact length.
                stream.Position = 0;
                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);

                return buffer;
            }
        }
        /// <summary>
        /// Handles a 407 in stages, each of which re-invokes action and returns its result: first
        /// the system proxy with default credentials, then the settings proxy, then one prompt
        /// shared by the whole process. For any other status it probes connectivity and raises the
        /// matching event. Every path that does not retry ends with an error response carrying the
        /// status and raw body.
        /// </summary>
        private HttpResponse HandleWebException(
            WebException ex,
            string address,
            string errorLogMsg,
            Func<HttpResponse> action)
        {
            // An extension method reads the HTTP status from the exception's response.
            var httpStatusCode = ex.GetHttpStatusCode();
            if (httpStatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                Logger.Info("Proxy authentication is required.");
                var proxy = WebRequest.GetSystemWebProxy();
                // Default network credentials are those of the account the process runs under.
                proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                // GetProxy returns the destination itself, or null, when the system would bypass
                // the proxy, so the host and port saved below then name the target server.
                var proxyUri = proxy.GetProxy(new Uri(address)) ?? new Uri(address);
                Registry.App.Proxy.Host = proxyUri.Host;
                Registry.App.Proxy.Port = proxyUri.Port;
                Registry.Save();

                if (!systemProxySet)
                {
                    // Stage one: the system proxy. The retry's own 407, if any, re-enters this
                    // method and moves to stage two.
                    webClient.Proxy = proxy;
                    systemProxySet = true;
                    Logger.Info("Trying to reach internet with system proxy settings. Address: {0}, Port: {1}", proxyUri.Host, proxyUri.Port);
                    return action();
                }
                else if (!settingsProxySet)
                {
                    // Stage two: the same host and port, with the credentials saved in settings.
                    webClient.Proxy = GetProxyFromSettings(proxyUri);
                    settingsProxySet = true;
                    Logger.Info("Trying to reach internet with proxy saved in settings. Address: {0}, Port: {1}, UserName: {2}", proxyUri.Host, proxyUri.Port, Registry.App.Proxy.UserName);
                    return action();
                }
                else if (!proxyDialogCancelled && !proxyDialogAccepted)
                {
                    // The flags are checked again inside the lock, because another thread may have
                    // finished the prompt while this one waited. If ProxyAuthRequired is null,
                    // neither flag changes, so a later 407 can still prompt.
                    lock (syncLock)
                    {
                        if (!proxyDialogCancelled && !proxyDialogAccepted && ProxyAuthRequired != null)
                        {
                            Logger.Info("Proxy configurations are being waited from OnProxyAuthenticationRequired...");
                            proxyDialogAccepted = ProxyAuthRequired();
                            proxyDialogCancelled = !proxyDialogAccepted;
                        }
                    }

                    // This is read outside the lock. Once the prompt has been accepted, any later
                    // 407 that reaches this point, on any instance, retries with the settings
                    // proxy without prompting again.
                    if (proxyDialogAccepted)
                    {
                        webClient.Proxy = GetProxyFromSettings(proxyUri);
                        Logger.Info("Proxy configurations are applied. UserName: {0}", Registry.App.Proxy.UserName);
                        return action();
                    }
                    else if (proxyDialogCancelled)
                    {
                        Logger.Info("Proxy configurations are declined.");
                    }
                }
            }
            else if (!CheckInternetConnection())
            {
                // The probes use the same client and proxy as the failed request, so a broken
                // proxy can also make them fail.
                OnNoInternetConnection();
            }
            else
            {
                OnInternetConnection();
            }

            // This point is also reached when the 407 stages are exhausted or the prompt is
            // declined. In that case no connection event is raised.
            var rawResponse = ex.GetRawResponse();
            Logger.Error(ex, $"{errorLogMsg}. HttpStatusCode: {httpStatusCode}, HttpResponse: {ex.GetStringResponse()}");
            return HttpResponse.CreateError(httpStatusCode, ex, rawResponse);
        }
        /// <summary>
        /// Logs first, retries once on 407 with the proxy from settings, and otherwise returns
        /// Unused whatever the HTTP status was.
        /// </summary>
        private async Task<HttpResponse> HandleWebExceptionAsync(WebException ex, string address, string errorLogMsg, Func<Task<HttpResponse>> retryAction)
        {
            // The error is logged before the retry decision, so a retry that succeeds still leaves
            // this error entry.
            Logger.Error(ex, errorLogMsg);

            if (ex.Status == WebExceptionStatus.ProtocolError)
            {
                var httpWebResponse = ex.Response as HttpWebResponse;

                if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired && !settingsProxySet)
                {
                    Logger.Info("Proxy authentication required. Retrying...");
                    // Unlike the synchronous path, this neither saves the proxy host and port nor
                    // tries the system proxy or the prompt. It jumps straight to the settings
                    // proxy, and only once per instance.
                    webClient.Proxy = GetProxyFromSettings(WebRequest.GetSystemWebProxy().GetProxy(new Uri(address)) ?? new Uri(address));
                    settingsProxySet = true;
                    return await retryAction();
                }
            }

            // Every status that is not retried is reported as Unused, and the raw response body is
            // not attached.
            return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
        }

        public bool CheckInternetConnection()
        {
            bool res = false;
            // Short-circuits: the endpoint configured in Registry.App.Cloud is tried first, the
            // captive-check URL second, and the 204 probe last. For example, if the first fails
            // and the second succeeds, the 204 probe is skipped and res is true.
            if (!TryCheckConnectionToWatchdog(out res) && !TryCheckConnectionToApple(out res))
            {
                TryCheckConnectionToGoogle(out res);
            }
            return res;
        }
        /// <summary>
        /// Succeeds only if some line of the body equals the expected marker exactly. Only
        /// WebException is caught, so other failures propagate to the caller.
        /// </summary>
        private bool TryCheckConnectionToWatchdog(out bool isConnected)
        {
            isConnected = false;
            try
            {
                // OpenRead goes through the decorator, so this check uses the same proxy and
                // request defaults as normal traffic.
                var stream = webClient.OpenRead(Registry.App.Cloud.ConnectionCheckURL);
                if (stream != null)
                {
                    // Disposing the reader also closes the response stream.
                    using (StreamReader reader = new(stream, Encoding.UTF8, false))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line == "<HTML><HEAD><TITLE>Success</TITLE></HEAD><BODY>Watchdog-e23f4d3c-db34-4f4f-8242-4354a4769bbb</BODY></HTML>")
                            {
                                Logger.Info($"Internet connectivity to Watchdog has been checked successfully.");
                                isConnected = true;
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (WebException ex)
            {
                Logger.Warn($"An error occurred while trying to check for internet form Watchdog. ErrorMsg: {ex.Message}, WebExceptionStatus: {ex.Status}, HttpStatusCode: {ex.GetHttpStatusCode()}");
            }

            return false;
        }
        private bool TryCheckConnectionToApple(out bool isConnected)
        {
            isConnected = false;
            try
            {
                var stream = webClient.OpenRead(CHECK_INTERNET_URL);
                if (stream != null)
                {
                    // Bounds only the reads that follow. The connection itself uses the client's
                    // default timeout.
                    stream.ReadTimeout = CHECK_INTERNET_TIMEOUT;
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, false))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line == "<HTML><HEAD><TITLE>Success</TITLE></HEAD><BODY>Success</BODY></HTML>")
                            {
                                Logger.Info($"Internet connectivity has been checked from Apple successfully.");
                                isConnected = true;
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (WebException ex)
            {
                Logger.Warn($"An error occurred while trying to check for internet form Apple. ErrorMsg: {ex.Message}, WebExceptionStatus: {ex.Status}, HttpStatusCode: {ex.GetHttpStatusCode()}");
            }

            return false;
        }
        private bool TryCheckConnectionToGoogle(out bool isConnected)
        {
            isConnected = false;
            try
            {
                // A standalone request that bypasses the decorator's defaults. It copies only the
                // current proxy, so the probe goes through the same path.
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(HTTP_204_URL);
                webReq.Proxy = webClient.Proxy;
                webReq.UserAgent = "Android";
                webReq.KeepAlive = false;
                webReq.Timeout = HTTP_204_TIMEOUT;

                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    // Both conditions are required, so a portal that answers 200 or sends a body
                    // counts as no connection.
                    if (webResp.ContentLength == 0 && webResp.StatusCode == HttpStatusCode.NoContent)
                    {
                        Logger.Info($"Internet connectivity has been checked from Google successfully.");
                        isConnected = true;
                        return true;
                    }
                }
            }
            catch (WebException ex)
            {
                Logger.Warn($"An error occurred while trying to check for internet form Google. ErrorMsg: {ex.Message}, WebExceptionStatus: {ex.Status}, HttpStatusCode: {ex.GetHttpStatusCode()}");
            }

            return false;
        }
        /// <summary>
        /// Handlers run synchronously on the calling thread. For downloads, that can be the
        /// completion thread.
        /// </summary>
        private void OnInternetConnection()
        {
            InternetConnection?.Invoke(this, EventArgs.Empty);
        }
        private void OnNoInternetConnection()
        {
            NoInternetConnection?.Invoke(this, EventArgs.Empty);
        }
        private void DownloadDataProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadProgressChanged?.Invoke(e.ProgressPercentage);
        }
        /// <summary>
        /// Stores the result in downloadedDataResponse and then releases the waiting DownloadData
        /// in finally. The progress (100) and completion callbacks run after the release, so they
        /// can overlap with DownloadData returning.
        /// </summary>
        private void DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            bool isCompleted = false;
            string url = ((dynamic)e.UserState).Address;
            var autoResetEvent = (AutoResetEvent)((dynamic)e.UserState).Waiter;

            try
            {
                // A cancelled download leaves downloadedDataResponse unchanged.
                if (e.Cancelled)
                {
                    isCompleted = false;
                    Logger.Debug("Download data cancelled.");
                    return;
                }

                if (e.Error != null)
                {
                    isCompleted = false;
                    Logger.Error(e.Error, "Cannot download data asynchronous.");
                    if (e.Error is WebException)
                    {
                        // The retry runs synchronously through GetData on this thread rather than
                        // as another async download, so it reports no progress.
                        var downloadResponse = HandleWebException(e.Error as WebException, url, $"Cannot download data asynchronous from address: {url}", () =>
                        {
                            return GetData(url);
                        });

                        if (downloadResponse.IsSuccessStatusCode)
                        {
                            isCompleted = true;
                            // The bytes from the retried GET are rewrapped as the download's
                            // successful result.
                            downloadedDataResponse = HttpResponse.CreateSuccess(downloadResponse.RawResponse);
                        }
                        else
                        {
                            downloadedDataResponse = downloadResponse;
                            isCompleted = false;
                            Logger.Error(downloadResponse.Error, "Tried to download data asynchronous but again failed. HttpStatusCode: {0} - Response: {1}", downloadResponse.StatusCode, downloadResponse.StringResponseAsUTF8);
                        }
                        return;
                    }
                }

                downloadedDataResponse = HttpResponse.CreateSuccess(e.Result);
                isCompleted = true;
            }
            finally
            {
                Logger.Debug("Asynchronous download completed.");
                // This signals before the callbacks run, so DownloadData is never kept waiting by
                // them.
                autoResetEvent.Set();
                // Reports 100 on every outcome, including failure and cancellation.
                DownloadProgressChanged?.Invoke(100);
                DownloadCompleted?.Invoke(isCompleted);
            }
        }

        #endregion Privates

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposed flag makes repeated calls harmless. The inner client is disposed only when
        /// called from Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                if (webClient != null)
                {
                    webClient.Dispose();
                }
            }

            disposed = true;
        }

        #endregion Dispose
    }
}
