/*
 * Prepares the proxy window, attaches a shared handler, loads the proxy credential page and shows
 * the window.
 */
using PRIBETIX.Sciter.Objects;

namespace PRIBETIX.UI.Application.Proxy
{
    class Host : BaseHost
    {
        private static readonly EventHub EventHub = new EventHub();

        public Host(SciterWindow wnd)
        {
            Setup(wnd);

            AttachEventHub(EventHub);

            SetupPage("dlg/proxybox.htm");

            wnd.Show(true);
        }
    }
}
