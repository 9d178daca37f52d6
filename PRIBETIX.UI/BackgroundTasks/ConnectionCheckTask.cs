using PRIBETIX.UI.Services;

namespace PRIBETIX.UI.BackgroundTasks;

/// <summary>
/// After a failed request: checks the connection every minute; the connection's return ends it.
/// </summary>
public class ConnectionCheckTask
{
    public int Run()
    {
        using var client = ConnectionChecker.Connect();
        if (client.CheckInternetConnection()) BackgroundWorker.RemoveWork(Run);
        return 60000;
    }
}
