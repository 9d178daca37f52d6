using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace DALMEVIA.WebContent
{
    /// <summary>
    /// What the dialog shows and how: the page, the window that owns it, the WebView2 profile folder,
    /// a callback once the page shows, the decision for each navigation and how long a load may take.
    /// </summary>
    public class WebContentOptions
    {
        public Uri Url { get; set; }
        public string Title { get; set; }
        public IntPtr Owner { get; set; }
        public string UserDataFolder { get; set; }
        public Action Shown { get; set; }
        public Func<Uri, NavigationDecision> Navigating { get; set; } = _ => NavigationDecision.Allow;
        public TimeSpan LoadTimeout { get; set; } = TimeSpan.FromSeconds(30);
    }

    public class WebContentResult
    {
        public WebContentResult(WebContentOutcome outcome) => Outcome = outcome;

        public WebContentOutcome Outcome { get; }
    }

    /// <summary>
    /// Shows a web page in a WebView2 window owned by the given window.
    /// </summary>
    public static class WebContentDialog
    {
        /// <summary>
        /// Ends when the page closes its window (Closed), fails to load (LoadFailed) or does not load in
        /// time (Timeout); Unavailable where the WebView2 runtime cannot be created. An invalid URL throws
        /// ArgumentException.
        /// </summary>
        public static async Task<WebContentResult> ShowAsync(WebContentOptions options)
        {
            if (options?.Url == null || !options.Url.IsAbsoluteUri || (options.Url.Scheme != Uri.UriSchemeHttps && options.Url.Scheme != Uri.UriSchemeHttp))
            {
                throw new ArgumentException("The web content URL must be an absolute http or https URL.", nameof(options));
            }

            CoreWebView2Controller controller;
            try
            {
                Directory.CreateDirectory(options.UserDataFolder);
                var environment = await CoreWebView2Environment.CreateAsync(null, options.UserDataFolder);
                controller = await environment.CreateCoreWebView2ControllerAsync(options.Owner);
            }
            catch (Exception)
            {
                // Whatever stops the runtime from being created (no runtime, no loader, no COM) leaves
                // the dialog unavailable.
                return new WebContentResult(WebContentOutcome.Unavailable);
            }

            var ended = new TaskCompletionSource<WebContentOutcome>();
            var shown = new TaskCompletionSource();
            var webView = controller.CoreWebView2;
            webView.NavigationStarting += (_, e) =>
            {
                var decision = options.Navigating(new Uri(e.Uri));
                if (decision == NavigationDecision.Allow) return;
                e.Cancel = true;
                if (decision == NavigationDecision.OpenExternal) PRIBETIX.Shared.Helpers.Utils.OpenURL(e.Uri);
            };
            webView.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess) ended.TrySetResult(WebContentOutcome.LoadFailed);
                else if (shown.TrySetResult()) options.Shown?.Invoke();
            };
            webView.WindowCloseRequested += (_, _) => ended.TrySetResult(WebContentOutcome.Closed);
            controller.IsVisible = true;
            webView.Navigate(options.Url.AbsoluteUri);

            var first = await Task.WhenAny(shown.Task, ended.Task, Task.Delay(options.LoadTimeout));
            if (first != shown.Task && first != ended.Task)
            {
                ended.TrySetResult(WebContentOutcome.Timeout);
            }

            var outcome = await ended.Task;
            controller.Close();
            return new WebContentResult(outcome);
        }
    }
}
