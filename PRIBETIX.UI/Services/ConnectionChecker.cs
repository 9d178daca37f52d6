/*
 * Creates web clients with shared connection-state and proxy handlers attached. Losing the
 * connection queues a ConnectionCheckTask on the background worker, and regaining it removes that
 * work. Proxy authentication requests relaunch the executable with /PROXY.
 */
using System;
using PRIBETIX.Domain.Net;
using PRIBETIX.Domain.Utils;
using PRIBETIX.Shared;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.UI.BackgroundTasks;

namespace PRIBETIX.UI.Services;

public static class ConnectionChecker
{
    public static WebClient Connect()
    {
        var client = new WebClient();
        client.InternetConnection += OnConnection;
        client.NoInternetConnection += OnNoConnection;
        // Callers often attach their own proxy handler as well, so a client can end up with two.
        client.ProxyAuthRequired += GetProxyConfig;

        return client;
    }

    /// <summary>
    /// Unlike CmdArgUtils.OnProxyAuthRequired, success depends only on the process having run; the
    /// exit code is only logged.
    /// </summary>
    private static bool GetProxyConfig()
    {
        var exitCode = 1;
        bool isSuccesful = Utils.RunProcess("PRIBETIX.exe", "/PROXY", out exitCode);

        if (!isSuccesful)
        {
            Logger.Debug("GetProxyConfig failed. ExitCode: {0}", exitCode);
            return false;
        }

        Logger.Debug("GetProxyConfig succeeded. ExitCode: {0}", exitCode);
        return true;
    }

    private static void OnConnection(object sender, EventArgs args)
    {
        BackgroundWorker.RemoveWork(new ConnectionCheckTask().Run);
    }

    private static void OnNoConnection(object sender, EventArgs args)
    {
        // Work is added first and then the worker is started, so the check task is queued before
        // the worker runs.
        BackgroundWorker.AddWork(new ConnectionCheckTask().Run, true);
        BackgroundWorker.Start();
    }
}
