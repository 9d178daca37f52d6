/*
 * Turns a notification type into a ready-to-show message. Handle picks the text, severity, format
 * arguments and whether the message goes to the in-app bar, the tray or both. BuildNotification
 * then maps the severity to bar colors and copies everything into a NotificationMessage. Nothing
 * is displayed here, and the class holds no state, so each call builds a new message.
 */
using System.Drawing;
using PRIBETIX.Domain.Config.Registry;
using PRIBETIX.Domain.Enums;
using PRIBETIX.Domain.Notification;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Shared;

namespace PRIBETIX.UI.Services
{
    public static class NotificationCenter
    {
        #region Handler

        /// <summary>
        /// notificationCount is passed through unchanged into the result.
        /// </summary>
        public static NotificationMessage Handle(NotificationType notification, int notificationCount)
        {
            // These defaults apply to any type the switch does not change: empty text, Default
            // severity, bar only, no arguments and no icon.
            string nMsg = string.Empty;
            MessageType messageType = MessageType.Default ;

            string[] arguments = new string[] {};
            Bitmap BarIcon = null;
            
            bool showInBar = true;
            bool showInTray = false;

            switch(notification)
            {
                // Default and FullScanCompleted keep the defaults, so they yield an empty message
                // shown in the bar with no colors set; types without a case behave the same way.
                case NotificationType.Default:
                    break;
                case NotificationType.NoInternet:
                    nMsg = "No Internet Connection";
                    messageType = MessageType.Warning;
                    break;
                case NotificationType.ProxyAuthRequired:
                    nMsg = "Proxy Authentication Required";
                    messageType = MessageType.Warning;
                    break;
                case NotificationType.Connecting:
                    nMsg = "Connecting to Scan Cloud...";
                    messageType = MessageType.License;
                    break;
                case NotificationType.NewVersionFound:
                    nMsg = "There is a new version available!";
                    arguments = new string[] { "AntiMalware" };
                    messageType = MessageType.Info;
                    showInTray = true;
                    break;
                case NotificationType.UpdateFailed:
                    nMsg = "Update Failed";
                    messageType = MessageType.Critical;
                    break;
                case NotificationType.SuccesfullyUpdated:
                    // The {0} placeholder is paired with the single argument below; the version is
                    // read from App.Update at the moment Handle runs.
                    nMsg = "You have successfully updated to version {0}";
                    arguments = new string[] { App.Update.LatestVersion };
                    messageType = MessageType.Info;
                    break;
                case NotificationType.AlreadyRunning:
                    // The product name comes from the active brand, so this text differs for each
                    // rebrand.
                    nMsg =  RebrandManager.BrandInfo.FullProductName + " is still running...";
                    messageType = MessageType.Info;
                    // Types that set showInBar to false appear only as tray notifications.
                    showInBar = false;
                    showInTray = true;
                    break;
                case NotificationType.LicenseAboutToExpired:
                    nMsg = "Your license will expire soon. Click here to extend your license.";
                    messageType = MessageType.Warning;
                    showInTray = true;
                    break;
                case NotificationType.LicenseExpired:
                    nMsg = "Your license has expired. Click here to purchase a license.";
                    messageType = MessageType.Critical;
                    showInTray = true;
                    break;
                case NotificationType.ProtectionStoppedManuallyWarning:
                    nMsg = "Real Time Protection is disabled";
                    messageType = MessageType.Warning;
                    showInBar = false;
                    showInTray = true;
                    break;
                case NotificationType.PotentialThreat:
                    nMsg = "Potentially harmful software detected";
                    messageType = MessageType.Warning;
                    showInBar = false;
                    showInTray = true;
                    break;
                case NotificationType.FullScanCompleted:
                    break;
                case NotificationType.QuickScanCompleted:
                    nMsg = "Scan completed";
                    messageType = MessageType.Info;
                    showInBar = false;
                    showInTray = true;
                    break;
                case NotificationType.RealtimeProtectionEnabled:
                    nMsg = "Protection started";
                    messageType = MessageType.Info;
                    showInBar = false;
                    showInTray = true;
                    break;
                case NotificationType.TrialPeriodExpired:
                    nMsg = "Your trial period has expired. Click here to purchase a license.";
                    messageType = MessageType.Critical;
                    showInTray = true;
                    break;
                case NotificationType.TrialPeriodAboutToExpired:
                    nMsg = "Your trial period will expire soon. Click here to purchase a license.";
                    messageType = MessageType.Warning;
                    showInTray = true;
                    break;
                case NotificationType.SendingFeedback:
                    nMsg = "Please wait while your feedback is being sent...";
                    messageType = MessageType.License;
                    break;
                case NotificationType.FeedbackSuccessfullySubmitted:
                    nMsg = "Thank you for your feedback";
                    messageType = MessageType.Success;
                    break;
                case NotificationType.FreeProductContinueMessage:
                    nMsg = "You are using trial version. Click here to purchase a license.";
                    messageType = MessageType.Info;
                    break;
            }

            // BarIcon is always null here, so even License messages get no bar icon.
            return BuildNotification(nMsg, messageType, notification, notificationCount, showInBar, showInTray, arguments, BarIcon);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Colors depend only on msgType, while notifyType and notifyCount are copied as they are.
        /// Example: QuickScanCompleted arrives as Info and gets a bar background of RGB 32,145,235
        /// with white text, ShownInBar false and ShowInTray true.
        /// </summary>
        private static NotificationMessage BuildNotification(string msg, MessageType msgType, NotificationType notifyType, int notifyCount, bool showInBar, bool showInTray,string[] msgParams =null, Bitmap msgIcon = null)
        {
            NotificationMessage nMsg = new NotificationMessage();

            switch(msgType)
            {
                // Default leaves BarBackColor and BarForeColor at whatever values
                // NotificationMessage starts with.
                case MessageType.Default:
                    {
                        break;
                    }
                case MessageType.Success: //green background
                    {
                        nMsg.BarBackColor = System.Drawing.Color.FromArgb(18, 168, 86);
                        nMsg.BarForeColor = Color.White;
                        break;
                    }
                case MessageType.Info: // blue background
                    {
                        nMsg.BarBackColor = System.Drawing.Color.FromArgb(32, 145, 235);
                        nMsg.BarForeColor = Color.White;
                        break;
                    }
                case MessageType.Warning: //orange background
                    {
                        nMsg.BarBackColor = Constants.UI.ColorPalette.YELLOW;
                        nMsg.BarForeColor = Color.Black;
                        break;
                    }
                case MessageType.Critical: //red background
                    {
                        nMsg.BarBackColor = Constants.UI.ColorPalette.RED;
                        nMsg.BarForeColor = Color.White;
                        break;
                    }
                // License, used by Connecting and SendingFeedback, is the only type that takes
                // msgIcon; it gets a yellow RGB 252,210,9 bar with black text.
                case MessageType.License:
                    {
                        nMsg.BarBackColor = System.Drawing.Color.FromArgb(252, 210, 9);
                        nMsg.BarForeColor = Color.Black;
                        nMsg.BarIcon = msgIcon;
                        break;
                    }
            }

            // msgParams is null only when a caller omits it, because the parameter defaults to
            // null; Handle always passes an array.
            nMsg.Message = msg;
            nMsg.MessageParams = msgParams;
            nMsg.ShownInBar = showInBar;
            nMsg.ShowInTray = showInTray;
            nMsg.MessageType = msgType;
            nMsg.NotificationType = notifyType;
            nMsg.NotificationCount = notifyCount;

            return nMsg;
        }

        #endregion

    }
}
