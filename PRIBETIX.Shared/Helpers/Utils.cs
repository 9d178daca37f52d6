using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using static PRIBETIX.Shared.Constants;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.Shared.Helpers {
    public static class Utils {
        /// <summary>
        /// Starts a program, by path or by name (the program's folder, the current folder, then PATH),
        /// without waiting for it.
        /// </summary>
        public static bool RunProcess(string fileName, string arguments) {
            int exitCode = 0;
            string output = null;
            return RunProcess(fileName, arguments, ref exitCode, ref output, true, false);
        }

        /// <summary>
        /// Runs a program and waits for it; false when it could not be started.
        /// </summary>
        public static bool RunProcess(string fileName, string arguments, out int exitCode) {
            exitCode = 0;
            try {
                using var process = Process.Start(new ProcessStartInfo(fileName, arguments ?? string.Empty) { UseShellExecute = false });
                process.WaitForExit();
                exitCode = process.ExitCode;
                return true;
            } catch (Exception ex) {
                Logger.Error(ex, "Cannot run process. FileName: {0}, Arguments: {1}", fileName, arguments);
                return false;
            }
        }

        /// <summary>
        /// Runs a program. When waiting, its standard output is read into output and false is
        /// returned if it does not end within timeout milliseconds (-1 waits forever). The callback
        /// runs once the program has started (callbackOnStart) or else once it has ended.
        /// </summary>
        public static bool RunProcess(string fileName, string arguments, ref int exitCode, ref string output, bool hidden = true,
            bool waitForExit = true, int timeout = -1, bool callbackOnStart = false, Action callback = null) {
            try {
                var startInfo = new ProcessStartInfo(fileName, arguments ?? string.Empty) {
                    UseShellExecute = false,
                    CreateNoWindow = hidden,
                    RedirectStandardOutput = waitForExit
                };
                using var process = Process.Start(startInfo);
                if (callbackOnStart) callback?.Invoke();
                if (!waitForExit) return true;

                var outputTask = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(timeout)) return false;
                output = outputTask.Result;
                exitCode = process.ExitCode;
                if (!callbackOnStart) callback?.Invoke();
                return true;
            } catch (Exception ex) {
                Logger.Error(ex, "Cannot run process. FileName: {0}, Arguments: {1}", fileName, arguments);
                return false;
            }
        }

        /// <summary>
        /// Opens the URL in the user's browser.
        /// </summary>
        public static void OpenURL(string url) {
            try {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            } catch (Exception ex) {
                Logger.Error(ex, "Cannot open url {0}", url);
            }
        }

        /// <summary>
        /// Creates the file and its folder. Writes go straight to the file, which others may read
        /// while it is open.
        /// </summary>
        public static FileStream CreateFile(string path) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 0, FileOptions.WriteThrough);
        }

        /// <summary>
        /// Registers the event log source; only where the event log exists.
        /// </summary>
        public static void CreateEventLogSource(string source) {
            if (OperatingSystem.IsWindows() && !EventLog.SourceExists(source)) {
                EventLog.CreateEventSource(source, "Application");
            }
        }

        /// <summary>
        /// Opens the named event, creating it unsignalled if none exists; allowEveryone lets other
        /// users' and elevated processes share it. Where the runtime has no named events, the event
        /// is local to this process.
        /// </summary>
        public static EventWaitHandle CreateOrOpenGlobalEvent(EventResetMode mode, string name, bool allowEveryone) {
            try {
                if (!allowEveryone || !OperatingSystem.IsWindows()) return new EventWaitHandle(false, mode, name);
                var security = new EventWaitHandleSecurity();
                security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    EventWaitHandleRights.FullControl, AccessControlType.Allow));
                return EventWaitHandleAcl.Create(false, mode, name, out _, security);
            } catch (PlatformNotSupportedException) {
                return new EventWaitHandle(false, mode);
            }
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Whether the machine is joined to a domain; false where it cannot be asked.
        /// </summary>
        public static bool GetDomainInfo(ref bool isDomainMember, ref NetJoinStatus status) {
            try {
                if (NetGetJoinInformation(null, out var domain, out status) != 0) return false;
                NetApiBufferFree(domain);
                isDomainMember = status == NetJoinStatus.NetSetupDomainName;
                return true;
            } catch (Exception) {
                return false;
            }
        }

        public static string GetOSVersion() => Environment.OSVersion.VersionString;

        /// <summary>
        /// The product version, such as 1.9.52.
        /// </summary>
        public static string GetVersionString() => typeof(Utils).Assembly.GetName().Version.ToString(3);

        public static int GetVersionAsInt() => GetVersionAsInt(GetVersionString());

        /// <summary>
        /// The first three parts of a version, a thousand apart: 1.9.52 gives 1009052. A missing or
        /// non-numeric part counts as 0.
        /// </summary>
        public static int GetVersionAsInt(string version) {
            var parts = (version ?? string.Empty).Split('.');
            return Enumerable.Range(0, 3).Aggregate(0, (value, i) =>
                value * 1000 + (i < parts.Length && int.TryParse(parts[i], out var part) ? part : 0));
        }

        /// <summary>
        /// The file version of the engine library, empty where it has none.
        /// </summary>
        public static string GetSDKVersionString() {
            try {
                return FileVersionInfo.GetVersionInfo(Sdk.DLL_PATH).FileVersion ?? string.Empty;
            } catch (Exception) {
                return string.Empty;
            }
        }
    }
}
