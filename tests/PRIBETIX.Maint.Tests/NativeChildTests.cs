using System.Runtime.InteropServices;

namespace PRIBETIX.Maint.Tests;

/// <summary>The worker's child in this process against the engine stand-in in sdk/ beside the tests.</summary>
public class NativeChildTests
{
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    [Theory]
    [InlineData(0, 0, "initialized and reported scan readiness")]
    [InlineData(1, 13, "WSDK version mismatch")]
    public void ReadyChecksTheEngineVersionAndReadiness(uint versionOffset, int exitCode, string message)
    {
        // The engine keeps its log and client id under the process's HOME: a new one for this test.
        string home = Directory.CreateTempSubdirectory("pribetix-maint-").FullName;
        setenv("HOME", home, 1);
        unsetenv("XDG_DATA_HOME");
        PayloadEntry engine = MaintenanceManifest.Payload.Single(e => e.RelativePath == MaintenanceManifest.SdkFileName);
        Assert.True(MaintenanceManifest.TryGetNativeSdkVersion(engine.FileVersion, out uint version));
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Equal(exitCode, Program.Main(["--native", "ready", Path.Combine(AppContext.BaseDirectory, "sdk", engine.RelativePath), (version + versionOffset).ToString()]));
            Assert.Matches("^\u001E[^\u001E\u001F]*" + message + "[^\u001E\u001F]*\u001F$", output.ToString());
        }
        finally { Console.SetOut(console); Directory.Delete(home, true); }
    }
}
