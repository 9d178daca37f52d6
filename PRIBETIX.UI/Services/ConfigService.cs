/*
 * Fetches the cloud configuration and stores it in the registry. Pull reads the config URL from
 * the registry, while PullFromStaging uses a given URL and then saves it as the config URL. Both
 * go through ProcessSettingsRequest, which makes a GET request, deserializes the JSON and checks
 * whether the cloud names a different config URL. If it does, it saves that URL and pulls again.
 * Otherwise it copies every setting into the registry, saves once and raises ConfigPulled.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.Encryption;
using PRIBETIX.Domain.Models;
using PRIBETIX.Domain.Net;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Domain.Utils;
using PRIBETIX.Shared;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.UI.Services;

public class ConfigService
{
    /// <summary>
    /// Public, so callers can set it after construction; it is attached to each connection made by
    /// GetSettings and PostSettingsBinary.
    /// </summary>
    public Func<bool> OnProxyAuthRequired;
    /// <summary>
    /// Used only by CreateSettingsBinary, to encrypt the collected client info.
    /// </summary>
    private readonly RC4Utils rc4Utility;

    public event EventHandler ConfigPulled;

    public ConfigService()
    {
        rc4Utility = new RC4Utils();
    }

    public bool Pull(out CloudConfigModel result)
    {
        result = null;

        string settingsURL = URLBuilder.BuildCloudURL(Registry.App.Cloud.ConfigURL);
        return ProcessSettingsRequest(out result, settingsURL);
    }

    public bool PullFromStaging(out CloudConfigModel result, string debugUrl)
    {
        result = null;

        string settingsURL = URLBuilder.BuildCloudURL(debugUrl);

        // Inside the request, the redirect check compares the response against the stored URL, not
        // against debugUrl. Afterwards debugUrl is written as the config URL whether or not the
        // request succeeded.
        bool isProcessSucceded = ProcessSettingsRequest(out result, settingsURL);
        Registry.App.Cloud.ConfigURL = debugUrl;
        Registry.Save();

        return isProcessSucceded;
    }

    private bool ProcessSettingsRequest(out CloudConfigModel result, string settingsURL)
    {
        Logger.Info("Settings URL: {0}", settingsURL);
        result = null;

        CreateSettingsBinary();
        HttpResponse settingResult = GetSettings(settingsURL);

        // On a failed status, result stays null and the registry is left unchanged.
        if (!settingResult.IsSuccessStatusCode)
        {
            Logger.Error("Settings cloud responded with an error code. Saving settings has been cancelled. HttpStatusCode: {0}, Response: {1}",
                          settingResult.StatusCode, settingResult.StringResponseAsUTF8);
            return false;
        }

        result = JsonConvert.DeserializeObject<CloudConfigModel>(settingResult.StringResponseAsUTF8);

        if (result == null)
        {
            Logger.Error("Could not deserialize setting result");
            return false;
        }

        //SettingsURL is different than last url. Probably it has been updated on the cloud side.
        if (Registry.App.Cloud.ConfigURL != result.Cloud.ConfigURL)
        {
            Logger.Warn("Settings Url has changed on cloud side. Fetching new settings using new Url. OldSettingsUrl: {0} NewSettingsUrl: {1}", Registry.App.Cloud.ConfigURL, result.Cloud.ConfigURL);

            // Saving first is what makes the recursive Pull build its URL from the new value. For
            // example, stored A and response B: B is saved and fetched, and if B's response also
            // names B, it is saved normally.
            Registry.App.Cloud.ConfigURL = result.Cloud.ConfigURL;
            Registry.Save();

            return Pull(out result);
        }

        Logger.Debug("Saving new cloud settings to registry... Settings: {0}", settingResult.StringResponseAsUTF8);
        // Settings are saved before the event fires, so handlers read the new registry values.
        SaveConfig(result);
        ConfigPulledEvent();

        return true;
    }

    /// <summary>
    /// Gathers client info through LogCollector from the app and SDK log and report paths and
    /// encrypts it with RC4. Any failure is logged and turned into a null return.
    /// </summary>
    private byte[] CreateSettingsBinary()
    {
        try
        {
            LogCollector logCollector = new LogCollector(RebrandManager.Paths.LocalAppDataPath, RebrandManager.Paths.LogFilePath,
                Constants.Sdk.LOG_FILE_PATH, Constants.Sdk.UPDATE_LOG_FILE_PATH, Constants.Sdk.REPORTS_DIR);
            byte[] settingsData = logCollector.CollectClientInfo();

            byte[] rc4key = System.Text.Encoding.ASCII.GetBytes(GetRc4Ky());
            // The array is passed by ref and encrypted in place. Since RC4 is symmetric, the same
            // call with the same key decrypts.
            rc4Utility.EncryptOrDecryptRC4(ref settingsData, rc4key);

            return settingsData;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Cannot create settings binary");
        }

        return null;
    }

    /// <summary>
    /// Posts the binary as a single form field named "data", with no text fields.
    /// </summary>
    private HttpResponse PostSettingsBinary(string address, byte[] clientSettingsBinary)
    {
        using WebClient connection = ConnectionChecker.Connect();
        if (OnProxyAuthRequired != null) connection.ProxyAuthRequired += OnProxyAuthRequired;

        Logger.Debug("Sending requst to settings cloud...");

        HttpResponse response = connection.PostForm(address, new Dictionary<string, string>(), new Dictionary<string, byte[]>()
            { { "data", clientSettingsBinary } });

        Logger.Debug("Response received from settings cloud. HttpStatusCode: {0} Response: {1}", response.StatusCode, response.StringResponseAsUTF8);

        return response;
    }

    private HttpResponse GetSettings(string address)
    {
        using WebClient connection = ConnectionChecker.Connect();
        if (OnProxyAuthRequired != null) connection.ProxyAuthRequired += OnProxyAuthRequired;

        Logger.Debug("Sending request to settings cloud...");

        HttpResponse response = connection.GetData(address);

        Logger.Debug("Response received from settings cloud. HttpStatusCode: {0} Response: {1}", response.StatusCode, response.StringResponseAsUTF8);

        return response;
    }

    /// <summary>
    /// Copies the cloud, license and update sections field by field and then calls Registry.Save
    /// once at the end.
    /// </summary>
    private void SaveConfig(CloudConfigModel configResult)
    {
        Registry.App.Cloud.FrontEndBaseURL = configResult.Cloud.FrontEndBaseURL;
        Registry.App.Cloud.FileUploadURL = configResult.Cloud.FileUploadURL;
        Registry.App.Cloud.FalsePositiveBaseURL = configResult.Cloud.FalsePositiveBaseURL;
        Registry.App.Cloud.LicenceManagerURL = configResult.Cloud.LicenceManagerURL;
        Registry.App.Cloud.MaxHashRequestPerConsumer = configResult.Cloud.MaxHashRequestPerConsumer;
        Registry.App.Cloud.MaxFileSizeLimit = configResult.Cloud.MaxFileSizeLimit;
        Registry.App.Cloud.MaxConcurrentUpload = configResult.Cloud.MaxConcurrentUpload;
        Registry.App.Cloud.GenericStatsURL = configResult.Cloud.GenericStatsURL;
        Registry.App.Cloud.IsAllowedErrorReport = configResult.Cloud.IsAllowedErrorReport;
        Registry.App.Cloud.ErrorReportURL = configResult.Cloud.ErrorReportURL;
        Registry.App.Cloud.ConfigPullInterval = configResult.Cloud.ConfigPullInterval;
        Registry.App.Cloud.ConnectionCheckURL = configResult.Cloud.ConnectionCheckURL;
        Registry.App.Cloud.DefaultTrialPeriod = configResult.Cloud.DefaultTrialPeriod;
        Registry.App.Cloud.SupportURL = configResult.Cloud.SupportURL;
        Registry.App.Cloud.UpdateServerBaseUrl = configResult.Cloud.UpdateServerBaseURL;

        Registry.App.License.LicenseCheckInterval = configResult.License.LicenseCheckInterval;
        Registry.App.License.LicenseCheckIntervalOnBuy = configResult.License.LicenseCheckIntervalOnBuy;
        Registry.App.License.LicenseRemainingIntervals = configResult.License.LicenseRemainingIntervals;

        Registry.App.Update.IsForced = configResult.Update.IsForced;
        Registry.App.Update.LatestVersion = configResult.Update.LatestVersion;
        Registry.App.Update.SetupURL = configResult.Update.SetupURL;
        Registry.App.Update.SetupMD5 = configResult.Update.SetupMD5;
        Registry.App.Update.Params = configResult.Update.Params;

        // A false DebugMode leaves the stored flag untouched, so this method can turn debug mode
        // on but never off.
        if (configResult.Cloud.DebugMode)
        {
            Registry.App.DebugMode = true;
        }

        Registry.Save();
        Logger.Info("Configurations have been updated");
    }

    /// <summary>
    /// Produces the key text by applying CaesarUtils.Caesar with a shift of -24 to a fixed string;
    /// the caller ASCII-encodes the result.
    /// </summary>
    private static string GetRc4Ky()
    {
        return CaesarUtils.Caesar("]J\\LHNOZEPPPQEL]PQEZO^ZE\\L[[PJMI^HZI", -24);
    }

    /// <summary>
    /// Virtual, so subclasses can change how the event is raised; args defaults to null and is
    /// passed on as is.
    /// </summary>
    public virtual void ConfigPulledEvent(EventArgs args = null)
    {
        ConfigPulled?.Invoke(this, args);
    }
}
