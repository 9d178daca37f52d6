/*
 * Shows a standalone fatal-error window. It creates a 450×460 Sciter main window with titlebar,
 * controls, resizing and debug enabled, centers it and titles it with the error's custom message.
 * It then lets Host load and fill the error page, and enters the message loop.
 */
using PRIBETIX.Shared.Logging;
using PRIBETIX.Sciter.Interop;
using PRIBETIX.Sciter.Objects;

namespace PRIBETIX.UI.Application.Error
{
    internal static class App
    {
        public static SciterWindow AppWnd { get; private set; }
        public static Host AppHost { get; private set; }
        public static void Run(FatalErrorArgs args)
        {
            AppWnd = new SciterWindow();
            AppWnd.CreateMainWindow(450, 460,
                SciterXDef.SCITER_CREATE_WINDOW_FLAGS.SW_MAIN | SciterXDef.SCITER_CREATE_WINDOW_FLAGS.SW_ENABLE_DEBUG |
                SciterXDef.SCITER_CREATE_WINDOW_FLAGS.SW_CONTROLS | SciterXDef.SCITER_CREATE_WINDOW_FLAGS.SW_RESIZEABLE |
                SciterXDef.SCITER_CREATE_WINDOW_FLAGS.SW_TITLEBAR);
            AppWnd.CenterTopLevelWindow();
            AppWnd.Title = args.CustomMessage;
            AppHost = new Host(AppWnd, args);
            PInvokeUtils.RunMsgLoop();
        }
    }
}
