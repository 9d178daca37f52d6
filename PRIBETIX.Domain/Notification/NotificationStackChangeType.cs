/*
 * Push is 0 and therefore the default value, and Pop is 1.
 */
namespace PRIBETIX.Domain.Notification
{
    public enum NotificationStackChangeType
    {
        Push,
        Pop
    }
}
