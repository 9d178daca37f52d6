/*
 * Event data for a finished license check: success flag, who triggered it, and the parsed license.
 */
using System;

namespace PRIBETIX.Domain.License;

public class LicenseCheckResultArgs : EventArgs
{
    public bool IsSucessful { get; set; }
    public LicenseActor LicenseActor { get; set; }
    public LicenseInfo LicenseInfo { get; set; }
}
