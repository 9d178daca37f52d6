/*
 * Starts the program in a sandbox through ProgramSession, types page calls such as
 * "Sdk.ScanCustom" with JSON arguments, and checks the answers, the printed lines and files in the
 * sandbox. xUnit builds a new instance for each test, so each test gets its own sandbox and data
 * folder, and Dispose ends the program before removing the sandbox. Open starts or restarts the
 * program. Scan, Printed and Detections read Output from a count taken before their call, so lines
 * from earlier calls are ignored.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRIBETIX.Tests;

/// <summary>
/// The page's calls typed into the console page of a started PRIBETIX.exe,
/// on a folder made for the run (the EICAR test file, made here, and clean files).
/// </summary>
public sealed class PageCallTests : IDisposable
{
    /// <summary>
    /// Text the scan detects; Put writes it when no text is given.
    /// </summary>
    private static readonly string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    private readonly Sandbox _sandbox = new();
    private readonly string _data;
    /// <summary>
    /// The running program: Open replaces it and Dispose ends it.
    /// </summary>
    private ProgramSession _program;

    public PageCallTests() => _data = Directory.CreateDirectory(Path.Combine(_sandbox.Home, "data")).FullName;

    public void Dispose()
    {
        // The program is ended before the sandbox it runs in is removed.
        _program?.Dispose();
        _sandbox.Dispose();
    }

    /// <summary>
    /// Writes the given text, or the test string when text is null, into the data folder and
    /// returns the full path. For example, Put("a.txt", "clean") makes a clean file and
    /// Put("e1.com") a detected one.
    /// </summary>
    private string Put(string name, string text = null)
    {
        var path = Path.Combine(_data, name);
        File.WriteAllText(path, text ?? Eicar);
        return path;
    }

    /// <summary>One list argument (an array passed alone would be taken as the argument array).</summary>
    private static List<object> List(params object[] items) => [.. items];

    private static string Uri(string path) => new Uri(path).AbsoluteUri;

    private ProgramSession Open()
    {
        _program?.Dispose();
        // Ends any earlier session so that only one runs, then closes the error windows a fresh
        // start shows.
        return _program = new ProgramSession(_sandbox).CloseErrorWindows();
    }

    /// <summary>
    /// Polls the condition for up to 30 seconds and fails the test if it never holds.
    /// </summary>
    private static void Until(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 30_000));

    private string Call(string call, params object[] args) => _program.Call(call, JsonConvert.SerializeObject(args));

    /// <summary>
    /// Blocks until a printed line starts with start and returns that line.
    /// </summary>
    private string WaitFor(string start) => _program.WaitFor(line => line.StartsWith(start));

    /// <summary>The lines that a call makes the program print, up to the answer of the call after it.</summary>
    private List<string> Printed(string call, params object[] args)
    {
        var from = _program.Output.Count;
        Call(call, args);
        // This call's answer comes after every line the first call printed, so the list holds them
        // all.
        Call("Sdk.ScanStatus");
        return _program.Output.Skip(from).ToList();
    }

    /// <summary>Runs a custom scan to its end, resets it, and returns the detected paths.</summary>
    private List<string> Scan(params string[] paths)
    {
        var from = _program.Output.Count;
        // The paths go as file URIs in one list argument.
        Call("Sdk.ScanCustom", List(paths.Select(Uri).ToArray()));
        WaitFor("App.onScanStatus [{\"Status\":4");
        // Resetting after status 4 lets the next scan start.
        Call("Sdk.ScanReset");
        return Detections(from);
    }

    /// <summary>
    /// Parses the JSON after the "App.onScanDetection " prefix and takes the first element's Path.
    /// A line App.onScanDetection [{"Path":"/d/eicar.com",...}] yields /d/eicar.com.
    /// </summary>
    private List<string> Detections(int from) => _program.Output.Skip(from).Where(l => l.StartsWith("App.onScanDetection "))
        .Select(l => (string)JArray.Parse(l["App.onScanDetection ".Length..])[0]["Path"]).ToList();

    /// <summary>
    /// Reads a file under the sandbox's LocalAppData, for example "WSDK/Logs/w.log".
    /// </summary>
    private string Log(string name) => File.ReadAllText(Path.Combine(_sandbox.LocalAppData, name));

    [Fact]
    public void ScansReportToThePageStoreTheirTimeAndWriteReports()
    {
        var eicar = Put("eicar.com");
        Put("a.txt", "clean");
        Open();

        // Only eicar.com is detected; a.txt is clean.
        Assert.Equal([eicar], Scan(_data));
        // Started at once after the last one's end and reset, the next scan is not refused.
        var from = _program.Output.Count;
        Call("Sdk.ScanSystem");
        WaitFor("App.onScanStatus [{\"Status\":4");
        Assert.Equal([eicar], Detections(from));
        // The finished scans stored their time as an "sz:" value under Settings/LastScan, and the
        // custom scan left a report listed as infected.
        Assert.StartsWith("sz:", _sandbox.Settings("Settings", "LastScan"));
        Assert.Contains("\"ReportType\":\"Custom Scan\",\"ScanResult\":\"Infected\"", Call("Reports.List"));
        // A scan never reset blocks the next one; a reset lets it start.
        Call("Sdk.ScanCustom", List(Uri(_data)));
        // Split gives one more part than there are matches, so this counts "started" in the engine
        // log. Two scans ran before, so a count of 2 shows that this third start was refused.
        Assert.Equal(2, Log("WSDK/Logs/w.log").Split("started").Length - 1);
        Assert.Contains("\"IsScanFinalized\":false", Call("Sdk.ScanStatus"));
        Call("Sdk.ScanReset");

        // A scan of /usr is stopped at once; status 5 follows, and the status then shows no
        // ongoing scan.
        Call("Sdk.ScanCustom", List("file:///usr"));
        Call("Sdk.ScanStop");
        WaitFor("App.onScanStatus [{\"Status\":5");
        Assert.Contains("\"Status\":5,\"IsThereOngoingScan\":false", Call("Sdk.ScanStatus"));
    }

    [Fact]
    public void ScanActionsActOnDetectionsAndAnswerWhetherADeleteSucceeded()
    {
        string[] files = [Put("e1.com"), Put("e2.com"), Put("e3.com"), Put("e4.com"), Path.Combine(_data, "missing.com")];
        // The actions pair with the paths in order; the last path is never written, so its delete
        // fails.
        string[] actions = ["quarantine", "delete", "exclude", "report", "delete"];
        Open();

        // One delete succeeded: the later failed delete does not undo it.
        Assert.Equal("1", Call("Sdk.ScanAction", files.Zip(actions, (f, a) => new { Path = f, Detection = "Eicar", Md5 = "44d88612fea8a8f36de82e1278abb02f", Action = a })));
        Assert.False(File.Exists(files[0]) || File.Exists(files[1]));
        Assert.Contains(files[0], Call("Quarantine.List"));
        // Both the excluded and the reported file end up in the whitelist, in that order.
        Assert.Equal(JsonConvert.SerializeObject(new[] { new { Path = files[2] }, new { Path = files[3] } }), Call("Whitelist.List"));
        // Neither a quarantine nor the failing delete is a succeeded delete, so the answer is "0".
        Assert.Equal("0", Call("Sdk.ScanAction", List(new { Path = files[2], Action = "quarantine" }, new { Path = files[4], Action = "delete" })));

        // Cleaning the unwritten file answers "= 0" first and prints a Delete Failed box naming
        // the path in Item3.
        var printed = Printed("Sdk.Clean", files[4]);
        Assert.Equal("= 0", printed[0]);
        Assert.Contains(printed, l => l.StartsWith("App.onErrorBox [{\"Item1\":\"Delete Failed\"") && l.EndsWith($"\"Item3\":\"{files[4]}\"}}]"));
    }

    [Fact]
    public void ProtectionSwitchesAreStoredAndTheDatabaseUpdateAndRestartReachTheirStandIns()
    {
        Open();

        foreach (var (call, value) in new[] { ("Realtime", "RealtimeProtection"), ("CloudScanner", "CloudScanner"), ("WebProtection", "WebProtection"), ("AutoUpload", "AutoUpload"), ("AutoUpdate", "AutoUpdate") })
            Assert.Equal(Call("Sdk.Toggle" + call) == "true" ? "dword:1" : "dword:0", _sandbox.Settings("Settings", value));
        Call("Sdk.ToggleAutoUpdate");
        Assert.Contains("wsdk_auto_update_enable: 900", Log("WSDK/Logs/w.log"));

        Call("Sdk.CheckDbUpdate");
        // The database update is awaited to status 4. Sdk.Reboot then writes shutdown.log, whose
        // last line is the restart command.
        WaitFor("App.onUpdateSdkProgress [{\"Status\":4");
        Call("Sdk.Reboot");
        Until(() => File.Exists(Path.Combine(_sandbox.LocalAppData, "shutdown.log")));
        Assert.EndsWith("shutdown.exe -r -t 0", Log("shutdown.log").Trim());
    }

    [Fact]
    public void QuarantineMovesRestoresDeletesAndReportsAndListsItsFailures()
    {
        string[] files = [Put("e1.com"), Put("e2.com"), Put("e3.com")];
        Open();
        // Each file is quarantined under the detection name Eicar, and the list is sorted by Path
        // so that it lines up with files.
        foreach (var file in files) Call("Quarantine.Add", file, "Eicar");
        var items = JArray.Parse(Call("Quarantine.List")).OrderBy(i => (string)i["Path"]).ToList();
        Assert.Equal(files, items.Select(i => (string)i["Path"]));
        Assert.DoesNotContain(files, File.Exists);

        // One item each: restore brings e1 back, delete removes e2, and report brings e3 back and
        // whitelists it, which leaves the quarantine empty.
        Call("Quarantine.Restore", List(items[0]));
        Call("Quarantine.Delete", List(items[1]));
        Call("Quarantine.Report", List(items[2]));
        Assert.Equal("[]", Call("Quarantine.List"));
        Assert.True(File.Exists(files[0]) && !File.Exists(files[1]) && File.Exists(files[2]));
        Assert.Contains(files[2], Call("Whitelist.List"));

        // Failures list the items' original paths; nothing failed shows no box.
        Assert.Contains(Printed("Quarantine.Delete", List(items[1])), l => l.StartsWith("App.onErrorBox [{\"Item1\":\"Delete Failed\"") && l.Contains($"\"Item3\":\"{files[1]}\""));
        Assert.DoesNotContain(Printed("Quarantine.Restore", Array.Empty<object>()), l => l.StartsWith("App.onErrorBox"));
        // Adding an empty path shows Quarantine Failed.
        Assert.Contains(Printed("Quarantine.Add", ""), l => l.StartsWith("App.onErrorBox [{\"Item1\":\"Quarantine Failed\""));
    }

    [Fact]
    public void WhitelistedPathsAreSkippedAndBlacklistedOnesDetected()
    {
        Put("eicar.com");
        var clean = Put("a.txt", "clean");
        var other = Put("b.txt", "clean too");
        Open();

        // The whitelist takes a list of URIs plus a URL; with eicar.com skipped and a.txt
        // blacklisted, the clean file is the only detection.
        Call("Whitelist.Add", List(Uri(Path.Combine(_data, "eicar.com"))));
        Call("Whitelist.AddUrl", "https://site.example");
        Call("Blacklist.Add", Uri(clean));
        Assert.Equal([clean], Scan(_data));
        // The blacklist lists the plain path, not the URI it was given.
        Assert.Equal(JsonConvert.SerializeObject(new[] { new { Path = clean } }), Call("Blacklist.List"));

        // Removal takes a URI for the blacklist but a list of plain paths for the whitelist; only
        // the URL entry stays.
        Call("Blacklist.Remove", Uri(clean));
        Call("Whitelist.Remove", List(Path.Combine(_data, "eicar.com")));
        Assert.Equal("[{\"Path\":\"https://site.example\"}]", Call("Whitelist.List"));
        Assert.Equal("[]", Call("Blacklist.List"));
        Assert.Equal([Path.Combine(_data, "eicar.com")], Scan(_data));

        // An empty URL is refused. Removing two paths that were never whitelisted names both in
        // one box, joined by \r\n in Item3.
        Assert.Contains(Printed("Whitelist.AddUrl", ""), l => l.StartsWith("App.onErrorBox [{\"Item1\":\"Whitelist Failed\""));
        Assert.Contains(Printed("Whitelist.Remove", List(other, clean)), l => l.StartsWith("App.onErrorBox") && l.Contains($"\"Item3\":\"{other}\\r\\n{clean}\""));
    }

    [Fact]
    public void ReportsAreListedNewestFirstWithTheirTypeAndResultAndOpenedAndDeleted()
    {
        // Start times 100, 300 and 200 must list newest first. scan_type 1 maps to Custom Scan and
        // 0 to System Scan, and a detection_count above 0 to Infected.
        foreach (var (name, start, type, detections) in new[] { ("old", 100, 0, 0), ("new", 300, 1, 2), ("mid", 200, 0, 1) })
            _sandbox.Write($".local/share/WSDK/Reports/{name}.json", JsonConvert.SerializeObject(new { time = new { start_time = start }, scan_type = type, detection_count = detections }));
        Open();

        Assert.Equal(JsonConvert.SerializeObject(new[]
        {
            new { FileName = "new.json", ReportTime = 300, ReportType = "Custom Scan", ScanResult = "Infected" },
            new { FileName = "mid.json", ReportTime = 200, ReportType = "System Scan", ScanResult = "Infected" },
            new { FileName = "old.json", ReportTime = 100, ReportType = "System Scan", ScanResult = "Clean" },
        }), Call("Reports.List"));
        // Open returns the report's JSON, and Delete takes a list of file names.
        Assert.Contains("\"detection_count\":1", Call("Reports.Open", "mid.json"));
        Call("Reports.Delete", List("mid.json", "old.json"));
        Assert.Equal(["new.json"], JArray.Parse(Call("Reports.List")).Select(r => (string)r["FileName"]));
    }

    [Fact]
    public void SettingsAreReadAndOnlyChangedPreferencesSaved()
    {
        Open();
        var settingsDir = Path.Combine(_sandbox.LocalAppData, "Registry/HKEY_LOCAL_MACHINE/SOFTWARE/Watchdog Anti-Virus/Settings");
        var preferences = JObject.Parse(Call("Settings.Get.Preferences"));
        // The store may have no Settings folder yet, so the file count starts at 0.
        var before = Directory.Exists(settingsDir) ? Directory.GetFiles(settingsDir).Length : 0;
        preferences["DisplayNotification"] = false;
        preferences["ScheduledScan"] = 2;
        Call("Settings.Set.Preferences", preferences);
        // Two new files, one per changed preference; DisplayNotification is stored under the name
        // DisplayTrayNotification.
        Assert.Equal(before + 2, Directory.GetFiles(settingsDir).Length);
        Assert.Equal("dword:0", _sandbox.Settings("Settings", "DisplayTrayNotification"));
        // Reading back gives the same object, so the unchanged values kept their settings.
        Assert.True(JToken.DeepEquals(preferences, JObject.Parse(Call("Settings.Get.Preferences"))));

        Call("Settings.Set.Preferences.Theme", "light");
        Assert.Equal("\"light\"", Call("Settings.Get.Preferences.Theme"));

        var task = Path.Combine(_sandbox.LocalAppData, "Tasks", "AVScheduledScan.xml");
        // A schedule of 2 writes a task file whose Arguments element is /SCHSCAN, and 0 removes
        // it; both are awaited with Until.
        Call("Settings.ScheduledScan", "2");
        Until(() => File.Exists(task));
        Assert.Equal("/SCHSCAN", System.Xml.Linq.XDocument.Load(task).Descendants().Single(e => e.Name.LocalName == "Arguments").Value);
        Call("Settings.ScheduledScan", "0");
        Until(() => !File.Exists(task));
    }

    [Fact]
    public void TheDiagnosticsPageReportsAndDrivesTheEngine()
    {
        // The debug database lies outside the sandbox, under ProgramSession.Base, so finally
        // deletes it even when an assertion fails.
        var database = Path.Combine(ProgramSession.Base, "sdk", "DefaultDatabases", "debug.hdb");
        // Marker text that the scan after the restart detects while the debug database is on.
        var marked = Put("debug.txt", "WATCHDOG-DEBUG-TEST");
        Open();
        try
        {
            Assert.Contains("\"IsDebugMode\":false,\"IsDebugDb\":false", Call("Debug.GetDebugInfo"));
            Call("Debug.DebugMode", true);
            Assert.Equal("dword:1", _sandbox.Settings(".", "DebugMode"));
            Call("Debug.RealtimeDialog");
            // The realtime dialog call raises a detection named test-vir.
            Assert.Contains("\"Detection\":\"test-vir\"", WaitFor("App.onRealtimeDetection"));
            Call("Debug.InstallSdk");
            Call("Debug.UninstallSdk");
            Assert.Contains("wsdk_uninstall", Log("WSDK/Logs/w.log"));
            Call("Debug.DebugDatabase", true);
            Assert.Contains("\"IsDebugMode\":true,\"IsDebugDb\":true", Call("Debug.GetDebugInfo"));
            // Debug.Crash gets no normal answer: the session prints "unhandled Debug.Crash", the
            // program reports a fatal error, and it still exits 0.
            Assert.Equal("unhandled Debug.Crash", Call("Debug.Crash"));
            Assert.Contains("WDBG: Fatal requested.", _program.Output.Last(l => l.StartsWith("App.onFatalError")));
            Assert.Equal(0, _program.Exit());

            Open();
            // The debug database set before the restart is still in effect, so the marker file is
            // detected; turning it off deletes the database file.
            Assert.Equal([marked], Scan(marked));
            Call("Debug.DebugDatabase", false);
            Assert.False(File.Exists(database));
        }
        finally
        {
            File.Delete(database);
        }
    }

    [Fact]
    public void PageServicesLogBroadcastShowWebContentCloseAndSwitchLanguage()
    {
        // DebugMode is stored before the start, so the program begins in debug mode.
        _sandbox.Write(".local/share/Registry/HKEY_LOCAL_MACHINE/SOFTWARE/Watchdog Anti-Virus/DebugMode", "dword:1");
        Open();

        Call("Host.LogUIEvent", "page event 42");
        Assert.Contains("page event 42", Log("Watchdog Anti-Virus/app.log"));
        // The broadcast comes back to the page with its arguments, ["scan",1].
        Call("Host.BroadcastXWndMsg", "scan", 1);
        WaitFor("App.onBroadcastXWndMsg [\"scan\",1]");
        // A well-formed https URL answers Unavailable, and text that is not a URL answers Invalid.
        Call("Host.DebugWebContent", "https://site.example/");
        WaitFor("App.onWebContentOutcome [\"Unavailable\"]");
        Call("Host.DebugWebContent", "not a url");
        WaitFor("App.onWebContentOutcome [\"Invalid\"]");
        // Host.Closing must destroy the engine, as wsdk_destroy in its log shows.
        Call("Host.Closing");
        Assert.Contains("wsdk_destroy", Log("WSDK/Logs/w.log"));

        // The new window, started with /CHANGELANG, shares this one's console.
        _program.Send("Host.SetLanguage [\"de-DE\"]");
        Until(() => Log("Watchdog Anti-Virus/app.log").Contains("EXIT PROCESS 0"));
        // Until the old window has gone, its stdin reader could take the new window's lines.
        Until(() => _program.HasExited);
        // The new language is stored. The new window then gets its error windows closed, and
        // app.log records its /CHANGELANG start.
        Assert.Equal("sz:de-DE", _sandbox.Settings("Settings", "ActiveLanguage"));
        _program.CloseErrorWindows();
        Assert.Contains("/CHANGELANG", Log("Watchdog Anti-Virus/app.log"));
        Assert.Equal(0, _program.Exit());
    }
}
