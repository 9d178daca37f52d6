using System.Collections.Concurrent;
using System.Diagnostics;

namespace PRIBETIX.Tests;

/// <summary>
/// PRIBETIX.exe started from its build folder (BASE) as a user starts it, with the Windows tools'
/// stand-ins on PATH and a HOME of its own, driven through its console page.
/// </summary>
public sealed class ProgramSession : IDisposable
{
    /// <summary>
    /// Every start shows an error window for each application file that fails its signature check.
    /// </summary>
    public const int SignatureErrorWindows = 10;

    public static readonly string Repository = FindRepository();
    public static readonly string Base = Path.Combine(Repository, "PRIBETIX.UI", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0");

    private readonly Process _process;
    private readonly BlockingCollection<string> _lines = new();
    public List<string> Output { get; } = new();
    public bool HasExited => _process.HasExited;

    public ProgramSession(Sandbox sandbox, string arguments = "")
    {
        var info = new ProcessStartInfo(Path.Combine(Base, "PRIBETIX.exe"), arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Base
        };
        info.Environment["HOME"] = sandbox.Home;
        info.Environment.Remove("XDG_DATA_HOME");
        info.Environment["PATH"] = Path.Combine(Repository, "stubs", "bin") + ":" + info.Environment["PATH"];
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); else _lines.CompleteAdding(); };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>
    /// Closes the signature check's error windows and waits for the main window.
    /// </summary>
    public ProgramSession CloseErrorWindows(string mainPage = "page index.html")
    {
        for (var i = 0; i < SignatureErrorWindows; i++) Send("close");
        WaitFor(line => line == mainPage);
        return this;
    }

    public void Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>
    /// The first output line, from now on, that matches; fails after the timeout.
    /// </summary>
    public string WaitFor(Func<string, bool> match, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (_lines.TryTake(out var line, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
        {
            Output.Add(line);
            if (match(line)) return line;
        }
        throw new Xunit.Sdk.XunitException("no matching output; got:\n" + string.Join("\n", Output.TakeLast(30)));
    }

    /// <summary>
    /// Sends a page call and returns the JSON of its result.
    /// </summary>
    public string Call(string call, string jsonArguments = "[]")
    {
        Send($"{call} {jsonArguments}");
        return WaitFor(line => line.StartsWith("= ") || line == "! unhandled " + call)[2..];
    }

    /// <summary>
    /// Ends the input, as a closed window does, and returns the exit code.
    /// </summary>
    public int Exit(int seconds = 60)
    {
        _process.StandardInput.Close();
        Assert.True(_process.WaitForExit(seconds * 1000), "PRIBETIX.exe did not end");
        _process.WaitForExit();
        while (_lines.TryTake(out var line)) Output.Add(line);
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }

    private static string FindRepository()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "PRIBETIX.slnx"))) dir = dir.Parent;
        return dir.FullName;
    }
}
