// Stands in for the HTML engine's interop (SciterXDef, PInvokeWindows, PInvokeUtils), STANDINS.md sections 4
// and 5: the message loop is the console page's (Page.cs); window messages come through user32's GetMessageW
// (stubs/user32) on a thread of their own and raise WM_SHOWME, WM_SCAN and WM_SCHSCAN on the loop's thread.
using System;
using System.Runtime.InteropServices;

namespace PRIBETIX.Sciter.Interop
{
    public static class SciterXDef
    {
        [Flags]
        public enum SCITER_CREATE_WINDOW_FLAGS : uint
        {
            SW_TITLEBAR = 0x02,
            SW_RESIZEABLE = 0x04,
            SW_CONTROLS = 0x10,
            SW_MAIN = 0x80,
            SW_ENABLE_DEBUG = 0x200,
        }
    }

    public static class PInvokeWindows
    {
        /// <summary>There is no OLE here; succeeds (S_OK) with nothing to set up.</summary>
        public static int OleInitialize(IntPtr pvReserved) => 0;
    }

    public static class PInvokeUtils
    {
        public static event EventHandler WM_SHOWME;
        public static event EventHandler WM_SCAN;
        public static event EventHandler WM_SCHSCAN;

        /// <summary>Runs the window's message loop until the window closes ("close" or the end of input).</summary>
        public static void RunMsgLoop() => Page.Run();

        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int x, y;
            public uint lPrivate;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessageW(string name);

        [DllImport("user32.dll")]
        private static extern int GetMessageW(out MSG msg, IntPtr hwnd, uint min, uint max);

        internal static void ReceiveMessages()
        {
            try
            {
                uint showMe = RegisterWindowMessageW("WM_SHOWME"), scan = RegisterWindowMessageW("WM_SCAN"), schScan = RegisterWindowMessageW("WM_SCHSCAN");
                while (GetMessageW(out MSG msg, IntPtr.Zero, 0, 0) > 0)
                {
                    uint m = msg.message;
                    Page.Post((Action)(() => (m == showMe ? WM_SHOWME : m == scan ? WM_SCAN : m == schScan ? WM_SCHSCAN : null)?.Invoke(null, EventArgs.Empty)));
                }
                Page.Log("GetMessageW failed; window messages stop");
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                Page.Log("no window messages: " + ex.Message);
            }
        }
    }
}
