/*
 * Adds, removes and lists blacklisted paths through the SDK manager for the script UI. OnEvent
 * takes the route segment before the first dot as the action. Add and Remove turn the script's URI
 * argument into a local path before calling the SDK, and List returns the SDK's items as a script
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.SDK;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Logging;
using PRIBETIX.Shared.Helpers;

namespace PRIBETIX.UI.Controller;

public class BlacklistController : BaseController
{
    private readonly SDKManager _sdkManager;

    private static readonly object _lock = new();
    private static BlacklistController _blacklistController;

    private BlacklistController(SDKManager sdkManager)
    {
        _sdkManager = sdkManager;
    }

    /// <summary>
    /// Lazy singleton with double-checked locking. Only the first call that builds the instance
    /// keeps its sdkManager, and later arguments are ignored.
    /// </summary>
    public static BlacklistController GetInstance(SDKManager sdkManager)
    {
        if (_blacklistController != null)
        {
            return _blacklistController;
        }

        lock (_lock)
        {
            _blacklistController ??= new BlacklistController(sdkManager);
        }

        return _blacklistController;
    }

    public bool Add(string path)
    {
        Logger.Info("Adding to blacklist. Path: " + path);

        if (!_sdkManager.AddBlacklist(path))
        {
            Logger.Error("Failed to add to blacklist.");
            return false;
        }

        return true;
    }

    public bool Remove(string path)
    {
        Logger.Info("Removing from blacklist. Path: " + path);

        if (!_sdkManager.RemoveBlacklist(path))
        {
            Logger.Error("Failed to remove from blacklist.");
            return false;
        }

        return true;
    }

    public List<WHITELIST_BLACKLIST_ITEM> List()
    {
        Logger.Info("Listing blacklist items...");
        return _sdkManager.GetBlacklist();
    }

    public override SciterValue OnEvent(string route, SciterValue[] args)
    {
        // A count of 2 splits only at the first dot, so "Add.x" gives the action "Add". A null
        // route throws here.
        var action = route.Split(Delimiter.DOT, 2).FirstOrDefault();

        if (action is null)
        {
            return SciterValue.Null;
        }

        switch (action)
        {
            case nameof(Add):
                if (args.FirstOrDefault() is { } addObj)
                {
                    Add(new Uri(addObj.Get("")).LocalPath);
                }
                break;

            case nameof(Remove):
                if (args.FirstOrDefault() is { } removeObj)
                {
                    Remove(new Uri(removeObj.Get("")).LocalPath);
                }
                break;

            case nameof(List):
                return List().ToSciterObject();

            default:
                break;
        }

        return SciterValue.Null;
    }
}
