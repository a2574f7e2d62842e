using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FM3Launcher;

/// <summary>
/// A fixed race for measuring the game on this PC: copy the current profile to a
/// Benchmark one, race it (the AI drives the whole distance), then read the perf
/// lines the game wrote into fm3.log while measuring and keep them side by side
/// with the settings that were used. Nothing the player drives.
/// </summary>
public static partial class Benchmark
{
    public const string ProfileName = "Benchmark";

    public static string Dir => Path.Combine(Paths.User, "bench");

    /// <summary>
    /// Run it: start, wait for the game to quit by itself (FM3_BENCHMARK closes
    /// it at the end), delete the profile again, parse.
    /// </summary>
    public static async Task<Result> Run(int seconds, Action<string> progress)
    {
        // This clamp also bounds the timeout below. At 60 s the game gets 300 s before it is
        // killed.
        seconds = Math.Clamp(seconds, 20, 600);
        if (Game.Running)
            throw new InvalidOperationException("Close the game first: the benchmark starts it by itself.");

        var profiles = Profiles.Root;
        // A fresh install has no saved-in-the-game "last profile" yet; measure the
        // default one then instead of refusing - what the player gets either way.
        var current = GameSettings.Load().Profile;
        var source = Directory.Exists(Path.Combine(profiles, Profiles.FolderName(current)))
            ? current
            : "Baseline";
        var src = Path.Combine(profiles, Profiles.FolderName(source));
        if (!Directory.Exists(src)) throw new InvalidOperationException($"There is no {source} profile to copy for the benchmark.");

        var bench = Path.Combine(profiles, ProfileName);
        // Any leftover Benchmark profile from an earlier run is wiped, so every run starts from an
        // exact copy of the source profile.
        if (Directory.Exists(bench)) Directory.Delete(bench, true);
        Profiles.CopyDir(src, bench);

        try
        {
            progress($"Starting the game on a copy of {source}…");
            var env = new Dictionary<string, string>
            {
                ["FM3_PROFILE"] = ProfileName,
                ["FM3_BENCHMARK"] = seconds.ToString(CultureInfo.InvariantCulture),
            };
            // FM3_PROFILE selects the copied profile. FM3_BENCHMARK makes the game run the race,
            // measure for that many seconds, and quit on its own.
            using var game = Game.Launch(env, "normal") ?? throw new InvalidOperationException("The game didn't start.");

            // The race itself takes longer than the measuring part: loading the
            // cars, the countdown, settling in. Poll until the game exits on its
            // own (it does at the end of the run).
            var limit = TimeSpan.FromSeconds(seconds + 240);
            var watch = Stopwatch.StartNew();
            while (!game.HasExited)
            {
                if (watch.Elapsed > limit)
                {
                    // Kill throws InvalidOperationException if the process exited between the
                    // HasExited check and this call. The timeout is still reported either way.
                    try { game.Kill(); } catch (InvalidOperationException) { }
                    throw new TimeoutException("The benchmark race didn't finish in time; the game was closed. fm3.log has the details.");
                }
                progress(Phase(watch.Elapsed.TotalSeconds, seconds));
                await Task.Delay(1000);
            }

            // The run marked its own window: the part measured once the race is on.
            progress("Reading the results…");
            var log = File.ReadAllText(Paths.Log);
            // The settings are read again after the game has quit, so the result row records what
            // was saved at the end of the run.
            var result = Parse(log, seconds, source, GameSettings.Load());
            Save(result);
            return result;
        }
        finally
        {
            // Runs on success, failure and timeout alike. If the game still holds files open, the
            // copy is left behind and deleted at the start of the next run.
            try { if (Directory.Exists(bench)) Directory.Delete(bench, true); }
            catch (IOException) { /* the game still has it open */ }
        }
    }

    /// <summary>What the player was doing while the game warmed up.</summary>
    static string Phase(double t, int seconds) =>
        t < 25 ? "Loading the race (the AI drives your car)…" :
        t < 35 ? "Race started: settling in…" :
        (Math.Max(0, (int)(35 + seconds - t)) is var left && left > 0 ? $"Measuring: about {left} s left" : "Finishing…");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // The perf lines the game writes for a measured window.
    [GeneratedRegex(@"\[\s*([\d.]+)\] perf lite: ([\d.]+) fps, ([\d.]+) ms/frame \(p99 ([\d.]+) ms, max ([\d.]+) ms\) \| (\d+) draws/frame \| GPU ([\d.]+) ms/frame \| draw thread (-?\d+)% busy")]
    private static partial Regex LiteLine();
    [GeneratedRegex(@"\[\s*([\d.]+)\] long frame \d+: ([\d.]+) ms")]
    private static partial Regex LongLine();
    [GeneratedRegex(@"\[\s*([\d.]+)\] benchmark: measuring (\d+) s")]
    private static partial Regex MeasureLine();
    [GeneratedRegex(@"gpu: ReGPU at (\d+x\d+), msaa (\d+)")]
    private static partial Regex SizeLine();

    /// <summary>
    /// The game writes invariant numbers such as "59.8". Parsing with the user's culture would
    /// misread them where the decimal separator is a comma.
    /// </summary>
    static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// From a fm3.log: the lines in the measured window (a log without the
    /// measuring mark is refused). <paramref name="settings"/>
    /// are the ones that were used, for the result row.
    /// </summary>
    public static Result Parse(string log, int seconds, string profile, GameSettings settings)
    {
        // Only measure what happened after the race countdown; before the bench
        // window opened there are perf lines of loading and the menus.
        double t0 = 0, t1 = 0;
        // Only the first measuring mark counts. Perf lines after a later mark, if any, fall
        // outside the window.
        var m = MeasureLine().Match(log);
        if (!m.Success)
            throw new InvalidOperationException("The race never reached the measuring part (no \"benchmark: measuring\" line in fm3.log): the menus may have changed, or the game stopped.");
        // The window is half-open, [t0, t1). "[ 42.5] benchmark: measuring 60 s" keeps lines
        // stamped from 42.5 up to but not including 102.5.
        t0 = D(m.Groups[1].Value);
        t1 = t0 + D(m.Groups[2].Value);

        // After skipping the whole match, each row holds r[0] timestamp, r[1] fps, r[2] ms/frame,
        // r[3] p99, r[4] max, r[5] draws, r[6] GPU ms and r[7] draw-thread busy %. The regex
        // allows that last value to be negative.
        var frames = LiteLine().Matches(log)
            .Select(m => m.Groups.Values.Skip(1).Select(g => D(g.Value)).ToArray())
            .Where(r => r[0] >= t0 && r[0] < t1).ToList();
        // Average, Min and Max throw on an empty list, and p99s[Count / 2] would index past the
        // end, so an empty window must stop here.
        if (frames.Count == 0)
            throw new InvalidOperationException("No performance lines in the measured part of fm3.log.");
        var longFrames = LongLine().Matches(log)
            .Select(m => (t: D(m.Groups[1].Value), ms: D(m.Groups[2].Value)))
            .Where(x => x.t >= t0 && x.t < t1).ToList();

        var size = SizeLine().Match(log);
        // Sorted per-line p99 values. The reported P99Ms is their median, not a p99 over all
        // frames: with 7 lines it is p99s[3], and with 8 lines it is p99s[4].
        var p99s = frames.Select(r => r[3]).OrderBy(x => x).ToList();
        var options = new List<string>();
        if (settings.Upscaler != "off") options.Add($"{settings.Upscaler} q{settings.Upscale}");
        if (settings.PerfPreset != "off") options.Add($"preset {settings.PerfPreset}");
        // These presets cut draws themselves, so listing the individual draw-cutting flags as well
        // would misdescribe the run.
        if (settings.PerfPreset is "mild" or "potato" or "low" or "extreme") options.Add("draw-cutting options (preset)");
        else
        {
            if (settings.OneTile) options.Add("one tile");
            if (settings.HalfRateMirror) options.Add("half-rate mirror");
            if (settings.HalfRateShadows) options.Add("half-rate shadows");
            if (settings.HalfRateReflections) options.Add("half-rate reflections");
            if (settings.CarLodFar) options.Add("far car LOD");
        }
        if (settings.AnisoFromGame) options.Add("game anisotropy");
        if (!settings.VramUploadRing) options.Add("ring in RAM");
        if (settings.DxcShaders) options.Add("DXC");
        if (!settings.AsyncPresent) options.Add("sync present");
        return new Result(
            Time: DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Profile: profile,
            Resolution: size.Success ? size.Groups[1].Value : settings.Resolution,
            Msaa: size.Success ? int.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture) : settings.Msaa,
            MaxFps: settings.MaxFps, Options: string.Join(", ", options), Seconds: seconds,
            FpsAvg: Math.Round(frames.Average(r => r[1]), 1),
            FpsLowestSecond: Math.Round(frames.Min(r => r[1]), 1),
            P99Ms: Math.Round(p99s[p99s.Count / 2], 2),
            WorstMs: Math.Round(frames.Max(r => r[4]), 2),
            LongFrames: longFrames.Count, LongFramesOver10: longFrames.Count(x => x.ms > 10),
            Draws: (int)Math.Round(frames.Average(r => r[5])),
            GpuMs: Math.Round(frames.Average(r => r[6]), 2),
            DrawThreadBusy: Math.Round(frames.Average(r => r[7]), 1));
    }

    /// <summary>
    /// bench/ next to the ini: a json per run, plus runs.csv with a line
    /// per run (the same columns).
    /// </summary>
    static void Save(Result r)
    {
        Directory.CreateDirectory(Dir);
        // The second-resolution stamp names both the json and the log copy. Two runs saved within
        // the same second overwrite each other.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        File.WriteAllText(Path.Combine(Dir, stamp + ".json"), JsonSerializer.Serialize(r, Json));

        // Append to the csv, with a header once.
        var csv = Path.Combine(Dir, "runs.csv");
        // The header is written only when the file is new, so changing the columns leaves older
        // files with the old header.
        if (!File.Exists(csv))
            File.WriteAllText(csv, "time,resolution,msaa,max_fps,options,seconds,fps_avg,fps_lowest_second,p99_ms,worst_ms,long_frames,long_over_10ms,draws,gpu_ms,draw_busy\n");
        // Options is quoted because it is a comma-separated list itself. Doubles go through F so
        // they never carry a comma decimal separator.
        File.AppendAllText(csv, string.Join(",",
            r.Time, r.Resolution, r.Msaa, r.MaxFps, $"\"{r.Options}\"", r.Seconds,
            F(r.FpsAvg), F(r.FpsLowestSecond), F(r.P99Ms), F(r.WorstMs), r.LongFrames,
            r.LongFramesOver10, r.Draws, F(r.GpuMs), F(r.DrawThreadBusy)) + "\n");

        // The short log of the run (the perf lines are in it).
        try { File.Copy(Paths.Log, Path.Combine(Dir, stamp + ".log"), true); }
        catch (IOException) { }
    }

    static string F(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>The saved runs, newest first.</summary>
    public static List<Result> List(int max = 20)
    {
        if (!Directory.Exists(Dir)) return new();
        // Sorting by name works as newest first because the yyyyMMdd-HHmmss stamps sort in time
        // order.
        return new DirectoryInfo(Dir).EnumerateFiles("*.json")
            .OrderByDescending(f => f.Name).Take(max)
            .Select(f => { try { return JsonSerializer.Deserialize<Result>(File.ReadAllText(f.FullName)); } catch (JsonException) { return null; } })
            .Where(r => r != null).Select(r => r!).ToList();
    }

    public sealed record Result(
        string Time, string Profile, string Resolution, int Msaa, int MaxFps,
        string Options, int Seconds,
        double FpsAvg, double FpsLowestSecond, double P99Ms, double WorstMs,
        int LongFrames, int LongFramesOver10, int Draws, double GpuMs, double DrawThreadBusy);
}
