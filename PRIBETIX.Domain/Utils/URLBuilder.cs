using PRIBETIX.Domain.Enums;
using PRIBETIX.Domain.License;
using PRIBETIX.Shared.Exceptions;
using PRIBETIX.Domain.Config;

namespace PRIBETIX.Domain.Utils;

/// <summary>
/// Builds the query strings of the cloud's URLs; each method returns the URL with its parameter added.
/// </summary>
public static class URLBuilder
{
    /// <summary>
    /// Adds the client's identity: its id (where the engine has made one), partner and product.
    /// </summary>
    public static string BuildCloudQueryUrl(this string url)
    {
        string cuid = null;
        try
        {
            cuid = Registry.SDK.CUID;
        }
        catch (MissingCUIDException)
        {
        }

        return url.AddQueryParam("cuid", cuid)
                  .AddQueryParam("pid", Registry.SDK.PartnerId.ToString())
                  .AddQueryParam("prid", Registry.SDK.ProductId.ToString());
    }

    public static string BuildCloudURL(this string url) => url.BuildCloudQueryUrl().AddVersionString();

    /// <summary>
    /// Also names the attachments that the request carries.
    /// </summary>
    public static string BuildCloudURL(this string url, Dictionary<string, byte[]> attachments) =>
        url.BuildCloudURL().AddQueryParam("files", string.Join(",", attachments.Keys));

    public static string BuildCloudTelemetryProviderURL(this string url) => url.BuildCloudQueryUrl();

    public static string AddQueryParam(this string url, string key, string value) =>
        $"{url}{(url.Contains('?') ? "&" : "?")}{Uri.EscapeDataString(key)}={Uri.EscapeDataString(value ?? string.Empty)}";

    public static string AddOS(this string url) => url.AddQueryParam("os", PRIBETIX.Shared.Helpers.Utils.GetOSVersion());

    public static string AddIsBeta(this string url) => url.AddQueryParam("beta", Registry.SDK.IsBeta.ToString());

    public static string AddVersionString(this string url) => url.AddQueryParam("v", PRIBETIX.Shared.Helpers.Utils.GetVersionString());

    public static string AddIsLicensed(this string url) => url.AddQueryParam("licensed", (!Registry.App.License.IsTrial).ToString());

    /// <summary>
    /// Without a key, the stored licence key.
    /// </summary>
    public static string AddLicense(this string url, string key = null) => url.AddQueryParam("key", key ?? Registry.App.License.Key);

    public static string AddLicenseStatus(this string url) => url.AddQueryParam("status", ((int)Registry.App.License.Status).ToString());

    public static string AddLicenseRemaining(this string url) => url.AddQueryParam("remaining", Registry.App.License.RemainingDays.ToString());

    /// <summary>
    /// Without a key, the stored licence key is checked.
    /// </summary>
    public static string AddActivationKey(this string url, string key) => url.AddLicense(key);

    public static string AddLicenseType(this string url) => url.AddQueryParam("type", ((int)Registry.App.License.Type).ToString());

    public static string AddLicenseExpirationDate(this string url) => url.AddQueryParam("exp", Registry.App.License.ExpirationDateTicks?.ToString());

    public static string AddPurchaseType(this string url, LicensePurchaseType purchaseType) => url.AddQueryParam("purchase", ((int)purchaseType).ToString());

    public static string AddLicenseActionBy(this string url, LicenseActor actor) => url.AddQueryParam("by", ((int)actor).ToString());
}
