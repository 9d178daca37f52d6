/*
 * Checks the rules behind the config pull, the update check, the licence check and the report
 * submissions, inside the test process. Each service is pointed at paths under the shared Cloud
 * fixture's Url. xUnit builds a new instance for each test, so the constructor re-initialises
 * Registry and stores the fixture's stats and ping URLs before every test. Each test then writes
 * its own URLs and calls Registry.Save before creating the service it checks. It asserts both the
 * service's answer and what Registry holds afterwards.
 */
using Newtonsoft.Json.Linq;
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.Enums;
using PRIBETIX.Domain.License;
using PRIBETIX.Domain.Update;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.Controller;
using PRIBETIX.UI.Services;

namespace PRIBETIX.Tests;

/// <summary>
/// The rules that the cloud jobs rest on, run in the test's process against the cloud stand-in.
/// </summary>
public class CloudRuleTests : IClassFixture<Cloud>
{
    private readonly Cloud _cloud;

    public CloudRuleTests(Cloud cloud)
    {
        _cloud = cloud;
        // Registry is re-initialised for every test, so the URLs are saved before any service
        // reads them.
        Registry.Init();
        Registry.App.Cloud.GenericStatsURL = cloud.Url + "/stats";
        Registry.App.Cloud.ConnectionCheckURL = cloud.Url + "/ping";
        Registry.Save();
    }

    /// <summary>
    /// A licence manager whose own event the test raises with the answers the licence server never gives here.
    /// </summary>
    private sealed class AnsweringLicenseManager : LicenseManager
    {
        /// <summary>
        /// Raises LicenseCheckCompleted through the base class's OnLicenseCheckCompleted with
        /// IsSucessful set. This lets a test deliver a null LicenseInfo or a chosen Status that the
        /// fixture's /license URL does not return.
        /// </summary>
        public void Answer(LicenseInfo info, LicenseActor actor) => OnLicenseCheckCompleted(new LicenseCheckResultArgs { IsSucessful = true, LicenseActor = actor, LicenseInfo = info });
    }

    [Fact]
    public void TheConfigIsPulledAgainFromItsNewUrlAndARefusalSavesNothing()
    {
        // The /license path is not a config, so Pull must return false and leave the
        // FalsePositiveBaseURL saved just before untouched: a refused pull writes nothing to
        // Registry.
        Registry.App.Cloud.ConfigURL = _cloud.Url + "/license";
        Registry.App.Cloud.FalsePositiveBaseURL = "http://fp.example/";
        Registry.Save();
        Assert.False(new ConfigService().Pull(out _));
        Assert.Equal("http://fp.example/", Registry.App.Cloud.FalsePositiveBaseURL);

        // The query string makes the stored URL differ from the one the pulled config carries, so
        // the assertions show that Pull writes the config's own ConfigURL and its /fp base URL
        // back to Registry.
        Registry.App.Cloud.ConfigURL = _cloud.Url + "/config?moved";
        Registry.Save();
        Assert.True(new ConfigService().Pull(out var config));
        Assert.Equal(_cloud.Url + "/config", Registry.App.Cloud.ConfigURL);
        Assert.Equal(_cloud.Url + "/fp", Registry.App.Cloud.FalsePositiveBaseURL);
        Assert.Equal("1.9.53", config.Update.LatestVersion);
    }

    [Fact]
    public void TheUpdateCheckDownloadsAndVerifiesTheSetupByItsMd5()
    {
        // The setup left by an earlier run is removed so the check has to download it again.
        var data = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "data")).FullName;
        var setup = Path.Combine(data, "PRIBETIX_Setup_v1.9.53.exe");
        File.Delete(setup);
        // Reads the Update object under the fixture config's "u" key, so the checks below use the
        // same values the config serves.
        var served = JObject.Parse(new HttpClient().GetStringAsync(_cloud.Url + "/config").Result)["u"]!.ToObject<PRIBETIX.Domain.Models.Update>()!;
        var manager = new UpdateManager();
        var results = new List<UpdateCheckedArgs>();
        manager.UpdateChecked += (_, args) => results.Add(args);

        // The first check, for version 1.9.52, ends with UpdateNotAvailable. The served one ends
        // with UpdateAvailable and writes UpdateConfig.json to the data folder.
        manager.CheckUpdate(new PRIBETIX.Domain.Models.Update { LatestVersion = "1.9.52" });
        manager.CheckUpdate(served);
        Assert.True(File.Exists(Path.Combine(data, "UpdateConfig.json")));

        // A changed SetupMD5 must turn the check into UpdateCheckFailed with IsVerificationError,
        // and UpdateConfig.json from the previous check must be gone.
        served.SetupMD5 = new string('0', 32);
        manager.CheckUpdate(served);
        Assert.False(File.Exists(Path.Combine(data, "UpdateConfig.json")));
        // With the setup deleted, the next check downloads it afresh, so verification fails on a
        // new download as well as on the file already there.
        File.Delete(setup);
        manager.CheckUpdate(served);
        Assert.False(File.Exists(Path.Combine(data, "UpdateConfig.json")));

        // Four checks give four events, in call order.
        Assert.Equal(new[] { UpdateStatus.UpdateNotAvailable, UpdateStatus.UpdateAvailable, UpdateStatus.UpdateCheckFailed, UpdateStatus.UpdateCheckFailed }, results.Select(r => r.Status));
        Assert.True(results[2].IsVerificationError && results[3].IsVerificationError);
        // The setup and UpdateConfig.json share the output folder with the update exit-code test,
        // so both are removed.
        File.Delete(setup);
        File.Delete(Path.Combine(data, "UpdateConfig.json"));
    }

    [Fact]
    public void ARefusedOrRejectedLicenceCheckStoresNoLicenceAndOnlyTheUsersActivationShowsTheError()
    {
        Registry.App.Cloud.LicenceManagerURL = _cloud.Url + "/license";
        Registry.App.License.Key = "OLD-KEY";
        Registry.Save();
        // Each script call is recorded as its Action and its comma-joined Args, so the test can
        // count the error boxes that reach the page.
        var controller = LicenseController.GetInstance(null);
        var calls = new List<string>();
        controller.OnScriptCall += (_, call) => calls.Add(call.Action + " " + string.Join(",", call.Args.Select(a => a.ToString())));
        var manager = new AnsweringLicenseManager();
        manager.LicenseCheckCompleted += controller.OnLicenseCheckCompleted;

        // A failed check started by the system shows nothing. The same failure for a user's
        // activation shows exactly one call, the activation error caption.
        manager.CheckLicense(actionBy: LicenseActor.System);
        Assert.Empty(calls);
        manager.CheckLicense("NEW-KEY", LicensePurchaseType.Buy, LicenseActor.User);
        Assert.Contains("\"Caption\":\"License Activation Error\"", Assert.Single(calls));

        // A null LicenseInfo and a NotFound status add no call. A CountryRestriction with a
        // NotificationUrl adds a second call with the restricted caption.
        manager.Answer(null, LicenseActor.User);
        manager.Answer(new LicenseInfo { Key = "NEW-KEY", Status = LicenseStatus.NotFound }, LicenseActor.User);
        Assert.Single(calls);
        manager.Answer(new LicenseInfo { Key = "NEW-KEY", Status = LicenseStatus.CountryRestriction, NotificationUrl = "http://notify.example" }, LicenseActor.User);
        Assert.Contains("\"Caption\":\"License Restricted\"", calls[1]);
        // None of these answers stored a licence: the key is still the old one and the status is
        // not Activated.
        Assert.Equal("OLD-KEY", Registry.App.License.Key);
        Assert.NotEqual(LicenseStatus.Activated, Registry.App.License.Status);
    }

    [Fact]
    public void TheReportServicesFailOnAnAnswerOtherThan200()
    {
        // All three report URLs point at /license, whose answer is not 200, so each submission
        // must report failure.
        Registry.App.Cloud.ErrorReportURL = Registry.App.Cloud.FalsePositiveBaseURL = Registry.App.Cloud.SupportURL = _cloud.Url + "/license";
        Registry.Save();
        // Every Include flag is off, so only the FatalErrorArgs feed the report.
        var form = new ErrorReportFormData { FatalErrorArgs = new FatalErrorArgs("failed", new Exception("e")), IncludeUILogs = false, IncludeSDKLogs = false, IncludeClientInfo = false, IncludeScanReports = false, IncludeRegistryFiles = false, IncludeSetupLogs = false };
        Assert.False(new ErrorReporter(null, form, null).Submit());
        Assert.False(new FpReportService(null, [new FalsePositiveObject { ObjectPath = "/x" }]).Submit());

        // SupportService reports through OnSubmitCompleted. Assert.False fails on null, so Send
        // must have raised the event with false before it returns.
        bool? sent = null;
        var support = new SupportService(new Dictionary<string, string> { ["afn"] = "" });
        support.OnSubmitCompleted += (_, ok) => sent = ok;
        support.Send();
        Assert.False(sent);
    }
}
