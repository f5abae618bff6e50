using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WaterIngestionService.Tests;

/// <summary>
/// A program of the solution (a stand-in, or the service itself) run as its own process from its
/// own build output, with every line it prints kept so that a test can wait for one.
/// </summary>
public sealed class StandInProcess : IDisposable
{
    private static readonly string TestProject = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
    private readonly Process _process;
    private readonly List<string> _lines = [];

    /// <param name="project">The project from the repository root, without ".csproj", such as "stubs/MesDatabase/MesDatabase".</param>
    private StandInProcess(string project, IEnumerable<string> args, IDictionary<string, string>? environment)
    {
        var output = Path.Combine(TestProject, "../..", Path.GetDirectoryName(project)!, Path.GetRelativePath(TestProject, AppContext.BaseDirectory));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = output };
        start.ArgumentList.Add(Path.Combine(output, Path.GetFileName(project) + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;

        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_lines) _lines.Add(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
    }

    /// <summary>Starts the program and waits for the line that names the loopback port it listens on.</summary>
    public static async Task<(StandInProcess Process, int Port)> StartListeningAsync(string project, params string[] args)
    {
        var process = new StandInProcess(project, args, null);
        var line = await process.WaitForLineAsync(l => Regex.IsMatch(l, @"127\.0\.0\.1:\d+"));
        return (process, int.Parse(Regex.Match(line, @"127\.0\.0\.1:(\d+)").Groups[1].Value));
    }

    public static StandInProcess Start(string project, IDictionary<string, string> environment) => new(project, [], environment);

    public IReadOnlyList<string> Lines { get { lock (_lines) return [.. _lines]; } }

    public async Task<string> WaitForLineAsync(Func<string, bool> match, int seconds = 60)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; await Task.Delay(50))
        {
            if (Lines.FirstOrDefault(match) is { } line) return line;
            if (_process.HasExited) break;
        }
        throw new TimeoutException("No such line; the program printed:\n" + string.Join("\n", Lines));
    }

    /// <summary>Asks the program to stop, as a service manager does (SIGTERM), and waits for it to exit.</summary>
    public async Task StopAsync()
    {
        _ = Kill(_process.Id, 15);
        await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
    }

    [DllImport("libc", EntryPoint = "kill")]
    private static extern int Kill(int pid, int signal);

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
