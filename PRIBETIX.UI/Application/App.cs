/*
 * Builds the main Sciter window at 853×551 with title bar, resize, window controls and debug
 * flags, centers it, titles it with the brand's full product name, then wraps it in a Host and
 * enters the message loop.
 */
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Sciter.Interop;
using PRIBETIX.Sciter.Objects;
using static PRIBETIX.Sciter.Interop.SciterXDef;

namespace PRIBETIX.UI.Application
{
    static class App
    {
        public static SciterWindow AppWnd { get; private set; }
        public static Host AppHost { get; private set; }

        public static void Run()
        {
            AppWnd = new SciterWindow();
            AppWnd.CreateMainWindow(853, 551, SCITER_CREATE_WINDOW_FLAGS.SW_TITLEBAR | SCITER_CREATE_WINDOW_FLAGS.SW_RESIZEABLE | SCITER_CREATE_WINDOW_FLAGS.SW_CONTROLS | SCITER_CREATE_WINDOW_FLAGS.SW_MAIN | SCITER_CREATE_WINDOW_FLAGS.SW_ENABLE_DEBUG);
            AppWnd.CenterTopLevelWindow();
            AppWnd.Title = RebrandManager.BrandInfo.FullProductName;

            AppHost = new Host(AppWnd);
            // The three handlers are attached before RunMsgLoop, so these messages reach the host
            // once the loop handles them.
            PInvokeUtils.WM_SHOWME += AppHost.OnRequestShow;
            PInvokeUtils.WM_SCAN += AppHost.OnRequestShellScan;
            PInvokeUtils.WM_SCHSCAN += AppHost.OnRequestScheduledScan;
            PInvokeUtils.RunMsgLoop();
        }
    }
}
