using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRIBETIX.Tests;

/// <summary>
/// The program's per-user data (settings store, logs, engine folders) of the code that the tests
/// run in their own process lives under a HOME of its own, set before anything reads it.
/// </summary>
internal static class TestHome
{
    public static readonly string Path = Directory.CreateTempSubdirectory("pribetix-home-").FullName;

    public static readonly string LocalAppData = Directory.CreateDirectory(System.IO.Path.Combine(Path, ".local", "share")).FullName;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("HOME", Path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        PRIBETIX.Shared.Logging.Logger.Initialize(System.IO.Path.Combine(Path, "test.log"), true);
    }
}
