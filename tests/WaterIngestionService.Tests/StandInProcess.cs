using System.Diagnostics;
using System.Text.RegularExpressions;

namespace WaterIngestionService.Tests;

/// <summary>
/// A program from the test's output folder (a stand-in, or the service itself) run as its own
/// process, with every line it prints kept so that a test can wait for one.
/// </summary>
public sealed class StandInProcess : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = [];

    private StandInProcess(string assembly, IEnumerable<string> args, IDictionary<string, string>? environment)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;

        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_lines) _lines.Add(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
    }

    /// <summary>Starts the program and waits for the line that names the loopback port it listens on.</summary>
    public static async Task<(StandInProcess Process, int Port)> StartListeningAsync(string assembly, params string[] args)
    {
        var process = new StandInProcess(assembly, args, null);
        var line = await process.WaitForLineAsync(l => Regex.IsMatch(l, @"127\.0\.0\.1:\d+"));
        return (process, int.Parse(Regex.Match(line, @"127\.0\.0\.1:(\d+)").Groups[1].Value));
    }

    public static StandInProcess Start(string assembly, IDictionary<string, string> environment) => new(assembly, [], environment);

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

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
