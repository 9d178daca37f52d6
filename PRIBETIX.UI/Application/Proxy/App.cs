/*
 * Runs the proxy credential dialog. It creates a 350×195 resizable Sciter main window with
 * titlebar, controls and debug enabled, centers it and uses the whole argument string as the
 * title. Host then loads the proxy page, and the message loop runs until it ends.
 */
using PRIBETIX.Sciter.Interop;
using PRIBETIX.Sciter.Objects;

namespace PRIBETIX.UI.Application.Proxy
{
    internal static class App
    {
        public static SciterWindow AppWnd { get; private set; }
        public static Host AppHost { get; private set; }

        public static void Run(string args)
        {
            AppWnd = new SciterWindow();
            AppWnd.CreateMainWindow(350, 195, SciterXDef.SCITER_CREATE_WINDOW_FLAGS.SW_MAIN |
                                              SciterXDef.SCITER_CREATE_WINDOW_FLAGS.SW_ENABLE_DEBUG |
                                              SciterXDef.SCITER_CREATE_WINDOW_FLAGS.SW_CONTROLS |
                                              SciterXDef.SCITER_CREATE_WINDOW_FLAGS.SW_RESIZEABLE |
                                              SciterXDef.SCITER_CREATE_WINDOW_FLAGS.SW_TITLEBAR);
            AppWnd.CenterTopLevelWindow();
            AppWnd.Title = args;
            AppHost = new Host(AppWnd);
            PInvokeUtils.RunMsgLoop();
        }
    }
}
