using System.Net;
using Newtonsoft.Json;
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.Enums;
using PRIBETIX.Domain.License;
using PRIBETIX.Domain.Update;

namespace PRIBETIX.Tests;

public class DomainTests
{
    private static string StoreFile(params string[] parts) =>
        Path.Combine(new[] { TestHome.LocalAppData, "Registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Watchdog Anti-Virus" }.Concat(parts).ToArray());

    public DomainTests() => Registry.Init();

    [Fact]
    public void SettingsPersistInTheRegistryStore()
    {
        Registry.App.Settings.Theme = "dark";
        Registry.App.User.Email = "user@mail.example";
        Registry.App.License.Status = LicenseStatus.Expired;
        Registry.Save();

        Assert.Equal("sz:dark", File.ReadAllText(StoreFile("Settings", "Theme")).Trim());
        var storedStatus = File.ReadAllText(StoreFile("License", "lcns")).Trim();
        Assert.StartsWith("sz:", storedStatus);
        Assert.NotEqual("sz:3", storedStatus);

        Assert.Equal("dark", Registry.App.Settings.Theme);
        Assert.Equal("user@mail.example", Registry.App.User.Email);
        Assert.Equal(LicenseStatus.Expired, Registry.App.License.Status);
        Assert.Null(Registry.App.User.Phone);
    }

    [Fact]
    public void ARefusedLicenceCheckFailsWithTheKeyInItsUrl()
    {
        using var server = new HttpListener();
        var prefix = $"http://127.0.0.1:{FreePort()}/";
        server.Prefixes.Add(prefix);
        server.Start();
        string requested = null;
        var serving = Task.Run(() =>
        {
            var context = server.GetContext();
            requested = context.Request.Url!.Query;
            context.Response.StatusCode = 403;
            context.Response.Close();
        });
        Registry.App.Cloud.LicenceManagerURL = prefix + "license";
        Registry.Save();
        var manager = new LicenseManager();
        LicenseCheckResultArgs result = null;
        manager.LicenseCheckCompleted += (_, args) => result = args;

        Assert.False(manager.CheckLicense("KEY-1", LicensePurchaseType.None, LicenseActor.User));

        serving.Wait();
        Assert.False(result.IsSucessful);
        Assert.Equal(LicenseActor.User, result.LicenseActor);
        Assert.Contains("key=KEY-1", requested);
    }

    [Fact]
    public void UpdateExitCodes()
    {
        var config = Path.Combine(AppContext.BaseDirectory, "data", "UpdateConfig.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.Delete(config);
        Assert.Equal(2, new UpdateManager().Update());

        File.WriteAllText(config, JsonConvert.SerializeObject(new { fUp = false, lVer = "1.9.52" }));
        Assert.Equal(0, new UpdateManager().Update());

        File.WriteAllText(config, JsonConvert.SerializeObject(new { fUp = false, lVer = "1.9.53" }));
        Assert.Equal(3, new UpdateManager().Update());
        File.Delete(config);
    }

    internal static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
