/*
 * Reads diagnostic material from disk, the registry and the running app, and returns raw bytes or
 * name-to-bytes dictionaries for the error and false positive reporters to compress. The paths
 * come from the constructor and are kept as given. Failures are logged and turned into null or a
 * missing entry instead of exceptions, and the callers' AppendData methods then skip them.
 * Registry files are produced by running reg export through cmd.exe into the app data folder and
 * are read back from there.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using static PRIBETIX.Domain.Config.Registry;
using PRIBETIX.Domain.Models;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Shared;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.UI.Services
{
    public class LogCollector
    {
        #region Fields

        private readonly string appDataPath;
        private readonly string uiLogPath;
        private readonly string sdkLogPath;
        private readonly string updateLogPath;
        private readonly string reportsDir;

        /// <summary>
        /// Chunk size in bytes, 16 KB, used by the copy loop in ReadFile.
        /// </summary>
        private static readonly int BUFFER_SIZE = 16384;
        
        #endregion

        #region Ctor

        /// <summary>
        /// Empty paths are logged as errors but still stored; the object is built either way, and
        /// later file checks simply fail for those paths.
        /// </summary>
        public LogCollector(string appDataPath, string uiLogPath, string sdkLogPath, string updateLogPath, string reportsDir)
        {
            if(appDataPath.IsNullOrEmpty())
                Logger.Error("Local app data path cannot be null or empty");

            if(uiLogPath.IsNullOrEmpty())
                Logger.Error("UI log path cannot be null or empty");

            if(sdkLogPath.IsNullOrEmpty())
                Logger.Error("SDK log path cannot be null or empty");

            if(updateLogPath.IsNullOrEmpty())
                Logger.Error("SDK update log path cannot be null or empty");

            if(reportsDir.IsNullOrEmpty())
                Logger.Error("Scan report directory path cannot be null or empty");

            this.appDataPath = appDataPath;
            this.uiLogPath = uiLogPath;
            this.sdkLogPath = sdkLogPath;
            this.updateLogPath = updateLogPath;
            this.reportsDir = reportsDir;
        }

        #endregion

        #region Public Methods

        public byte[] CollectUILogs()
        {
            Logger.Debug("Collection UI logs...");
            // A missing file gives null, which callers treat as nothing to attach.
            if(!File.Exists(uiLogPath))
            {
                Logger.Warn("UI log file does not exist. Path {0}", uiLogPath);
                return null;
            }

            return ReadFile(uiLogPath);
        }

        public byte[] CollectClientInfo()
        {
            Logger.Debug("Constructing client info in byte array...");
            try
            {
                // Values come from the environment, app settings and license state at the moment
                // of the call.
                var clientData = new ClientData()
                {
                    ComputerName = Environment.MachineName,
                    UserName = Environment.UserName,
                    OperatingSystem = Utils.GetOSVersion(),
                    OSArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                    Culture = App.Settings.ActiveLanguage,
                    DomainName = Environment.UserDomainName,
                    VersionString = Utils.GetVersionString(),
                    IsLicensed = !App.License.IsTrial,
                    License = App.License.Key,
                    Remaining = App.License.RemainingDays,
                    IsBeta = PRIBETIX.Domain.Config.Registry.SDK.IsBeta
                };

                // Utils.GetDomainInfo fills these through ref, so they start at false and zero.
                bool isDomainMember = false;
                NetJoinStatus domainStatus = 0;
                Utils.GetDomainInfo(ref isDomainMember, ref domainStatus);

                clientData.IsDomainMember = isDomainMember;
                clientData.DomainStatus = domainStatus;
                // Returned as UTF-8 JSON; any exception while building it yields null.
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(clientData));
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "An error occurred while constructiong client info in byte array");
            }

            return null;
        }

        /// <summary>
        /// fileName must be one of the two names ExportApplicationRegistry writes, "lm_sdk.reg" or
        /// "lm_app.reg"; otherwise the lookup finds no file and returns null.
        /// </summary>
        public byte[] CollectAppRegistry(string fileName)
        {
            try
            {
                Logger.Debug("Exporting application registry...");
                // Both keys are exported on every call, whichever file is read afterwards.
                ExportApplicationRegistry();

                Logger.Debug("Collecting application registry...");
                var exportReleationalPath = Path.Combine(appDataPath, fileName);

                if(!File.Exists(exportReleationalPath))
                {
                    Logger.Warn("Application registry file does not exist. Path {0}", exportReleationalPath);
                    return null;
                }

                Logger.Debug("Application registry collected successfully");
                return File.ReadAllBytes(exportReleationalPath);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "An error occurred while collecting application registry. FileName: {0}", fileName);
            }
            return null;
        }

        /// <summary>
        /// Returns the newest reportCount reports keyed "ScanReport1.txt", "ScanReport2.txt" and so
        /// on; the prefix increment makes numbering start at 1. A null result from the report
        /// controller gives an empty dictionary, and an exception gives null.
        /// </summary>
        public Dictionary<string, byte[]> CollectScanReport(int reportCount = 1)
        {
            Logger.Debug("Collection top {0} scan reports...", reportCount);
            Dictionary<string, byte[]> reports = new Dictionary<string, byte[]>();
            try
            {
                var latestScanReports = UI.Controller.ReportController.GetInstance(reportsDir).GetLatestScanReports(reportCount);
                
                if(latestScanReports.IsNotNull())
                {
                    var counter = 0;
                    foreach(var report in latestScanReports)
                    {
                        reports.Add("ScanReport" + ++counter + ".txt", report);
                    }
                }
                return reports;
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "An error occurred while collecting scan reports. Count: {0}", reportCount);
            }
            return null;
        }

        /// <summary>
        /// Each file is read in its own try block, so a failure on the SDK log does not lose the
        /// update log. Keys are bare file names, so if both paths share a name the second Add
        /// throws and that log is dropped. A value can be null when ReadFile fails.
        /// </summary>
        public Dictionary<string, byte[]> CollectSdkLogs()
        {
            var logs = new Dictionary<string, byte[]>();
            try
            {
                Logger.Debug("Collecting SDK logs...");

                if(File.Exists(sdkLogPath))
                {
                    logs.Add(Path.GetFileName(sdkLogPath), ReadFile(sdkLogPath));
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "An error occurred while collecting SDK logs");
            }

            try
            {
                Logger.Debug("Collecting SDK update logs...");

                if(File.Exists(updateLogPath))
                {
                    logs.Add(Path.GetFileName(updateLogPath), ReadFile(updateLogPath));
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "An error occurred while collecting SDK update logs");
            }

            return logs;
        }

        /// <summary>
        /// Looks in the user's temp folder for files whose names start with "Setup Log 20" and end
        /// with ".txt", takes setupLogCount of them, newest first by last write time. No match
        /// gives an empty dictionary; any read error discards everything and returns null.
        /// </summary>
        public Dictionary<string, byte[]> CollectSetupLogs(int setupLogCount = 1)
        {
            Logger.Debug("Collecting setup logs...");

            Dictionary<string, byte[]> logs = new Dictionary<string, byte[]>();
            List<string> setupLogPaths = new List<string>();
            try
            {
                setupLogPaths = EnumarateFiles(Path.GetTempPath(), setupLogCount, "Setup Log 20", ".txt");
                
                if(setupLogPaths.IsNull())
                {
                    Logger.Debug("No setup logs was found");

                    return null;
                }

                foreach(var path in setupLogPaths)
                {
                    logs.Add(Path.GetFileName(path), File.ReadAllBytes(path));
                }

                return logs;
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "An error occurred while collecting setup logs.");
            }
            return null;
        }

        /// <summary>
        /// FileShare.ReadWrite lets this open a log that a writer still holds open. The file is
        /// copied in BUFFER_SIZE chunks until Read returns 0, and any error gives null.
        /// </summary>
        public byte[] ReadFile(string path)
        {
            try
            {
                using(var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var buffer = new byte[BUFFER_SIZE];

                    using(MemoryStream ms = new MemoryStream())
                    {
                        int bytesRead = 0;
                        while((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ms.Write(buffer, 0, bytesRead);
                        }

                        return ms.ToArray();
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "An error occurred while reading debug dump file. Path: {0}", path);
            }
            return null;
        }

        public void ExportApplicationRegistry()
        {
            try
            {
                var sdkRegExportPath = Path.Combine(appDataPath, "lm_sdk.reg");
                var appRegExportPath = Path.Combine(appDataPath, "lm_app.reg");
                var sdkRegPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WSDKGlobalReg";
                var appRegPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\" + RebrandManager.BrandInfo.DefaultDirName;

                // /C makes cmd run the line and exit; /y overwrites an earlier export, and /reg:64
                // selects the 64-bit registry view for the SDK key only.
                string sdkExportComm = "/C reg export \"" + sdkRegPath + "\" \"" + sdkRegExportPath + "\" /y /reg:64";
                string appExportComm = "reg export \"" + appRegPath + "\" \"" + appRegExportPath + "\" /y";

                int exitCode = 1;
                // The two commands are joined with &&, so the app key is exported only if the SDK
                // export exits with 0; RunProcess reports the exit code through out.
                if(Utils.RunProcess("cmd.exe", sdkExportComm + " && " + appExportComm, out exitCode))
                {
                    Logger.Debug("Registry export process completed. ExitCode: {0} RegKey: {1}", exitCode, sdkExportComm + " && " + appExportComm);
                }
                else
                {
                    Logger.Debug("Registry export process failed. ExitCode: {0}", exitCode);
                }

                // Logged whether or not the export succeeded.
                Logger.Debug("Application registry exported");
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "An error occurred while exporting application registry");
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Lists only the top level of path. Example: with take 1 and several matches written at
        /// different times, only the full path of the most recently written file is returned.
        /// </summary>
        private List<string> EnumarateFiles(string path, int take, string startsWith, string endsWith)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            return directoryInfo.GetFiles().Where(f => f.Name.StartsWith(startsWith) && f.Name.EndsWith(endsWith)).OrderByDescending(f => f.LastWriteTime)
                    .Take(take).Select(f => f.FullName).ToList();
        }

        #endregion
    }
}
