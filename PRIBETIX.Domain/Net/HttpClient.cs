/*
 * Wraps a System.Net.Http client to send GET and JSON POST requests, and turns every outcome into
 * an HttpResponse instead of letting exceptions escape. Successful replies raise
 * InternetConnection. Transport failures go through HandleWebExceptionAsync, which pings a fixed
 * public host to choose between the two connection events. When a proxy answers 407, the
 * ProxyAuthRequired callback decides whether the same request is sent again.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using HttpResponse = PRIBETIX.Domain.Net.HttpResponse;

namespace PRIBETIX.Domain.Net
{
	public class HttpClient : IDisposable
	{
		private readonly System.Net.Http.HttpClient _httpClient;
		private bool _disposed;

		public event EventHandler InternetConnection;
		public event EventHandler NoInternetConnection;
		/// <summary>
		/// Returning true reissues the request, and every further 407 calls it again, so the
		/// request repeats for as long as it keeps returning true.
		/// </summary>
		public Func<bool> ProxyAuthRequired;
		/// <summary>
		/// Uses the injected client if one is given, else creates its own; Dispose disposes it
		/// either way, so the client passed in is owned from then on.
		/// </summary>
		public HttpClient(System.Net.Http.HttpClient httpClient = null)
		{
			_httpClient = httpClient ?? new System.Net.Http.HttpClient();
		}

		public async Task<HttpResponse> GetDataAsync(string address)
		{
			try
			{
				Logger.Debug("Getting data from: " + address);

				var response = await _httpClient.GetAsync(address);

				// Any 2xx code counts as success here, but CreateSuccess always records OK, so a
				// 204 reply comes back with StatusCode OK.
				if (response.IsSuccessStatusCode)
				{
					OnInternetConnection();
					return HttpResponse.CreateSuccess(await response.Content.ReadAsByteArrayAsync());
				}
				else
				{
					// A non-success status is not a connectivity failure, so neither connection
					// event is raised. A proxy's 407 is retried as in HandleWebExceptionAsync.
					if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired && ProxyAuthRequired != null && ProxyAuthRequired.Invoke())
						return await GetDataAsync(address);
					return HttpResponse.CreateError(response.StatusCode, new Exception(response.ReasonPhrase));
				}
			}
			catch (HttpRequestException ex)
			{
				// The lambda lets the shared handler reissue this exact GET without knowing its
				// arguments.
				return await HandleWebExceptionAsync(ex, address, "An error occurred while getting data from address: " + address, () => GetDataAsync(address));
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "An error occurred while getting data from address: " + address);
				// Unused marks failures that produced no HTTP status, such as a timed-out request.
				return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
			}
		}

		public async Task<HttpResponse> PostJSONAsync(string address, string json)
		{
			try
			{
				Logger.Debug($"Posting JSON to: {address}");

				var content = new StringContent(json, Encoding.UTF8, "application/json");

				HttpResponseMessage response = await _httpClient.PostAsync(address, content);

				if (response.IsSuccessStatusCode)
				{
					OnInternetConnection();
					return HttpResponse.CreateSuccess(await response.Content.ReadAsByteArrayAsync());
				}
				else
				{
					if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired && ProxyAuthRequired != null && ProxyAuthRequired.Invoke())
						return await PostJSONAsync(address, json);
					return HttpResponse.CreateError(response.StatusCode, new Exception(response.ReasonPhrase));
				}
			}
			catch (HttpRequestException ex)
			{
				return await HandleWebExceptionAsync(ex, address, $"An error occurred while posting JSON to address: {address}", () => PostJSONAsync(address, json));
			}
			catch (Exception ex)
			{
				Logger.Error(ex, $"An error occurred while posting JSON to address: {address}");
				return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
			}
		}

		private async Task<HttpResponse> HandleWebExceptionAsync(HttpRequestException ex, string address, string errorLogMsg, Func<Task<HttpResponse>> retryAction)
		{
			Logger.Error(ex, errorLogMsg);
			if (ProxyAuthRequired != null)
			{
				// The retry happens only when the proxy asks for authentication (407), as a failed
				// tunnel to it reports.
				if (ex.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
				{
					Logger.Info("Proxy authentication required. Retrying...");
					if (ProxyAuthRequired.Invoke())
						return await retryAction();
				}
			}
			// When no retry happened, a ping picks the event to raise; the caller gets an error in
			// both cases.
			if (!CheckInternetConnection())
			{
				OnNoInternetConnection();
			}
			else
			{
				OnInternetConnection();
			}
			return HttpResponse.CreateError(HttpStatusCode.Unused, ex);
		}

		/// <summary>
		/// Sends one ping with a one-second timeout, blocking the calling thread meanwhile; any
		/// exception counts as no connection.
		/// </summary>
		private bool CheckInternetConnection()
		{
			try
			{
				using (var ping = new Ping())
				{
					var reply = ping.Send("8.8.8.8", 1000);
					return reply != null && reply.Status == IPStatus.Success;
				}
			}
			catch
			{
				return false;
			}
		}

		private void OnInternetConnection()
		{
			InternetConnection?.Invoke(this, EventArgs.Empty);
		}

		private void OnNoInternetConnection()
		{
			NoInternetConnection?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The _disposed flag makes repeated calls dispose the inner client only once.
		/// </summary>
		public void Dispose()
		{
			if (!_disposed)
			{
				_httpClient?.Dispose();
				_disposed = true;
			}
		}
	}
}
