/*
 * Holds the handlers for the process's command-line modes and the helpers they share. Most
 * handlers log the full argument string, then either launch a UI through
 * CreateOrShowRunningUIInstance, run the updater, kill instances or send uninstall stats.
 * CreateOrShowRunningUIInstance uses a system-wide named mutex so that only one UI runs. A second
 * process that cannot take the mutex stores any scan path in the registry, broadcasts a window
 * message to the running UI and exits. Argument lookups always read Environment.GetCommandLineArgs
 * and match keys exactly but without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.Models;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Domain.Update;
using PRIBETIX.Domain.Utils;
using PRIBETIX.Shared;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.Application;

namespace PRIBETIX.UI.Services;

internal class CmdArgUtils
{
    /// <summary>
    /// Becomes true after Minimize, ReviveUI or SkipUAC has run; it is never set back to false
    /// here.
    /// </summary>
    public static bool UIMode { get; private set; }

    public static void EnableProxy()
    {
        Logger.Info("================= Running command {0} =================", GetAllCmdArgsInOneString());
        // The exit code starts at 1, which OnProxyAuthRequired reads as failure, so a proxy run
        // that leaves it unchanged reports failure to whoever launched /PROXY.
        Program.SetExitCode(1);
        Application.Proxy.App.Run("Proxy Authentication Required!");
    }

    public static int RunUpdater()
    {
        Logger.Info("================= Running command {0} =================", GetAllCmdArgsInOneString());
        var updateManager = new UpdateManager();
        updateManager.ProxyAuthRequired += OnProxyAuthRequired;

        // The analytics event carries a tuple of the running version and the latest version stored
        // in the registry, and is sent before the update starts.
        AnalyticsService.GetInstance().SendEventAsync("pribetix_app_update_started ", (Utils.GetVersionString(), Registry.App.Update.LatestVersion));
       // The updater's return value becomes this method's result.
       return updateManager.Update(false);
    }

    public static void Minimize()
    {
        Logger.Info("================= Running command {0} =================", GetAllCmdArgsInOneString());
        // The argument string passed here is only used for logging; which branch runs inside is
        // decided by the real command-line args.
        CreateOrShowRunningUIInstance(GetAllCmdArgsInOneString());
        UIMode = true;
    }

    public static void KillAllInstances()
    {
        Logger.Info("================= Running command {0} =================", GetAllCmdArgsInOneString());
        ProcessKiller.KillAllInstances();
    }

    public static void SwitchLanguage()
    {
        Logger.Info("================= Running command {0} =================", GetAllCmdArgsInOneString());
        // Starts a UI directly, without the single-instance mutex check.
        CreateNewUIInstance();
    }

    public static void RunPostInstallProcess()
    {
        Logger.Info("================= Running command {0} =================", GetAllCmdArgsInOneString());
        CreateOrShowRunningUIInstance(GetAllCmdArgsInOneString());
    }

    public static void RunPostUninstallProcess()
    {
        Logger.Info("================= Running command {0} =================", GetAllCmdArgsInOneString());
        try
        {
            Logger.Debug("Sending uninstallation stats...");
            // SendUninstallationStats catches its own network errors, so this try block mainly
            // guards reading the brand info and opening the browser.
            var cloudReporter = new CloudReporter(OnProxyAuthRequired);
            cloudReporter.SendUninstallationStats();

            if (RebrandManager.BrandInfo.UninstallUrl.IsNotNullOrEmpty())
            {
                Logger.Debug("Opening uninstallation url on user's browser...");
                // The uninstall URL is opened only when the brand defines one, and it is first
                // passed through BuildCloudQueryUrl.
                Utils.OpenURL(URLBuilder.BuildCloudQueryUrl(RebrandManager.BrandInfo.UninstallUrl));
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while uninstalling application");
        }
    }

    public static void ReviveUI()
    {
        Logger.Info("================= Running without command =================");
        // "UI" only labels the log line; with no command, the mutex check decides between a new UI
        // and showing the running one.
        CreateOrShowRunningUIInstance("UI");
        UIMode = true;
    }

    public static void SkipUAC()
    {
        Logger.Info("================= Running command {0} =================", GetAllCmdArgsInOneString());
        // Relaunches the executable from the base directory. /FORCEINSTANCE makes
        // CreateOrShowRunningUIInstance open a UI even if another process holds the mutex.
        string waveAppFile = Path.Combine(Constants.App.BASE_DIRECTORY, "PRIBETIX.exe");

        string args = string.Format(@"{0} {1}", "/MINIMIZE", "/FORCEINSTANCE");
        Utils.RunProcess(waveAppFile, args);

        Logger.Info("Scheduled task is running application...");
        UIMode = true;
    }

    public static void StartPathScan()
    {
        // "/SCAN" here is only log text; the scan branch is chosen because the process's own args
        // contain /SCAN.
        CreateOrShowRunningUIInstance("/SCAN");
    }

    public static void StartScheduledScan()
    {
        CreateOrShowRunningUIInstance("/SCHSCAN");
    }

    /// <summary>
    /// Returns the argument after the first match of paramKey. Example: args "app.exe /scan C:\x"
    /// with key "/SCAN" gives "C:\x". A key in last position or a missing key gives an empty
    /// string.
    /// </summary>
    public static string GetCommandLineArgValue(string paramKey)
    {
        if (!HasCommandlineArg(paramKey))
        {
            return string.Empty;
        }

        string[] args = Environment.GetCommandLineArgs();

        for (int i = 0; i < args.Count(); i++)
        {
            if (String.Compare(args[i], paramKey, true) == 0)
            {
                int indexOfValue = i + 1;

                if (args.Count() <= indexOfValue)
                {
                    return string.Empty;
                }

                return args[indexOfValue];
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The comparison is whole-argument and case-insensitive, so "/scan" matches "/SCAN" but
    /// "/SCAN:C:\x" does not.
    /// </summary>
    public static bool HasCommandlineArg(string paramKey)
    {
        string[] args = Environment.GetCommandLineArgs();
        foreach (string item in args)
        {
            if (String.Compare(item, paramKey, true) == 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The list includes the executable path as its first element. List.Remove drops only the first
    /// match and compares case-sensitively, so "/minimize" would not remove "/MINIMIZE".
    /// </summary>
    public static string GetAllCmdArgsInOneString(params string[] exclusions)
    {
        var commandLineArgList = Environment.GetCommandLineArgs().ToList();

        if (commandLineArgList.IsNullOrEmpty())
        {
            return string.Empty;
        }

        if (exclusions.IsNullOrEmpty())
        {
            return String.Join(" ", commandLineArgList);
        }

        foreach (string item in exclusions)
        {
            commandLineArgList.Remove(item);
        }

        return String.Join(" ", commandLineArgList);
    }

    /// <summary>
    /// Runs the executable with /PROXY and reads its exit code. The result is true only if the
    /// process ran and the code was not 1; for example exit 0 gives true and exit 1 gives false.
    /// </summary>
    public static bool OnProxyAuthRequired()
    {
        var exitCode = 1;
        if (!Utils.RunProcess("PRIBETIX.exe", "/PROXY", out exitCode) || exitCode == 1)
        {
            Logger.Debug("OnProxyAuthenticationRequired failed. ExitCode: {0}", exitCode);
            return false;
        }

        Logger.Debug("OnProxyAuthenticationRequired succeeded. ExitCode: {0}", exitCode);
        return true;
    }

    public static void CreateOrShowRunningUIInstance(string command)
    {
        Logger.Info("================= Running command {0} =================", command);
        bool firstTimeRun;
        // The mutex name is global to the session, so every process launched with this code
        // competes for the same mutex.
        var mutex = new Mutex(false, "{87F54F52-1D9C-4A14-B23F-1995A1FBEEFE}", out firstTimeRun);
        if (OperatingSystem.IsWindows())
        {
            // Gives the everyone group full control, so processes running under other accounts can
            // still open and test this mutex.
            var mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow);
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexAccessRule);
            mutex.SetAccessControl(mutexSecurity);
        }

        // A zero timeout makes this a non-blocking try; false means another process already owns
        // the mutex.
        bool ownsMutex = mutex.WaitOne(TimeSpan.Zero, true);
        if (ownsMutex || HasCommandlineArg("/FORCEINSTANCE"))
        {
            CreateNewUIInstance();
            // The mutex is held for as long as CreateNewUIInstance runs and is released on the
            // same thread that took it, as a Mutex requires.
            if (ownsMutex) mutex.ReleaseMutex();
        }
        else if (HasCommandlineArg("/SCAN"))
        {
            Logger.Info("Showing already running UI instance for scan.");

            // The path must be written and saved before the broadcast, because the message carries
            // no data and the running UI has to read the path from the registry.
            string pathScanEntryValue = GetCommandLineArgValue("/SCAN");
            Logger.Info("Registering shell scan paths... " + pathScanEntryValue);
            Registry.App.ShellScanPath = pathScanEntryValue;
            Registry.Save();

            // HWND_BROADCAST posts to every top-level window; PostMessage does not wait, so this
            // process can exit right after.
            Win32.PostMessage((IntPtr)Win32.HWND_BROADCAST, Win32.UIMessages.WM_SCAN, IntPtr.Zero, IntPtr.Zero);
            Logger.Debug("Win32.PostMessage - Win32.UIMessages.WM_SCAN " + Win32.UIMessages.WM_SCAN);
            Program.ExitProcess(0);
        }
        else if (HasCommandlineArg("/SCHSCAN"))
        {
            Logger.Info("Showing already running UI instance for scan.");
            Win32.PostMessage((IntPtr)Win32.HWND_BROADCAST, Win32.UIMessages.WM_SCHSCAN, IntPtr.Zero, IntPtr.Zero);
            Logger.Debug("Win32.PostMessage - Win32.UIMessages.WM_SCHSCAN " + Win32.UIMessages.WM_SCHSCAN);
            Program.ExitProcess(0);
        }
        else
        {
            Logger.Info("Showing already running UI instance.");
            Win32.PostMessage((IntPtr)Win32.HWND_BROADCAST, Win32.UIMessages.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
            Logger.Debug("Win32.PostMessage - Win32.UIMessages.WM_SHOWME " + Win32.UIMessages.WM_SHOWME);
            Program.ExitProcess(0);
        }
    }

    public static void CreateNewUIInstance()
    {
        try
        {
            // OLE is initialized on this thread before the UI starts; any exception from startup
            // or from running the UI is shown through the error application instead of being
            // rethrown.
            Sciter.Interop.PInvokeWindows.OleInitialize(IntPtr.Zero);
            App.Run();

        }
        catch (Exception ex)
        {
            Application.Error.App.Run(new FatalErrorArgs("Watchdog Anti-Virus - Cannot run application!", ex));
        }
    }
}
