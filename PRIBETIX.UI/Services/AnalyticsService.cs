using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PRIBETIX.Domain.Config;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.UI.Services;

/// <summary>
/// Sends the program's usage events, each its name and data as JSON, to the generic stats URL
/// from the settings.
/// </summary>
public class AnalyticsService
{
    private static readonly AnalyticsService _instance = new();

    public static AnalyticsService GetInstance() => _instance;

    /// <summary>
    /// A failed send is logged, never thrown.
    /// </summary>
    public async Task SendEventAsync(string name, object data = null)
    {
        try
        {
            using var client = ConnectionChecker.Connect();
            var response = await client.PostJSONAsync(Registry.App.Cloud.GenericStatsURL, JsonConvert.SerializeObject(new { name, data }));
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warn("Analytics event {0} was not accepted. HttpStatusCode: {1}", name, response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Cannot send analytics event {0}", name);
        }
    }
}
