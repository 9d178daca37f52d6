/*
 * Holds the fixed names, identifiers and lists that the maintenance worker checks against. These
 * cover the product's process, file and event names, the SDK library, the driver payload and
 * service names, the registry key, scheduled task names, closed payload directories and accepted
 * runtime publishers. A few helpers derive values from them: one recognizes runtime DLLs by file
 * name, one turns a four-part file version into the native SDK version integer, and one builds an
 * installed driver path under the Windows directory.
 */
namespace PRIBETIX.Maint;

/// <summary>Product, WSDK, driver and task names trusted by PRIBETIX.Maint.</summary>
public static class MaintenanceManifest
{
    public const string ProductName = "Watchdog Anti-Virus";
    public const int ProductId = 3;
    public const ushort Amd64Machine = 0x8664;
    public const string ExpectedPublisher = "CYTENOR.COM, LLC";
    public const string ProductProcessName = "PRIBETIX";
    public const string ProductFileName = "PRIBETIX.exe";
    public const string ProductAssemblyName = "PRIBETIX.dll";
    public const string ProductExitEventName =
        @"Global\87F54F52-1D9C-4A14-B23F-1995A1FBEEFE";
    public const string SdkDirectoryName = "sdk";
    public const string SdkFileName = "wsdk-antivirus.dll";
    public const string DriverPayloadName = "wsdk-driver.sys";
    public const string WebDriverPayloadName = "wsdk-web-driver.sys";
    public const string DriverServiceName = "wsdk";
    public const string WebDriverServiceName = "wsdkd-web";
    public const string DriverInstalledName = "wsdkd.sys";
    public const string WebDriverInstalledName = "wsdkd-web.sys";
    public const string RegistryPath = @"SOFTWARE\WSDKGlobalReg";
    public static readonly string[] MicrosoftRuntimePublishers =
    [
        "Microsoft Windows",
        "Microsoft Windows Software Compatibility Publisher",
        "Microsoft Corporation"
    ];
    public static readonly string[] TaskNames =
    [
        @"AVSkipUAC", @"AVUpdateCheck", @"AVScheduledScan", @"AVUScheduledScan"
    ];
    public static readonly string[] ClosedPayloadDirectories =
        ["DefaultDatabases", "DefaultWebDatabases", "licenses", "certs"];

    /// <summary>
    /// Matches only on the file name, case-insensitively: it must end in .dll and start with one of
    /// three prefixes. For example, "vcruntime140_1.dll" matches, but "vcruntime140.pdb" does not.
    /// </summary>
    public static bool IsMicrosoftRuntimeFile(string path)
    {
        string file = Path.GetFileName(path);
        return file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) &&
            (file.StartsWith("concrt140", StringComparison.OrdinalIgnoreCase) ||
             file.StartsWith("msvcp140", StringComparison.OrdinalIgnoreCase) ||
             file.StartsWith("vcruntime140", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The embedded payload generated after signing and immediately before publishing.</summary>
    public static IReadOnlyList<PayloadEntry> Payload => MaintenancePayloadManifest.Entries;

    /// <summary>Release version stamped into the native WSDK library.</summary>
    public static string ReleaseVersion => "1.9.52";

    /// <summary>Converts x.y.z.w payload metadata into the native wsdkVersion integer.</summary>
    public static bool TryGetNativeSdkVersion(string? fileVersion, out uint nativeVersion)
    {
        nativeVersion = 0;
        return Version.TryParse(fileVersion, out Version? version) && version.Revision >= 0 &&
            uint.TryParse($"{version.Major}{version.Minor}{version.Build}{version.Revision}",
                out nativeVersion);
    }

    /// <summary>
    /// Example: DriverPath(DriverInstalledName) yields &lt;Windows&gt;\System32\drivers\wsdkd.sys.
    /// </summary>
    public static string DriverPath(string installedName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "drivers", installedName);
}
