/*
 * Values run 0 to 2, and Unknown, at 0, is also default(CloudDataType).
 */
namespace PRIBETIX.Domain.Enums
{
    public enum CloudDataType
    {
        Unknown,
        Feedback,
        ErrorReport
    }
}
