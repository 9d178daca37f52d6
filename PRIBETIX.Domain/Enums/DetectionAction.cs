/*
 * Quarantine is 0 and therefore the default value, and Delete is 1.
 */
namespace PRIBETIX.Domain.Enums
{
    public enum DetectionAction
    {
        Quarantine,
        Delete
    }
}
