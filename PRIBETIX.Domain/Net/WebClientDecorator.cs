/*
 * A System.Net.WebClient whose every request is configured alike: keep-alive, any Accept type, the
 * system user agent, gzip and deflate decompression, redirects, no caching, default credentials
 * and no Expect header. The user agent is looked up from the current-user and then machine
 * Internet Settings on each request. Disposal is guarded so that repeated calls, including the one
 * from the finalizer, pass to the base class only once.
 */
using System.Net;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.Domain.Net
{
    public class WebClientDecorator : System.Net.WebClient
    {
        #region Fields

        private const string DEFAULT_USER_AGENT = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:5.0) Gecko/20100101 Firefox/5.0";

        private bool disposed;

        #endregion Fields

        #region Protected

        /// <summary>
        /// Runs for every request the base client makes. The cast assumes an HTTP or HTTPS address;
        /// other schemes throw InvalidCastException here.
        /// </summary>
        protected override WebRequest GetWebRequest(System.Uri address)
        {
            Logger.Debug("Default WebRequest settings is setting for WebClientDecorator...");
            var request = base.GetWebRequest(address);

            var httpRequest = (HttpWebRequest)request;
            httpRequest.KeepAlive = true;
            httpRequest.Accept = "*/*";
            httpRequest.UserAgent = ReadSystemUserAgent();
            httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            httpRequest.AllowAutoRedirect = true;
            httpRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            // Sends the credentials of the account the process runs under to servers that
            // challenge for them.
            httpRequest.UseDefaultCredentials = true;
            httpRequest.Expect = "";
            // Together with the empty Expect header, this makes POST bodies go out at once,
            // without waiting for a 100-continue reply.
            httpRequest.ServicePoint.Expect100Continue = false;

            return request;
        }

        /// <summary>
        /// Registry.GetValue returns the default when the key exists but the value does not, and
        /// returns null when the key is missing. So the HKLM lookup runs only for a missing HKCU
        /// key or an empty value, and the final check covers the same cases for HKLM.
        /// </summary>
        private string ReadSystemUserAgent()
        {
            Logger.Debug("Trying to read system user agent from HKEY_CURRENT_USER...");
            string userAgent = (string)Microsoft.Win32.Registry.GetValue(
                $"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings",
                "User Agent",
                DEFAULT_USER_AGENT);

            if (userAgent.IsNullOrEmpty())
            {
                Logger.Debug("System user agent was not found in HKEY_CURRENT_USER. Trying to read it from HKEY_LOCAL_MACHINE...");
                userAgent = (string)Microsoft.Win32.Registry.GetValue(
                $"HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings",
                "User Agent",
                DEFAULT_USER_AGENT);
            }

            if (userAgent.IsNullOrEmpty())
            {
                Logger.Debug("System user agent was not found in HKEY_LOCAL_MACHINE. Default user agent {0} is setting...", DEFAULT_USER_AGENT);
                userAgent = DEFAULT_USER_AGENT;
            }

            Logger.Debug($"Request user agent: {userAgent}");
            return userAgent;
        }

        private static bool ValidateRemoteCertificate(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate cert,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors policyErrors)
        {
            return policyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sets the flag before calling the base class, so a second call, whether explicit or from
        /// the finalizer, returns at once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposed)
                return;

            disposed = true;
            base.Dispose(disposing);
        }

        ~WebClientDecorator()
        {
            Dispose(false);
        }

        #endregion Protected
    }
}
