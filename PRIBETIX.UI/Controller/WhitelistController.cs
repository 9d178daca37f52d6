/*
 * Adds, removes and lists SDK whitelist entries for the script through OnEvent, calling the SDK
 * manager via BaseController's TrySdk so that each call yields a success flag. Batch operations
 * continue past failures and return the paths that failed, which OnEvent shows in a failure
 * dialog. An analytics event is sent for each path whether or not the SDK call succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIBETIX.Domain.Notification;
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.SDK;
using static PRIBETIX.Shared.Constants;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.Services;
using static PRIBETIX.Domain.Config.Registry;

namespace PRIBETIX.UI.Controller
{
    public class WhitelistController : BaseController
    {
        private static readonly object Lock = new object();
        private readonly SDKManager _sdkManager;
        private static readonly AnalyticsService analyticsSvc = AnalyticsService.GetInstance();
        private static WhitelistController _whitelistController;

        private WhitelistController(SDKManager sdkManager)
        {
            _sdkManager = sdkManager;
        }

        /// <summary>
        /// As in the other controllers, double-checked locking creates one instance, and only the
        /// first caller's sdkManager is kept.
        /// </summary>
        public static WhitelistController GetInstance(SDKManager sdkManager)
        {
            if (_whitelistController != null)
                return _whitelistController;

            lock (Lock)
            {
                if (_whitelistController == null)
                    _whitelistController = new WhitelistController(sdkManager);
            }

            return _whitelistController;
        }

        /// <summary>
        /// Null, empty or whitespace-only paths are rejected before the SDK is called; they return
        /// false and send no analytics event.
        /// </summary>
        public bool Add(string path)
        {
            Logger.Info("Adding file to whitelist...");

            if (string.IsNullOrWhiteSpace(path))
            {
                Logger.Error("Cannot add to whitelist: path is empty.");
                return false;
            }

            var success = TrySdk(() => _sdkManager.AddWhitelist(path), nameof(_sdkManager.AddWhitelist));

            if (!success)
                Logger.Error("Failed to add to whitelist. Path: " + path);

            analyticsSvc.SendEventAsync("pribetix_whitelist_added", new { filepath = path });

            return success;
        }

        /// <summary>
        /// Unlike the single-path overload, this one has no blank check per path. An empty result
        /// means every path succeeded; with ["a", "b"] where only "b" fails, the result is ["b"].
        /// </summary>
        public List<string> Add(List<string> paths)
        {
            Logger.Info("Adding files to whitelist...");

            var errorPaths = new List<string>();

            foreach (var path in paths)
            {
                var success = TrySdk(() => _sdkManager.AddWhitelist(path), nameof(_sdkManager.AddWhitelist));

                if (!success)
                {
                    Logger.Error("Failed to add to whitelist. Path: " + path);
                    errorPaths.Add(path);
                }

                analyticsSvc.SendEventAsync("pribetix_whitelist_added", new { filepath = path });
            }

            return errorPaths;
        }

        public List<string> Remove(List<string> paths)
        {
            Logger.Info("Removing files from whitelist...");

            var errorPaths = new List<string>();

            foreach (var path in paths)
            {
                var success = TrySdk(() => _sdkManager.RemoveWhitelist(path), nameof(_sdkManager.RemoveWhitelist));

                if (!success)
                {
                    Logger.Error("Failed to remove from whitelist. Path: " + path);
                    errorPaths.Add(path);
                }

                analyticsSvc.SendEventAsync("pribetix_whitelist_removed", new { filepath = path });
            }

            return errorPaths;
        }

        /// <summary>
        /// Unlike the other methods, this calls the SDK manager directly, without TrySdk. The item
        /// count is sent to analytics before the list is returned.
        /// </summary>
        public List<WHITELIST_BLACKLIST_ITEM> List()
        {
            Logger.Info("Listing whitelist items...");
            var items = _sdkManager.GetWhitelist();
            analyticsSvc.SendEventAsync("pribetix_whitelist_listed", new { totalItems = items.Count.ToString() });
            return items;
        }

        /// <summary>
        /// Only the text before the first dot of route selects the command.
        /// </summary>
        public override SciterValue OnEvent(string route, SciterValue[] args)
        {
            var command = route.Split('.', 2).FirstOrDefault();

            switch (command)
            {
                case "Add":
                    if (args.TryParseToObjectList<string>(out var paths))
                    {
                        var errorPaths = Add(paths.Select(p => (new System.Uri(p)).LocalPath).ToList());
                        if (errorPaths?.Count > 0)
                        {
                            ShowFailure(
                                "Whitelist Failed",
                                "The following item(s) could not be added to the whitelist. Please try again. If the problem continues, contact our Technical Support team for assistance.",
                                errorPaths);
                        }
                    }

                    break;

                case "AddUrl":
                    // url is null when no argument is given, and the single-path Add then reports
                    // failure.
                    var url = args.ElementAtOrDefault(0)?.Get("");
                    if (!Add(url))
                    {
                        ShowFailure(
                        "Whitelist Failed",
                        "The following item(s) could not be added to the whitelist. Please try again. If the problem continues, contact our Technical Support team for assistance.",
                        new List<string>() { url });
                    }

                    break;

                case "Remove":
                    // If the arguments do not parse as a string list, the whitelist is unchanged
                    // and no dialog appears.
                    if (args.TryParseToObjectList<string>(out var rPaths))
                    {
                        var errorPaths = Remove(rPaths);
                        if (errorPaths?.Count > 0)
                        {
                            ShowFailure(
                                "Whitelist Failed",
                                "The following item(s) could not be removed from the whitelist. Please try again. If the problem continues, contact our Technical Support team for assistance.",
                                errorPaths);
                        }
                    }
                    break;

                case "List":
                    // This is the only branch that returns data; every other command returns Null.
                    var items = List();
                    return items.ToSciterObject();
            }

            return SciterValue.Null;
        }
    }
}
