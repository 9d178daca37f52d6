/*
 * Unknown is 0 and therefore the default value, and Trial is 4.
 */
namespace PRIBETIX.Domain.License
{
    public enum LicenseType
    {
        Unknown,
        Regular,
        Subscription,
        Recurring,
        Trial
    }
}
