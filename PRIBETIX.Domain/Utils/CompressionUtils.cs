using System.IO.Compression;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.Domain.Utils;

public class CompressionUtils
{
    /// <summary>
    /// Gzips the data; name only tells the log what failed. Null when it cannot be compressed.
    /// </summary>
    public byte[] GzipCompress(byte[] data, string name = null)
    {
        try
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                gzip.Write(data, 0, data.Length);
            }
            return output.ToArray();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Cannot compress data. Name: {0}", name);
            return null;
        }
    }
}
