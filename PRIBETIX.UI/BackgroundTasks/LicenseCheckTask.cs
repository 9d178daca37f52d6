/*
 * Runs one licence check on behalf of the system and returns the delay in milliseconds before the
 * next.
 */
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.License;

namespace PRIBETIX.UI.BackgroundTasks;

/// <summary>
/// Checks the licence every License.LicenseCheckInterval milliseconds.
/// </summary>
public class LicenseCheckTask
{
    private readonly LicenseManager _licenseManager;

    public LicenseCheckTask(LicenseManager licenseManager) => _licenseManager = licenseManager;

    public int Run()
    {
        _licenseManager.CheckLicense(actionBy: LicenseActor.System);
        // Without a configured interval, this is 86400000 ms, one day.
        return Registry.App.License.LicenseCheckInterval ?? 86400000;
    }
}
