/*
 * Runs one config pull and, only when the pull succeeds, passes the pulled config's update section
 * to the update manager. Run returns the delay in milliseconds before the next run.
 */
using PRIBETIX.Domain.Config;
using PRIBETIX.Domain.Update;
using PRIBETIX.UI.Services;

namespace PRIBETIX.UI.BackgroundTasks;

/// <summary>
/// Pulls the cloud config and checks its update, every Cloud.ConfigPullInterval milliseconds.
/// </summary>
public class ConfigPullTask
{
    private readonly ConfigService _configService;
    private readonly UpdateManager _updateManager;

    public ConfigPullTask(ConfigService configService, UpdateManager updateManager)
    {
        _configService = configService;
        _updateManager = updateManager;
    }

    public int Run()
    {
        if (_configService.Pull(out var config))
        {
            _updateManager.CheckUpdate(config.Update);
        }

        // Without a configured interval, this falls back to 900000 ms, which is 15 minutes.
        return Registry.App.Cloud.ConfigPullInterval ?? 900000;
    }
}
