/*
 * Feeds hand-built fm3.log text to Benchmark.Parse and checks what it builds: which log lines
 * count, how the per-line figures combine, when parsing refuses, and how GameSettings become the
 * one-line Options summary.
 */
using Xunit;

namespace FM3Launcher.Tests;

public class BenchmarkTests
{
    /// <summary>
    /// Builds one "perf lite" line stamped with time t in seconds. The ms/frame figure is 1000/fps,
    /// so fps 60 gives 16.67, and max defaults to 20 ms.
    /// </summary>
    static string Lite(double t, double fps, double p99, double max = 20) =>
        $"[{t,8:0.000}] perf lite: {fps} fps, {1000 / fps:0.00} ms/frame (p99 {p99} ms, max {max} ms) | 2000 draws/frame | GPU 4.5 ms/frame | draw thread -1% busy\n";

    [Fact]
    public void ParseReadsOnlyTheMeasuredWindow()
    {
        // The window opens at 10.000 and lasts 3 s, so the lines at 10, 11 and 12.9 count and the
        // ones at 9.9 and 13 don't. The counted fps values 60, 58 and 62 average 60 with 58
        // lowest. The p99 is the middle of 16, 18 and 30. The 99 ms outliers never reach WorstMs.
        // Of the long frames, only those at 10.5 and 11.5 count, and only the 12.5 ms one is over
        // 10.
        var log = "gpu: ReGPU at 2560x1440, msaa 4\n" + Lite(9.9, 20, 99, 99) + "[  10.000] benchmark: measuring 3 s\n" +
                  Lite(10, 60, 18) + Lite(11, 58, 16) + Lite(12.9, 62, 30) + Lite(13, 5, 99, 99) +
                  "[  10.500] long frame 30: 10.0 ms\n[  11.500] long frame 90: 12.5 ms\n[  13.000] long frame 180: 40.0 ms\n";
        var r = Benchmark.Parse(log, 3, "Player", new GameSettings());

        Assert.Equal(("2560x1440", 4, 60.0, 58.0, 18.0, 20.0), (r.Resolution, r.Msaa, r.FpsAvg, r.FpsLowestSecond, r.P99Ms, r.WorstMs));
        Assert.Equal((2, 1, 2000, 4.5, -1.0), (r.LongFrames, r.LongFramesOver10, r.Draws, r.GpuMs, r.DrawThreadBusy));
        Assert.Equal("one tile", r.Options);

        // Without the size line, the settings' own; an even count takes the upper middle p99.
        r = Benchmark.Parse("[ 1.0] benchmark: measuring 9 s\n" + Lite(2, 60, 10) + Lite(3, 60, 40), 9, "Player", new GameSettings { Resolution = "1600x900" });
        Assert.Equal(("1600x900", 1, 40.0), (r.Resolution, r.Msaa, r.P99Ms));
    }

    [Fact]
    public void ParseRefusesALogWithoutMeasurements()
    {
        // The first log has no measuring line at all. The second has one, but its only perf line
        // at 8.0 falls on the window's end at 5 + 3 and so is left out.
        Assert.Contains("no \"benchmark: measuring\" line", Assert.Throws<InvalidOperationException>(() => Benchmark.Parse(Lite(1, 60, 10), 3, "P", new GameSettings())).Message);
        Assert.Equal("No performance lines in the measured part of fm3.log.",
            Assert.Throws<InvalidOperationException>(() => Benchmark.Parse("[ 5.0] benchmark: measuring 3 s\n" + Lite(8, 60, 10), 3, "P", new GameSettings())).Message);
    }

    [Fact]
    public void OptionsDescribeThePresetInsteadOfItsParts()
    {
        var log = "[ 1.0] benchmark: measuring 3 s\n" + Lite(2, 60, 10);
        var settings = new GameSettings { PerfPreset = "mild", Upscaler = "fsr1", Upscale = 2, HalfRateMirror = true, VramUploadRing = false, DxcShaders = true };
        // Under the mild preset, its draw-cutting options are named as the preset's. Under turbo,
        // one tile and half-rate mirror are listed one by one.
        Assert.Equal("fsr1 q2, preset mild, draw-cutting options (preset), ring in RAM, DXC", Benchmark.Parse(log, 3, "P", settings).Options);
        settings.PerfPreset = "turbo";
        Assert.Equal("fsr1 q2, preset turbo, one tile, half-rate mirror, ring in RAM, DXC", Benchmark.Parse(log, 3, "P", settings).Options);
    }
}
