/*
 * UpdateAvailable is 0 and therefore the default value, and UpdateCheckFailed is 2.
 */
namespace PRIBETIX.Domain.Update
{
    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        UpdateCheckFailed
    }
}
