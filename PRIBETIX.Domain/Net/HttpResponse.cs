/*
 * Holds one request's result: raw body bytes, a status code and an optional error, built only
 * through the two factories. Callers read the body as UTF-8 text with any byte-order mark removed,
 * or deserialize it from JSON.
 */
using Newtonsoft.Json;
using System.Net;
using System.Text;

namespace PRIBETIX.Domain.Net
{
	public sealed class HttpResponse
	{
		public static HttpResponse CreateSuccess(byte[] rawResponse)
		{
			return new HttpResponse(rawResponse, HttpStatusCode.OK, null);
		}

		public static HttpResponse CreateError(HttpStatusCode statusCode, Exception error, byte[] rawResponse = null)
		{
			return new HttpResponse(rawResponse, statusCode, error);
		}

		public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;
		public bool IsSuccessStatusCode { get; private set; } = true;

		private HttpResponse(byte[] rawResponse, HttpStatusCode statusCode, Exception error)
		{
			RawResponse = rawResponse;
			StatusCode = statusCode;
			Error = error;
			// Success depends only on the status being OK, not on Error, so a 201 passed to
			// CreateError reads as failure.
			IsSuccessStatusCode = statusCode == HttpStatusCode.OK;
		}

		public byte[] RawResponse { get; private set; }
		public string StringResponseAsUTF8
		{
			get
			{
				if (RawResponse == null) return string.Empty;
				// The preamble is the UTF-8 byte-order mark, so bytes EF BB BF 41 and plain 41
				// both decode to "A".
				var preamble = Encoding.UTF8.GetPreamble();
				if (preamble.Length == 0)
					return Encoding.UTF8.GetString(RawResponse);
				if (RawResponse.Length < preamble.Length)
					return Encoding.UTF8.GetString(RawResponse);
				for (int i = 0; i < preamble.Length; i++)
					if (RawResponse[i] != preamble[i])
						return Encoding.UTF8.GetString(RawResponse);
				return Encoding.UTF8.GetString(RawResponse, preamble.Length, RawResponse.Length - preamble.Length);
			}
		}
		public T GetObject<T>()
		{
			try
			{
				return JsonConvert.DeserializeObject<T>(StringResponseAsUTF8);
			}
			catch
			{
				// Any parse failure yields default, such as null for a class.
				return default;
			}
		}


		public Exception Error { get; private set; }
	}
}
