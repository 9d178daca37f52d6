/*
 * Relays notification push and pop calls to subscribers through a static event. No list of
 * notifications is kept here, so any stack state lives in the handlers. Init subscribes a handler,
 * and each call adds another subscription.
 */
using PRIBETIX.Shared.Logging;
namespace PRIBETIX.Domain.Notification
{

    public class NotificationStack
    {
        public static event EventHandler<NotificationStackChangedArgs>? NotificationListChanged;

        public static void Init(EventHandler<NotificationStackChangedArgs> notificationListChangedEventHandler)
        {
            if (notificationListChangedEventHandler == null)
            {
                Logger.Warn("NotificationListChangedEventHandler cannot be null");
                return;
            }

            NotificationListChanged += notificationListChangedEventHandler;
            Logger.Info("Notifier has been initialized.");
        }

        public static void Push(NotificationType notification)
        {
            OnNotificationStackChanged(notification, NotificationStackChangedArgs.CreateForPush(notification));
        }

        public static void Pop(NotificationType notification)
        {
            OnNotificationStackChanged(notification, NotificationStackChangedArgs.CreateForPop(notification));
        }

        /// <summary>
        /// Push and Pop pass the notification value itself as the sender, so handlers can read it
        /// from the sender or from the args.
        /// </summary>
        private static void OnNotificationStackChanged(object sender, NotificationStackChangedArgs e)
        {
            NotificationListChanged?.Invoke(sender, e);
        }
    }
}
