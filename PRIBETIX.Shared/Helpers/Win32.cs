using System;
using System.Runtime.InteropServices;

namespace PRIBETIX.Shared.Helpers {
    /// <summary>
    /// The user32 and kernel32 calls the program makes.
    /// </summary>
    public static class Win32 {
        public const int HWND_BROADCAST = 0xffff;

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string message);

        [DllImport("kernel32.dll")]
        public static extern void ExitProcess(uint exitCode);

        /// <summary>
        /// The messages that a second start posts to the running window.
        /// </summary>
        public static class UIMessages {
            public static readonly uint WM_SHOWME = RegisterWindowMessage("WM_SHOWME");
            public static readonly uint WM_SCAN = RegisterWindowMessage("WM_SCAN");
            public static readonly uint WM_SCHSCAN = RegisterWindowMessage("WM_SCHSCAN");
        }
    }
}
