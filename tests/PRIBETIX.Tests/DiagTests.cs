/*
 * Runs the diagnostics tool with dotnet in a sandbox home holding app and engine logs, two .reg
 * files and a scan report. It checks that the tool exits 0 and writes a zip on the Desktop whose
 * entries are exactly those five files, by name.
 */
using System.IO.Compression;

namespace PRIBETIX.Tests;

public class DiagTests
{
    [Fact]
    public void CollectsTheLogsIntoAZipOnTheDesktop()
    {
        using var sandbox = new Sandbox();
        sandbox.Write(".local/share/Watchdog Anti-Virus/app.log", "app");
        sandbox.Write(".local/share/WSDK/Logs/w.log", "engine");
        sandbox.Write(".local/share/Watchdog Anti-Virus/lm_sdk.reg", "sdk key");
        sandbox.Write(".local/share/Watchdog Anti-Virus/lm_app.reg", "app key");
        sandbox.Write(".local/share/WSDK/Reports/report-1.json", "{}");
        Directory.CreateDirectory(Path.Combine(sandbox.Home, "Desktop"));

        var (exitCode, _) = sandbox.Run("dotnet", Path.Combine(AppContext.BaseDirectory, "DALMEVIA.Diag.dll"));

        Assert.Equal(0, exitCode);
        using var zip = ZipFile.OpenRead(Path.Combine(sandbox.Home, "Desktop", "PRIBETIX-logs.zip"));
        Assert.Equal(new[] { "app.log", "lm_app.reg", "lm_sdk.reg", "report-1.json", "w.log" }, zip.Entries.Select(e => e.Name).Order());
    }
}
