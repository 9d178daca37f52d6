using System.Security.Cryptography;

namespace PRIBETIX.Maint;

public sealed record PayloadEntry(
    string RelativePath,
    string Hash,
    string FileVersion,
    string ProductVersion,
    bool IsPortableExecutable,
    ushort Machine,
    bool RequirePublisherSignature);

public static class MaintenanceManifest
{
    public const string ProductName = "Sentinel Anti-Virus";
    public const int ProductId = 3;
    public const ushort Amd64Machine = 0x8664;
    public const string ExpectedPublisher = "CYTENOR.COM, LLC";
    public static string ReleaseVersion => "1.9.52";
    public const string ProductProcessName = "PRIBETIX";
    public const string ProductFileName = ProductProcessName + ".exe";
    public const string ProductAssemblyName = ProductProcessName + ".dll";
    public const string ProductExitEventName = @"Global\87F54F52-1D9C-4A14-B23F-1995A1FBEEFE";
    public const string SdkDirectoryName = "sdk";
    public const string SdkFileName = "wsdk-antivirus.dll";
    public const string DriverPayloadName = "wsdk-driver.sys";
    public const string WebDriverPayloadName = "wsdk-web-driver.sys";
    public const string DriverServiceName = "wsdk";
    public const string WebDriverServiceName = "wsdkd-web";
    public const string DriverInstalledName = DriverServiceName + "d.sys";
    public const string WebDriverInstalledName = WebDriverServiceName + ".sys";
    public const string RegistryPath = @"SOFTWARE\WSDKGlobalReg";
    public static readonly string[] MicrosoftRuntimePublishers =
    [
        "Microsoft Windows", "Microsoft Windows Software Compatibility Publisher",
        "Microsoft Corporation"
    ];
    public static readonly string[] TaskNames =
        ["AVSkipUAC", "AVUpdateCheck", "AVScheduledScan", "AVUScheduledScan"];
    public static readonly string[] ClosedPayloadDirectories =
        ["DefaultDatabases", "DefaultWebDatabases", "licenses", "certs"];

    public static IReadOnlyList<PayloadEntry> Payload =>
        MaintenancePayloadManifest.Entries;

    public static bool IsMicrosoftRuntimeFile(string path)
    {
        string name = Path.GetFileName(path);
        return name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) &&
               (name.StartsWith("concrt140", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("msvcp140", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("vcruntime140", StringComparison.OrdinalIgnoreCase));
    }

    public static bool TryGetNativeSdkVersion(string fileVersion, out uint nativeVersion)
    {
        nativeVersion = 0;
        return Version.TryParse(fileVersion, out Version? version) && version.Revision >= 0 &&
               uint.TryParse($"{version.Major}{version.Minor}{version.Build}{version.Revision}",
                   out nativeVersion);
    }

    public static string DriverPath(string installedName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "drivers", installedName);
}

internal static class PayloadHasher
{
    public static bool TryHash(string path, out string hash, out ushort machine, out bool isPe)
    {
        hash = string.Empty;
        machine = 0;
        isPe = false;
        try
        {
            byte[] file = File.ReadAllBytes(path);
            // Files shorter than a DOS header or without the MZ signature are hashed whole, so
            // non-PE payload such as databases still get a plain SHA-256.
            if (file.Length < 0x40 || file[0] != (byte)'M' || file[1] != (byte)'Z')
            {
                hash = Convert.ToHexString(SHA256.HashData(file));
                return true;
            }
            // The DOS header stores the offset of the PE signature at 0x3C; it must leave room for
            // the signature and the 20-byte file header.
            int ntOffset = BitConverter.ToInt32(file, 0x3c);
            if (ntOffset < 0 || ntOffset > file.Length - 0x18 ||
                BitConverter.ToUInt32(file, ntOffset) != 0x00004550)
                return false;
            machine = BitConverter.ToUInt16(file, ntOffset + 4);
            isPe = true;
            // SizeOfOptionalHeader sits 20 bytes past the signature, and the optional header
            // starts right after the 4-byte signature and 20-byte file header.
            ushort optionalSize = BitConverter.ToUInt16(file, ntOffset + 20);
            int optionalOffset = ntOffset + 24;
            if (optionalSize < 0x78 || optionalOffset > file.Length - optionalSize)
                return false;
            ushort magic = BitConverter.ToUInt16(file, optionalOffset);
            // PE32 (0x10b) and PE32+ (0x20b) place the data directories at different offsets; any
            // other magic is rejected below.
            int directoriesOffset = magic switch
            {
                0x010b => optionalOffset + 96,
                0x020b => optionalOffset + 112,
                _ => -1
            };
            int numberOffset = magic switch
            {
                0x010b => optionalOffset + 92,
                0x020b => optionalOffset + 108,
                _ => -1
            };
            // The security directory is entry 4, so at least five directory entries must be
            // declared before it can be read.
            const uint mandatoryDebugEntries = 5;
            if (directoriesOffset < 0 || BitConverter.ToUInt32(file, numberOffset) <
                mandatoryDebugEntries)
                return false;

            // The checksum field is at the same offset in PE32 and PE32+, so one value serves
            // both.
            int checksumOffset = optionalOffset + 64;
            int securityDirectoryOffset = directoriesOffset + 32;
            uint securityOffset = BitConverter.ToUInt32(file, securityDirectoryOffset);
            uint securitySize = BitConverter.ToUInt32(file, securityDirectoryOffset + 4);
            byte[] image;
            // With no certificate table the whole file is hashed; otherwise the table must end
            // exactly at end of file and is cut away.
            if (securityOffset == 0 && securitySize == 0)
            {
                image = (byte[])file.Clone();
            }
            else
            {
                ulong securityEnd = securityOffset + (ulong)securitySize;
                if (securitySize < 8 || securityEnd != (ulong)file.Length ||
                    securityOffset > int.MaxValue)
                    return false;
                image = new byte[securityOffset];
                Buffer.BlockCopy(file, 0, image, 0, image.Length);
            }
            // Zeroing the security entry and recomputing the checksum makes the hash the same
            // whether or not the file was signed after it was built.
            Array.Clear(image, securityDirectoryOffset, 8);
            Array.Clear(image, checksumOffset, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(CalculatePeChecksum(image, checksumOffset)),
                0, image, checksumOffset, 4);
            hash = Convert.ToHexString(SHA256.HashData(image));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Folds 16-bit little-endian words with end-around carry, skipping the two words of the
    /// checksum field, then adds the image length. An odd final byte counts as a word with a zero
    /// high byte.
    /// </summary>
    private static uint CalculatePeChecksum(byte[] image, int checksumOffset)
    {
        ulong sum = 0;
        for (int offset = 0; offset < image.Length; offset += 2)
        {
            if (offset == checksumOffset || offset == checksumOffset + 2) continue;
            uint word = image[offset];
            if (offset + 1 < image.Length)
                word |= (uint)image[offset + 1] << 8;
            sum += word;
            sum = (sum & 0xffff) + (sum >> 16);
        }
        sum = (sum & 0xffff) + (sum >> 16);
        return unchecked((uint)(sum + (ulong)image.Length));
    }
}
