/*
 * Carries license fields as display strings, including remaining days and dates, where LicenseInfo
 * keeps typed values.
 */
using System;

namespace PRIBETIX.Domain.Dto;

public class LicenseInfoDto
{
    public string Key { get; set; }
    public string Type { get; set; }
    public string Plan { get; set; }
    public string Status { get; set; }
    public string RemainingDays { get; set; }
    public string ActivationDate { get; set; }
    public string ExpirationDate { get; set; }
}
