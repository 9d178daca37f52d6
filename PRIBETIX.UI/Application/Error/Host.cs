/*
 * Builds the fatal-error dialog and reports the error. The constructor prepares the window and
 * attaches a shared EventHub before loading the error page. It then fills the page through a
 * script function with the theme, language, error data and language folder, sends a report, and
 * only then shows the window. The report bundles machine and user data with selected logs.
 * ErrorReporter is given a callback that launches the proxy credential prompt.
 */
using System;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.Shared;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.Services;

namespace PRIBETIX.UI.Application.Error
{
    class Host : BaseHost
    {
        /// <summary>
        /// One static handler instance is shared by every Host.
        /// </summary>
        private static readonly EventHub EventHub = new EventHub();

        public Host(SciterWindow wnd, FatalErrorArgs args)
        {
            Setup(wnd);

            AttachEventHub(EventHub);

            SetupPage("dlg/errorbox.htm");

            // Passes, in this order, the theme, the active language, the error as a Sciter object
            // and the language files folder.
            this.CallFunction("constructErrorBoxStandalone", new SciterValue(GetCurrentAppThemeOrDefault()),
                                                             new SciterValue(PRIBETIX.Domain.Config.Registry.App.Settings.ActiveLanguage),
                                                             args.ToSciterObject(),
                                                             new SciterValue(RebrandManager.Paths.LanguageFilesDir));

            // The report is sent before Show, so the window appears only after reporting returns
            // or fails.
            this.ReportErrorToCloud(args);

            wnd.Show(true);
        }

        private string GetCurrentAppThemeOrDefault()
        {
            // If reading the theme setting throws, the dialog falls back to "dark" instead of
            // failing.
            try
            {
                return PRIBETIX.Domain.Config.Registry.App.Settings.Theme;
            }
            catch
            {
                return "dark";
            }
        }

        private void ReportErrorToCloud(FatalErrorArgs args)
        {
            try
            {
                // A missing user email becomes empty. Registry files and client info are left out,
                // while scan reports and setup, SDK and UI logs are included.
                var data = new ErrorReportFormData
                {
                    FatalErrorArgs = args,
                    ComputerName = Environment.MachineName,
                    Email = PRIBETIX.Domain.Config.Registry.App.User.Email ?? string.Empty,
                    UserMessage = string.Empty,
                    OS = Utils.GetOSVersion(),
                    ProductName = "Watchdog Anti-Virus (Generic)",
                    Version = Utils.GetVersionString(),
                    SDKVersion = Utils.GetSDKVersionString(),
                    IncludeRegistryFiles = false,
                    IncludeScanReports = true,
                    IncludeClientInfo = false,
                    IncludeSetupLogs = true,
                    IncludeSDKLogs = true,
                    IncludeUILogs = true
                };

                // Collects from the app's local data folder, the UI log file, the SDK and update
                // log files, and the reports folder.
                LogCollector logCollector = new LogCollector(RebrandManager.Paths.LocalAppDataPath, RebrandManager.Paths.LogFilePath,
                                                             Constants.Sdk.LOG_FILE_PATH, Constants.Sdk.UPDATE_LOG_FILE_PATH,
                                                             Constants.Sdk.REPORTS_DIR);

                ErrorReporter reporter = new ErrorReporter(OnProxyAuthRequired, data, logCollector);
                reporter.Submit();
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the error dialog is still shown.
                Logger.Error(ex, "An error occurred while sending bug report");
            }
        }

        /// <summary>
        /// Starts PRIBETIX.exe in proxy mode to collect credentials; the call counts as failed when it
        /// cannot start or exits with code 1.
        /// </summary>
        private bool OnProxyAuthRequired()
        {
            // Only a failed start or exit code 1 counts as failure. Any other code, such as 0 or
            // 2, is treated as success.
            if (!Utils.RunProcess("PRIBETIX.exe", CmdLiterals.PROXY, out int exitCode) || exitCode == 1)
            {
                Logger.Debug("OnProxyAuthenticationRequired failed. ExitCode: {0}", exitCode);
                return false;
            }

            Logger.Debug("OnProxyAuthenticationRequired succeeded. ExitCode: {0}", exitCode);
            return true;
        }
    }
}
