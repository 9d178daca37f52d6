/*
 * Gives each test a throwaway home folder and runs a program inside it. The constructor creates
 * the folder and seeds one registry value before anything starts. Read, Write and Settings work on
 * paths under Home. Run starts the program with HOME pointed at the folder, so the files the
 * program writes can be checked afterwards. Dispose deletes the folder with everything written
 * there.
 */
using System.Diagnostics;

namespace PRIBETIX.Tests;

/// <summary>
/// A new HOME for a program that a test starts, so that its per-user data stays apart.
/// </summary>
public sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Built before the constructor body runs, so LocalAppData can be derived from it.
    /// </summary>
    public string Home { get; } = Directory.CreateTempSubdirectory("pribetix-test-").FullName;
    public string LocalAppData { get; }

    /// <summary>
    /// Also holds the engine's partner id in the registry stand-in, as the installer leaves it.
    /// </summary>
    public Sandbox()
    {
        // This is the default per-user data folder when XDG_DATA_HOME is unset, which Run ensures.
        LocalAppData = Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName;
        Write(".local/share/Registry/HKEY_LOCAL_MACHINE/SOFTWARE/WSDKGlobalReg/PartnerId", "sz:2");
    }

    /// <summary>
    /// The key is a folder and the value name is a file in it, so this returns null until the value
    /// has been written.
    /// </summary>
    public string Settings(string key, string value) => Read(Path.Combine(".local/share/Registry/HKEY_LOCAL_MACHINE/SOFTWARE/Watchdog Anti-Virus", key, value));

    public string Read(string relativePath)
    {
        var path = Path.Combine(Home, relativePath);
        // Trimming drops a trailing newline, so exact comparisons work.
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    public string Write(string relativePath, string text)
    {
        var path = Path.Combine(Home, relativePath);
        // Creates parent folders, so deep paths work in a fresh sandbox.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public (int ExitCode, string Output) Run(string fileName, string arguments, string input = "")
    {
        var info = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        info.Environment["HOME"] = Home;
        // Without these removals, data and settings would resolve outside the sandbox.
        info.Environment.Remove("XDG_DATA_HOME");
        info.Environment.Remove("XDG_CONFIG_HOME");
        using var process = Process.Start(info)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Both streams are drained before waiting, so a full pipe cannot stall the child. Standard
        // error is read only to keep it flowing.
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "the program did not end");
        return (process.ExitCode, output.Result);
    }

    /// <summary>
    /// Recursive, so everything the program left behind goes too.
    /// </summary>
    public void Dispose() => Directory.Delete(Home, true);
}
