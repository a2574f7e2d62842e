using System.Diagnostics;
using Microsoft.Win32;

namespace FM3Launcher;

// The choices the settings offer. GameSettings checks a value against a list's Ids; the page gets each
// list as value and label.
public static class Options
{
    /// <summary>One choice: Id is what the settings file stores, Value is the same for the page.</summary>
    public sealed record Choice<T>(T Id, string Label)
    {
        public T Value => Id;
    }

    public sealed record Gpu(string Name, long MemoryMb);

    public sealed record Language(int Id, string Code, string Name);

    public static readonly Choice<string>[] Aspects =
        [new("auto", "Automatic (from the resolution)"), new("16:9", "16:9"), new("16:10", "16:10"), new("21:9", "21:9"), new("32:9", "32:9"), new("4:3", "4:3")];

    public static readonly int[] Fps = [30, 60, 75, 90, 120, 144, 165, 240, 360];

    public static readonly Choice<int>[] Msaa = [new(1, "Off"), new(2, "2x"), new(4, "4x"), new(8, "8x")];

    public static readonly Choice<string>[] Aa = [new("off", "Off"), new("fxaa", "FXAA"), new("smaa", "SMAA")];

    public static readonly Choice<string>[] Ssaa = [new("1", "Off"), new("1.5", "1.5x"), new("2", "2x"), new("4", "4x")];

    public static readonly Choice<string>[] VrModes = [new("stereo", "Stereo (one view per eye)"), new("mono", "Mono (the same view in both eyes)")];

    public static readonly Choice<string>[] TripleFov =
        [new("0", "Automatic"), new("90", "90°"), new("120", "120°"), new("150", "150°"), new("180", "180°")];

    public static readonly Choice<string>[] VrEyeLimit = [new("0", "No limit"), new("1440", "1440 px"), new("2048", "2048 px"), new("2880", "2880 px")];

    public static readonly Choice<string>[] Upscalers = [new("off", "Off"), new("fsr1", "AMD FSR 1"), new("nis", "NVIDIA Image Scaling")];

    public static readonly Choice<int>[] Upscale =
        [new(0, "Ultra quality"), new(1, "Quality"), new(2, "Balanced"), new(3, "Performance"), new(4, "Ultra performance")];

    public static readonly Choice<int>[] Sharpening = Enumerable.Range(0, 11).Select(i => new Choice<int>(i * 10, $"{i * 10}%")).ToArray();

    public static List<string> Resolutions() => Runner.Resolutions();

    /// <summary>Three screens side by side: each mode three times as wide, after "same" (the game's own size).</summary>
    public static List<string> TripleResolutions() =>
        ["same", .. Resolutions().Select(r => r.Split('x')).Select(d => $"{int.Parse(d[0]) * 3}x{d[1]}")];

    // The console's numbering, which the language setting stores, with the string table's file name.
    static readonly Language[] Languages =
    [
        new(1, "EN", "English"), new(2, "JP", "Japanese"), new(3, "DE", "German"), new(4, "FR", "French"),
        new(5, "ES", "Spanish"), new(6, "IT", "Italian"), new(7, "KR", "Korean"), new(8, "TW", "Traditional Chinese"),
        new(9, "PT", "Portuguese"), new(10, "CN", "Simplified Chinese"), new(11, "PL", "Polish"), new(12, "RU", "Russian"),
    ];

    /// <summary>The languages whose string table is in the game folder.</summary>
    public static List<Language> InstalledLanguages()
    {
        var tables = Path.Combine(Paths.GameDir, "Media", "StringTables");
        return Languages.Where(l => File.Exists(Path.Combine(tables, l.Code + ".zip"))).ToList();
    }

    /// <summary>The graphics cards: on Linux what lspci lists as a display controller, on Windows the display adapters.</summary>
    public static List<Gpu> Gpus()
    {
        var found = new List<Gpu>();
        if (OperatingSystem.IsWindows())
        {
            // The display class in the registry: one numbered subkey per adapter.
            using var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var sub in cls?.GetSubKeyNames().Where(n => n.All(char.IsDigit)) ?? [])
            {
                using var key = cls!.OpenSubKey(sub);
                if (key?.GetValue("DriverDesc") is not string name) continue;
                long bytes = key.GetValue("HardwareInformation.qwMemorySize") is long q ? q : 0;
                found.Add(new Gpu(name, bytes >> 20));
            }
            return found;
        }
        try
        {
            var psi = new ProcessStartInfo("lspci", "-mm") { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = Process.Start(psi)!;
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(2000);
            // Each line: slot "class" "vendor" "device" ..., the quoted fields in that order.
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = line.Split('"');
                if (f.Length < 6 || !(f[1].StartsWith("VGA") || f[1].StartsWith("3D") || f[1].StartsWith("Display"))) continue;
                var slot = f[0].Trim();
                // sysfs names the device with its PCI domain, which lspci leaves out when it is 0.
                var vram = Path.Combine("/sys/bus/pci/devices", slot.Count(c => c == ':') == 1 ? "0000:" + slot : slot, "mem_info_vram_total");
                long bytes = File.Exists(vram) && long.TryParse(File.ReadAllText(vram).Trim(), out var b) ? b : 0;
                found.Add(new Gpu($"{f[3]} {f[5]}", bytes >> 20));
            }
        }
        catch { }
        return found;
    }
}
