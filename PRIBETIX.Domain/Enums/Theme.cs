/*
 * Light is 0 and therefore the default value, and System is 2.
 */
namespace PRIBETIX.Domain.Enums
{
    public enum Theme
    {
        Light,
        Dark,
        System
    }
}
