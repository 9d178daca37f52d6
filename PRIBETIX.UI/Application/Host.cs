/*
 * Hosts the Sciter window of the desktop anti-virus front end and wires the scanning SDK, its
 * feature controllers, background services and the web page together. The constructor runs a fixed
 * startup sequence. It loads the registry-backed config, initialises the SDK and builds one
 * controller per feature area, then binds event-hub routes to those controllers. After that it
 * starts background config and license polling, handles command-line switches before and after the
 * page loads, and registers scheduled tasks. Requests from the page arrive as routes through the
 * EventHub, and controllers and services answer by raising script calls, which OnScriptCall posts
 * to the page as function calls. All collaborators live in static fields shared by every method,
 * so the controllers must be created before anything subscribes to them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using PRIBETIX.Domain.Enums;
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.UI.Controller;
using PRIBETIX.UI.Services;
using System.Globalization;
using Microsoft.Web.WebView2.Core;

namespace PRIBETIX.UI.Application
{
    /// <summary>
    /// Derives from BaseHost. Setup, SetupPage, AttachEventHub, CallFunction, InvokePost and Wnd
    /// are used here unqualified without being defined in this class, so they are inherited.
    /// </summary>
    class Host : BaseHost
    {
        /// <summary>
        /// Route dispatcher shared by the whole class. BindHostEvents subscribes the host and each
        /// controller to one of its per-area events, and the constructor attaches it to the window
        /// only after Setup.
        /// </summary>
        static private EventHub         eventHub        = new EventHub();
        /// <summary>
        /// The config service and the two managers are created at type initialisation but do
        /// nothing until InitBackgroundServices subscribes to their events and queues tasks that
        /// drive them.
        /// </summary>
        static private ConfigService    configService   = new ConfigService();
        static private PRIBETIX.Domain.Update.UpdateManager      updateManager   = new PRIBETIX.Domain.Update.UpdateManager();
        static private PRIBETIX.Domain.License.LicenseManager    licenseManager  = new PRIBETIX.Domain.License.LicenseManager();
        /// <summary>
        /// Singleton analytics sender. Most events are fire-and-forget; only the SetLanguage and
        /// Closing routes wait for the send to finish, because the process is about to restart or
        /// stop.
        /// </summary>
        static private PRIBETIX.UI.Services.AnalyticsService analyticsSvc = PRIBETIX.UI.Services.AnalyticsService.GetInstance();
        /// <summary>
        /// Every controller field stays null until InitAntiVirusSDK assigns it. BindHostEvents,
        /// InitBackgroundServices and every later handler dereference these fields, so that method
        /// must run first.
        /// </summary>
        static private    QuarantineController quarantineController;
        static private    WhitelistController  whitelistController;
        static private    BlacklistController  blacklistController;
        static private    SettingsController   settingsController;
        static private    LicenseController    licenseController;
        static private    SupportController    supportController;
        static private    ReportController     reportController;
        static private    DebugController      debugController;
        static private    SdkController        sdkController;
        /// <summary>
        /// Passed to wnd.Show in the constructor. It stays true unless HandleCmdArgsPreExpose sees
        /// /MINIMIZE, which is why that method runs before Show.
        /// </summary>
        static private    bool _allowVisible = true;

        /// <summary>
        /// Holds one delegate instance in a static field. Every SetSdkSettings call hands the SDK
        /// this same object, and it stays referenced for the life of the process.
        /// </summary>
        static private PRIBETIX.SDK.ExceptionCallback SdkExceptionCallback = OnSdkException;

        /// <summary>
        /// The call order matters. Registry.Init comes before anything reads config, and the SDK
        /// controllers are built before events bind to them. Pre-expose switches run before the
        /// window is shown, while post-expose switches, which call page functions, run only after
        /// SetupPage has loaded the page.
        /// </summary>
        public Host(SciterWindow wnd)
        {
            analyticsSvc.SendEventAsync("pribetix_app_started");
            PRIBETIX.Shared.Logging.Logger.FatalOccurred += OnFatalEvent;
            PRIBETIX.Shared.Logging.Logger.BackgroundErrorSender = OnBackgroundError;
            // Must precede every read of Registry.App or Registry.SDK below, including the partner
            // id logged by RebrandApplication and the proxy and SDK values read by SetSdkSettings.
            PRIBETIX.Domain.Config.Registry.Init();
            PRIBETIX.Domain.Notification.NotificationStack.Init(OnNotificationStackChanged);
            RebrandApplication();
            // Creates the controllers that BindHostEvents and InitBackgroundServices subscribe to.
            // Moving those calls above this one would dereference null fields.
            InitAntiVirusSDK();
            BindHostEvents();
            InitBackgroundServices();
            // Runs before Setup and Show so that /MINIMIZE can clear _allowVisible and
            // install-time settings are saved before the UI reads them.
            HandleCmdArgsPreExpose();
            Setup(wnd);
            base.AttachEventHub(eventHub);
            SetupPage("index.html");
            wnd.Show(_allowVisible);
            // Placed after SetupPage and Show because its branches call script functions on the
            // loaded page and start scans whose status the page shows.
            HandleCmdArgsPostExpose();
            RegisterScheduledTasks();
            PrintDebugInfo();
            // Sent last, after license state has been read from config, so the license fields
            // reflect whatever the registry holds at the end of startup.
            analyticsSvc.SendEventAsync("pribetix_app_initialized", new
            {
                license_key = PRIBETIX.Domain.Config.Registry.App.License.Key,
                license_status = PRIBETIX.Domain.Config.Registry.App.License.Status.ToString(),
                license_remaining_days = PRIBETIX.Domain.Config.Registry.App.License.RemainingDays.ToString()
            });
        }

        /// <summary>
        /// Only logs the brand's full product name and the SDK partner id from config; nothing is
        /// changed here.
        /// </summary>
        private void RebrandApplication()
        {
            PRIBETIX.Shared.Logging.Logger.Info($"Launching {PRIBETIX.Domain.Rebrands.RebrandManager.BrandInfo.FullProductName}. AppId: {PRIBETIX.Domain.Config.Registry.SDK.PartnerId}");
        }

        private void InitAntiVirusSDK()
        {
            PRIBETIX.Shared.Logging.Logger.Info("Initializing WSDK...");

            // The manager is initialised before its settings are applied and before any controller
            // receives it, so controllers always get an initialised instance.
            var sdk = PRIBETIX.SDK.SDKManager.Instance;
            sdk.Init();

            PRIBETIX.Shared.Logging.Logger.Info("WSDK has been initialized");
            PRIBETIX.Shared.Logging.Logger.Info("Setting SDK settings...");

            // Passes the instance explicitly; later calls from OnConfigPulled omit it and fall
            // back to SDKManager.Instance.
            SetSdkSettings(sdk);

            PRIBETIX.Shared.Logging.Logger.Info("SDK settings has been set");
            PRIBETIX.Shared.Logging.Logger.Info("Binding SDK manager with controllers...");

            sdkController       = SdkController.GetInstance(sdk);
            quarantineController= QuarantineController.GetInstance(sdk);
            whitelistController = WhitelistController.GetInstance(sdk);
            blacklistController = BlacklistController.GetInstance(sdk);
            licenseController   = LicenseController.GetInstance(sdk);
            settingsController  = SettingsController.GetInstance(sdk);
            debugController     = DebugController.GetInstance(sdk);
            // The report and support controllers do not take the SDK manager. The report
            // controller works from the reports directory constant instead.
            reportController    = ReportController.GetInstance(PRIBETIX.Shared.Constants.Sdk.REPORTS_DIR);
            supportController    = SupportController.GetInstance();

            PRIBETIX.Shared.Logging.Logger.Info("Controllers bound with SDK manager");
            PRIBETIX.Shared.Logging.Logger.Info("WSDK has been initialized and bound to controllers");
        }

        private void InitBackgroundServices()
        {
            PRIBETIX.Shared.Logging.Logger.Info("Initializing background services...");

            // Config pulls and proxy prompts from the background services use the same handlers as
            // the controllers. A pulled config therefore re-applies SDK settings through
            // OnConfigPulled.
            configService.OnProxyAuthRequired  += OnProxyAuthRequired;
            configService.ConfigPulled         += OnConfigPulled;

            updateManager.ProxyAuthRequired    += OnProxyAuthRequired;
            // Subscribes controller methods directly, so settingsController and licenseController
            // must already be set by InitAntiVirusSDK, or this line throws.
            updateManager.UpdateChecked        += settingsController.OnAppUpdateChecked;

            licenseManager.ProxyAuthRequired   += OnProxyAuthRequired;
            licenseManager.LicenseCheckCompleted += licenseController.OnLicenseCheckCompleted;

            UI.BackgroundTasks.BackgroundWorker.AddWork(new UI.BackgroundTasks.ConfigPullTask(configService, updateManager).Run, true);
            UI.BackgroundTasks.BackgroundWorker.AddWork(new UI.BackgroundTasks.LicenseCheckTask(licenseManager).Run, true); 

            // Start is called only after both tasks have been queued with AddWork.
            UI.BackgroundTasks.BackgroundWorker.Start();
        }

        /// <summary>
        /// Install-time switches decide persisted settings. A fresh install (/INSTALLER without
        /// /UPDATED=1) sets AutoLaunch and AutoUpload from whether /AUTOSTART and /AUTOUPLOAD are
        /// present, while an update keeps the user's existing choices.
        /// </summary>
        private void HandleCmdArgsPreExpose()
        {
            PRIBETIX.Shared.Logging.Logger.Info("Checking application command arguments...");

            if (PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/INSTALLER"))
            {
                if (!PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/UPDATED=1"))
                {
                    PRIBETIX.Domain.Config.Registry.App.Settings.AutoLaunch =
                        PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/AUTOSTART");
                    PRIBETIX.Domain.Config.Registry.App.Settings.AutoUpload =
                        PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/AUTOUPLOAD");
                }

                // Stored on every installer run, fresh or update, as the tick count of local time
                // in string form, then saved together with any changed flags.
                PRIBETIX.Domain.Config.Registry.App.Settings.LastUpdate = DateTime.Now.Ticks.ToString();
                PRIBETIX.Domain.Config.Registry.Save();
            }

            if (PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/MINIMIZE"))
            {
                // Hides the window: wnd.Show later receives false.
                _allowVisible = false;

                OnMinimizedLaunch();
            }
        }



        /// <summary>
        /// The branches are exclusive and tried in order: /INSTALLER, /SCAN, /SCHSCAN, then
        /// /MINIMIZE together with /FORCEINSTANCE. A command line carrying both /INSTALLER and
        /// /SCAN only takes the installer path. The last-scan check after the chain runs on every
        /// launch.
        /// </summary>
        private void HandleCmdArgsPostExpose()
        {

            if (PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/INSTALLER"))
            {

                if (PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/UPDATED=1"))
                {

                    // Update run: shows the update message box and reports the version that is now
                    // running.
                    ShowUpdateInfoDialog();
                    analyticsSvc.SendEventAsync("pribetix_app_update_ended", new { app_version = PRIBETIX.Shared.Helpers.Utils.GetVersionString() });
                }
                else
                {
                    // Fresh install path. The installation stats are sent on a thread-pool thread
                    // so the network call does not block startup.
                    OpenPostInstallationPage();
                    PRIBETIX.Shared.Helpers.Utils.CreateEventLogSource("PRIBETIX");
                    ThreadPool.QueueUserWorkItem(new WaitCallback(SendInstallationStats));
                }

                // The database update runs for both fresh installs and updates, after the
                // branch-specific work.
                sdkController.UpdateDb();
            }
            else if (PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/SCAN"))
            {

                // An empty or missing value skips the scan entirely, and nothing is broadcast.
                var scanPath = PRIBETIX.UI.Services.CmdArgUtils.GetCommandLineArgValue("/SCAN");
                if (scanPath.IsNotNullOrEmpty())
                {
                    // The page is told to switch to scan view and is given the status captured
                    // before the new scan starts.
                    OnScriptCall(this, new ScriptCallEventArgs("App.onBroadcastXWndMsg", new SciterValue("scan"), sdkController.GetScanStatus().ToSciterObject()));
                    // Paths are separated by "|", and a bare drive gets a trailing backslash. For
                    // example "C:|D:\docs" becomes ["C:\", "D:\docs"].
                    var pathes = scanPath.Split("|").Select(p => p.EndsWith(":") ? p + "\\" : p).ToList();
                    sdkController.StartCustomScan(pathes);
                    analyticsSvc.SendEventAsync("pribetix_scan_right_click_started", new
                    {
                        scan_id = sdkController.CurrentScanId,
                        cloud_scanner = PRIBETIX.Domain.Config.Registry.App.Settings.CloudScanner.ToString(),
                        auto_upload = PRIBETIX.Domain.Config.Registry.App.Settings.AutoUpload.ToString(),
                        scan_paths = pathes
                    });
                }
            }
            else if (PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/SCHSCAN"))
            {
                // Reuses the window-message handler; its sender and args are not read, so null is
                // passed.
                OnRequestScheduledScan(this, null);
            }
            else if (PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/MINIMIZE") && PRIBETIX.UI.Services.CmdArgUtils.HasCommandlineArg("/FORCEINSTANCE"))
            {
                // A minimized forced-instance launch starts the system scan only when the
                // scheduled scan option is OnStartup.
                if (PRIBETIX.Domain.Config.Registry.App.Settings.ScheduledScan == ScheduledScanOption.OnStartup)
                {
                    OnRequestScheduledScan(this, null);
                }
            }

            CheckAndUpdateLastScanInfo();
        }

        /// <summary>
        /// Decides whether to tell the page a scan is required. It returns quietly when the last
        /// scan was recent, and otherwise calls App.onSetProtectionState with ScanRequired.
        /// </summary>
        private void CheckAndUpdateLastScanInfo()
        {
            // Stays -1 if TimeAgo throws, and TimeAgo's out value replaces it otherwise.
            int passedDays = -1;
            string lastScanVerboseData;

            try
            {
                var lastScan = PRIBETIX.Domain.Config.Registry.App.Settings.LastScan;
                // A missing last-scan value means no scan was ever recorded, so ScanRequired is
                // sent at once.
                if (lastScan.IsNullOrEmpty())
                {
                    OnScriptCall(this, new ScriptCallEventArgs("App.onSetProtectionState", new SciterValue(ProtectionState.ScanRequired.ToString())));
                    return;
                }

                lastScanVerboseData = lastScan.TimeAgo(out passedDays);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                PRIBETIX.Shared.Logging.Logger.Warn(ex, "Failed to read last scan info");
                // "Never" matches none of the recent-scan tests below, so a failed read also ends
                // in ScanRequired.
                lastScanVerboseData = "Never";
            }

            // Counts as recent only for "Today", "Yesterday" or a "days ago" text with fewer than
            // 7 days. "6 days ago" returns quietly, while "7 days ago" or any other wording falls
            // through to ScanRequired.
            if (lastScanVerboseData == "Today" || lastScanVerboseData == "Yesterday" || (lastScanVerboseData.Contains("days ago") && passedDays < 7))
            {
                return;
            }

            OnScriptCall(this, new ScriptCallEventArgs("App.onSetProtectionState", new SciterValue(ProtectionState.ScanRequired.ToString())));
        }

        /// <summary>
        /// Both tasks are re-registered on every launch; each method logs its own errors, so a
        /// failure never stops startup.
        /// </summary>
        private void RegisterScheduledTasks()
        {
            PRIBETIX.Shared.Logging.Logger.Info("Registring scheduled tasks...");

            CreateSkipUACTask();
            CreateUpdateCheckTask();
        }

        private void PrintDebugInfo()
        {
            var debugInfo = debugController.GetDebugInfo();
            if (debugInfo != null)
            {
                PRIBETIX.Shared.Logging.Logger.Info("AppInfo: " + debugInfo);
            }
        }

        /// <summary>
        /// Registers a Task Scheduler task that starts the executable with /SKIPUAC at the current
        /// user's logon, at the highest run level available. The XML file is written once and
        /// reused afterwards.
        /// </summary>
        private void CreateSkipUACTask()
        {
            // Skipped under the SYSTEM account, because the logon trigger is bound to the
            // interactive user's name.
            if (Environment.UserName == "SYSTEM")
            {
                PRIBETIX.Shared.Logging.Logger.Debug("Application started under system credentials. Ignoring task registry.");
                return;
            }

            try
            {
                PRIBETIX.Shared.Logging.Logger.Debug("Registering AVSkipUAC scheduled task under user " + Environment.UserName);

                var taskFilePath = Path.Combine(PRIBETIX.Shared.Constants.App.BASE_DIRECTORY, "data", "AVSkipUAC");
                // The XML is built only when the file is missing. Changing the task definition
                // below therefore has no effect on machines where the file already exists until
                // that file is deleted.
                if (!File.Exists(taskFilePath))
                {
                    PRIBETIX.Shared.Logging.Logger.Debug("Task XML does not exist. Building XML...");

                    using (var fs = PRIBETIX.Shared.Helpers.Utils.CreateFile(taskFilePath))
                    {
                        var data = string.Join(
                            "",
                            "<?xml version=\"1.0\" encoding=\"utf-16\"?>",
                            "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">",
                            "<Triggers>",
                                "<LogonTrigger>",
                                    "<Enabled>true</Enabled>",
                                    "<UserId>" + Environment.UserDomainName + "\\" + Environment.UserName + "</UserId>",
                                "</LogonTrigger>",
                            "</Triggers>",
                            "<Principals>",
                                "<Principal id=\"Author\">",
                                    "<RunLevel>HighestAvailable</RunLevel>",
                                    "<LogonType>InteractiveToken</LogonType>",
                                "</Principal>",
                            "</Principals>",
                            "<Settings>",
                                "<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>",
                                "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>",
                                "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>",
                                "<AllowHardTerminate>true</AllowHardTerminate>",
                                "<StartWhenAvailable>false</StartWhenAvailable>",
                                "<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>",
                                "<AllowStartOnDemand>true</AllowStartOnDemand>",
                                "<Enabled>true</Enabled>",
                                "<Hidden>false</Hidden>",
                                "<RunOnlyIfIdle>false</RunOnlyIfIdle>",
                                "<WakeToRun>false</WakeToRun>",
                            "</Settings>",
                            "<Actions Context=\"Author\">",
                                "<Exec>",
                                    $"<Command>\"{Path.Combine(PRIBETIX.Shared.Constants.App.BASE_DIRECTORY, "PRIBETIX.exe")}\"</Command>",
                                    "<Arguments>/SKIPUAC</Arguments>",
                                "</Exec>",
                            "</Actions>",
                            "</Task>"
                        );

                        // UTF-16 with its byte order mark, as the XML declaration says.
                        var dataBytes = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(data)).ToArray();

                        fs.Write(dataBytes, 0, dataBytes.Length);
                    }
                }

                // /F overwrites any existing task of the same name, so running this on every
                // launch is idempotent.
                PRIBETIX.Shared.Helpers.Utils.RunProcess("schtasks.exe", "/CREATE /F /TN \"AVSkipUAC\" /XML \"" + taskFilePath + "\"");
            }
            catch (Exception ex)
            {
                // Any failure, including file creation or the schtasks run, is logged and
                // swallowed.
                PRIBETIX.Shared.Logging.Logger.Error(ex, "An error occurred while registering AVSkipUAC scheduled task.");
            }
        }

        /// <summary>
        /// Same pattern as CreateSkipUACTask. Here the task repeats on a timer and starts the
        /// executable with /UPDATE, and the XML file is again reused once it exists.
        /// </summary>
        private void CreateUpdateCheckTask()
        {
            if (Environment.UserName == "SYSTEM")
            {
                PRIBETIX.Shared.Logging.Logger.Debug("Application started under system credentials. Ignoring task registry.");
                return;
            }

            try
            {
                PRIBETIX.Shared.Logging.Logger.Debug("Registering AVUpdateCheck scheduled task under user " + Environment.UserName);

                var taskFilePath = Path.Combine(PRIBETIX.Shared.Constants.App.BASE_DIRECTORY, "data", "AVUpdateCheck");
                if (!File.Exists(taskFilePath))
                {
                    PRIBETIX.Shared.Logging.Logger.Debug("Task XML does not exist. Building XML...");

                    using (var fs = PRIBETIX.Shared.Helpers.Utils.CreateFile(taskFilePath))
                    {
                        // PT5M is an ISO 8601 duration, so the task repeats every 5 minutes from
                        // its start boundary. StopAtDurationEnd false keeps the repetition from
                        // being cut off.
                        var data = string.Join(
                        "",
                        "<?xml version=\"1.0\" encoding=\"utf-16\"?>",
                        "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">",
                        "<Triggers>",
                            "<TimeTrigger>",
                                "<Repetition>",
                                    "<Interval>PT5M</Interval>",
                                    "<StopAtDurationEnd>false</StopAtDurationEnd>",
                                "</Repetition>",
                                "<StartBoundary>2021-11-05T10:54:00</StartBoundary>",
                                "<Enabled>true</Enabled>",
                            "</TimeTrigger>",
                        "</Triggers>",
                        "<Principals>",
                            "<Principal id=\"Author\">",
                                "<RunLevel>HighestAvailable</RunLevel>",
                                "<LogonType>InteractiveToken</LogonType>",
                            "</Principal>",
                        "</Principals>",
                        "<Settings>",
                            "<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>",
                            "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>",
                            "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>",
                            "<AllowHardTerminate>true</AllowHardTerminate>",
                            "<StartWhenAvailable>false</StartWhenAvailable>",
                            "<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>",
                            "<AllowStartOnDemand>true</AllowStartOnDemand>",
                            "<Enabled>true</Enabled>",
                            "<Hidden>false</Hidden>",
                            "<RunOnlyIfIdle>false</RunOnlyIfIdle>",
                            "<WakeToRun>false</WakeToRun>",
                        "</Settings>",
                        "<Actions Context=\"Author\">",
                            "<Exec>",
                                $"<Command>\"{Path.Combine(PRIBETIX.Shared.Constants.App.BASE_DIRECTORY, "PRIBETIX.exe")}\"</Command>",
                                "<Arguments>/UPDATE</Arguments>",
                            "</Exec>",
                        "</Actions>",
                        "</Task>"
                        );
                        // UTF-16 with its byte order mark, as the XML declaration says.
                        var dataBytes = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(data)).ToArray();
                        fs.Write(dataBytes, 0, dataBytes.Length);
                    }
                }

                // Re-creates the task on each launch with /F, replacing the previous definition.
                PRIBETIX.Shared.Helpers.Utils.RunProcess("schtasks.exe", "/CREATE /F /TN \"AVUpdateCheck\" /XML \"" + taskFilePath + "\"");
            }
            catch (Exception ex)
            {
                PRIBETIX.Shared.Logging.Logger.Error(ex, "An error occurred while registering AVUpdateCheck scheduled task.");
            }
        }

        /// <summary>
        /// Each event-hub route is wired to the matching controller's OnEvent, and every
        /// controller's OnScriptCall is routed back to this host. That gives one path in from the
        /// page and one path out to it.
        /// </summary>
        private void BindHostEvents()
        {
            PRIBETIX.Shared.Logging.Logger.Info("Binding all host events...");

            eventHub.HostEvh             += OnEvent;
            eventHub.SdkEvh              += sdkController.OnEvent;

            sdkController.OnScriptCall       += OnScriptCall;
            // The SDK, license, settings and support controllers share the single
            // OnProxyAuthRequired handler, so every proxy prompt goes through the same child
            // process.
            sdkController.OnProxyAuthRequired+= OnProxyAuthRequired;

            eventHub.QuarantineEvh          += quarantineController.OnEvent;

            quarantineController.OnScriptCall   += OnScriptCall;

            eventHub.WhitelistEvh           += whitelistController.OnEvent;

            whitelistController.OnScriptCall    += OnScriptCall;

            eventHub.BlacklistEvh           += blacklistController.OnEvent;

            blacklistController.OnScriptCall    += OnScriptCall;

            eventHub.ReportsEvh             += reportController.OnEvent;

            reportController.OnScriptCall   += OnScriptCall;

            eventHub.LicenseEvh             += licenseController.OnEvent;

            licenseController.OnScriptCall  += OnScriptCall;
            licenseController.OnProxyAuthRequired+= OnProxyAuthRequired;

            eventHub.SettingsEvh            += settingsController.OnEvent;

            settingsController.OnScriptCall += OnScriptCall;
            // A config pull triggered from settings re-applies SDK settings just like a pull from
            // the background config service.
            settingsController.OnConfigPulled += OnConfigPulled;
            settingsController.OnProxyAuthRequired += OnProxyAuthRequired;

            eventHub.SupportEvh            += supportController.OnEvent;

            supportController.OnScriptCall += OnScriptCall;
            supportController.OnProxyAuthRequired+= OnProxyAuthRequired;

            eventHub.DebugEvh               += debugController.OnEvent;

            debugController.OnScriptCall    += OnScriptCall;
        }

        /// <summary>
        /// Rebuilds the SDK settings from the current config and pushes them to
        /// SDKManager.Instance.
        /// </summary>
        private void OnConfigPulled(object sender, EventArgs args)
        {
            PRIBETIX.Shared.Logging.Logger.Info("OnConfigPulled event triggered.");

            SetSdkSettings();
        }

        /// <summary>
        /// Asks the page whether to report a fatal error and reports it only if the page returns
        /// true.
        /// </summary>
        private void OnFatalEvent(object sender, PRIBETIX.Shared.Logging.FatalErrorArgs args)
        {
            PRIBETIX.Shared.Logging.Logger.Info("OnFatalEvent event triggered.");

            var argsDto = new PRIBETIX.Domain.Dto.FatalErrorArgsDto
            {
                CustomMessage = args.CustomMessage,
                Exception = new PRIBETIX.Shared.Exceptions.ScriptException(args.Exception.Message, args.Exception.StackTrace)
            };
            // Get(false) yields false when the page returns nothing usable, so no report is sent
            // in that case.
            var response = CallFunction("App.onFatalError", argsDto.ToSciterObject()).Get(false);
            if (response)
            {
                ReportErrorToCloud(new PRIBETIX.Shared.Logging.FatalErrorArgs(argsDto.CustomMessage, argsDto.Exception));
            }
        }

        /// <summary>
        /// Called with the SDK's message text. The empty catch keeps any logging failure from
        /// escaping into the SDK's call.
        /// </summary>
        private static void OnSdkException(string message)
        {
            try
            {
                PRIBETIX.Shared.Logging.Logger.Error("SDK reported an exception: {0}", message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Set as the logger's background error sender. Unlike OnFatalEvent, it reports without
        /// asking the page first.
        /// </summary>
        private void OnBackgroundError(Exception ex, string msg)
        {
            PRIBETIX.Shared.Logging.Logger.Info("OnBackgroundError event triggered.");

            ReportErrorToCloud(new PRIBETIX.Shared.Logging.FatalErrorArgs(msg, ex));
        }

        private void OnNotificationStackChanged(object sender, PRIBETIX.Domain.Notification.NotificationStackChangedArgs args)
        {
            PRIBETIX.Shared.Logging.Logger.Info("OnNotificationStackChanged event triggered.");

            // Push maps to App.onNotificationPush, and any other change type maps to
            // App.onNotificationPop.
            var scriptName = args.ChangeType == PRIBETIX.Domain.Notification.NotificationStackChangeType.Push ? "App.onNotificationPush" : "App.onNotificationPop";
            OnScriptCall(this, new ScriptCallEventArgs(scriptName, new SciterValue(args.Notification.ToString())));

            PRIBETIX.Shared.Logging.Logger.Info("Notification stack changed. Type: " + args.ChangeType + ", Notification: " + args.Notification);
        }

        /// <summary>
        /// Runs the executable with /PROXY and waits for its exit code. A launch failure or exit
        /// code 1 pushes the ProxyAuthRequired notification and returns false; any other exit code
        /// pops it and returns true.
        /// </summary>
        private bool OnProxyAuthRequired()
        {
            PRIBETIX.Shared.Logging.Logger.Info("OnProxyAuthRequired event triggered.");

            int exitCode;
            if (!PRIBETIX.Shared.Helpers.Utils.RunProcess("PRIBETIX.exe", "/PROXY", out exitCode) || exitCode == 1)
            {
                PRIBETIX.Shared.Logging.Logger.Debug("OnProxyAuthenticationRequired failed. ExitCode: {0}", exitCode);
                PRIBETIX.Domain.Notification.NotificationStack.Push(PRIBETIX.Domain.Notification.NotificationType.ProxyAuthRequired);
                return false;
            }

            PRIBETIX.Shared.Logging.Logger.Debug("OnProxyAuthenticationRequired succeeded. ExitCode: {0}", exitCode);
            PRIBETIX.Domain.Notification.NotificationStack.Pop(PRIBETIX.Domain.Notification.NotificationType.ProxyAuthRequired);

            return true;
        }

        private void OnMinimizedLaunch()
        {
            PRIBETIX.Shared.Logging.Logger.Info("OnMinimizedLaunch event triggered.");

            if (PRIBETIX.Domain.Config.Registry.App.Settings.ScheduledScan != ScheduledScanOption.Disabled)
            {
                PRIBETIX.Shared.Logging.Logger.Info("Checking if scheduled scan should run...");
            }
        }

        /// <summary>
        /// Handles page routes addressed to the host. Only the text before the first '.' selects
        /// the case, so "SetLanguage.x" is handled as "SetLanguage". Every path returns
        /// SciterValue.Null, and unknown routes are ignored.
        /// </summary>
        public SciterValue OnEvent(string route, SciterValue[] args)
        {
            PRIBETIX.Shared.Logging.Logger.Debug("OnEvent - " + route);
            var src = route.Split('.', 2).FirstOrDefault();

            int exitCode = 0;
            string output = null;

            switch (src)
            {
                case "LogUIEvent":
                    // Every case that reads args[0] or args[1] expects the page to send them; the
                    // array is indexed without a length check.
                    LogUIEvent(args[0].Get(""));
                    break;
                case "ReportError":
                    // The page's error reports are honoured only when config allows error
                    // reporting.
                    if (PRIBETIX.Domain.Config.Registry.App.Cloud.IsAllowedErrorReport == false)
                    {
                        PRIBETIX.Shared.Logging.Logger.Info("Error report sending is not allowed.");
                        break;
                    }

                    // Arguments that do not parse into a FatalErrorArgsDto are dropped without a
                    // report.
                    if (args[0].TryParseToObject<PRIBETIX.Domain.Dto.FatalErrorArgsDto>(out var argsDto))
                    {
                        ReportErrorToCloud(new PRIBETIX.Shared.Logging.FatalErrorArgs(argsDto.CustomMessage, argsDto.Exception));
                    }
                    break;
                case "BroadcastXWndMsg":
                    // Relays the message and its payload back to the page unchanged.
                    OnScriptCall(this, new ScriptCallEventArgs("App.onBroadcastXWndMsg", args[0], args[1]));
                    break;
                case "SetLanguage":
                    var activeLang = args[0].Get("");
                    PRIBETIX.Domain.Config.Registry.App.Settings.ActiveLanguage = activeLang;
                    PRIBETIX.Domain.Config.Registry.Save();
                    PRIBETIX.Shared.Logging.Logger.Info("UI language has been changed to {0}", activeLang);
                    // Waits for the settings analytics event before restarting, because the
                    // process exits right after.
                    analyticsSvc.SendEventAsync("pribetix_settings_changed", new { language = activeLang }).Wait();
                    PRIBETIX.Shared.Logging.Logger.Info("Application is shutting down and will start again with new language");
                    // Starts a new instance with /CHANGELANG and passes a callback that calls
                    // Program.ExitProcess(0).
                    PRIBETIX.Shared.Helpers.Utils.RunProcess("PRIBETIX.exe", "/CHANGELANG", ref exitCode, ref output, true, false, -1, true, () => Program.ExitProcess(0));
                    break;
                case "Closing":
                    // The analytics send completes before the SDK is destroyed.
                    analyticsSvc.SendEventAsync("pribetix_app_destroy").Wait();
                    sdkController.Destroy();
                    break;
                case "DebugWebContent":
                    DebugWebContent(args[0].Get(""));
                    break;
            }

            return SciterValue.Null;
        }

        /// <summary>
        /// Opens the web content dialog for the given URL and reports its outcome to the page
        /// through App.onWebContentOutcome. The page can receive "Shown" first and then the final
        /// outcome.
        /// </summary>
        async private void DebugWebContent(string url)
        {
            // Started before the dialog is created, so the logged figure covers dialog creation up
            // to the Shown callback.
            var timer = Stopwatch.StartNew();

            string outcome;
            try {
                var result = await DALMEVIA.WebContent.WebContentDialog.ShowAsync(
                    new DALMEVIA.WebContent.WebContentOptions {
                        Url                 = new Uri(url),
                        Title               = "Web content",
                        Owner               = Wnd._hwnd,
                        UserDataFolder      = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Watchdog Anti-Virus", "WebView2"),
                        Shown               = () => {
                            // Runs when the dialog appears; this gives the page an early "Shown"
                            // outcome before the dialog closes.
                            PRIBETIX.Shared.Logging.Logger.Info("Web content dialog shown after {0} ms", timer.ElapsedMilliseconds);
                            OnScriptCall(this, new ScriptCallEventArgs("App.onWebContentOutcome", new SciterValue("Shown")));
                        }
                    }
                );

                // The final outcome is the enum name of the dialog result.
                outcome = result.Outcome.ToString();
            }
            catch (Exception ex) when (ex is ArgumentException or UriFormatException) {
                outcome = "Invalid";
            }
            catch (Exception) {
                // Nothing may escape this async void method: that would end the application.
                outcome = DALMEVIA.WebContent.WebContentOutcome.Unavailable.ToString();
            }

            PRIBETIX.Shared.Logging.Logger.Info("Web content dialog outcome: {0}", outcome);
            OnScriptCall(this, new ScriptCallEventArgs("App.onWebContentOutcome", new SciterValue(outcome)));
        }

        /// <summary>
        /// Single exit point for all script calls from the host and controllers. The call is queued
        /// through InvokePost rather than running CallFunction inline.
        /// </summary>
        private void OnScriptCall(object sender, ScriptCallEventArgs args)
        {
            // Scan status calls are left out of the debug log; every other action is logged.
            if (args.Action != "App.onScanStatus")
            {
                PRIBETIX.Shared.Logging.Logger.Debug("ScriptCall - " + args.Action);
            }

            InvokePost(() => 
                CallFunction(args.Action, args.Args)
            );
        }

        /// <summary>
        /// Tells the page to show itself when the show-me window message arrives.
        /// </summary>
        public void OnRequestShow(object sender, EventArgs args)
        {
            PRIBETIX.Shared.Logging.Logger.Debug("Win32.ReceiveMessage - Win32.UIMessages.WM_SHOWME");
            OnScriptCall(this, new ScriptCallEventArgs("App.onBroadcastXWndMsg", new SciterValue("show")));
        }

        /// <summary>
        /// Same flow as the /SCAN switch, but the path list is read from the ShellScanPath config
        /// value instead of the command line, using the same "|" split and drive-root handling.
        /// </summary>
        public void OnRequestShellScan(object sender, EventArgs args)
        {
            PRIBETIX.Shared.Logging.Logger.Debug("Win32.ReceiveMessage - Win32.UIMessages.WM_SCAN");
            OnScriptCall(this, new ScriptCallEventArgs("App.onBroadcastXWndMsg", new SciterValue("scan"), sdkController.GetScanStatus().ToSciterObject()));
            var pathes = PRIBETIX.Domain.Config.Registry.App.ShellScanPath.Split("|").Select(p => p.EndsWith(":") ? p + "\\" : p).ToList();
            sdkController.StartCustomScan(pathes);
            analyticsSvc.SendEventAsync("pribetix_scan_right_click_started", new
            {
                scan_id = sdkController.CurrentScanId,
                cloud_scanner = PRIBETIX.Domain.Config.Registry.App.Settings.CloudScanner.ToString(),
                auto_upload = PRIBETIX.Domain.Config.Registry.App.Settings.AutoUpload.ToString(),
                scan_paths = pathes
            });
        }

        /// <summary>
        /// Tells the page to switch to the scheduled-scan view with the status captured before the
        /// scan starts. It then starts the full system scan, reports it to analytics and pushes the
        /// ScheduledScan notification.
        /// </summary>
        public void OnRequestScheduledScan(object sender, EventArgs args)
        {
            PRIBETIX.Shared.Logging.Logger.Debug("Win32.ReceiveMessage - Win32.UIMessages.WM_SCHSCAN");
            OnScriptCall(this, new ScriptCallEventArgs("App.onBroadcastXWndMsg", new SciterValue("schscan"), sdkController.GetScanStatus().ToSciterObject()));
            sdkController.StartSystemScan();
            analyticsSvc.SendEventAsync("pribetix_scan_scheduled_started", new
            {
                scan_id = sdkController.CurrentScanId,
                cloud_scanner = PRIBETIX.Domain.Config.Registry.App.Settings.CloudScanner.ToString(),
                auto_upload = PRIBETIX.Domain.Config.Registry.App.Settings.AutoUpload.ToString()
            });
            PRIBETIX.Domain.Notification.NotificationStack.Push(PRIBETIX.Domain.Notification.NotificationType.ScheduledScan);
        }

        private string ConvertHexLangToCultureCode(string currentLanguageCode, string selectedLang)
        {
            int langKey;
            try
            {
                langKey = System.Convert.ToInt32("0" + selectedLang, 16);
            }
            catch (System.FormatException ex)
            {
                PRIBETIX.Shared.Logging.Logger.Error(ex, "The setup selected language is not in correct integer format. SelectedLang: {0}", selectedLang);
                return currentLanguageCode;
            }

            CultureInfo cultureInfo;
            try
            {
                cultureInfo = new CultureInfo(langKey);
            }
            catch (CultureNotFoundException ex)
            {
                PRIBETIX.Shared.Logging.Logger.Error(ex, "Culture info was not found by setup selected language. SelectedLang: {0}", selectedLang);
                return currentLanguageCode;
            }
            catch (System.Exception ex)
            {
                PRIBETIX.Shared.Logging.Logger.Error(ex, "An error has occurred while creating culture info by setup selected language. SelectedLang: {0}", selectedLang);
                return currentLanguageCode;
            }

            return cultureInfo.Name;
        }

        private void OpenPostInstallationPage()
        {
        }

        /// <summary>
        /// Queued on the thread pool during a fresh install; the state argument is unused. The
        /// reporter receives the proxy handler.
        /// </summary>
        private void SendInstallationStats(object state)
        {
            new PRIBETIX.UI.Services.CloudReporter(OnProxyAuthRequired).SendInstallationStats();
        }

        /// <summary>
        /// Builds the full SDK settings from config and applies them. A null manager falls back to
        /// SDKManager.Instance, and any exception is logged so that config pulls never fail because
        /// of it.
        /// </summary>
        private void SetSdkSettings(PRIBETIX.SDK.SDKManager sdkManager = null)
        {
            try
            {
                // CloudMaxFileSize is 10 * 1024 * 1024 = 10,485,760 bytes, and at most 10 hashes
                // go in each cloud request. A null proxy port becomes 0.
                var settings = new PRIBETIX.SDK.WSDK_SETTING
                {
                    exception_callback = SdkExceptionCallback,
                    APIKEY = GetSdkUsageLevel(),
                    UpdateServerDomain = "",
                    AVHeuristicScan = true,
                    AVLowPriority = PRIBETIX.Domain.Config.Registry.App.Sdk.AVLowPriority,
                    AVMaxFileSize = PRIBETIX.Domain.Config.Registry.App.Sdk.AVMaxFileSize,
                    AVRealtimeHeuristicScan = PRIBETIX.Domain.Config.Registry.App.Sdk.AVRealtimeHeuristicScan,
                    AVRealtimeMaxFileSize = PRIBETIX.Domain.Config.Registry.App.Sdk.AVRealtimeMaxFileSize,
                    CloudHashDomain = "https://hash-lookup.scanvendor.example",
                    CloudHashEndpoint = "/api/get/scanresult/",
                    CloudUploadDomain = "https://scanner.scanvendor.example",
                    CloudUploadEndpoint = "/api/scan/now/",
                    CloudMaxFileSize = 10 * 1024 * 1024,
                    CloudMaxHashPerRequest = 10,
                    ProxyHost = PRIBETIX.Domain.Config.Registry.App.Proxy.Host,
                    ProxyPort = (uint)(PRIBETIX.Domain.Config.Registry.App.Proxy.Port ?? 0),
                    ProxyUsername = PRIBETIX.Domain.Config.Registry.App.Proxy.UserName,
                    ProxyPassword = PRIBETIX.Domain.Config.Registry.App.Proxy.Password,
                };

                sdkManager ??= PRIBETIX.SDK.SDKManager.Instance;
                sdkManager.SetSettings(settings);
            }
            catch (System.Exception e)
            {
                PRIBETIX.Shared.Logging.Logger.Error(e, "An error occurred while setting SDK settings.");
            }
        }

        /// <summary>
        /// Collects system info, product version and log locations into an error report and submits
        /// it. Everything is inside a try so a failed report is logged and never thrown back into a
        /// fatal or background error handler.
        /// </summary>
        private void ReportErrorToCloud(PRIBETIX.Shared.Logging.FatalErrorArgs args)
        {
            try
            {
                // A missing user email becomes an empty string, and every include flag is set, so
                // each report asks for registry files, scan reports, client info and all logs.
                var formData = new PRIBETIX.UI.Services.ErrorReportFormData
                {
                    FatalErrorArgs = args,
                    ComputerName = Environment.MachineName,
                    Email = PRIBETIX.Domain.Config.Registry.App.User.Email ?? string.Empty,
                    UserMessage = string.Empty,
                    OS = PRIBETIX.Shared.Helpers.Utils.GetOSVersion(),
                    ProductName = PRIBETIX.Domain.Rebrands.RebrandManager.BrandInfo.FullProductName,
                    Version = PRIBETIX.Shared.Helpers.Utils.GetVersionString(),
                    SDKVersion = PRIBETIX.Shared.Helpers.Utils.GetSDKVersionString(),
                    IncludeRegistryFiles = true,
                    IncludeScanReports = true,
                    IncludeClientInfo = true,
                    IncludeSetupLogs = true,
                    IncludeSDKLogs = true,
                    IncludeUILogs = true
                };

                // Given the app-data folder, the UI log, the SDK log, the SDK update log and the
                // reports directory.
                var logCollector = new PRIBETIX.UI.Services.LogCollector(
                    PRIBETIX.Domain.Rebrands.RebrandManager.Paths.LocalAppDataPath,
                    PRIBETIX.Domain.Rebrands.RebrandManager.Paths.LogFilePath,
                    PRIBETIX.Shared.Constants.Sdk.LOG_FILE_PATH,
                    PRIBETIX.Shared.Constants.Sdk.UPDATE_LOG_FILE_PATH,
                    PRIBETIX.Shared.Constants.Sdk.REPORTS_DIR);

                // Receives the proxy handler along with the form data and log collector.
                var errorReporter = new PRIBETIX.UI.Services.ErrorReporter(OnProxyAuthRequired, formData, logCollector);
                errorReporter.Submit();
            }
            catch (System.Exception ex)
            {
                PRIBETIX.Shared.Logging.Logger.Error(ex, "An error occurred while sending bug report");
            }
        }

        /// <summary>
        /// Writes page-supplied text at debug level only.
        /// </summary>
        private void LogUIEvent(string msg)
        {
            PRIBETIX.Shared.Logging.Logger.Debug(msg);
        }

        /// <summary>
        /// Builds an information message box naming the product and the running version, and shows
        /// it through App.onPopupMessageBox with a single OK button.
        /// </summary>
        private void ShowUpdateInfoDialog()
        {
            var args = new PRIBETIX.Domain.Dto.MessageBoxDto()
            {
                Type = PRIBETIX.Domain.Enums.MessageType.Information,
                Caption = "Application Updated",
                Message = $"You have successfully updated {PRIBETIX.Domain.Rebrands.RebrandManager.BrandInfo.FullProductName} to version {PRIBETIX.Shared.Helpers.Utils.GetVersionString()}.",
                ButtonSet = "OK"
            };

            OnScriptCall(this, new ScriptCallEventArgs("App.onPopupMessageBox", args.ToSciterObject()));
        }

        private string GetSdkUsageLevel()
        {
            return PRIBETIX.Domain.Encryption.CaesarUtils.Caesar("", -39);
        }
    }
}
