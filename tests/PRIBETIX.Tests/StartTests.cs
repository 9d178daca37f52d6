/*
 * End-to-end start tests for the program. Each test makes a fresh Sandbox and starts the program
 * through ProgramSession with a command-line switch. It then steers the program by awaiting its
 * output lines and sending messages. Finally it checks exit codes and the files written under the
 * sandbox.
 */
using System.Xml.Linq;

namespace PRIBETIX.Tests;

/// <summary>
/// Starts of PRIBETIX.exe: the main window, the proxy window, the health check and the fatal error window.
/// </summary>
public class StartTests
{
    [Fact]
    public void TheMainWindowOpensAfterTheSignatureErrorWindowsAndAnswersThePage()
    {
        using var sandbox = new Sandbox();
        using var program = new ProgramSession(sandbox);

        // The error windows are closed only after the integrity failure has been reported; only
        // then is the main window awaited.
        program.WaitFor(line => line.Contains("File integrity check failed for PRIBETIX.exe"));
        program.CloseErrorWindows();
        program.WaitFor(line => line == "show Watchdog Anti-Virus");

        Assert.Contains("\"AppVersion\":\"1.9.52\"", program.Call("Settings.Get.Preferences"));
        Assert.Equal(0, program.Exit());
        // Every signature error window loads the same page, so counting page lines counts the
        // windows.
        Assert.Equal(ProgramSession.SignatureErrorWindows, program.Output.Count(line => line == "page dlg/errorbox.htm"));
        var engineLog = File.ReadAllText(Path.Combine(sandbox.LocalAppData, "WSDK", "Logs", "w.log"));
        Assert.Contains("wsdk_init", engineLog);
        Assert.Contains("wsdk_set_settings: AVMaxFileSize 52428800", engineLog);
        // The tasks' XML reads as its declaration says (UTF-16).
        foreach (var task in new[] { "AVSkipUAC", "AVUpdateCheck" })
            Assert.NotNull(XDocument.Load(Path.Combine(sandbox.LocalAppData, "Tasks", task + ".xml")).Root);
    }

    [Fact]
    public void TheProxyWindowSavesTheCredentialsOrExitsOne()
    {
        using var sandbox = new Sandbox();
        // Accepting the proxy window with a user name and password should store both and exit with
        // 0.
        using (var accepted = new ProgramSession(sandbox, "/PROXY").CloseErrorWindows("page dlg/proxybox.htm"))
        {
            accepted.Send("Host.Accepted [\"user\",\"secret\"]");
            // The program's reply begins with "= ".
            accepted.WaitFor(line => line.StartsWith("= "));
            Assert.Equal(0, accepted.Exit());
        }
        Assert.Equal("sz:user", sandbox.Settings("Proxy", "UserName"));
        Assert.StartsWith("sz:", sandbox.Settings("Proxy", "Password"));
        // The password is stored, but not as the plain text that was sent.
        Assert.DoesNotContain("secret", sandbox.Settings("Proxy", "Password"));

        // This session is never accepted, so it exits with 1.
        using var closed = new ProgramSession(sandbox, "/PROXY").CloseErrorWindows("page dlg/proxybox.htm");
        Assert.Equal(1, closed.Exit());
    }

    [Fact]
    public void TheHealthCheckWritesItsResult()
    {
        using var sandbox = new Sandbox();
        // A fresh name keeps runs from reading each other's results.
        var name = Guid.NewGuid() + ".json";
        // The allowed result folder is a Windows path, which here resolves under the current
        // folder, BASE/sdk once the engine is loaded.
        var resultPath = Path.Combine(ProgramSession.Base, "sdk", @"C:\Watchdog-E2E\Results", name);

        using (var program = new ProgramSession(sandbox, @"/HEALTHRESULT=C:\Watchdog-E2E\Results/" + name))
            Assert.Equal(0, program.Exit());
        Assert.Contains("\"succeeded\": true", File.ReadAllText(resultPath));
        // The result file lies outside Home, so disposing the sandbox would not remove it.
        File.Delete(resultPath);

        // An empty result path exits with 2.
        using var withoutPath = new ProgramSession(sandbox, "/HEALTHRESULT=");
        Assert.Equal(2, withoutPath.Exit());
    }
}
