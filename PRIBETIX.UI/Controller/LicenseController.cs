/*
 * Connects the UI's licence screens to licence checks, the stored licence record and the SDK's
 * protection features. Activate starts a check on a background task and OnLicenseCheckCompleted
 * receives the result. For a usable result the latter saves the licence fields through
 * RegistryHelper, sends the refreshed view to the UI script and switches premium features on or
 * off. It then updates the notification stack and may show a popup. The UI reaches it through
 * OnEvent, where the first segment of the route picks Get, Activate or BuyNow, and one shared
 * instance comes from GetInstance.
 */
using PRIBETIX.UI.Services;
using RegistryHelper = PRIBETIX.Domain.Config.Registry;
using PRIBETIX.Domain.Dto;
using PRIBETIX.Domain.Enums;
using PRIBETIX.Domain.License;
using PRIBETIX.Domain.Notification;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Domain.Utils;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.SDK;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.Sciter.Helper;

namespace PRIBETIX.UI.Controller;

public class LicenseController : BaseController
{
    /// <summary>
    /// Guards only the creation of the single instance in GetInstance; the handlers themselves run
    /// without locking.
    /// </summary>
    private static readonly object Lock = new();
    private static readonly AnalyticsService analyticsSvc = AnalyticsService.GetInstance();
    private readonly SDKManager _sdkManager;

    private static LicenseController? _licenseController;

    /// <summary>
    /// The delegate held here when Activate runs is the one subscribed to the new manager's
    /// ProxyAuthRequired event, so assigning it later does not reach a check already started.
    /// </summary>
    public System.Func<bool>? OnProxyAuthRequired;

    private LicenseController(SDKManager sdkManager) => _sdkManager = sdkManager;

    /// <summary>
    /// Double-checked creation: the unlocked null test skips the lock once the instance exists, and
    /// ??= inside the lock keeps two racing first callers from building two. Later calls return the
    /// first instance and ignore their sdkManager argument.
    /// </summary>
    public static LicenseController GetInstance(SDKManager sdkManager)
    {
        if (_licenseController is not null) return _licenseController;

        lock (Lock)
        {
            _licenseController ??= new LicenseController(sdkManager);
        }

        return _licenseController;
    }

    /// <summary>
    /// Handles every licence check result, not only activations; pop-ups for a failed request
    /// appear only when the actor is User.
    /// </summary>
    public void OnLicenseCheckCompleted(object? sender, LicenseCheckResultArgs args)
    {
        Logger.Info($"License check completed. Actor: {args.LicenseActor}");

        // A failed request leaves the stored licence as it was; only a user-started request gets a
        // popup, so background checks fail quietly.
        if (!args.IsSucessful)
        {
            Logger.Error($"License check request is unsuccessful. Url: {RegistryHelper.App.Cloud.LicenceManagerURL}");
            if (args.LicenseActor == LicenseActor.User)
            {
                ScriptCall(new ScriptCallEventArgs("App.onPopupMessageBox", new MessageBoxDto
                {
                    Type = MessageType.Error,
                    Caption = "License Activation Error",
                    Message = "An error occurred while trying to activate license. Please try again later or contact our Technical Support team for assistance.",
                    ButtonSet = "Help|Cancel",
                    Navigation = "/support",
                    IsLarge = false
                }.ToSciterObject()));
            }
            return;
        }

        // A successful request with no licence data is logged and dropped, so nothing below has to
        // handle a missing LicenseInfo.
        if (args.LicenseInfo.IsNull())
        {
            Logger.Error($"License check response is empty. Url: {RegistryHelper.App.Cloud.LicenceManagerURL}");
            return;
        }

        Logger.Info($"License check request succeeded. Status: {args.LicenseInfo?.Status}");

        // A user activation that did not end in Activated returns before UpdateLicenseConfig, so a
        // rejected key never replaces the stored one. Notifications are adjusted here against the
        // old stored licence, whose IsTrial and IsRecurring flags still hold.
        if (args.LicenseInfo?.Status != LicenseStatus.Activated && args.LicenseActor == LicenseActor.User)
        {
            AdjustLicenseNotifications(args);

            // old_license_key is read before any registry update, so it is still the previously
            // stored key.
            analyticsSvc.SendEventAsync("pribetix_license_activation_failed", new { old_license_key = RegistryHelper.App.License.Key, license_key = args.LicenseInfo!.Key });

            return;
        }

        if (args.LicenseInfo?.Status == LicenseStatus.Activated && args.LicenseActor == LicenseActor.User)
        {
            analyticsSvc.SendEventAsync("pribetix_license_activated", new { old_license_key = RegistryHelper.App.License.Key, license_key = args.LicenseInfo.Key });
        }

        // Reached by every Activated result and by non-Activated results from other actors, for
        // example an expiry found by a background check, which is then written through unless it
        // is NotFound.
        UpdateLicenseConfig(args.LicenseInfo!);

        // The DTO is built after the registry update so the UI sees the values just saved.
        var licenseInfoDto = GetLicenseInfoDto();
        ScriptCall(new ScriptCallEventArgs("App.onLicenseChecked", licenseInfoDto.ToSciterObject()));

        SetPremiumFeaturesBasedOnLicense();
        // Runs after the update, so the IsTrial and IsRecurring checks inside it see the new
        // licence.
        AdjustLicenseNotifications(args);
    }

    /// <summary>
    /// Builds the UI view purely from the stored licence record, not from the last check result, so
    /// it also serves the Get route before any check has run.
    /// </summary>
    public LicenseInfoDto GetLicenseInfoDto()
    {
        var licenseInfoDto = new LicenseInfoDto();

        if (RegistryHelper.App.License.Key.IsNotNullOrEmpty()) licenseInfoDto.Key = RegistryHelper.App.License.Key;

        // Flags take precedence over the Type enum: a licence marked both trial and lifetime shows
        // as "Trial". Only when no flag is set does the enum name itself become the type.
        if (RegistryHelper.App.License.IsTrial) licenseInfoDto.Type = "Trial";
        else if (RegistryHelper.App.License.IsRecurring) licenseInfoDto.Type = "Recurring";
        else if (RegistryHelper.App.License.IsLifeTime) licenseInfoDto.Type = "Lifetime";
        else licenseInfoDto.Type = RegistryHelper.App.License.Type.ToString();

        licenseInfoDto.Status = RegistryHelper.App.License.Status.ToString();

        if (RegistryHelper.App.License.Type == LicenseType.Subscription) licenseInfoDto.Plan = RegistryHelper.App.License.SubscriptionPlan;

        // Remaining days appear only for Trial or Regular licences that are not lifetime;
        // subscriptions and lifetime licences leave RemainingDays unset.
        if (RegistryHelper.App.License.Type == LicenseType.Trial || RegistryHelper.App.License.Type == LicenseType.Regular)
        {
            if (!RegistryHelper.App.License.IsLifeTime) licenseInfoDto.RemainingDays = RegistryHelper.App.License.RemainingDays.ToString();
        }

        if (RegistryHelper.App.License.ActivationDate != null) licenseInfoDto.ActivationDate = RegistryHelper.App.License.ActivationDate.Value.ToLongDateString();

        // An expiration date is shown only for non-recurring, non-lifetime licences that have one;
        // ToLongDateString formats it in the current culture.
        if (RegistryHelper.App.License.ExpirationDate != null && RegistryHelper.App.License.Type != LicenseType.Recurring && !RegistryHelper.App.License.IsLifeTime) licenseInfoDto.ExpirationDate = RegistryHelper.App.License.ExpirationDate.Value.ToLongDateString();

        return licenseInfoDto;
    }

    /// <summary>
    /// Returns right away; the result arrives later through OnLicenseCheckCompleted, which is
    /// subscribed to a fresh LicenseManager on each call.
    /// </summary>
    public void Activate(string key)
    {
        Logger.Info("Activating a new license key...");

        // Spaces are stripped so a key pasted as "AB CD EF" is sent as "ABCDEF".
        var newLicenseKey = key.Replace(" ", "");

        var licenseManager = new LicenseManager();
        licenseManager.LicenseCheckCompleted += OnLicenseCheckCompleted;
        licenseManager.ProxyAuthRequired += OnProxyAuthRequired;

        // Nothing awaits this task, so any exception from CheckLicense is caught and logged here
        // instead of being lost with the task.
        Task.Run(() =>
        {
            try
            {
                licenseManager.CheckLicense(newLicenseKey, LicensePurchaseType.Buy, LicenseActor.User);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred while activating the license.");
            }
        });
    }

    /// <summary>
    /// The browser opens only when the built URL is non-empty, but the buy event is sent to
    /// analytics either way.
    /// </summary>
    private void BuyNow()
    {
        var storeUrl = RebrandManager.BrandInfo.ProductUrl.BuildCloudQueryUrl().AddLicense(RegistryHelper.App.License.Key).AddLicenseStatus().AddPurchaseType(LicensePurchaseType.Buy).AddIsBeta().AddIsLicensed();
        if (storeUrl.IsNotNullOrEmpty()) Utils.OpenURL(storeUrl);

        analyticsSvc.SendEventAsync("pribetix_license_buy", new { license_key = RegistryHelper.App.License.Key });
    }

    /// <summary>
    /// A NotFound result is ignored so an unknown key does not wipe out the stored licence.
    /// </summary>
    private void UpdateLicenseConfig(LicenseInfo licenseResult)
    {
        if (licenseResult.Status == LicenseStatus.NotFound)
        {
            Logger.Warn("License status is not found. Ignoring license information update..." + Environment.NewLine +
                        $"LicenseResult: {licenseResult}");
            return;
        }

        // Every field is assigned before the single Save, so one write stores the whole result
        // together.
        RegistryHelper.App.License.Key = licenseResult.Key;
        RegistryHelper.App.License.Status = licenseResult.Status;
        RegistryHelper.App.License.Type = licenseResult.Type;
        RegistryHelper.App.License.RemainingDays = licenseResult.RemainingDays;
        RegistryHelper.App.License.IsLifeTime = licenseResult.IsLifetime;
        RegistryHelper.App.License.SubscriptionPlan = licenseResult.SubscriptionPlan;
        RegistryHelper.App.License.ActivationDate = licenseResult.ActivationDate;
        RegistryHelper.App.License.ExpirationDateTicks = licenseResult.ExpirationDateTicks;
        RegistryHelper.Save();

        Logger.Info($"Updating license information on registry.{Environment.NewLine}LicenseResult: {licenseResult}");
    }

    /// <summary>
    /// First clears outdated licence and trial notices once a non-trial licence is active. It then
    /// picks at most one new notice to push, and shows a popup only when the server sent a
    /// notification URL.
    /// </summary>
    private void AdjustLicenseNotifications(LicenseCheckResultArgs args)
    {
        if (args.LicenseInfo!.Status == LicenseStatus.Activated && !RegistryHelper.App.License.IsTrial)
        {
            NotificationStack.Pop(NotificationType.LicenseExpired);
            NotificationStack.Pop(NotificationType.LicenseRemaining);
            NotificationStack.Pop(NotificationType.TrialFinished);
            NotificationStack.Pop(NotificationType.TrialRemaining);
            NotificationStack.Pop(NotificationType.TrialLicense);
        }

        // Recurring licences stop here, after any clean-up: they get neither a new notice nor a
        // popup.
        if (RegistryHelper.App.License.IsRecurring) return;

        var licenseNotificationType = GetLicenseNotificationType(args.LicenseInfo.Status, args.LicenseInfo.RemainingDays);

        Logger.Debug("Local notification for license will be shown on UI");

        // None means no notice fits, for example a non-trial licence that is Activated with 30
        // days left; nothing is pushed, but the popup step below still runs.
        if (licenseNotificationType != NotificationType.None) NotificationStack.Push(licenseNotificationType);

        if (args.LicenseInfo.NotificationUrl.IsNullOrEmpty())
        {
            Logger.Info("There is no notification url to show in popup. Ignored.");
            return;
        }

        CreateLicenseNotificationPopup(licenseNotificationType, args.LicenseInfo.Status);
    }

    /// <summary>
    /// Maps status and remaining days to a notification, for example Activated with 5 days left
    /// gives LicenseRemaining, or TrialRemaining for a trial.
    /// </summary>
    private NotificationType GetLicenseNotificationType(LicenseStatus status, int remainingDays)
    {
        var type = NotificationType.None;

        // Only Expired and Activated produce a notice; any other status, such as Suspended,
        // returns None.
        if (status == LicenseStatus.Expired)
        {
            type = NotificationType.LicenseExpired;
            if (RegistryHelper.App.License.IsTrial) type = NotificationType.TrialFinished;
        }
        else if (status == LicenseStatus.Activated)
        {
            // The seven-day threshold includes its limit: 7 remaining days already warns, 8 does
            // not. A trial with 30 days left gets TrialLicense, a regular licence with 30 days
            // gets None.
            if (remainingDays <= 7)
            {
                type = NotificationType.LicenseRemaining;
                if (RegistryHelper.App.License.IsTrial) type = NotificationType.TrialRemaining;
            }
            else if (RegistryHelper.App.License.IsTrial) type = NotificationType.TrialLicense;
        }

        return type;
    }

    /// <summary>
    /// The notification type is checked before the status, so an Activated licence with 3 days left
    /// gets the "License Alert" popup and not "License Activated". The status branches apply only
    /// when the type is None or TrialLicense, and any status left unmatched falls back to the
    /// generic activation error.
    /// </summary>
    private void CreateLicenseNotificationPopup(NotificationType notificationType, LicenseStatus status)
    {
        MessageBoxDto popupMessageBox;

        if (notificationType == NotificationType.LicenseRemaining)
        {
            // MessageParams supplies the {0} product name and {1} day count; the day count comes
            // from the stored licence, not from the check result.
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Warning,
                Caption = "License Alert",
                Message = "Your license for {0} has {1} day(s) remaining.<br><br>Once your subscription expires, you will not be protected against new viruses, spyware and other security threats.",
                MessageParams = new[] { RebrandManager.BrandInfo.FullProductName, RegistryHelper.App.License.RemainingDays.ToString() },
                ButtonSet = "Renew|Cancel",
                Link = BuildStoreUrlForPurchase(),
                Navigation = "/license/activate",
                IsLarge = true
            };
        }
        else if (notificationType == NotificationType.LicenseExpired)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Error,
                Caption = "License Expired",
                Message = "Your license for {0} has expired.<br><br>You are no longer protected against new viruses, ransomware, spyware and other security threats.<br><br>Upgrade now with our special offer and continue staying safe with {0}!",
                MessageParams = new[] { RebrandManager.BrandInfo.FullProductName },
                ButtonSet = "Renew|Cancel",
                Link = BuildStoreUrlForPurchase(),
                Navigation = "/license/activate",
                IsLarge = true
            };
        }
        else if (notificationType == NotificationType.TrialRemaining)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Warning,
                Caption = "Trial Period",
                Message = "Your trial period for {0} has {1} day(s) remaining.<br><br>Once your trial period expires, you will not be protected against new viruses, spyware and other security threats.",
                MessageParams = new[] { RebrandManager.BrandInfo.FullProductName, RegistryHelper.App.License.RemainingDays.ToString() },
                ButtonSet = "Renew|Cancel",
                Link = BuildStoreUrlForPurchase(),
                Navigation = "/license/activate",
                IsLarge = true
            };
        }
        else if (notificationType == NotificationType.TrialFinished)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Error,
                Caption = "Trial Ended",
                Message = "Your trial period for {0} has ended.<br><br>You are no longer protected against new viruses, ransomware, spyware and other security threats.<br><br>Upgrade now with our special offer and continue staying safe with {0}!",
                MessageParams = new[] { RebrandManager.BrandInfo.FullProductName },
                ButtonSet = "Renew|Cancel",
                Link = BuildStoreUrlForPurchase(),
                Navigation = "/license/activate",
                IsLarge = true
            };
        }
        else if (status == LicenseStatus.Activated)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Information,
                Caption = "License Activated",
                Message = "Congratulations! You have successfully activated {0}.<br><br>Enjoy your protection against security threats!",
                MessageParams = new[] { RebrandManager.BrandInfo.FullProductName },
                ButtonSet = "OK",
                IsLarge = false
            };
        }
        else if (status == LicenseStatus.NotFound)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Error,
                Caption = "License Not Found",
                Message = "This license key was not found.<br><br>Contact our Technical Support team for assistance.",
                ButtonSet = "Help|Cancel",
                Navigation = "/support",
                IsLarge = false
            };
        }
        else if (status == LicenseStatus.Expired)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Error,
                Caption = "License Expired",
                Message = "Your license for {0} has expired.<br><br>You are no longer protected against new viruses, ransomware, spyware and other security threats.<br><br>Upgrade now with our special offer and continue staying safe with {0}!",
                MessageParams = new[] { RebrandManager.BrandInfo.FullProductName },
                ButtonSet = "Renew|Cancel",
                Link = BuildStoreUrlForPurchase(),
                Navigation = "/license/activate",
                IsLarge = true
            };
        }
        else if (status == LicenseStatus.Suspended)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Error,
                Caption = "License Suspended",
                Message = "This license key cannot be activated.<br><br>Contact our Technical Support team for assistance.",
                ButtonSet = "Help|Cancel",
                Navigation = "/support",
                IsLarge = false
            };
        }
        else if (status == LicenseStatus.InvalidProduct)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Error,
                Caption = "License Invalid",
                Message = "This license key cannot be activated on this product.<br><br>Contact our Technical Support team for assistance.",
                ButtonSet = "Help|Cancel",
                Navigation = "/support",
                IsLarge = false
            };
        }
        else if (status == LicenseStatus.CapacityFull)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Error,
                Caption = "License Capacity Full",
                Message = "You cannot activate a new device with this license key.<br><br>Contact our Technical Support team for assistance.",
                ButtonSet = "Help|Cancel",
                Navigation = "/support",
                IsLarge = false
            };
        }
        else if (status == LicenseStatus.DiscontinuedProduct)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Error,
                Caption = "License Invalid",
                Message = "Product that you are trying to activate this license for is discontinued.<br><br>Contact our Technical Support team for assistance.",
                ButtonSet = "Help|Cancel",
                Navigation = "/support",
                IsLarge = false
            };
        }
        else if (status == LicenseStatus.CountryRestriction)
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Error,
                Caption = "License Restricted",
                Message = "This license key cannot be activated in your country.<br><br>Contact our Technical Support team for assistance.",
                ButtonSet = "Help|Cancel",
                Navigation = "/support",
                IsLarge = false
            };
        }
        else
        {
            popupMessageBox = new MessageBoxDto
            {
                Type = MessageType.Error,
                Caption = "License Activation Error",
                Message = "An error occurred while trying to activate license.<br><br>Please try again later or contact our Technical Support team for assistance.",
                ButtonSet = "Help|Cancel",
                Navigation = "/support",
                IsLarge = false
            };
        }

        // Every branch assigns popupMessageBox, which lets it be used here with no null check.
        ScriptCall(new ScriptCallEventArgs("App.onPopupMessageBox", popupMessageBox.ToSciterObject()));
    }

    /// <summary>
    /// Features follow the user's saved settings only while the stored licence is Activated; any
    /// other status forces all five off without changing the saved settings.
    /// </summary>
    private void SetPremiumFeaturesBasedOnLicense()
    {
        var sdkController = SdkController.GetInstance(_sdkManager);

        if (RegistryHelper.App.License.Status == LicenseStatus.Activated)
        {
            sdkController.ToggleRealtime(RegistryHelper.App.Settings.RealtimeProtection);
            sdkController.ToggleCloudScanner(RegistryHelper.App.Settings.CloudScanner);
            sdkController.ToggleWebProtection(RegistryHelper.App.Settings.WebProtection);
            // Auto-upload turns on only when both CloudScanner and AutoUpload are enabled in the
            // settings.
            sdkController.ToggleAutoUpload(RegistryHelper.App.Settings.CloudScanner && RegistryHelper.App.Settings.AutoUpload ? true : false);
            sdkController.ToggleAutoUpdate(RegistryHelper.App.Settings.AutoUpdate);
        }
        else
        {
            sdkController.ToggleRealtime(false);
            sdkController.ToggleCloudScanner(false);
            sdkController.ToggleWebProtection(false);
            sdkController.ToggleAutoUpload(false);
            sdkController.ToggleAutoUpdate(false);
        }
    }

    /// <summary>
    /// Builds the same store link as BuyNow, for the Renew button of expiry and trial popups.
    /// </summary>
    private string BuildStoreUrlForPurchase()
    {
        return RebrandManager.BrandInfo.ProductUrl.BuildCloudQueryUrl().AddLicense(RegistryHelper.App.License.Key).AddLicenseStatus().AddPurchaseType(LicensePurchaseType.Buy).AddIsBeta().AddIsLicensed();
    }

    public override SciterValue OnEvent(string route, SciterValue[] args)
    {
        // Only the text before the first '.' picks the action, so "Get" and "Get.anything" both
        // reach GetLicenseInfoDto. An unknown action returns SciterValue.Null.
        switch (route.Split('.', 2).FirstOrDefault())
        {
            case "Get":
                return GetLicenseInfoDto().ToSciterObject();

            case "Activate":
                // Takes the first argument as the key string.
                Activate(args.FirstOrDefault()?.Get(string.Empty)!);
                break;

            case "BuyNow":
                BuyNow();
                break;
        }

        return SciterValue.Null;
    }
}
