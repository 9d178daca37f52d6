/*
 * Unknown is set to -1, so Success is 0 and is default(MessageType), not Unknown.
 */
namespace PRIBETIX.Domain.Enums
{
    public enum MessageType
    {
        Unknown = -1,
        Success,
        Information,
        Warning,
        Error,
        Custom
    }
}
