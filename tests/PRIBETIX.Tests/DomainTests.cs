/*
 * Checks three Domain rules in the test process: how the licence status is written to the store,
 * which code UpdateManager.Update returns for each UpdateConfig.json, and how WebClient handles a
 * post answered with 407. The constructor runs Registry.Init before every test.
 */
using System.Net;
using Newtonsoft.Json;
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.License;
using PRIBETIX.Domain.Update;

namespace PRIBETIX.Tests;

public class DomainTests
{
    /// <summary>
    /// Appends parts to the store's root under TestHome.LocalAppData; StoreFile("License", "lcns")
    /// is the file the licence status goes to.
    /// </summary>
    private static string StoreFile(params string[] parts) =>
        Path.Combine(new[] { TestHome.LocalAppData, "Registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Watchdog Anti-Virus" }.Concat(parts).ToArray());

    public DomainTests() => Registry.Init();

    [Fact]
    public void TheLicenceStatusIsNotStoredAsPlainText()
    {
        Registry.App.License.Status = LicenseStatus.Expired;
        Registry.Save();

        // The file must not hold the literal "sz:3", yet the status still reads back as Expired
        // after Save.
        Assert.NotEqual("sz:3", File.ReadAllText(StoreFile("License", "lcns")).Trim());
        Assert.Equal(LicenseStatus.Expired, Registry.App.License.Status);
    }

    [Fact]
    public void UpdateExitCodes()
    {
        var config = Path.Combine(AppContext.BaseDirectory, "data", "UpdateConfig.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.Delete(config);
        // A missing UpdateConfig.json gives 2. With fUp false, lVer 1.9.52 gives 0 and lVer 1.9.53
        // gives 3.
        Assert.Equal(2, new UpdateManager().Update());

        File.WriteAllText(config, JsonConvert.SerializeObject(new { fUp = false, lVer = "1.9.52" }));
        Assert.Equal(0, new UpdateManager().Update());

        File.WriteAllText(config, JsonConvert.SerializeObject(new { fUp = false, lVer = "1.9.53" }));
        Assert.Equal(3, new UpdateManager().Update());
        File.Delete(config);
    }

    [Fact]
    public void AProxyAuthenticationAnswerIsRetriedOnceWithTheProxyFromSettings()
    {
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var requests = 0;
        // The listener answers every request with 407 and counts it.
        Task.Run(() =>
        {
            while (server.IsListening)
            {
                var context = server.GetContext();
                Interlocked.Increment(ref requests);
                context.Response.StatusCode = (int)HttpStatusCode.ProxyAuthenticationRequired;
                context.Response.Close();
            }
        });

        var posted = new PRIBETIX.Domain.Net.WebClient().PostJSONAsync($"http://127.0.0.1:{port}/stats", "{}");
        Assert.True(posted.Wait(30_000), "the post did not end");
        Assert.False(posted.Result.IsSuccessStatusCode);
        // Two requests mean the first post and exactly one retry; the second 407 is returned as a
        // failed answer.
        Assert.Equal(2, requests);
    }

    /// <summary>
    /// Binding port 0 makes the system pick a free loopback port, whose number is read and then
    /// released for the HttpListener.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
