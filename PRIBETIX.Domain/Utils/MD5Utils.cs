using System.Security.Cryptography;

namespace PRIBETIX.Domain.Utils;

public static class MD5Utils
{
    /// <summary>
    /// The MD5 of the data as lowercase hex.
    /// </summary>
    public static string ComputeMD5(byte[] data) => Convert.ToHexStringLower(MD5.HashData(data));
}
