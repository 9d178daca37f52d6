/*
 * End-to-end tests that start the program in a sandbox against a cloud fixture shared by the
 * class, drive it through page calls and command-line switches, and check the requests the cloud
 * records, the sandbox's files and settings, and the lines the program prints. Most tests first
 * wait for the first config pull's update check so that the cloud settings are in place. Request
 * counts taken before an action let each test look only at the requests it caused.
 */
namespace PRIBETIX.Tests;

/// <summary>
/// The starts, page calls and background work that reach the cloud, the error and false-positive
/// reports and the analytics events, each from its start against the cloud stand-in.
/// </summary>
public class CloudJobTests : IClassFixture<Cloud>
{
    private readonly Cloud _cloud;

    public CloudJobTests(Cloud cloud) => _cloud = cloud;

    /// <summary>
    /// The main window once the first config pull has checked the update.
    /// </summary>
    private static ProgramSession Pulled(Sandbox sandbox, string arguments = "")
    {
        // Error windows are closed first so they do not block the session before the update check
        // line appears.
        var program = new ProgramSession(sandbox, arguments).CloseErrorWindows();
        program.WaitFor(line => line.StartsWith("App.onAppUpdateChecked"));
        return program;
    }

    /// <summary>
    /// Reads the file at once, without waiting, from the sandbox's local application data folder.
    /// </summary>
    private static string Log(Sandbox sandbox, string path) => File.ReadAllText(Path.Combine(sandbox.LocalAppData, path));

    /// <summary>
    /// The file's text once it holds the text; fails after the timeout.
    /// </summary>
    private static string WaitForText(Sandbox sandbox, string path, string text, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!(sandbox.Read(".local/share/" + path) ?? "").Contains(text) && DateTime.UtcNow < deadline) Thread.Sleep(100);
        // On timeout this still returns whatever the file holds, possibly null, so the caller's
        // assertion reports the miss.
        return sandbox.Read(".local/share/" + path);
    }

    [Fact]
    public void TheConfigPullSavesTheSettingsAndFetchesTheVerifiedSetupWhichUpdateAppRuns()
    {
        using var sandbox = _cloud.Seeded();
        using var program = new ProgramSession(sandbox).CloseErrorWindows();

        // The first pull's update check must report a forced update to 1.9.53.
        Assert.Contains("\"Status\":0,\"LatestVersionInfo\":{\"fUp\":true,\"lVer\":\"1.9.53\"", program.WaitFor(line => line.StartsWith("App.onAppUpdateChecked")));
        // Cloud settings are stored with a type prefix; "sz:" marks a string value.
        Assert.Equal($"sz:{_cloud.Url}/license", sandbox.Settings("Cloud", "lmu"));
        Assert.True(File.Exists(Path.Combine(ProgramSession.Base, "data", "PRIBETIX_Setup_v1.9.53.exe")));
        // More than two pieces means at least two wsdk_set_settings calls; two calls split the log
        // into three pieces.
        Assert.True(Log(sandbox, "WSDK/Logs/w.log").Split("wsdk_set_settings").Length > 2);

        program.Call("Settings.CheckAppUpdate");
        program.WaitFor(line => line.StartsWith("App.onAppUpdateChecked"));
        program.Call("Settings.UpdateApp");
        // UpdateApp runs the downloaded setup silently, and the cloud logs each run with its
        // switches.
        Assert.Contains("/VERYSILENT /SUPPRESSMSGBOXES /UPDATED=1", _cloud.Lines("setup-runs.log"));
        Assert.Equal(0, program.Exit());
    }

    [Fact]
    public void TheScheduledUpdateRunsTheForcedSetupInTheUsersSession()
    {
        using var sandbox = _cloud.Seeded();
        // A first session downloads the setup, and the run count afterwards is the baseline.
        using (var first = Pulled(sandbox)) first.Exit();
        var runs = _cloud.Lines("setup-runs.log").Length;

        using var update = new ProgramSession(sandbox, "/UPDATE");
        Assert.Equal(0, update.Exit());
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (_cloud.Lines("setup-runs.log").Length == runs && DateTime.UtcNow < deadline) Thread.Sleep(100);
        Assert.Equal(runs + 1, _cloud.Lines("setup-runs.log").Length);
    }

    [Fact]
    public void TheLicenceServerRefusesTheCheckAfterWhichTheConnectionIsChecked()
    {
        using var sandbox = _cloud.Seeded();
        using var program = Pulled(sandbox);

        // The session stays open until the licence check has finished and logged its outcome.
        var log = WaitForText(sandbox, "Watchdog Anti-Virus/app.log", "License check completed.");
        program.Exit();
        Assert.Contains($"License check request failed. Url: {_cloud.Url}/license?", log);
        Assert.Contains("StatusCode: Forbidden", log);
        Assert.Contains("Internet connectivity to Watchdog has been checked successfully.", log);
    }

    [Fact]
    public void ActivationIsRefusedTheViewComesFromSettingsAndBuyNowOpensTheStore()
    {
        using var sandbox = _cloud.Seeded();
        using var program = Pulled(sandbox);
        // Only POSTs to /stats are counted, so the BuyNow event is checked against this baseline.
        var events = _cloud.Requests("/stats", "\"method\":\"POST\"").Length;

        program.Call("License.Activate", "[\"KEY-1\"]");
        Assert.Contains("\"Caption\":\"License Activation Error\"", program.WaitFor(line => line.StartsWith("App.onPopupMessageBox")));
        Assert.Contains("key=KEY-1", WaitForText(sandbox, "Watchdog Anti-Virus/app.log", "key=KEY-1"));
        Assert.Contains("\"Status\":\"Unknown\"", program.Call("License.Get"));
        program.Call("License.BuyNow");
        Assert.Contains("purchase=1", WaitForText(sandbox, "opened-urls.log", "purchase=1"));
        // Waits until at least one stats POST arrives beyond the baseline.
        Assert.True(_cloud.WaitFor("/stats", events + 1, "\"method\":\"POST\"").Length > events);
        program.Exit();
    }

    [Fact]
    public void TheSupportFormReachesTheSupportCloudWithItsAttachmentAndLogs()
    {
        using var sandbox = _cloud.Seeded();
        using var program = Pulled(sandbox);
        // A plain attachment is sent first, then one with the same name as a collected log.
        var attachment = sandbox.Write("note.txt", "what happened");
        // An attachment named like a collected log.
        var log = sandbox.Write("app.log", "what the log said");

        foreach (var file in new[] { attachment, log })
        {
            program.Call("Support.Submit", $"[{{\"Email\":\"ann@mail.example\",\"Name\":\"Ann\",\"Phone\":\"1\",\"Attachment\":\"{file}\",\"Message\":\"help\"}}]");
            // Each submission must be sent before the next starts, so the two requests arrive in
            // order.
            program.WaitFor(line => line == "App.onNotificationPush [\"FeedbackSending\"]");
            program.WaitFor(line => line == "App.onNotificationPush [\"FeedbackSent\"]");
        }
        program.Exit();

        // The second-to-last request is the first submission, which holds both the gzipped
        // attachment and the collected app.log.
        var request = _cloud.Requests("/support")[^2];
        Assert.Contains("\"name\":\"note.txt.gz\"", request);
        Assert.Contains("\"name\":\"app.log.gz\"", request);
        // With the attachment named app.log, the last request must still hold an app.log.gz entry.
        Assert.Contains("\"name\":\"app.log.gz\"", _cloud.Requests("/support").Last());
        // The email from the form is kept in the user settings.
        Assert.Equal("sz:ann@mail.example", sandbox.Settings("User", "Email"));
    }

    [Fact]
    public void AFatalErrorReachesTheErrorCloudWhenThePageReportsIt()
    {
        using var sandbox = _cloud.Seeded();
        using var program = Pulled(sandbox);
        var reports = _cloud.Requests("/error").Length;

        // Sends a raw line instead of a page call to trigger the fatal error.
        program.Send("Debug.Crash []");
        var fatal = program.WaitFor(line => line.StartsWith("App.onFatalError "));
        // The fatal error's payload, the text after the prefix, is passed back as the page's own
        // report.
        program.Call("Host.ReportError", fatal["App.onFatalError ".Length..]);
        program.Call("Host.ReportError", "[{\"CustomMessage\":\"The page failed.\"}]");
        program.Exit();

        // The first new request is the fatal error and the last is the page's custom message.
        var sent = _cloud.WaitFor("/error", reports + 2);
        Assert.Contains("\"Id\":\"WDBG: Fatal requested.\"", sent[reports]);
        Assert.Contains("\"Id\":\"The page failed.\"", sent.Last());
    }

    [Fact]
    public void ScanAndQuarantineFalsePositiveReportsReachTheFalsePositiveCloud()
    {
        using var sandbox = _cloud.Seeded();
        using var program = Pulled(sandbox);
        var reports = _cloud.Requests("/fp").Length;
        var scanned = sandbox.Write("scanned.txt", "a");
        var quarantined = sandbox.Write("quarantined.txt", "b");

        program.Call("Sdk.ScanAction", $"[[{{\"Path\":\"{scanned}\",\"Detection\":\"X\",\"Md5\":\"0\",\"Action\":\"report\"}}]]");
        program.Call("Quarantine.Add", $"[\"{quarantined}\",\"X\"]");
        // The quarantine list's result is passed as the single argument of the report call.
        program.Call("Quarantine.Report", $"[{program.Call("Quarantine.List")}]");

        // Of the two new /fp requests, both must be false-positive reports, one from the scan
        // action and one from quarantine.
        Assert.Equal(2, _cloud.WaitFor("/fp", reports + 2)[reports..].Count(request => request.Contains("\"name\":\"fp\"")));
        program.Exit();
    }

    [Fact]
    public void AfterSetupTheSettingsHoldTheSwitchesTheInstallStatsAreSentAndTheDatabaseUpdates()
    {
        using var sandbox = _cloud.Seeded();
        using (var first = Pulled(sandbox)) first.Exit();
        // reportType=1 marks the install stats, counted before the installer session.
        var stats = _cloud.Requests("/stats", "reportType=1").Length;

        using (var installer = Pulled(sandbox, "/INSTALLER /AUTOSTART /AUTOUPLOAD"))
        {
            Assert.Equal(stats + 1, _cloud.WaitFor("/stats", stats + 1, "reportType=1").Length);
            installer.Exit();
        }
        // /AUTOSTART and /AUTOUPLOAD are stored as DWORD settings set to 1.
        Assert.Equal("dword:1", sandbox.Settings("Settings", "AutoLaunch"));
        Assert.Equal("dword:1", sandbox.Settings("Settings", "AutoUpload"));
        Assert.Contains("wsdk_update", WaitForText(sandbox, "WSDK/Logs/w.log", "wsdk_update"));

        using var updated = new ProgramSession(sandbox, "/INSTALLER /UPDATED=1").CloseErrorWindows();
        // /UPDATED=1 makes the program announce the update in a popup.
        Assert.Contains("\"Caption\":\"Application Updated\"", updated.WaitFor(line => line.StartsWith("App.onPopupMessageBox")));
        updated.Exit();
    }

    [Fact]
    public void UninstallSendsItsStatsOpensTheUninstallPageAndTheErrorWindowsReport()
    {
        using var sandbox = _cloud.Seeded();
        using (var first = Pulled(sandbox)) first.Exit();
        // Both baselines are taken before the uninstall run, which adds its own stats and error
        // reports.
        var (stats, errors) = (_cloud.Requests("/stats", "reportType=3").Length, _cloud.Requests("/error").Length);

        using var uninstall = new ProgramSession(sandbox, "/UNINSTALL");
        Assert.Equal(0, uninstall.Exit());
        Assert.Equal(stats + 1, _cloud.WaitFor("/stats", stats + 1, "reportType=3").Length);
        Assert.Contains("/uninstall?", WaitForText(sandbox, "opened-urls.log", "/uninstall?"));
        // Every error window that ProgramSession expects from the signature check must produce
        // exactly one error report.
        Assert.Equal(ProgramSession.SignatureErrorWindows, _cloud.Requests("/error").Length - errors);
    }
}
