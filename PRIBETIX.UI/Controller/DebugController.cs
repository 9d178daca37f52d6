/*
 * Handles debug actions for the script UI. These report product, version and state details, toggle
 * debug mode and a bundled debug database, install or remove the SDK through SdkController, raise
 * a sample real-time detection dialog and throw a deliberate exception. OnEvent routes on the part
 * of the route before the first dot. Only GetDebugInfo and IsDebugging return values; every other
 * action returns null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PRIBETIX.Domain;
using static PRIBETIX.Domain.Config.Registry;
using PRIBETIX.Domain.Dto;
using PRIBETIX.Domain.Enums;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.SDK;
using Sdk = PRIBETIX.Shared.Constants.Sdk;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.Properties;
using Debug = PRIBETIX.Domain.Dto.Debug;

namespace PRIBETIX.UI.Controller;

public class DebugController : BaseController
{
    private readonly SDKManager _sdkManager;

    private static readonly object Lock = new();
    private static DebugController _debugController;

    private DebugController(SDKManager sdkManager)
    {
        _sdkManager = sdkManager;
    }

    /// <summary>
    /// Same singleton pattern as the other controllers: only the first call's sdkManager is kept.
    /// </summary>
    public static DebugController GetInstance(SDKManager sdkManager)
    {
        if (_debugController != null)
        {
            return _debugController;
        }

        lock (Lock)
        {
            _debugController ??= new DebugController(sdkManager);
        }

        return _debugController;
    }

    /// <summary>
    /// LastScan is converted to a tick count, so 0 gives DateTime.MinValue, and a non-numeric value
    /// makes Convert.ToInt64 throw. The Sciter lookup is unguarded, so a missing sciter.dll throws
    /// out of this method. A failing driver lookup gives an empty string instead.
    /// </summary>
    internal Debug GetDebugInfo()
    {
        var debugInfo = new Debug
        {
            ProductName     = RebrandManager.BrandInfo.FullProductName,
            ProductId       = Domain.Config.Registry.SDK.ProductId,
            PartnerId       = Domain.Config.Registry.SDK.PartnerId,
            Cuid            = Domain.Config.Registry.SDK.CUID,
            AppVersion      = Utils.GetVersionString(),
            SdkVersion      = SdkController.GetInstance(_sdkManager).GetSdkVersion().ToString(),
            SciterVersion   = GetSciterVersion(),
            DriverVersion   = GetDriverVersion(),
            LastScan        = new DateTime(Convert.ToInt64(App.Settings.LastScan)),
            IsDebugMode     = App.DebugMode,
            IsDebugDb       = IsDebugDbExist(),
        };

        return debugInfo;
    }

    /// <summary>
    /// The exception is not caught in OnEvent, so it reaches whatever called the dispatcher.
    /// </summary>
    private void Crash()
    {
        throw new Exception("WDBG: Fatal requested.");
    }

    private void InstallSdk()
    {
        SdkController.GetInstance(_sdkManager).Install(true);
    }

    private void UninstallSdk()
    {
        SdkController.GetInstance(_sdkManager).Uninstall();
    }

    /// <summary>
    /// Saves the registry config after setting the flag, so the stored settings hold the new value.
    /// </summary>
    private void DebugMode(bool arg)
    {
        App.DebugMode = arg;
        Domain.Config.Registry.Save();
    }

    /// <summary>
    /// true writes the embedded debug resource as debug.hdb in the SDK database folder, replacing
    /// any existing file. false deletes it, and File.Delete does nothing when the file is absent.
    /// IO errors are not caught here.
    /// </summary>
    private void DebugDatabase(bool arg)
    {
        if (arg)
        {
            File.WriteAllBytes(Path.Combine(Sdk.DATABASE_DIR, "debug.hdb"), Properties.Resource.debug);
        }
        else
        {
            File.Delete(Path.Combine(Sdk.DATABASE_DIR, "debug.hdb"));
        }
    }

    /// <summary>
    /// Sends a fixed, made-up detection to the script's real-time detection handler, so the dialog
    /// appears without an actual scan result.
    /// </summary>
    private void RealtimeDialog()
    {
        var callbackDto = new ScanDetectionCallbackDto()
        {
            Type = nameof(CallbackType.RealtimeDetectionCallback),
            Path = @"Z:\SDKs\SciterSDK\sciter-js-sdk-4.4.8.13\bin\windows\x64\usciter.exe",
            Detection = "test-vir",
        };

        ScriptCall(new ScriptCallEventArgs("App.onRealtimeDetection", callbackDto.ToSciterObject()));
    }

    private bool IsDebugging()
    {
        return false;
    }

    private string GetSciterVersion()
    {
        var sciterVersion = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sciter.dll"));

        return string.Join(Delimiter.DOT, sciterVersion.FileMajorPart, sciterVersion.FileMinorPart, sciterVersion.FileBuildPart, sciterVersion.FilePrivatePart);
    }

    private string GetDriverVersion()
    {
        try
        {
            // A missing or unreadable driver file ends in the catch, and the method returns an
            // empty string.
            var driverVersion = FileVersionInfo.GetVersionInfo(@"C:\Windows\System32\drivers\wsdkd.sys");

            return string.Join(Delimiter.DOT, driverVersion.FileMajorPart, driverVersion.FileMinorPart, driverVersion.FileBuildPart, driverVersion.FilePrivatePart);
        }
        catch (Exception)
        {
            // ignored
        }

        return string.Empty;
    }

    private bool IsDebugDbExist()
    {
        try
        {
            // Any exception while checking is treated as the file being absent.
            return File.Exists(Path.Combine(Sdk.DATABASE_DIR, "debug.hdb"));
        }
        catch (Exception)
        {
            // ignored
        }

        return false;
    }

    public override SciterValue OnEvent(string route, SciterValue[] args)
    {
        var action = route.Split(Delimiter.DOT, 2).FirstOrDefault();

        switch (action)
        {
            case nameof(GetDebugInfo):
                return GetDebugInfo().ToSciterObject();

            case nameof(Crash):
                Crash();
                break;

            case nameof(InstallSdk):
                InstallSdk();
                break;

            case nameof(UninstallSdk):
                UninstallSdk();
                break;

            case nameof(RealtimeDialog):
                RealtimeDialog();
                break;

            case nameof(DebugMode):
                // args must hold at least one element, or the index throws.
                DebugMode(args[0].Get(false));
                break;

            case nameof(DebugDatabase):
                DebugDatabase(args[0].Get(false));
                break;

            case nameof(IsDebugging):
                return IsDebugging().ToSciterValue();

            default:
                // Unknown actions are logged and answered with null.
                Logger.Error("Unknown event call: " + action);
                break;
        }

        return SciterValue.Null;
    }
}
