/*
 * Starts the built program as its own process in a sandbox home through ProgramSession and checks
 * its command-line switches by exit code, by printed lines and by files left in the sandbox.
 * WaitFor blocks until a printed line matches. Several tests start a second process while the
 * first still runs. The second must then hand its work to the first and exit 0 without loading a
 * page, which is why its Output is checked for no "page index.html".
 */
using PRIBETIX.UI.Services;

namespace PRIBETIX.Tests;

/// <summary>
/// The command-line modes, and a start
/// while a main window runs (single-instance mutex and window messages of the same session).
/// </summary>
public class CommandLineTests
{
    /// <summary>
    /// The settings store, laid out as registry keys under the sandbox home; Write sets values
    /// before a start and Read reads them after.
    /// </summary>
    private const string Settings = ".local/share/Registry/HKEY_LOCAL_MACHINE/SOFTWARE/Watchdog Anti-Virus/";

    [Fact]
    public void AMinimizedStartExitsWhenAutoLaunchIsOffElseOpensHiddenAndScansOnStartUp()
    {
        using var sandbox = new Sandbox();
        // An old line in app.log shows that the start rewrites the log: after the run with
        // AutoLaunch at 0 the line is gone.
        var log = sandbox.Write(".local/share/Watchdog Anti-Virus/app.log", "an old line");
        sandbox.Write(Settings + "Settings/AutoLaunch", "dword:0");
        using (var off = new ProgramSession(sandbox, "/MINIMIZE"))
        {
            // With AutoLaunch at 0, /MINIMIZE exits 0 and never loads the page.
            Assert.Equal(0, off.Exit());
            Assert.DoesNotContain("page index.html", off.Output);
        }
        Assert.DoesNotContain("an old line", File.ReadAllText(log));

        sandbox.Write(Settings + "Settings/AutoLaunch", "dword:1");
        sandbox.Write(Settings + "Settings/ScheduledScan", "dword:1");
        // With AutoLaunch and ScheduledScan at 1, the forced minimized start hides its window,
        // gets a schscan broadcast and runs that scan to status 4.
        using var on = new ProgramSession(sandbox, "/MINIMIZE /FORCEINSTANCE").CloseErrorWindows();
        on.WaitFor(line => line == "hide Watchdog Anti-Virus");
        on.WaitFor(line => line.StartsWith("App.onBroadcastXWndMsg [\"schscan\""));
        on.WaitFor(line => line.StartsWith("App.onScanStatus [{\"Status\":4,"));
        Assert.Equal(0, on.Exit());
    }

    [Fact]
    public void SkipUacStartsAMinimizedForcedInstance()
    {
        using var sandbox = new Sandbox();
        using var program = new ProgramSession(sandbox, "/SKIPUAC");
        // The started program shares the console page's input: it reads it once this one has ended.
        for (var i = 0; i < ProgramSession.SignatureErrorWindows; i++) program.Send("close");
        // The /SKIPUAC process must end within 30 seconds. The hide line awaited next comes from
        // the minimized instance it started.
        Assert.True(SpinWait.SpinUntil(() => program.HasExited, 30_000));
        program.CloseErrorWindows();
        program.WaitFor(line => line == "hide Watchdog Anti-Virus");
        Assert.Equal(0, program.Exit());
    }

    [Fact]
    public void KillAllExitsAndSignalsTheKillEventThatARegisteredInstanceHears()
    {
        using var sandbox = new Sandbox();
        using var program = new ProgramSession(sandbox, "/KILLALL");
        // /KILLALL exits 0 without loading the page.
        Assert.Equal(0, program.Exit());
        Assert.DoesNotContain("page index.html", program.Output);

        // That process may end before its killer thread logs what it heard, so the event is heard
        // here; the handler never returns, so the killer thread does not end this process.
        var heard = new ManualResetEventSlim();
        ProcessKiller.Register(() => { heard.Set(); Thread.Sleep(Timeout.Infinite); });
        // KillAllInstances signals the event that the handler registered above listens for, so
        // heard must be set within 10 seconds.
        ProcessKiller.KillAllInstances();
        Assert.True(heard.Wait(10_000));
    }

    [Fact]
    public void ASecondStartShowsTheRunningWindowButChangeLangOpensANewOne()
    {
        using var sandbox = new Sandbox();
        using var first = new ProgramSession(sandbox).CloseErrorWindows();
        // The first window shows. A plain second start must exit 0 and, instead of opening a page,
        // make the first one get a "show" broadcast.
        first.WaitFor(line => line == "show Watchdog Anti-Virus");

        using (var second = new ProgramSession(sandbox))
        {
            Assert.Equal(0, second.Exit());
            Assert.DoesNotContain("page index.html", second.Output);
        }
        first.WaitFor(line => line == "App.onBroadcastXWndMsg [\"show\"]");

        // /CHANGELANG is not handed over: it opens its own window while the first runs, and both
        // end with 0.
        using var changeLang = new ProgramSession(sandbox, "/CHANGELANG").CloseErrorWindows();
        changeLang.WaitFor(line => line == "show Watchdog Anti-Virus");
        Assert.Equal(0, changeLang.Exit());
        Assert.Equal(0, first.Exit());
    }

    [Fact]
    public void PathScanRunsInTheFirstInstanceAndIsHandedToARunningOne()
    {
        using var sandbox = new Sandbox();
        // Writes the standard antivirus test string and a clean file into the folder and returns
        // the folder's full path.
        string Eicar(string folder)
        {
            var path = sandbox.Write(folder + "/eicar.com", @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
            sandbox.Write(folder + "/clean.txt", "clean");
            return Path.GetDirectoryName(path)!;
        }
        string a = Eicar("a"), b = Eicar("b"), c = Eicar("c");

        // Two folders are joined by '|' in one quoted /SCAN argument. Each holds one detectable
        // file, so a DetectedCount of 2 shows that both were scanned.
        using var first = new ProgramSession(sandbox, $"/SCAN \"{a}|{b}\"").CloseErrorWindows();
        first.WaitFor(line => line.StartsWith("App.onBroadcastXWndMsg [\"scan\""));
        first.WaitFor(line => line.StartsWith("App.onScanDetection") && line.Contains(a));
        first.WaitFor(line => line.StartsWith("App.onScanStatus [{\"Status\":4,") && line.Contains("\"DetectedCount\":2"));
        // A finished scan that is never reset blocks the next one, so it is reset before the
        // handed-over scan arrives.
        first.Call("Sdk.ScanReset");

        using (var second = new ProgramSession(sandbox, $"/SCAN {c}"))
            Assert.Equal(0, second.Exit());
        // The second /SCAN stores its path, with the "sz:" prefix, under ShellScanPath, and the
        // first instance then scans c.
        Assert.Equal("sz:" + c, sandbox.Read(Settings + "ShellScanPath"));
        first.WaitFor(line => line.StartsWith("App.onBroadcastXWndMsg [\"scan\""));
        first.WaitFor(line => line.StartsWith("App.onScanDetection") && line.Contains(c));
        Assert.Equal(0, first.Exit());
    }

    [Fact]
    public void ScheduledScanRunsInTheFirstInstanceAndIsHandedToARunningOne()
    {
        using var sandbox = new Sandbox();
        using var first = new ProgramSession(sandbox, "/SCHSCAN").CloseErrorWindows();
        first.WaitFor(line => line.StartsWith("App.onBroadcastXWndMsg [\"schscan\""));
        // The notification is pushed after the scan starts, before or after it finishes.
        first.WaitFor(_ => first.Output.Contains("App.onNotificationPush [\"ScheduledScan\"]") &&
                           first.Output.Any(line => line.StartsWith("App.onScanStatus [{\"Status\":4,")));
        // Reset so the second /SCHSCAN can start a scan in this instance.
        first.Call("Sdk.ScanReset");

        using (var second = new ProgramSession(sandbox, "/SCHSCAN"))
            Assert.Equal(0, second.Exit());
        first.WaitFor(line => line.StartsWith("App.onBroadcastXWndMsg [\"schscan\""));
        // The handed-over scan is only awaited to status 1, not to its end.
        first.WaitFor(line => line.StartsWith("App.onScanStatus [{\"Status\":1,"));
        Assert.Equal(0, first.Exit());
    }
}
