using System.Diagnostics;

namespace PRIBETIX.Tests;

/// <summary>
/// The cloud stand-in (stubs/cloud, built with the tests) on a free loopback port, its records in a
/// folder of its own.
/// </summary>
public sealed class Cloud : IDisposable
{
    private readonly Process _process;
    public string Records { get; } = Directory.CreateTempSubdirectory("pribetix-cloud-").FullName;
    public string Url { get; }

    public Cloud()
    {
        var port = DomainTests.FreePort();
        Url = $"http://127.0.0.1:{port}";
        var dll = Path.Combine(ProgramSession.Repository, "stubs", "cloud", "bin", new DirectoryInfo(ProgramSession.Base).Parent!.Name, "net10.0", "cloud.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} \"{Records}\"") { RedirectStandardOutput = true })!;
        using var client = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!Ping(client)) Assert.True(DateTime.UtcNow < deadline, "the cloud stand-in did not start");

        // The program's downloads from an earlier cloud (another records folder, so another MD5).
        var data = Path.Combine(ProgramSession.Base, "data");
        if (Directory.Exists(data))
            foreach (var file in Directory.GetFiles(data).Where(f => f.Contains("PRIBETIX_Setup_") || f.EndsWith("UpdateConfig.json"))) File.Delete(file);
    }

    private bool Ping(HttpClient client)
    {
        try { return client.GetAsync(Url + "/ping").Result.IsSuccessStatusCode; }
        catch (AggregateException) { Thread.Sleep(200); return false; }
    }

    /// <summary>
    /// A sandbox whose settings point at this cloud, as the installer leaves them.
    /// </summary>
    public Sandbox Seeded()
    {
        var sandbox = new Sandbox();
        sandbox.Write(".local/share/Registry/HKEY_LOCAL_MACHINE/SOFTWARE/Watchdog Anti-Virus/Cloud/su", $"sz:{Url}/config");
        return sandbox;
    }

    public string[] Requests(string path, string text = "") => Lines("requests.log").Where(line => line.Contains($"\"path\":\"{path}\"") && line.Contains(text)).ToArray();

    public string[] Lines(string file) => File.Exists(Path.Combine(Records, file)) ? File.ReadAllLines(Path.Combine(Records, file)) : [];

    /// <summary>
    /// The records of the path holding the text once there are at least count of them, or after the timeout.
    /// </summary>
    public string[] WaitFor(string path, int count, string text = "", int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (Requests(path, text).Length < count && DateTime.UtcNow < deadline) Thread.Sleep(100);
        return Requests(path, text);
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
        Directory.Delete(Records, true);
    }
}
