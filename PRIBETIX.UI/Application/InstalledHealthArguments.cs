using System;
using System.Linq;

namespace PRIBETIX.UI.Application;

/// <summary>
/// The installed health check's switch: /HEALTHRESULT=&lt;path of the JSON result&gt;.
/// </summary>
internal static class InstalledHealthArguments
{
    private const string Prefix = "/HEALTHRESULT=";

    internal static bool IsRequested(string[] args) =>
        args.Any(arg => arg.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase));

    internal static string GetResultPath(string[] args) =>
        args.FirstOrDefault(arg => arg.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))?.Substring(Prefix.Length);
}
