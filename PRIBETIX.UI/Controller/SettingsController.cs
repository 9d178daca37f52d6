/*
 * Serves settings requests from the Sciter script through OnEvent, which splits a dotted route
 * into command, action and target and dispatches to readers and writers of Registry.App settings.
 * Reads build DTOs from Registry, RebrandManager and the SDK version and return them as Sciter
 * objects. Preference writes compare each field with the stored value, save the registry and send
 * one analytics event listing only what changed. Update checks run on a background thread that
 * pulls cloud config first and reports results to the script through ScriptCall. Scheduled scan
 * options become Task Scheduler XML that is registered with schtasks.exe.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.Dto;
using PRIBETIX.Domain.Enums;
using PRIBETIX.Domain.Models;
using PRIBETIX.Domain.Notification;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Domain.Update;
using PRIBETIX.SDK;
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Sciter.Objects;
using static PRIBETIX.Shared.Constants;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.Services;

namespace PRIBETIX.UI.Controller
{
    public class SettingsController : BaseController
    {
        /// <summary>
        /// Guards the one-time creation in GetInstance.
        /// </summary>
        private static readonly object Lock = new object();
        private readonly SDKManager _sdkManager;
        /// <summary>
        /// Static, so it is shared by every instance; used for the settings-changed, update-checked
        /// and update-started events.
        /// </summary>
        private static readonly AnalyticsService analyticsSvc = AnalyticsService.GetInstance();
        private static SettingsController _settingsController;
        /// <summary>
        /// Both delegates are attached to each ConfigService or UpdateManager as it is created in
        /// CheckAppUpdate or UpdateApp. += copies the delegate held at that moment, so they must be
        /// set before those calls, and reassigning them later leaves services already created
        /// unchanged.
        /// </summary>
        public EventHandler OnConfigPulled;
        public Func<bool> OnProxyAuthRequired;

        private SettingsController(SDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        /// <summary>
        /// Double-checked locking: the unlocked read skips the lock once the instance exists, and
        /// the second check inside the lock stops two threads from both constructing one. The
        /// sdkManager passed on later calls is ignored; the first caller's manager is kept.
        /// </summary>
        public static SettingsController GetInstance(SDKManager sdkManager)
        {
            if (_settingsController != null)
                return _settingsController;

            lock (Lock)
            {
                if (_settingsController == null)
                    _settingsController = new SettingsController(sdkManager);
            }

            return _settingsController;
        }

        /// <summary>
        /// Used for "Get" with no action or an unknown one; combines the four separate readers into
        /// one DTO.
        /// </summary>
        private SettingsDto GetAllSettings()
        {
            return new SettingsDto()
            {
                Product = GetProductInfo(),
                User = GetUserInfo(),
                Preferences = GetPreferences(),
                Update = GetUpdateInfo()
            };
        }

        private Product GetProductInfo()
        {
            // Description fills the brand's AboutDescription format string, with the full product
            // name passed as argument {0}.
            return new Product()
            {
                ProductId = Registry.SDK.ProductId,
                PartnerId = Registry.SDK.PartnerId,
                Cuid = Registry.SDK.CUID,
                Name = RebrandManager.BrandInfo.FullProductName,
                Description = string.Format(RebrandManager.BrandInfo.AboutDescription, RebrandManager.BrandInfo.FullProductName)
            };
        }

        private Domain.Dto.User GetUserInfo()
        {
            return new Domain.Dto.User()
            {
                Email = Registry.App.User.Email,
                Name = Registry.App.User.Name,
                Phone = Registry.App.User.Phone
            };
        }

        private Preferences GetPreferences()
        {
            var lastUpdateDigit = -1;
            // TimeAgo turns each stored timestamp into display text; the out value from the
            // last-update call becomes LastUpdateDigit, replacing the -1 set above.
            var lastScan = Registry.App.Settings.LastScan.TimeAgo(out var digit);
            var lastUpdate = Registry.App.Settings.LastUpdate.TimeAgo(out lastUpdateDigit);
            // The SDK version comes from the SdkController singleton, bound to this controller's
            // SDK manager.
            var sdkVersion = SdkController.GetInstance(_sdkManager).GetSdkVersion();

            // ScheduledScan and DetectionAction are enums sent to the script as ints;
            // SetPreferences casts them back.
            var pref = new Preferences()
            {
                Language = Registry.App.Settings.ActiveLanguage,
                Theme = Registry.App.Settings.Theme,
                AutoLaunch = Registry.App.Settings.AutoLaunch,
                DisplayNotification = Registry.App.Settings.DisplayTrayNotification,
                DisplayPromo = Registry.App.Settings.DisplayPromoNotification,
                Realtime = Registry.App.Settings.RealtimeProtection,
                CloudScanner = Registry.App.Settings.CloudScanner,
                WebProtection = Registry.App.Settings.WebProtection,
                AutoUpload = Registry.App.Settings.AutoUpload,
                AutoUpdate = Registry.App.Settings.AutoUpdate,
                ScheduledScan = (int)Registry.App.Settings.ScheduledScan,
                DetectionAction = (int)Registry.App.Settings.DetectionAction,
                AppVersion = Utils.GetVersionString(),
                SdkVersion = sdkVersion.ToString(),
                LastScan = lastScan,
                LastUpdateText = lastUpdate,
                LastUpdateDigit = lastUpdateDigit,
            };

            return pref;
        }

        /// <summary>
        /// Every field of args is compared, but only a field whose value differs from the stored
        /// one is written and recorded in analytics under a settings_* key, with the new value as
        /// text. For example, if only AutoUpdate goes from false to true, the dictionary holds one
        /// entry, settings_auto_update = "True", and one event is sent. Registry.Save runs even
        /// when nothing changed; the event is skipped when the dictionary is empty.
        /// </summary>
        private void SetPreferences(Preferences args)
        {
            var analytics = new Dictionary<string, string>();

            if (Registry.App.Settings.ActiveLanguage != args.Language)
            {
                analytics["settings_active_language"] = args.Language;
                Registry.App.Settings.ActiveLanguage = args.Language;
            }

            if (Registry.App.Settings.Theme != args.Theme)
            {
                analytics["settings_theme"] = args.Theme;
                Registry.App.Settings.Theme = args.Theme;
            }

            if (Registry.App.Settings.AutoLaunch != args.AutoLaunch)
            {
                analytics["settings_auto_launch"] = args.AutoLaunch.ToString();
                Registry.App.Settings.AutoLaunch = args.AutoLaunch;
            }

            if (Registry.App.Settings.DisplayTrayNotification != args.DisplayNotification)
            {
                analytics["settings_display_tray"] = args.DisplayNotification.ToString();
                Registry.App.Settings.DisplayTrayNotification = args.DisplayNotification;
            }

            if (Registry.App.Settings.DisplayPromoNotification != args.DisplayPromo)
            {
                analytics["settings_display_promo"] = args.DisplayPromo.ToString();
                Registry.App.Settings.DisplayPromoNotification = args.DisplayPromo;
            }

            // The int from the script is cast straight to the enum before comparing, so any number
            // is accepted and stored as that enum value.
            if (Registry.App.Settings.DetectionAction != (DetectionAction)args.DetectionAction)
            {
                analytics["settings_detection_action"] = args.DetectionAction.ToString();
                Registry.App.Settings.DetectionAction = (DetectionAction)args.DetectionAction;
            }

            if (Registry.App.Settings.RealtimeProtection != args.Realtime)
            {
                analytics["settings_realtime"] = args.Realtime.ToString();
                Registry.App.Settings.RealtimeProtection = args.Realtime;
            }

            if (Registry.App.Settings.CloudScanner != args.CloudScanner)
            {
                analytics["settings_cloud_scanner"] = args.CloudScanner.ToString();
                Registry.App.Settings.CloudScanner = args.CloudScanner;
            }

            if (Registry.App.Settings.WebProtection != args.WebProtection)
            {
                analytics["settings_web_protection"] = args.WebProtection.ToString();
                Registry.App.Settings.WebProtection = args.WebProtection;
            }

            if (Registry.App.Settings.AutoUpload != args.AutoUpload)
            {
                analytics["settings_auto_upload"] = args.AutoUpload.ToString();
                Registry.App.Settings.AutoUpload = args.AutoUpload;
            }

            if (Registry.App.Settings.AutoUpdate != args.AutoUpdate)
            {
                analytics["settings_auto_update"] = args.AutoUpdate.ToString();
                Registry.App.Settings.AutoUpdate = args.AutoUpdate;
            }

            if (Registry.App.Settings.ScheduledScan != (ScheduledScanOption)args.ScheduledScan)
            {
                analytics["settings_scheduled_scan"] = args.ScheduledScan.ToString();
                Registry.App.Settings.ScheduledScan = (ScheduledScanOption)args.ScheduledScan;
            }

            // Saving comes before the analytics call, so the settings are persisted even if
            // sending the event throws.
            Registry.Save();

            if (analytics.Any())
            {
                analyticsSvc.SendEventAsync("pribetix_settings_changed", analytics);
            }
        }

        private string GetTheme()
        {
            return Registry.App.Settings.Theme;
        }

        /// <summary>
        /// Writes only the theme and saves, with no analytics event, unlike SetPreferences.
        /// </summary>
        private void SetTheme(string val)
        {
            Registry.App.Settings.Theme = val;
            Registry.Save();
        }

        private Domain.Dto.Update GetUpdateInfo()
        {
            var updateInfo = new Domain.Dto.Update()
            {
                LatestVersion = Registry.App.Update.LatestVersion,
                Status = GetUpdateStatus()
            };

            return updateInfo;
        }

        /// <summary>
        /// Both versions are compared as integers from Utils.GetVersionAsInt. Only a strictly
        /// greater latest version gives "Update Required"; an equal or lower one gives "Up to
        /// Date".
        /// </summary>
        private string GetUpdateStatus()
        {
            return (Utils.GetVersionAsInt(Registry.App.Update.LatestVersion) > Utils.GetVersionAsInt()) ? "Update Required" : "Up to Date";
        }

        /// <summary>
        /// Subscribed to the UpdateManager created in CheckAppUpdate. Available and not-available
        /// results both go to the script's App.onAppUpdateChecked. A failed check opens a warning
        /// box whose Download link is the setup URL from the result. Any other status is only
        /// logged.
        /// </summary>
        public void OnAppUpdateChecked(object sender, UpdateCheckedArgs args)
        {
            Logger.Info($"Application update check completed. Status: {args.Status}");
            switch (args.Status)
            {
                case UpdateStatus.UpdateAvailable:
                    Logger.Info($"A newer version is available. CurrentVersion: {Utils.GetVersionString()}, LatestVersion: {args.LatestVersionInfo.LatestVersion} " +
                        $"IsForcedUpdate: {args.LatestVersionInfo.IsForced}");
                    // A forced update is only logged here; the result is still forwarded to the
                    // script like any other available update.
                    if (args.LatestVersionInfo.IsForced)
                    {
                        Logger.Info("This is a force update. Skipping for task handler to handle it.");
                    }
                    ScriptCall(new ScriptCallEventArgs("App.onAppUpdateChecked", args.ToSciterObject()));
                    break;
                case UpdateStatus.UpdateNotAvailable:
                    ScriptCall(new ScriptCallEventArgs("App.onAppUpdateChecked", args.ToSciterObject()));
                    break;
                case UpdateStatus.UpdateCheckFailed:
                    ScriptCall(new ScriptCallEventArgs("App.onPopupMessageBox", new MessageBoxDto()
                    {
                        Type = MessageType.Warning,
                        Caption = "Update verification failed",
                        Message = "An error occurred while verifying the update from cloud.<br />You can click Download to download and install the latest version manually.",
                        Link = args.LatestVersionInfo.SetupURL,
                        ButtonSet = "Download|Cancel"
                    }.ToSciterObject()));

                    break;
            }
        }

        /// <summary>
        /// Returns at once, and the work runs on a background thread, which does not keep the
        /// process alive. Cloud config is pulled first because its Update section drives
        /// CheckUpdate; if Pull fails, the check is skipped. Any exception is logged and swallowed,
        /// because an unhandled exception on a thread would end the process.
        /// </summary>
        private void CheckAppUpdate()
        {
            Logger.Info("Checking application update...");
            new Thread(() =>
            {
                try
                {
                    var cfgService = new ConfigService();
                    cfgService.ConfigPulled += OnConfigPulled;
                    cfgService.OnProxyAuthRequired += OnProxyAuthRequired;
                    if (!cfgService.Pull(out var config))
                    {
                        Logger.Info("Cannot fetch cloud settings. Ignored check update.");
                        return;
                    }

                    var updm = new UpdateManager();
                    updm.ProxyAuthRequired += OnProxyAuthRequired;
                    updm.UpdateChecked += OnAppUpdateChecked;
                    updm.CheckUpdate(config.Update);
                    // Sent after CheckUpdate returns, with the latest version from the pulled
                    // config rather than from the check result.
                    analyticsSvc.SendEventAsync("pribetix_app_update_checked", new { updateVersion = config.Update.LatestVersion });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "An error occurred while checking updates.");
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on the caller's thread, unlike CheckAppUpdate. The version reported to analytics is
        /// the LatestVersion already stored in Registry. The result of Update(true) is only logged,
        /// as an exit code.
        /// </summary>
        private void UpdateApp()
        {
            Logger.Info("Updating application... Actor: User");

            var updm = new UpdateManager();
            updm.ProxyAuthRequired += OnProxyAuthRequired;
            AnalyticsService.GetInstance().SendEventAsync("pribetix_app_update_started", new { currentVersion = Utils.GetVersionString(), updateVersion = Registry.App.Update.LatestVersion });

            var rs = updm.Update(true);
            Logger.Info($"Update completed. ExitCode: {rs}");
        }

        /// <summary>
        /// option is the ScheduledScan value as text: "0" and "1" delete the AVScheduledScan task,
        /// "2" is daily, "3" is weekly on Monday and "4" is day 1 of every month. Any other value
        /// changes nothing. Failures while writing the file or running schtasks are logged, not
        /// thrown.
        /// </summary>
        private void CreateScheduledScan(string option)
        {
            try
            {
                Logger.Debug("Registering AVScheduledScan scheduled task under user " + Environment.UserName);
                string frequency;

                switch (option)
                {
                    case "0":
                    case "1":
                        // /F suppresses the confirmation prompt; the task is deleted and no XML
                        // file is written.
                        Utils.RunProcess("schtasks.exe", "/DELETE /F /TN \"AVScheduledScan\"");
                        return;

                    case "2"://daily
                        frequency = "<Triggers><CalendarTrigger><Enabled>true</Enabled><StartBoundary>2021-11-05T10:00:00</StartBoundary><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger></Triggers>";
                        break;

                    case "3"://weekly
                        frequency = "<Triggers><CalendarTrigger><Enabled>true</Enabled><StartBoundary>2021-11-05T10:00:00</StartBoundary><ScheduleByWeek><WeeksInterval>1</WeeksInterval><DaysOfWeek><Monday/></DaysOfWeek></ScheduleByWeek></CalendarTrigger></Triggers>";
                        break;

                    case "4"://monthly
                        frequency = "<Triggers><CalendarTrigger><Enabled>true</Enabled><StartBoundary>2021-11-05T10:00:00</StartBoundary><ScheduleByMonth><DaysOfMonth><Day>1</Day></DaysOfMonth><Months><January/><February/><March/><April/><May/><June/><July/><August/><September/><October/><November/><December/></Months></ScheduleByMonth></CalendarTrigger></Triggers>";
                        break;

                    default:
                        return;
                }

                // The definition is written under the app's data folder, and schtasks reads it
                // from that path through /XML.
                var filepath = Path.Combine(App.BASE_DIRECTORY, "data", "AVScheduledScan");
                // A Task Scheduler XML definition that runs PRIBETIX.exe with /SCHSCAN under the
                // interactive user's token at the highest available run level. IgnoreNew stops
                // scans from overlapping.
                var xml = "<?xml version=\"1.0\" encoding=\"utf-16\"?><Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
                    frequency +
                    "<Principals><Principal id=\"Author\"><RunLevel>HighestAvailable</RunLevel><LogonType>InteractiveToken</LogonType></Principal></Principals>" +
                    "<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>" +
                    "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>false</StartWhenAvailable>" +
                    "<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable><AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden>" +
                    "<RunOnlyIfIdle>false</RunOnlyIfIdle><WakeToRun>false</WakeToRun></Settings><Actions Context=\"Author\"><Exec>" +
                    "<Command>\"" + Path.Combine(App.BASE_DIRECTORY, "PRIBETIX.exe") + "\"</Command><Arguments>/SCHSCAN</Arguments></Exec></Actions></Task>";

                using (var fs = Utils.CreateFile(filepath))
                {
                    // UTF-16 with its byte order mark, as the XML header says.
                    var bytes = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(xml)).ToArray();
                    fs.Write(bytes, 0, bytes.Length);
                    // /CREATE /F replaces any existing task with the same name, so choosing a new
                    // frequency overwrites the previous schedule.
                    Utils.RunProcess("schtasks.exe", $"/CREATE /F /TN \"AVScheduledScan\" /XML \"{filepath}\"");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred while registering AVScheduledScan scheduled task.");
            }
        }

        /// <summary>
        /// Routes have the form Command.Action.Target, and ElementAtOrDefault returns null for a
        /// missing part, which falls to the default branches. For example, "Get.Preferences.Theme"
        /// returns the theme, "Get.Preferences" returns all preferences and a bare "Get" returns
        /// all settings. Set and ScheduledScan read args[0], so they need at least one argument.
        /// Every command except Get returns SciterValue.Null.
        /// </summary>
        public override SciterValue OnEvent(string navigation, SciterValue[] args)
        {
            var routes = navigation.Split('.');
            var command = routes.ElementAtOrDefault(0);
            var action = routes.ElementAtOrDefault(1);
            var target = routes.ElementAtOrDefault(2);

            switch (command)
            {
                case "Get":
                    switch (action)
                    {
                        case "Product":
                            return GetProductInfo().ToSciterObject();

                        case "User":
                            return GetUserInfo().ToSciterObject();

                        case "Preferences":
                            switch (target)
                            {
                                case "Language":
                                    return Registry.App.Settings.ActiveLanguage.ToSciterObject();

                                case "LanguageFilesDir":
                                    return RebrandManager.Paths.LanguageFilesDir.ToSciterObject();

                                case "Theme":
                                    return GetTheme().ToSciterObject();

                                default:
                                    return GetPreferences().ToSciterObject();
                            }

                        case "Update":
                            return GetUpdateInfo().ToSciterObject();

                        default:
                            return GetAllSettings().ToSciterObject();
                    }

                case "Set":
                    switch (action)
                    {
                        case "Preferences":
                            switch (target)
                            {
                                case "Theme":
                                    SetTheme(args[0].Get(""));
                                    break;

                                default:
                                    // A payload that does not parse as Preferences is ignored:
                                    // nothing is saved and the script is not told.
                                    if (args[0].TryParseToObject<Preferences>(out var preferences))
                                        SetPreferences(preferences);
                                    break;
                            }

                            break;
                    }
                    break;

                case "CheckAppUpdate":
                    CheckAppUpdate();
                    break;

                case "UpdateApp":
                    UpdateApp();
                    break;
                case "ScheduledScan":
                    CreateScheduledScan(args[0].Get(""));
                    break;
            }

            return SciterValue.Null;
        }
    }
}
