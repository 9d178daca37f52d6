/*
 * None is -1, so default(LicenseActor) is System, at 0, not None.
 */
namespace PRIBETIX.Domain.License
{
    public enum LicenseActor
    {
        None = -1,
        System = 0,
        User = 1
    }
}
