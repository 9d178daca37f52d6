/*
 * Maps the license server's JSON reply, which uses short keys such as lkey and ls, onto typed
 * license fields for Newtonsoft.Json deserialization.
 */
using PRIBETIX.Shared.Extensions;
using Newtonsoft.Json;
using System;

namespace PRIBETIX.Domain.License;

public class LicenseInfo
{
    [JsonProperty("lkey")]
    public string Key { get; set; }

    [JsonProperty("ls")]
    public LicenseStatus Status { get; set; }
      
    [JsonProperty("lrd")]
    public int RemainingDays { get; set; }

    [JsonProperty("nurl")]
    public string NotificationUrl { get; set; }

    [JsonProperty("lt")]
    public LicenseType Type { get; set; }

    [JsonProperty("lp")]
    public int Period { get; set; }

    [JsonProperty("lmp")]
    public int MaxPC { get; set; }

    [JsonProperty("llt")]
    public bool IsLifetime { get; set; }

    [JsonProperty("sp")]
    public string SubscriptionPlan { get; set; }

    /// <summary>
    /// Nullable, so a missing or null value leaves it null instead of DateTime.MinValue.
    /// </summary>
    [JsonProperty("lad")]
    public DateTime? ActivationDate { get; set; }

    [JsonProperty("led")]
    public DateTime? ExpirationDate { get; set; }

    [JsonProperty("ledt")]
    public long ExpirationDateTicks { get; set; }

    /// <summary>
    /// Renders every field on its own indented CRLF line after a leading line break, for log
    /// output; NotificationUrl appears under the label NotifyUrl and null dates print as empty
    /// text.
    /// </summary>
    public override string ToString()
    {
        return
            $"\r\n" +
            $"  Key: {Key}\r\n" +
            $"  Status: {Status}\r\n" +
            $"  RemainingDays: {RemainingDays}\r\n" +
            $"  NotifyUrl: {NotificationUrl}\r\n" +
            $"  Type: {Type}\r\n" +
            $"  Period: {Period}\r\n" +
            $"  MaxPC: {MaxPC}\r\n" +
            $"  IsLifetime: {IsLifetime}\r\n" +
            $"  SubscriptionPlan: {SubscriptionPlan}\r\n" +
            $"  ActivationDate: {ActivationDate}\r\n" +
            $"  ExpirationDate: {ExpirationDate}\r\n" +
            $"  ExpirationDateTicks: {ExpirationDateTicks}";
    }
}
