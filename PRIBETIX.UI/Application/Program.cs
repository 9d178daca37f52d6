/*
 * Entry point that sets the working directory, hooks the unhandled-exception handler and starts
 * logging, then picks one mode from the command line. A health-check request verifies the signed
 * files and returns the health command's code directly. Otherwise Main registers the kill handler,
 * verifies the files, and runs the first matching switch or revives the UI. The exit code lives in
 * a static field that the update branch and SetExitCode can change. Main returns that code,
 * sending an analytics event first in UI mode.
 */
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Shared;
using PRIBETIX.Shared.Exceptions;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.Controller;
using PRIBETIX.UI.Services;
using System.Diagnostics;

namespace PRIBETIX.UI.Application
{
    internal class Program
    {
        /// <summary>
        /// Starts at 0, so modes that never set it end with code 0. The proxy dialog sets it
        /// through SetExitCode, and update mode stores the updater's result here.
        /// </summary>
        private static uint _exitCode;

        [STAThread]
        static int Main(string[] args)
        {
            // Runs first so that relative paths used by later steps resolve against the
            // application base directory.
            ConfigureEnvironment();
            SetExceptionHandlers();
            InitializeLogger();
            // The health path returns before the kill handler is registered and before any switch
            // is checked, so its code (0, 1 or 2) becomes the process result.
            if (InstalledHealthArguments.IsRequested(args))
            {
                CheckDllIntegrity();
                return InstalledHealthCommand.Run(args);
            }

            ProcessKiller.Register(OnKill);
            CheckDllIntegrity();

            // Switches are checked in this order and only the first one present runs. For example,
            // with both SCAN and MINIMIZE, MINIMIZE wins and SCAN is ignored. With no known
            // switch, the UI is revived.
            if (CmdArgUtils.HasCommandlineArg(CmdLiterals.UNINSTALL))
            {
                CmdArgUtils.RunPostUninstallProcess();
                ExitProcess();
            }
            else if (CmdArgUtils.HasCommandlineArg(CmdLiterals.PROXY))
            {
                CmdArgUtils.EnableProxy();
            }
            else if (CmdArgUtils.HasCommandlineArg(CmdLiterals.SKIPUAC))
            {
                CmdArgUtils.SkipUAC();
            }
            else if (CmdArgUtils.HasCommandlineArg(CmdLiterals.MINIMIZE))
            {
                // A minimized start is abandoned when auto launch is turned off in settings.
                if (!PRIBETIX.Domain.Config.Registry.App.Settings.AutoLaunch)
                {
                    Logger.Debug("Application cannot auto launch. Exiting process...");
                    ExitProcess();
                }

                CmdArgUtils.Minimize();
            }
            else if (CmdArgUtils.HasCommandlineArg(CmdLiterals.KILLALL))
            {
                CmdArgUtils.KillAllInstances();
            }
            else if (CmdArgUtils.HasCommandlineArg(CmdLiterals.CHANGELANG))
            {
                CmdArgUtils.SwitchLanguage();
            }
            else if (CmdArgUtils.HasCommandlineArg(CmdLiterals.INSTALLER))
            {
                CmdArgUtils.RunPostInstallProcess();
            }
            else if (CmdArgUtils.HasCommandlineArg(CmdLiterals.UPDATE))
            {
                // The cast to uint wraps negative results. For example, -1 is stored as
                // 4294967295, and the int cast on return turns it back into -1.
                _exitCode = (uint)CmdArgUtils.RunUpdater();
            }
            else if (CmdArgUtils.HasCommandlineArg(CmdLiterals.SCAN))
            {
                CmdArgUtils.StartPathScan();
            }
            else if (CmdArgUtils.HasCommandlineArg(CmdLiterals.SCHSCAN))
            {
                CmdArgUtils.StartScheduledScan();
            }
            else
            {
                CmdArgUtils.ReviveUI();
            }

            if (CmdArgUtils.UIMode)
            {
                // Wait blocks Main until the end event call completes, so the exit code is
                // returned only afterwards.
                AnalyticsService.GetInstance().SendEventAsync("pribetix_app_ended", _exitCode.ToString()).Wait();
            }

            return (int)_exitCode;
        }

        private static void CheckDllIntegrity()
        {
            // With this flag set, none of the listed files are checked.
            if (BuildFlavor.AllowUnsignedApplicationFiles)
            {
                Logger.Warn("Skipping application-file signature checks for the local E2E test package.");
                return;
            }

            var basePath = Constants.App.BASE_DIRECTORY;
            var requiredFiles = new List<string>
            {
                Path.Combine(basePath, "PRIBETIX.exe"),
                Path.Combine(basePath, "PRIBETIX.dll"),
                Path.Combine(basePath, "PRIBETIX.Domain.dll"),
                Path.Combine(basePath, "PRIBETIX.Shared.dll"),
                Path.Combine(basePath, "PRIBETIX.SDK.dll"),
                Path.Combine(basePath, "PRIBETIX.Sciter.dll"),
                Path.Combine(basePath, "DALMEVIA.Diag.exe"),
                Path.Combine(basePath, "DALMEVIA.Diag.dll"),
                Path.Combine(basePath, "ShellExt64.dll"),
                Constants.Sdk.DLL_PATH,
            };

            // Each failing file opens the error window unless UPDATE is on the command line, and
            // is then logged as fatal. In update mode only the fatal log entry is written.
            foreach (string file in requiredFiles)
            {
                if (!SignatureVerifier.Verify(file))
                {
                    string dllName = Path.GetFileName(file);

                    if (!CmdArgUtils.HasCommandlineArg(CmdLiterals.UPDATE))
                    {
                        Error.App.Run(new FatalErrorArgs("Watchdog Anti-Virus - Cannot run application!", new DllIntegrityException("File integrity check failed for " + dllName)));
                    }

                    Logger.Fatal(new DllIntegrityException("File integrity check failed for " + dllName), "Application has encountered a problem and needs to be closed.");
                }
            }
        }

        private static void ConfigureEnvironment()
        {
            Directory.SetCurrentDirectory(Constants.App.BASE_DIRECTORY);
        }

        private static void SetExceptionHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += AppDomainUnhandledException;
        }

        /// <summary>
        /// Every path ends with ExitProcess(1). If the event log write or the first fatal log
        /// throws, the fatal entry is retried and the inner finally exits. Otherwise the outer
        /// finally exits.
        /// </summary>
        private static void AppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;

            try
            {
                WriteExceptionToEventLog(ex);
                Logger.Fatal(ex, "Application has encountered a problem and needs to be closed.");
            }
            catch (Exception)
            {
                try
                {
                    Logger.Fatal(ex, "Application has encountered a problem and needs to be closed.");
                }
                finally
                {
                    ExitProcess(1);
                }
            }
            finally
            {
                ExitProcess(1);
            }
        }

        private static void WriteExceptionToEventLog(Exception ex)
        {
            // The event log is Windows-only, so other platforms skip it and rely on the fatal log
            // entry.
            if (OperatingSystem.IsWindows())
            {
                using (EventLog eventLog = new EventLog("Application"))
                {
                    var msg = "Application has encountered a problem and needs to be closed. " +
                              $"Please contact the administrator with the following information:\n\n {ex}";

                    eventLog.Source = "PRIBETIX";
                    // The entry holds the message built above, which already includes the full
                    // exception text, plus the message and stack trace again. It is logged as an
                    // error with event ID 101 and category 1.
                    eventLog.WriteEntry($"{msg} {ex.Message} \n" + $"\nStack Trace:\n {ex.StackTrace}",
                        EventLogEntryType.Error, 101, 1);
                }
            }
        }

        private static void InitializeLogger()
        {
            //Clean old logs (if minimize)
            if (CmdArgUtils.HasCommandlineArg(CmdLiterals.MINIMIZE))
            {
                Logger.CleanLogs(RebrandManager.Paths.LogFilePath);
            }

            //Initialize app logger 
            Logger.Initialize(RebrandManager.Paths.LogFilePath, PRIBETIX.Domain.Config.Registry.App.DebugMode);
            Logger.Info("################################# APPLICATION INITIALIZED #################################");
            Logger.Info("v{0} is launching...", Utils.GetVersionString());

        }

        /// <summary>
        /// Logs the code before handing it to Win32.ExitProcess. The uninstall and minimize paths
        /// use the default 0.
        /// </summary>
        public static void ExitProcess(uint exitCode = 0)
        {
            Logger.Info($"============ EXIT PROCESS {exitCode} ============");
            Win32.ExitProcess(exitCode);
        }

        /// <summary>
        /// Registered with ProcessKiller in Main. A failing SDK shutdown is logged and swallowed,
        /// so the termination banner is still written.
        /// </summary>
        public static void OnKill()
        {
            Logger.Info("Application is terminating due to KillAll event.");

            try
            {
                // Shutting down WSDK is part of the maintenance update's clean-process wait.
                SdkController.DestroyIfCreated();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "WSDK shutdown during maintenance termination failed.");
            }

            Logger.Info("################################# APPLICATION TERMINATED #################################");
        }

        /// <summary>
        /// Sets the value Main returns. The proxy dialog calls it with 0 when credentials are
        /// accepted.
        /// </summary>
        public static void SetExitCode(uint exitCode)
        {
            _exitCode = exitCode;
        }
    }
}
