/*
 * Runs a license check against the cloud license address and reports the outcome both as a return
 * value and through LicenseCheckCompleted. CheckLicense builds the query URL, sends it through the
 * project's WebClient, and on a success status deserializes the body into LicenseInfo before
 * raising the event. The event is raised synchronously on the calling thread before CheckLicense
 * returns. ProxyAuthRequired must be set before the call to take effect on that request.
 */
using static PRIBETIX.Domain.Config.Registry;
using PRIBETIX.Domain.Enums;
using PRIBETIX.Domain.Net;
using PRIBETIX.Domain.Utils;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Logging;
using Newtonsoft.Json;
using System;

namespace PRIBETIX.Domain.License;

public class LicenseManager
{
    /// <summary>
    /// Optional callback attached to each request's WebClient; when null, no handler is attached.
    /// </summary>
    public Func<bool> ProxyAuthRequired;
    public event EventHandler<LicenseCheckResultArgs> LicenseCheckCompleted;

    public bool CheckLicense(string licenseKey = null, LicensePurchaseType purchaseType = LicensePurchaseType.None, LicenseActor actionBy = LicenseActor.None)
    {
        Logger.Info("License check is starting...");
        // The URL is built from the configured license manager address plus the activation key,
        // license type, expiration date, purchase type and acting party.
        var checkUrl = App.Cloud.LicenceManagerURL
                            .BuildCloudQueryUrl()
                            .AddActivationKey(licenseKey)
                            .AddLicenseType()
                            .AddLicenseExpirationDate()
                            .AddPurchaseType(purchaseType)
                            .AddLicenseActionBy(actionBy);

        Logger.Info("License check URL: {0}", checkUrl);

        var response = SendLicenseCheckRequest(checkUrl);

        // A failed status raises the event with IsSucessful false and no LicenseInfo, then returns
        // false.
        if (!response.IsSuccessStatusCode)
        {
            Logger.Error("License check request failed. Url: {0} StatusCode: {1} Response: {2}", checkUrl, response.StatusCode, response.StringResponseAsUTF8);
            OnLicenseCheckCompleted(new LicenseCheckResultArgs { LicenseActor = actionBy, IsSucessful = false });
            return false;
        }

        // A body that fails to parse yields null, yet the check still counts as successful, so
        // handlers must allow LicenseInfo to be null.
        var licenseInfo = Deserialize(response.StringResponseAsUTF8);
        OnLicenseCheckCompleted(new LicenseCheckResultArgs { IsSucessful = true, LicenseActor = actionBy, LicenseInfo = licenseInfo });
        return true;
    }

    private HttpResponse SendLicenseCheckRequest(string checkUrl)
    {
        HttpResponse response;
        // A new client is created per request and disposed afterwards, so the proxy handler
        // attached below does not outlive this call.
        using (var webClient = new WebClient())
        {
            if (ProxyAuthRequired != null)
            {
                webClient.ProxyAuthRequired += ProxyAuthRequired;
            }

            Logger.Debug("Sending license check request...");
            response = webClient.GetData(checkUrl);
            Logger.Debug("License check response received. HttpStatusCode: {0}ResponseAsString: {1}", response.StatusCode, response.StringResponseAsUTF8);
        }

        return response;
    }

    private LicenseInfo Deserialize(string licenseResult)
    {
        try
        {
            return JsonConvert.DeserializeObject<LicenseInfo>(licenseResult);
        }
        catch (Exception ex)
        {
            Logger.Error("Can not deserialize license result. Result: {0}, Error: {1}", licenseResult, ex.TraceDetailedInformation());
            return null;
        }
    }

    /// <summary>
    /// Virtual so a subclass can intercept results; the null-conditional call means nothing happens
    /// when no one has subscribed.
    /// </summary>
    protected virtual void OnLicenseCheckCompleted(LicenseCheckResultArgs args)
    {
        LicenseCheckCompleted?.Invoke(this, args);
    }
}
