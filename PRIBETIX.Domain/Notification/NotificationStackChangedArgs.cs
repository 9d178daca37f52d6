/*
 * Event data telling handlers whether a notification was pushed or popped, and which one it was.
 * The private init setters mean instances come only from the two factories, so ChangeType always
 * matches the factory that built the instance.
 */
namespace PRIBETIX.Domain.Notification
{
    public class NotificationStackChangedArgs : EventArgs
    {
        public NotificationStackChangeType ChangeType { get; private init; }
        public NotificationType Notification { get; private init; }

        public static NotificationStackChangedArgs CreateForPush(NotificationType addedItem)
        {
            return new NotificationStackChangedArgs
            {
                ChangeType = NotificationStackChangeType.Push,
                Notification = addedItem,
            };
        }

        public static NotificationStackChangedArgs CreateForPop(NotificationType removedItem)
        {
            return new NotificationStackChangedArgs
            {
                ChangeType = NotificationStackChangeType.Pop,
                Notification = removedItem,
            };
        }
    }
}
