/*
 * Handles the script's "Submit" route. It parses the support form, stores the user's email, name
 * and phone in Registry, builds a SupportFormData with product, license, OS and
 * realtime-protection details, and sends it through SupportService on a thread-pool task. A
 * FeedbackSending notification is pushed before sending and replaced by FeedbackSent when the
 * service raises OnSubmitCompleted.
 */
using System.Linq;
using System.Threading.Tasks;
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.Dto;
using PRIBETIX.Domain.Models;
using PRIBETIX.Domain.Notification;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.Services;
using static PRIBETIX.Domain.Config.Registry;

namespace PRIBETIX.UI.Controller
{
    public class SupportController : BaseController
    {
        private static readonly AnalyticsService analyticsSvc = AnalyticsService.GetInstance();
        private static readonly object Lock = new object();
        private static SupportController _supportController;

        private SupportController()
        {
        }

        /// <summary>
        /// Double-checked locking creates the single instance once; the inner check stops two
        /// threads that both passed the outer check from each constructing one.
        /// </summary>
        public static SupportController GetInstance()
        {
            if (_supportController != null)
                return _supportController;

            lock (Lock)
            {
                if (_supportController == null)
                    _supportController = new SupportController();
            }

            return _supportController;
        }

        /// <summary>
        /// Attached to each SupportService that Submit creates. Set it beforehand, since += copies
        /// the delegate held at that moment.
        /// </summary>
        public System.Func<bool> OnProxyAuthRequired;

        private void Submit(SupportFormDto args)
        {
            Logger.Info("Submitting support request...");

            NotificationStack.Push(NotificationType.FeedbackSending);

            // Saved before sending, so the contact details persist, and the settings controller's
            // user reader shows them, even if the send fails.
            Registry.App.User.Email = args.Email;
            Registry.App.User.Name = args.Name;
            Registry.App.User.Phone = args.Phone;
            Registry.Save();

            // IsLicensed is true only when the stored license key is neither null nor empty.
            var data = new SupportFormData()
            {
                Email = args.Email,
                Name = args.Name,
                Phone = args.Phone,
                Attachment = args.Attachment,
                Message = args.Message,
                ProductName = RebrandManager.BrandInfo.ProductName,
                VersionString = Utils.GetVersionString(),
                PartnerId = Registry.SDK.PartnerId,
                IsLicensed = Registry.App.License.Key.IsNotNullOrEmpty(),
                LicenseKey = Registry.App.License.Key,
                LicenseStatus = Registry.App.License.Status.ToString(),
                Remaining = Registry.App.License.RemainingDays,
                OperatingSystem = Utils.GetOSVersion(),
                IsRealTimeActivated = Registry.App.Settings.RealtimeProtection,
            };

            Logger.Info("Sending the feedback...");

            var svc = new SupportService(data.ToStringDictionary());
            svc.OnSubmitCompleted += OnSubmitCompleted;
            svc.OnProxyAuthRequired += OnProxyAuthRequired;
            // Submit returns before the send finishes. If Send throws, the exception is logged and
            // the analytics event, which is sent only after Send returns, is skipped.
            Task.Run(() =>
            {
                try
                {
                    svc.Send();
                    analyticsSvc.SendEventAsync("pribetix_support_sent", new
                    {
                        email = args.Email,
                        name = args.Name,
                        phone = args.Phone,
                        attachment = args.Attachment,
                        description = args.Message,
                        licenseKey = Registry.App.License.Key,
                        licenseStatus = Registry.App.License.Status.ToString(),
                        licenseRemainingDays = Registry.App.License.RemainingDays.ToString(),
                        realtimeProtection = Registry.App.Settings.RealtimeProtection.ToString(),
                        cloudScanner = Registry.App.Settings.CloudScanner.ToString(),
                        webProtection = Registry.App.Settings.WebProtection.ToString(),
                        autoUpload = Registry.App.Settings.AutoUpload.ToString(),
                        operationSystem = Utils.GetOSVersion(),
                    });
                }
                catch (System.Exception ex)
                {
                    Logger.Error(ex, "An error occurred while sending feedback.");
                }
            });
        }

        /// <summary>
        /// Replaces the sending notification with the sent one; the bool argument does not change
        /// which notification is shown.
        /// </summary>
        public void OnSubmitCompleted(object sender, bool arg)
        {
            Logger.Info("Support request submit completed...");
            NotificationStack.Pop(NotificationType.FeedbackSending);
            NotificationStack.Push(NotificationType.FeedbackSent);
        }

        public override SciterValue OnEvent(string route, SciterValue[] args)
        {
            // Split with a count of 2 keeps only the text before the first dot as the command. Any
            // other command, or a form that fails to parse, is ignored and Null is returned.
            // "Submit" needs args[0] to exist.
            var command = route.Split('.', 2).FirstOrDefault();

            switch (command)
            {
                case "Submit":
                    if (args[0].TryParseToObject<SupportFormDto>(out var support))
                        Submit(support);
                    break;
            }

            return SciterValue.Null;
        }
    }
}
