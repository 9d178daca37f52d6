using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace PRIBETIX.Shared.Extensions {
    public static class WebExceptionExtensions {
        private static readonly ConditionalWeakTable<WebException, byte[]> _bodies = new();

        /// <summary>
        /// The HTTP status of the failed request; 0 when no response arrived.
        /// </summary>
        public static HttpStatusCode GetHttpStatusCode(this WebException exception) =>
            (exception.Response as HttpWebResponse)?.StatusCode ?? 0;

        /// <summary>
        /// The body of the error response, read once and kept with the exception; null without one.
        /// </summary>
        public static byte[] GetRawResponse(this WebException exception) {
            if (exception.Response == null) return null;
            return _bodies.GetValue(exception, e => {
                using var stream = e.Response.GetResponseStream();
                return stream.ToByteArray();
            });
        }

        public static string GetStringResponse(this WebException exception) {
            var body = exception.GetRawResponse();
            return body == null ? string.Empty : Encoding.UTF8.GetString(body);
        }
    }
}
