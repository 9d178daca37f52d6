/*
 * Values are set explicitly from 0 to 2, and None is the default.
 */
namespace PRIBETIX.Domain.License
{
    public enum LicenseNotificationType
    {
        None = 0,
        Expired = 1,
        Remaining = 2
    }
}
