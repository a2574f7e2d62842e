/*
 * Starts the game through the CLI and the page, then reads the variables it got from the first
 * line of the fm3.log the started program writes. It checks the variables each launch mode sets,
 * the benchmark run and how its result is kept, the refusals while the game runs, and the shader
 * cache report. Dispose stops any running game, so one test's game never blocks the next.
 */
using Xunit;

namespace FM3Launcher.Tests;

public class GameTests : IDisposable
{
    public GameTests() => Harness.Reset();
    public void Dispose() => Harness.StopGame();

    /// <summary>
    /// Where the started program writes fm3.log, under the harness root.
    /// </summary>
    static string Log => Path.Combine(Harness.Root, "out", "run", "fm3.log");

    static string Started()
    {
        // Waits up to about 10 s for the log, then another 200 ms before reading it.
        for (int i = 0; i < 100 && !File.Exists(Log); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        return File.ReadAllText(Log);
    }

    // The stand-in's first line: the game folder, then each variable as NAME=value.
    static Dictionary<string, string> Vars(string log) =>
        log.Split('\n')[0].Split(", ").Select(v => v.Split('=', 2)).Where(v => v.Length == 2).ToDictionary(v => v[0], v => v[1]);

    [Fact]
    public void PlayStartsTheGameThroughWine()
    {
        Assert.Equal(0, Harness.Cli("--play").Code);
        var log = Started();
        // Paths reach the game as Wine's Z: drive with backslashes, so /tmp/x/game becomes
        // Z:\tmp\x\game.
        Assert.Contains("game folder Z:" + Harness.Game.Replace('/', '\\'), log);
        var vars = Vars(log);
        Assert.Equal(("off", "0", "1", "Z:" + Harness.User.Replace('/', '\\')), (vars["FM3_VR"], vars["FM3_TRIPLE"], vars["REGPU_DEBUG"], vars["FM3_USER_DIR"]));
        // A normal launch sets no FM3_RESOLUTION.
        Assert.False(vars.ContainsKey("FM3_RESOLUTION"));
        Assert.True(Game.Running);
        // A second --play while Game.Running is true exits 1 with this message.
        var again = Harness.Cli("--play");
        Assert.Equal(1, again.Code);
        Assert.Contains(": The game is already running.", again.Output);
    }

    [Fact]
    public void LaunchGivesEachModeItsVariables()
    {
        var page = new Page();
        var s = page.Ask("state")!["settings"]!.AsObject();
        s["vrMode"] = "mono";
        s["vrResolution"] = "1920x1080";
        s["tripleResolution"] = "5760x1080";
        s["tripleFullscreen"] = false;
        s["anisotropy"] = false;
        // VR mode passes vrResolution as FM3_RESOLUTION, and anisotropy turned off gives
        // REGPU_NO_ANISO=1.
        page.Ask("launch", new { mode = "vr", settings = s });
        var vars = Vars(Started());
        Assert.Equal(("mono", "0", "1920x1080", "1"), (vars["FM3_VR"], vars["FM3_TRIPLE"], vars["FM3_RESOLUTION"], vars["REGPU_NO_ANISO"]));

        // The game is stopped and its log deleted, so Started waits for the new log rather than
        // rereading the VR one.
        Harness.StopGame();
        File.Delete(Log);
        page.Ask("launch", new { mode = "triple" });
        vars = Vars(Started());
        // Triple mode passes tripleResolution, and fullscreen turned off gives FM3_FULLSCREEN=0.
        Assert.Equal(("off", "1", "5760x1080", "0"), (vars["FM3_VR"], vars["FM3_TRIPLE"], vars["FM3_RESOLUTION"], vars["FM3_FULLSCREEN"]));
    }

    [Fact]
    public void BenchmarkRunsTheRaceAndKeepsTheResult()
    {
        var page = new Page();
        var s = page.Ask("state")!["settings"]!.AsObject();
        s["resolution"] = "1920x1080";
        s["maxFps"] = 144;
        page.Ask("save", s);
        // Listing profiles first makes the Player profile that the result names.
        page.Ask("profiles.list");
        // The current profile is the one measured, not a Baseline one beside it.
        Directory.CreateDirectory(Path.Combine(Harness.User, "profiles", "Baseline"));

        var run = page.Ask("benchmark.run", new { seconds = 20 })!;
        var result = run["result"]!;
        Assert.Equal("Player", (string?)result["profile"]);
        // 1920x1080 at 2.5 ms a million pixels: 5.18 ms a frame, 192.9 fps held to 144, then 143.5 and 143 in turn.
        Assert.Equal(("1920x1080", 20, 143.5, 143.0, 5.18), ((string?)result["resolution"], (int)result["seconds"]!, (double)result["fpsAvg"]!, (double)result["fpsLowestSecond"]!, (double)result["gpuMs"]!));
        Assert.Equal((2, 1), ((int)result["longFrames"]!, (int)result["longFramesOver10"]!));
        // The run is kept: recorded once in runs, readable later through benchmark.list, with
        // progress events sent and no Benchmark profile left behind.
        Assert.Single(run["runs"]!.AsArray());
        Assert.Equal(143.5, (double)page.Ask("benchmark.list")![0]!["fpsAvg"]!);
        Assert.Contains(page.Events("benchmark"), e => (string?)e["data"]!["text"] == "Reading the results…");
        Assert.False(Directory.Exists(Path.Combine(Harness.User, "profiles", "Benchmark")));
        Assert.Contains("Player", Harness.Cli("--benchmark", "20").Output);
    }

    [Fact]
    public void WhileTheGameRunsTheActionsThatNeedItClosedRefuse()
    {
        var page = new Page();
        page.Ask("profiles.list");
        page.Ask("launch", new { mode = "normal" });
        Started();
        Assert.Equal("The game is already running.", page.Refused("launch"));
        // Every one of these commands is refused with the same prefix while the game runs, and so
        // are both disc installs from the CLI.
        foreach (var (cmd, args) in new (string, object?)[] {
            ("benchmark.run", new { seconds = 20 }), ("shaders.delete", null), ("shaders.rebuild", null), ("wheel.fftest", null),
            ("profiles.duplicate", new { name = "Player", newName = "B" }), ("profiles.rename", new { name = "Player", newName = "B" }),
            ("profiles.delete", new { name = "Player" }), ("profiles.restore", new { file = "x.zip" }) })
            Assert.StartsWith("Close the game first", page.Refused(cmd, args));
        Assert.Contains("Close the game first", Harness.Cli("--install-disc2", Harness.Temp).Output);
        Assert.Contains("Close the game first", Harness.Cli("--install-disc1", "x.iso").Output);
    }

    [Fact]
    public void ShaderCacheShowsItsSizeAndDeletes()
    {
        Directory.CreateDirectory(Path.Combine(Harness.User, "shadercache", "sub"));
        File.WriteAllBytes(Path.Combine(Harness.User, "shadercache", "sub", "a.dxbc"), new byte[10]);
        File.WriteAllBytes(Path.Combine(Harness.User, "shadercache", "b.txt"), new byte[5]);
        File.WriteAllBytes(Path.Combine(Harness.User, "pipelines.bin"), new byte[7]);
        var page = new Page();
        var shaders = page.Ask("state")!["shaders"]!;
        // Only the .dxbc file counts as a shader. The byte total takes every file: 10 + 5 in
        // shadercache and 7 in pipelines.bin make 22.
        Assert.Equal((true, 1, 22L), ((bool)shaders["exists"]!, (int)shaders["shaders"]!, (long)shaders["bytes"]!));
        Assert.NotNull(shaders["built"]);

        shaders = page.Ask("shaders.delete")!["shaders"]!;
        Assert.Equal((false, 0L), ((bool)shaders["exists"]!, (long)shaders["bytes"]!));
        Assert.False(Directory.Exists(Path.Combine(Harness.User, "shadercache")));
    }
}
