/*
 * Checks how GameSettings round-trip through settings.ini, both through the page's save command
 * and directly. Values outside the option lists fall back to defaults. Save clamps and cleans what
 * it writes while keeping unknown keys. Load replaces what it cannot read. The file also checks
 * the GPU list from --gpus and how the runner choice is reported.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace FM3Launcher.Tests;

public class SettingsTests
{
    public SettingsTests() => Harness.Reset();

    static JsonObject Settings(Page page) => page.Ask("state")!["settings"]!.AsObject();

    [Fact]
    public void SaveThroughThePageReadsBackWithTheOptionsLists()
    {
        var page = new Page();
        Directory.CreateDirectory(Path.Combine(Harness.Game, "Media", "StringTables"));
        // An empty DE.zip in the game's string tables is enough for DE to head the languages list.
        File.WriteAllText(Path.Combine(Harness.Game, "Media", "StringTables", "DE.zip"), "");
        var state = page.Ask("state")!;
        foreach (var (name, list) in state["options"]!.AsObject())
            if (name != "dlcLanguages") Assert.NotEmpty(list!.AsArray());
        Assert.Equal("DE", (string?)state["options"]!["languages"]![0]!["code"]);

        var s = Settings(page);
        s["vrMode"] = "mono";
        s["aa"] = "smaa";
        s["upscaler"] = "fsr1";
        s["msaa"] = 4;
        s["language"] = 3;
        page.Ask("save", s);
        var back = Settings(page);
        Assert.Equal(("mono", "smaa", "fsr1", 4, 3), ((string?)back["vrMode"], (string?)back["aa"], (string?)back["upscaler"], (int)back["msaa"]!, (int)back["language"]!));

        // A value outside a list falls back to the setting's default.
        s["aa"] = "bogus";
        // msaa 3 is not offered, so it falls back to 1, just as the unknown aa falls back to off.
        s["msaa"] = 3;
        page.Ask("save", s);
        back = Settings(page);
        Assert.Equal(("off", 1), ((string?)back["aa"], (int)back["msaa"]!));
    }

    [Fact]
    public void SaveClampsKeepsUnknownKeysAndStripsAForgedLine()
    {
        Directory.CreateDirectory(Harness.User);
        File.WriteAllText(Path.Combine(Harness.User, "settings.ini"), "my_flag=7\nmax_fps=1000\n");
        var s = GameSettings.Load();
        Assert.Equal(1000, s.MaxFps); // not checked on load; Save clamps it
        // 140 is clamped to 100, written as sharpness=1 and read back as 100.
        s.Sharpening = 140;
        // Upscale 9 is clamped to 4, and 27.46 is rounded to one decimal, 27.5. The unknown
        // my_flag line survives the save.
        s.Upscale = 9;
        s.TripleDiag = 27.46;
        s.Profile = "Evil\ngame_folder=/x";
        s.Save();

        var text = File.ReadAllText(Path.Combine(Harness.User, "settings.ini"));
        Assert.Contains("max_fps=360\n", text);
        Assert.Contains("sharpness=1\n", text);
        Assert.Contains("upscale_quality=4\n", text);
        Assert.Contains("triple_diag=27.5\n", text);
        Assert.Contains("my_flag=7\n", text);
        // The newline is stripped, so the forged text stays inside the profile value and
        // game_folder keeps its own empty line.
        Assert.Contains("profile=Evilgame_folder\n", text);
        Assert.Contains("game_folder=\n", text);
        Assert.Equal(100, GameSettings.Load().Sharpening);
    }

    [Fact]
    public void LoadFallsBackOnValuesItCannotUse()
    {
        Directory.CreateDirectory(Harness.User);
        File.WriteAllText(Path.Combine(Harness.User, "settings.ini"),
            "# comment\nmax_fps=abc\nlanguage=0\ntriple_diag=150\ntriple_dist=abc\nlinux_runner=steam\nperf_preset=Mild\nvr=mono\nvr_mode=nope\nfullscreen=true\nasync_present=\nupscale_quality=9\n");
        var s = GameSettings.Load();
        // Unreadable numbers take their defaults of 60 and 60.0, language 0 becomes 1, and
        // triple_diag 150 is capped at 100.
        Assert.Equal((60, 1, 100.0, 60.0), (s.MaxFps, s.Language, s.TripleDiag, s.TripleDist));
        // Unknown choices fall back: steam to auto, the capitalised Mild to off, and neither
        // vr=mono nor vr_mode=nope moves VrMode off stereo.
        Assert.Equal(("auto", "off", "stereo"), (s.LinuxRunner, s.PerfPreset, s.VrMode));
        // fullscreen=true does not switch it on, an empty async_present keeps true, and
        // upscale_quality 9 is capped at 4.
        Assert.Equal((false, true, 4), (s.Fullscreen, s.AsyncPresent, s.Upscale));
    }

    [Fact]
    public void GpusListsEachCardWithItsMemory()
    {
        var (code, output) = Harness.Cli("--gpus");
        Assert.Equal(0, code);
        // Each card is printed as its name, then its memory in MB.
        Assert.Equal(["Intel Corporation CoffeeLake-S GT2 [UHD Graphics 630]: 0 MB", "Advanced Micro Devices, Inc. [AMD/ATI] Navi 21 [Radeon RX 6800/6800 XT / 6900 XT]: 0 MB"],
            output.Trim().Split('\n'));
    }

    [Fact]
    public void RunnerFollowsTheSettingAndSaysWhatIsMissing()
    {
        var page = new Page();
        var runner = page.Ask("state")!["runner"]!;
        // By default the wine choice resolves to the wine program in Harness.Stubs.
        Assert.Equal(("wine", Path.Combine(Harness.Stubs, "wine")), ((string?)runner["choice"], (string?)runner["active"]));

        var s = Settings(page);
        s["linuxRunner"] = "proton";
        page.Ask("save", s);
        // With proton chosen and none found, the state says so and launch refuses.
        Assert.Equal("no Proton found in Steam", (string?)page.Ask("state")!["runner"]!["active"]);
        Assert.StartsWith("No Proton found", page.Refused("launch", new { mode = "normal" }));
    }
}
