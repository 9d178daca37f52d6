/*
 * None is 0 and therefore the default value, Buy is 1 and Renew 2.
 */
namespace PRIBETIX.Domain.Enums
{
    public enum LicensePurchaseType
    {
        None,
        Buy,
        Renew
    }
}
