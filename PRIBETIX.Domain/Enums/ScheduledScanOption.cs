/*
 * Disabled is 0 and therefore the default value, and Monthly is 4.
 */
namespace PRIBETIX.Domain.Enums
{
    public enum ScheduledScanOption
    {
        Disabled,
        OnStartup,
        Daily,
        Weekly,
        Monthly
    }
}
