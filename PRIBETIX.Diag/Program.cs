/*
 * Gathers diagnostic files for the Watchdog Anti-Virus app and its SDK into one zip archive on the
 * user's desktop. Main runs each Collect step in turn, and every step reads the files it finds
 * through ReadFile into the shared LOG_COLLECTION dictionary, keyed by file name alone.
 * CreateZipFile runs last because it builds the archive only from what that dictionary holds by
 * then. Sources that don't exist are skipped without any message.
 */
using System.IO.Compression;

namespace PRIBETIX.Diag
{
    internal class Program
    {
        private static readonly string LOCAL_APP_DATA_DIR = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static readonly string APP_LOG_PATH = Path.Combine(LOCAL_APP_DATA_DIR, "Watchdog Anti-Virus", "app.log");
        private static readonly string APP_REG_LM_APP_PATH = Path.Combine(LOCAL_APP_DATA_DIR, "Watchdog Anti-Virus", "lm_app.reg");
        private static readonly string APP_REG_CU_GLB_PATH = Path.Combine(LOCAL_APP_DATA_DIR, "Watchdog Anti-Virus", "cu_glb.reg");
        private static readonly string APP_REG_LM_SDK_PATH = Path.Combine(LOCAL_APP_DATA_DIR, "Watchdog Anti-Virus", "lm_sdk.reg");
        private static readonly string SDK_LOG_PATH = Path.Combine(LOCAL_APP_DATA_DIR, "WSDK", "Logs", "w.log");
        private static readonly string SDK_UPDATE_LOG_PATH = Path.Combine(LOCAL_APP_DATA_DIR, "WSDK", "Logs", "update.log");
        private static readonly string SDK_SCAN_REPORT_DIR = Path.Combine(LOCAL_APP_DATA_DIR, "WSDK", "Reports");
        /// <summary>
        /// Built from the root of the drive that holds the system directory, not from
        /// LocalApplicationData like the other paths.
        /// </summary>
        private static readonly string SDK_DRIVER_LOG_PATH = Path.GetPathRoot(Environment.SystemDirectory) + "\\Windows\\WSDK-driver.log";

        /// <summary>
        /// Maps entry name to file contents; the name has no directory part, so files from
        /// different folders share one flat namespace in the zip.
        /// </summary>
        private static Dictionary<string, byte[]> LOG_COLLECTION = new Dictionary<string, byte[]>();
        /// <summary>
        /// Chunk size in bytes for ReadFile's copy loop.
        /// </summary>
        private static readonly int BUFFER_SIZE = 16384;

        static void Main(string[] args)
        {
            Console.WriteLine("Watchdog Anti-Virus Diagnostic Tool");
            Console.WriteLine("===================================");

            Console.Write("- Collecting application logs... ");
            CollectAppLogs();
            Console.WriteLine("DONE");

            Console.Write("- Collecting SDK logs... ");
            CollectSdkLogs();
            Console.WriteLine("DONE");

            Console.Write("- Collecting setup logs... ");
            CollectSetupLogs();
            Console.WriteLine("DONE");

            Console.Write("- Collecting registry keys... ");
            CollectAppRegistry();
            Console.WriteLine("DONE");

            Console.Write("- Collecting scan reports... ");
            // Takes the three most recently written reports; setup logs above use the default of
            // one.
            CollectScanReports(3);
            Console.WriteLine("DONE");

            Console.Write("- Creating zip file on user's desktop directory... ");
            CreateZipFile();
            Console.WriteLine("DONE");

            Console.WriteLine("===================================");
            Console.WriteLine("Completed" + Environment.NewLine + Environment.NewLine);
            // Keeps the console window open for three seconds so the result can be read before the
            // process exits.
            Thread.Sleep(3000);
        }

        private static void CollectAppLogs()
        {
            if (File.Exists(APP_LOG_PATH))
            {
                LOG_COLLECTION.Add(Path.GetFileName(APP_LOG_PATH), ReadFile(APP_LOG_PATH));
            }
        }

        private static void CollectSdkLogs()
        {
            if (File.Exists(SDK_LOG_PATH))
            {
                LOG_COLLECTION.Add(Path.GetFileName(SDK_LOG_PATH), ReadFile(SDK_LOG_PATH));
            }

            if (File.Exists(SDK_UPDATE_LOG_PATH))
            {
                LOG_COLLECTION.Add(Path.GetFileName(SDK_UPDATE_LOG_PATH), ReadFile(SDK_UPDATE_LOG_PATH));
            }

            if (File.Exists(SDK_DRIVER_LOG_PATH))
            {
                LOG_COLLECTION.Add(Path.GetFileName(SDK_DRIVER_LOG_PATH), ReadFile(SDK_DRIVER_LOG_PATH));
            }
        }

        private static void CollectAppRegistry()
        {
            if (File.Exists(APP_REG_LM_APP_PATH))
            {
                LOG_COLLECTION.Add(Path.GetFileName(APP_REG_LM_APP_PATH), ReadFile(APP_REG_LM_APP_PATH));
            }

            if (File.Exists(APP_REG_CU_GLB_PATH))
            {
                LOG_COLLECTION.Add(Path.GetFileName(APP_REG_CU_GLB_PATH), ReadFile(APP_REG_CU_GLB_PATH));
            }

            if (File.Exists(APP_REG_LM_SDK_PATH))
            {
                LOG_COLLECTION.Add(Path.GetFileName(APP_REG_LM_SDK_PATH), ReadFile(APP_REG_LM_SDK_PATH));
            }
        }

        /// <summary>
        /// Picks files by LastWriteTime, newest first; with five reports and count 3 the three
        /// newest are added, and with two reports both are added, since Take stops at what exists.
        /// </summary>
        private static void CollectScanReports(int count = 1)
        {
            if (!Directory.Exists(SDK_SCAN_REPORT_DIR))
            {
                return;
            }

            foreach (var item in new DirectoryInfo(SDK_SCAN_REPORT_DIR).GetFiles().OrderByDescending(f => f.LastWriteTime).Take(count).Select(f => f.FullName).ToList())
            {
                LOG_COLLECTION.Add(Path.GetFileName(item), ReadFile(item));
            }
        }

        private static void CollectSetupLogs(int count = 1)
        {
            // Only temp files named like "Setup Log 20….txt" qualify, and only the newest count of
            // them are kept.
            var list = new DirectoryInfo(Path.GetTempPath()).GetFiles().Where(f => f.Name.StartsWith("Setup Log 20") && f.Name.EndsWith(".txt"))
                .OrderByDescending(f => f.LastWriteTime).Take(count).Select(f => f.FullName).ToList();

            if (list == null)
            {
                return;
            }

            foreach (var item in list)
            {
                LOG_COLLECTION.Add(Path.GetFileName(item), ReadFile(item));
            }
        }

        /// <summary>
        /// Returns the whole file as a byte array, or null after printing the path and exception
        /// when opening or reading fails.
        /// </summary>
        public static byte[] ReadFile(string path)
        {
            try
            {
                // FileShare.ReadWrite lets the open succeed while another process still has the
                // log open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var buff = new byte[BUFFER_SIZE];
                    using (var memStream = new MemoryStream())
                    {
                        int count = 0;
                        // Copies in BUFFER_SIZE chunks until Read returns 0; count bounds each
                        // write, so a final partial chunk, such as 1000 bytes of a 17384-byte
                        // file, adds no stale buffer bytes.
                        while ((count = fs.Read(buff, 0, buff.Length)) > 0)
                        {
                            memStream.Write(buff, 0, count);
                        }

                        return memStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"An error occurred while reading application log.{Environment.NewLine} " +
                    $"Path: {path}{Environment.NewLine}" +
                    $"Error: {ex}");
            }

            return null;
        }

        public static void CreateZipFile()
        {
            using (MemoryStream compressedFileStream = new MemoryStream())
            {
                // The leaveOpen argument is true so the memory stream survives disposing the
                // archive; that disposal writes the zip's closing records, so the copy to disk has
                // to come after this block ends.
                using (ZipArchive zipArchive = new ZipArchive(compressedFileStream, ZipArchiveMode.Create, true))
                {
                    foreach (var item in LOG_COLLECTION)
                    {
                        // Fastest trades compression ratio for speed; each dictionary entry
                        // becomes one archive entry.
                        var entry = zipArchive.CreateEntry(item.Key, CompressionLevel.Fastest);

                        using (var fs = entry.Open())
                        {
                            fs.Write(item.Value);
                        }
                    }
                }

                // FileMode.Create overwrites any earlier PRIBETIX-logs.zip on the desktop.
                using (FileStream fileStream = new FileStream(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PRIBETIX-logs.zip"),
                    FileMode.Create,
                    FileAccess.Write))
                {
                    // WriteTo copies the whole memory buffer whatever the stream's current
                    // position, so no rewind is needed first.
                    compressedFileStream.WriteTo(fileStream);
                }
            }
        }
    }
}
