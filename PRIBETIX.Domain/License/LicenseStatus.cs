/*
 * Every value is set explicitly, from Unknown at 0 to MissingOrCorruptedCUID at 9, so reordering
 * members leaves their numbers unchanged.
 */
namespace PRIBETIX.Domain.License
{
    public enum LicenseStatus
    {
        Unknown = 0,
        NotFound = 1,
        Activated = 2,
        Expired = 3,
        Suspended = 4,
        InvalidProduct = 5,
        CapacityFull = 6,
        DiscontinuedProduct = 7,
        CountryRestriction = 8,
        MissingOrCorruptedCUID = 9
    }
}
