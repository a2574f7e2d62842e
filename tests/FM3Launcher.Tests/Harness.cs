using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FM3Launcher.Tests;

// One machine for every test: the launcher's folders in a temp folder and the stand-ins from stubs/ on
// PATH, set before Paths is first read (it keeps Root and User for the process).
public static class Harness
{
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "fm3-tests-" + Environment.ProcessId);
    public static readonly string Stubs = FindStubs();
    public static string Root => Path.Combine(Temp, "root");
    public static string User => Path.Combine(Temp, "user");
    public static string Game => Path.Combine(Temp, "game");

    [ModuleInitializer]
    public static void Init()
    {
        Environment.SetEnvironmentVariable("FM3_ROOT", Root);
        Environment.SetEnvironmentVariable("FM3_USER_DIR", User);
        Environment.SetEnvironmentVariable("FM3_GAME_DIR", Game);
        Environment.SetEnvironmentVariable("FM3_EXE", Path.Combine(Stubs, "fm3.exe"));
        Environment.SetEnvironmentVariable("REGPU_LOG_DIR", null);
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Temp, "home"));
        Environment.SetEnvironmentVariable("DISPLAY", null);
    }

    static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs"))) return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/");
    }

    /// <summary>A fresh start: no game running, empty user folder, a game folder with default.xex and Media.</summary>
    public static void Reset()
    {
        StopGame();
        Wheel.Stop();
        foreach (var d in new[] { Root, User, Game })
            if (Directory.Exists(d)) Directory.Delete(d, true);
        Directory.CreateDirectory(Path.Combine(Game, "Media"));
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Game, "default.xex"), "not the real one");
    }

    public static void StopGame()
    {
        foreach (var p in Process.GetProcesses().Where(p => p.ProcessName == "fm3.exe"))
        {
            try { p.Kill(); p.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>The program's command line, as the user runs it; its output and exit code.</summary>
    public static (int Code, string Output) Cli(params string[] args) => Cli(null, args);

    public static (int Code, string Output) Cli(Dictionary<string, string>? env, params string[] args)
    {
        // The output goes to a file: a game it starts keeps what it inherits open.
        var output = Path.Combine(Temp, "output.txt");
        var psi = new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", "exec dotnet \"$@\" >\"$OUTPUT\" 2>&1", "sh", Path.Combine(AppContext.BaseDirectory, "FM3Launcher.dll") } };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? []) psi.Environment[k] = v;
        psi.Environment["OUTPUT"] = output;
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return (p.ExitCode, File.ReadAllText(output));
    }

    public static Process Stub(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Stubs, args[0])) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args.Skip(1)) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }
}

/// <summary>The page's side of the bridge: sends commands as the page does and waits for their answers.</summary>
public sealed class Page : IShell
{
    Action<string> _handler = _ => { };
    readonly List<JsonNode> _received = new();
    int _id;

    public Queue<string?> Picks { get; } = new();
    public Page() => _ = new Bridge(this);

    public void Send(string json) { lock (_received) { _received.Add(JsonNode.Parse(json)!); Monitor.PulseAll(_received); } }
    public void OnMessage(Action<string> handler) => _handler = handler;
    public Task<string[]> PickFolder(string title, string start) => Task.FromResult(Picks.Dequeue() is { } p ? new[] { p } : []);
    public Task<string[]> PickFile(string title, (string desc, string[] ext)[] filters) => PickFolder(title, null);
    public Task<string> PickSaveFile(string title, string name, (string desc, string[] ext)[] filters) => Task.FromResult(Picks.Dequeue())!;

    public List<JsonNode> Events(string name) { lock (_received) return _received.Where(m => (string?)m["event"] == name).ToList(); }

    /// <summary>The raw answer to one message.</summary>
    public JsonNode Raw(string text, int id)
    {
        _handler(text);
        lock (_received)
        {
            var until = DateTime.Now.AddSeconds(60);
            while (true)
            {
                var answer = _received.FirstOrDefault(m => m["event"] is null && (int?)m["id"] == id);
                if (answer is not null) return answer;
                Assert.True(DateTime.Now < until, "no answer");
                Monitor.Wait(_received, 1000);
            }
        }
    }

    /// <summary>A command's data; a refused one throws with Bridge's message.</summary>
    public JsonNode? Ask(string cmd, object? args = null)
    {
        int id = Interlocked.Increment(ref _id);
        var answer = Raw(JsonSerializer.Serialize(new { id, cmd, args }), id);
        if (!(bool)answer["ok"]!) throw new InvalidOperationException((string?)answer["error"]);
        return answer["data"];
    }

    public string Refused(string cmd, object? args = null) => Assert.Throws<InvalidOperationException>(() => Ask(cmd, args)).Message;
}
