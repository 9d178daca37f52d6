/*
 * Plain data for one notification: bar colours and icon, message text with parameters, whether it
 * shows in the bar or tray, its types and a count.
 */
using PRIBETIX.Domain.Enums;
using System.Drawing;

namespace PRIBETIX.Domain.Notification
{
    public class NotificationMessage
    {
        public Color BarBackColor { get; set; }
        public Color BarForeColor { get; set; }
        public Bitmap BarIcon { get; set; }
        public string Message { get; set; }
        public string[] MessageParams { get; set; }
        public bool ShownInBar { get; set; }
        public bool ShowInTray { get; set; }
        public MessageType MessageType { get; set; }
        public NotificationType NotificationType { get; set; }
        public int NotificationCount { get; set; }
    }
}
