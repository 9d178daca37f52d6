/*
 * Compares a latest-version record with the running version. When the record is newer, it
 * downloads the setup, checks it against the record's MD5 and saves the record as
 * UpdateConfig.json in the data folder. CheckUpdate reports its outcome through the UpdateChecked
 * event. Update later reads that file and runs the setup, either because a user asked or because
 * the record is forced. The config file is the only state the two calls share, so Update does
 * nothing until a CheckUpdate has saved it. CleanTempUpdateFiles removes setup executables and the
 * config file from the same folder.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PRIBETIX.Domain.Models;
using PRIBETIX.Domain.Net;
using PRIBETIX.SDK;
using PRIBETIX.Shared.Extensions;
using static PRIBETIX.Shared.Constants;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Domain.Utils;

namespace PRIBETIX.Domain.Update;

using Utils = PRIBETIX.Shared.Helpers.Utils;

public class UpdateManager
{
    /// <summary>
    /// Update's fixed return values. When a setup actually runs through RunProcess, its own exit
    /// code is returned instead, so callers may see other numbers too.
    /// </summary>
    private const int UpdateSucceededCode = 0;
    private const int UpdateFailedCode = 1;
    private const int NoUpdateFoundCode = 2;
    private const int NoForceUpdateCode = 3;

    public event EventHandler<UpdateCheckedArgs> UpdateChecked;
    /// <summary>
    /// When set, it is attached to the download client's ProxyAuthRequired event before each
    /// download; null leaves the client without a handler.
    /// </summary>
    public Func<bool> ProxyAuthRequired;

    public void CheckUpdate(Models.Update latestVersionInfo)
    {
        // Both versions go through Utils.GetVersionAsInt, so they are compared as plain integers.
        int latestVersionAsInt = Utils.GetVersionAsInt(latestVersionInfo.LatestVersion);
        int currentVersionAsInt = Utils.GetVersionAsInt();
        Logger.Info("Checking for an update... CurrentVersion: {0} LatestVersion: {1}", currentVersionAsInt,
            latestVersionAsInt);

        // An equal or older latest version reports UpdateNotAvailable and touches no files.
        if (latestVersionAsInt <= currentVersionAsInt)
        {
            Logger.Info("Application is up to date. Version: {0}", currentVersionAsInt);
            OnUpdateChecked(new UpdateCheckedArgs
            {
                Status = UpdateStatus.UpdateNotAvailable,
                LatestVersionInfo = latestVersionInfo
            });
        }
        else
        {
            string updateConfigFilePath = GetUpdateConfigFilePath();
            // The config is deleted and saved before the setup is known to be good, so every
            // failure path below deletes it again. If the delete or save fails here, the method
            // returns without raising UpdateChecked.
            if (!DeleteUpdateConfigIfExists(updateConfigFilePath))
            {
                Logger.Error("Cannot delete update config file to save a new one. LatestVersion: {0}, IsForced: {1}",
                    latestVersionInfo.LatestVersion, latestVersionInfo.IsForced);
                return;
            }

            if (!SaveUpdateConfig(updateConfigFilePath, latestVersionInfo))
            {
                Logger.Error("Cannot save the new update config file. LatestVersion: {0}, IsForced: {1}",
                    latestVersionInfo.LatestVersion, latestVersionInfo.IsForced);
                return;
            }

            string setupFullPath = GetSetupFilePath(latestVersionInfo.LatestVersion);
            // A setup already on disk for this version is reused rather than downloaded, but it is
            // still checked against the new record's MD5.
            if (IsAlreadyExists(setupFullPath))
            {
                Logger.Info("Setup file for version {0} already exists on the disk. Verifying the file...", latestVersionInfo.LatestVersion);
                if (!VerifyUpdate(latestVersionInfo))
                {
                    Logger.Error(new ArgumentException("Setup file MD5 is missing or corrupted!"),
                        "Update could not be verified!");
                    // No update run may start an unverified setup.
                    DeleteUpdateConfigIfExists(updateConfigFilePath);
                    OnUpdateChecked(new UpdateCheckedArgs
                    {
                        Status = UpdateStatus.UpdateCheckFailed,
                        LatestVersionInfo = latestVersionInfo,
                        IsVerificationError = true
                    });
                    return;
                }

                OnUpdateChecked(new UpdateCheckedArgs
                {
                    Status = UpdateStatus.UpdateAvailable,
                    LatestVersionInfo = latestVersionInfo
                });
            }
            else
            {
                // DownloadUpdate raises UpdateCheckFailed itself when the download or verification
                // fails. When writing the file or the config fails, it returns false with no
                // event, so listeners hear nothing in those cases.
                bool succeeded = DownloadUpdate(latestVersionInfo);
                if (succeeded)
                {
                    OnUpdateChecked(new UpdateCheckedArgs
                    {
                        Status = UpdateStatus.UpdateAvailable,
                        LatestVersionInfo = latestVersionInfo
                    });
                }
                else
                {
                    // No update run may start a setup that is missing or unverified.
                    DeleteUpdateConfigIfExists(updateConfigFilePath);
                }
            }
        }
    }

    /// <summary>
    /// A user run starts the setup directly and returns its exit code. A run that is not
    /// user-initiated starts the setup only when the saved record is forced, and otherwise returns
    /// NoForceUpdateCode (3).
    /// </summary>
    public int Update(bool byUser = false)
    {
        Logger.Info($"################## Update is starting. UserInitiated: {byUser} ##################");

        string updateConfigFilePath = GetUpdateConfigFilePath();
        string currentVersion = Utils.GetVersionString();

        // With no saved config there is nothing to install, which gives NoUpdateFoundCode (2).
        if (!File.Exists(updateConfigFilePath))
        {
            Logger.Info("No update config file was found yet.");
            return NoUpdateFoundCode;
        }

        if (!ReadUpdateConfig(updateConfigFilePath, out Models.Update updateInfo))
        {
            Logger.Error($"Cannot read update config info. Exists: {File.Exists(GetUpdateConfigFilePath())}");
            return UpdateFailedCode;
        }


        // If the running version has already reached the saved version, the result is success (0)
        // and the config file is left in place.
        if (Utils.GetVersionAsInt() >= Utils.GetVersionAsInt(updateInfo.LatestVersion))
        {
            Logger.Info("Product is up to date. Version: " + currentVersion);
            return UpdateSucceededCode;
        }

        bool updateRet = false;
        // Starts as failed (1), so if RunProcess leaves it unchanged the caller still sees a
        // failure.
        int updateExitCode = UpdateFailedCode;
        string updateOutput = string.Empty;

        if (byUser)
        {
            Logger.Info($"Updating.... " +
                        $"CurrentVersion: {currentVersion} - " +
                        $"LatestVersion: {updateInfo.LatestVersion} - " +
                        $"Parameters: {updateInfo.Params}");
            // RunProcess takes the setup path and its parameters separately and fills in the exit
            // code and output through ref.
            updateRet = Utils.RunProcess(GetSetupFilePath(updateInfo.LatestVersion), updateInfo.Params,
                ref updateExitCode, ref updateOutput);

            Logger.Info($"Update has been run by user. " +
                        $"Result: {updateRet}, " +
                        $"ExitCode: {updateExitCode}, " +
                        $"Output: {updateOutput}");

            return updateExitCode;
        }

        if (updateInfo.IsForced)
        {
            Logger.Info(
                "This is a forced updated triggered by scheduled task. Scheduled task will now attempt to RunAsUser...");
            // RunAsUser takes a single command string, so the path and parameters are joined with
            // one space.
            string forceUpdateCommand = GetSetupFilePath(updateInfo.LatestVersion) + " " + updateInfo.Params;
            Logger.Debug("Update command: " + forceUpdateCommand);

            // On success the method returns 0 at once; the setup's own exit code is not collected
            // on this path.
            bool runAsUserRet = SDKManager.Instance.RunAsUser(forceUpdateCommand);
            if (runAsUserRet)
            {
                Logger.Info($"Update has been run by system. " +
                            $"Method: RunAsUser, " +
                            $"Result: {runAsUserRet}, " +
                            $"ExitCode: {UpdateSucceededCode}");

                return UpdateSucceededCode;
            }

            Logger.Error("Failed to execute update file with RunAsUser.");
            Logger.Warn(
                "Scheduled task could not execute RunAsUser on update file. Scheduled task will now attempt to RunProcess as the last resort...");
            // Fallback when RunAsUser fails; its exit code becomes the return value, just as in
            // the user-initiated branch.
            updateRet = Utils.RunProcess(GetSetupFilePath(updateInfo.LatestVersion), updateInfo.Params,
                ref updateExitCode, ref updateOutput);

            Logger.Info($"Update has been run by system. " +
                        $"Method: RunProcess, " +
                        $"Result: {updateRet}, " +
                        $"ExitCode: {updateExitCode}, " +
                        $"Output: {updateOutput}");

            return updateExitCode;
        }

        Logger.Info("It is not a forced update and it is not triggered by user. Skipping the auto update...");
        return NoForceUpdateCode;
    }

    public void CleanTempUpdateFiles()
    {
        try
        {
            Logger.Info("Cleaning temporary update files...");
            // Directory.GetFiles throws if the data folder is missing, and the outer catch logs
            // that.
            string[] files = Directory.GetFiles(Path.Combine(App.BASE_DIRECTORY, "data"));
            Logger.Info("There are {0} file(s) in temporary data directory.", files.Count());

            foreach (var filePath in files)
            {
                // Removes every ".exe" in the folder, not only setups, plus the config file. The
                // extension test is case-sensitive, so ".EXE" files stay.
                if (Path.GetExtension(filePath) == ".exe" || Path.GetFileName(filePath) == "UpdateConfig.json")
                {
                    Logger.Info("Deleting {0} temporary update file...", filePath);
                    // Each delete has its own catch, so one locked file does not stop the rest
                    // from being removed.
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception exc)
                    {
                        Logger.Error(exc, "Cannot delete file {0}", filePath);
                    }
                }
            }
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "An error occurred while cleaning temporary update files.");
        }
    }

    private bool DownloadUpdate(Models.Update latestVersionInfo)
    {
        try
        {
            Logger.Info("Checking if there is a need to download version {0} from {1}", latestVersionInfo.LatestVersion, latestVersionInfo.SetupURL);
            string setupFilePath = GetSetupFilePath(latestVersionInfo.LatestVersion);
            
            Logger.Info("Connecting to cloud for downloading version {0}...", latestVersionInfo.LatestVersion);
            // This WebClient's DownloadData returns a response carrying a success flag, an error
            // and the raw bytes, which the code below reads.
            using (WebClient client = new WebClient())
            {
                if (ProxyAuthRequired != null)
                {
                    client.ProxyAuthRequired += ProxyAuthRequired;
                }

                Logger.Info("Downloading version {0}...", latestVersionInfo.LatestVersion);

                var downloadResponse = client.DownloadData(latestVersionInfo.SetupURL, null, null);
                if (!downloadResponse.IsSuccessStatusCode)
                {
                    Logger.Error(downloadResponse.Error, "Version {0} downloading has been failed.",
                        latestVersionInfo.LatestVersion);
                    OnUpdateChecked(new UpdateCheckedArgs { Status = UpdateStatus.UpdateCheckFailed, LatestVersionInfo = latestVersionInfo });
                    return false;
                }

                Logger.Info("Version {0} has been downloaded successfully.", latestVersionInfo.LatestVersion);
                // The bytes are written before verification, so a file that fails the MD5 check
                // stays on disk. A later CheckUpdate for the same version then takes the
                // existing-file branch and verifies that file again instead of downloading it.
                bool succeeded = CreateSetupFileOnDisk(setupFilePath, downloadResponse.RawResponse, latestVersionInfo.LatestVersion);
                if (!succeeded)
                {
                    Logger.Error("Cannot create Version {0} file on disk.", latestVersionInfo.LatestVersion);
                    return false;
                }

                if (!VerifyUpdate(latestVersionInfo))
                {
                    Logger.Error(new ArgumentException("Setup file MD5 is missing or corrupted!"),
                        "Update could not be verifed!");
                    OnUpdateChecked(new UpdateCheckedArgs
                    {
                        Status = UpdateStatus.UpdateCheckFailed,
                        LatestVersionInfo = latestVersionInfo,
                        IsVerificationError = true
                    });
                    return false;
                }

                // The config is rewritten only after the setup has passed verification; on success
                // CheckUpdate has therefore saved the same record twice.
                string updateConfigFilePath = GetUpdateConfigFilePath();
                if (!DeleteUpdateConfigIfExists(updateConfigFilePath))
                {
                    Logger.Error("Cannot delete update config file.");
                    return false;
                }

                if (!SaveUpdateConfig(updateConfigFilePath, latestVersionInfo))
                {
                    Logger.Error("Cannot save update config file.");
                    return false;
                }

                return true;
            }
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "An error occurred while downloading setup file.");
            return false;
        }
    }

    private bool VerifyUpdate(Models.Update latestVersionInfo)
    {
        Logger.Info("Verifying update...");
        string setupFilePath = GetSetupFilePath(latestVersionInfo.LatestVersion);

        // A record with no MD5 fails verification outright, so an update without a checksum is
        // never reported as available.
        if (latestVersionInfo.SetupMD5.IsNullOrEmpty())
        {
            Logger.Error("Setup file MD5 is missing!");
            return false;
        }

        if (!VerifyMD5(setupFilePath, latestVersionInfo.SetupMD5))
        {
            Logger.Error("Setup file MD5 is corrupted! LatestVersion: {0}", latestVersionInfo.LatestVersion);
            return false;
        }

        Logger.Info("Update is verified successfully.");
        return true;
    }

    /// <summary>
    /// A missing file also counts as success, so true means nothing is left at the path.
    /// </summary>
    private bool DeleteUpdateConfigIfExists(string configFilePath)
    {
        try
        {
            Logger.Info("Deleting update config file from {0}", configFilePath);
            if (!File.Exists(configFilePath))
            {
                Logger.Info("Update config file does not exist. Path: {0}", configFilePath);
                return true;
            }

            File.Delete(configFilePath);
            return true;
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "An error occurred while deleting update config file. Path: {0}", configFilePath);
            return false;
        }
    }

    private bool SaveUpdateConfig(string configFilePath, Models.Update latestVersionInfo)
    {
        try
        {
            Logger.Info("Saving update config file. LatestVersion: {0}, Path: {1}", latestVersionInfo.LatestVersion, configFilePath);
            // Returning inside both using blocks still disposes the writer and then the stream,
            // which flushes the serialized JSON to disk.
            using (var fs = Utils.CreateFile(configFilePath))
            {
                using (var sw = new StreamWriter(fs))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    serializer.Serialize(sw, latestVersionInfo);
                    return true;
                }
            }
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "An error occurred while saving update config. Version: {0}",
                latestVersionInfo.LatestVersion);
            return false;
        }
    }

    private bool ReadUpdateConfig(string configFilePath, out Models.Update versionInfo)
    {
        // Stays null whenever reading or parsing throws, and the method then returns false.
        versionInfo = null;
        try
        {
            Logger.Info("Reading update config file from {0}...", configFilePath);
            string configContent = File.ReadAllText(configFilePath);
            Logger.Debug("Update config file content: {0}", configContent);
            versionInfo = JsonConvert.DeserializeObject<Models.Update>(configContent);
            return true;
        }
        catch (Exception exc)
        {
            Logger.Fatal(exc, "Cannot read update config file");
            return false;
        }
    }

    private bool IsAlreadyExists(string setupFullPath)
    {
        bool ret = File.Exists(setupFullPath);
        Logger.Info("Checking file exists in {0}. Exists: {1}", setupFullPath, ret);

        return ret;
    }

    /// <summary>
    /// The parameter named actualMD5 is the expected value from the record. The comparison is an
    /// exact string match, so the record must use the same letter case as ComputeMD5's output.
    /// </summary>
    private bool VerifyMD5(string setupFullPath, string actualMD5)
    {
        try
        {
            Logger.Info("Computing setup file md5. Path: {0}", setupFullPath);
            string setupMD5 = MD5Utils.ComputeMD5(File.ReadAllBytes(setupFullPath));
            Logger.Info("MD5 computed. ComputedMD5: {0} - ActualMD5: {1}", setupMD5, actualMD5);

            return setupMD5 == actualMD5;
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "Setup file MD5 compute failed. ActualMD5: {0}", actualMD5);
            return false;
        }
    }

    private bool CreateSetupFileOnDisk(string setupfullPath, byte[] file, string version)
    {
        try
        {
            using (FileStream fStream = Utils.CreateFile(setupfullPath))
            {
                // The whole download is written in one call; Utils.CreateFile supplies the stream,
                // which is closed before the execute bit is set.
                fStream.Write(file, 0, file.Length);
            }

            // A setup is a program: outside Windows it runs only with its execute bit set.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(setupfullPath, File.GetUnixFileMode(setupfullPath) | UnixFileMode.UserExecute);

            return true;
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "Setup file creation failed", version);
            return false;
        }
    }

    private string GetUpdateConfigFilePath()
    {
        // Resolves to BASE_DIRECTORY/data/UpdateConfig.json, the same folder and name that
        // CleanTempUpdateFiles matches.
        string configFilePath = Path.Combine(App.BASE_DIRECTORY, "data", "UpdateConfig.json");
        Logger.Debug("Update Config File Path: {0}", configFilePath);

        return configFilePath;
    }

    private string GetSetupFilePath(string latestVersion)
    {
        // Version "2.1.0" gives a file name ending "_Setup_v2.1.0.exe". The version in the name
        // keeps setups for different versions apart, and the ".exe" extension is what lets
        // CleanTempUpdateFiles pick them up.
        string setupFilePath = Path.Combine(App.BASE_DIRECTORY, "data",
            $"PRIBETIX_Setup_v{latestVersion}.exe");
        Logger.Debug("Setup File Path: {0}", setupFilePath);

        return setupFilePath;
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread; with no subscribers, nothing happens.
    /// </summary>
    protected virtual void OnUpdateChecked(UpdateCheckedArgs e)
    {
        UpdateChecked?.Invoke(this, e);
    }
}

/// <summary>
/// IsVerificationError is set only alongside UpdateCheckFailed when the MD5 check fails, which
/// separates a bad checksum from a failed download.
/// </summary>
public class UpdateCheckedArgs : EventArgs
{
    public UpdateStatus Status { get; set; }
    public Models.Update LatestVersionInfo { get; set; }
    public bool IsVerificationError { get; set; }
}
