/*
 * Protected is 0 and therefore the default value, and ActionRequired is 2.
 */
namespace PRIBETIX.Domain.Enums
{
    public enum ProtectionState
    {
        Protected,
        ScanRequired,
        ActionRequired
    }
}
