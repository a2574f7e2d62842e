/*
 * Loads and saves the launcher's settings as a flat key=value text file. Load starts from the
 * property defaults and applies each parsed line in file order, so when a key appears twice the
 * later line overrides the earlier one; keys with no case in the switch are ignored. Save checks
 * and normalizes each property, writes the launcher's own keys in a fixed order, then appends
 * every line whose key is not in Known, read fresh from disk just before writing. Both rely on
 * Read for line parsing; it returns an empty list when the file is missing, so Load then yields
 * pure defaults.
 */
using System.Globalization;
using System.Text;

namespace FM3Launcher;

// User settings. Stored in Paths.SettingsFile as plain `key=value` lines.
//
// Every key the launcher does not know is kept and written back unchanged, so
// flags you set in the file yourself survive a settings save.
public sealed class GameSettings
{
    /// <summary>
    /// Valid perf_preset values; Load and Save both fall back to "off" for anything outside this
    /// list.
    /// </summary>
    public static readonly string[] PerfPresets = { "off", "turbo", "mild", "potato", "low", "extreme" };


    /// <summary>
    /// Keys the launcher writes itself. Save drops any re-read line whose key is listed here, so
    /// the fresh values are not written twice. Matching is case-sensitive, so a line starting
    /// "Profile=" is kept as an extra key and Load ignores it.
    /// </summary>
    static readonly string[] Known = {
        "profile", "gpu", "resolution", "aspect", "fullscreen", "vsync", "max_fps",
        "msaa", "aa", "ssaa", "eqaa", "smaa", "upscaler", "upscale_quality", "sharpness",
        "language", "skip_intro", "quick_race", "grid_test", "perf_preset",
        "accurate_sun", "anisotropy", "aniso_from_game", "car_lod_far", "hide_shader_overlay", "fps_panel",
        "timer", "perf_log", "perf_log_light", "draw_workers", "async_present",
        "vram_upload_ring", "upload_ring_auto", "shader_compiler",
        "vr", "vr_mode", "vr_resolution", "triple_resolution", "triple_fullscreen", "vr_camera_motion", "vr_pace", "vr_eye_limit", "linux_runner", "linux_proton", "linux_prefix",
        "triple", "triple_fov", "triple_mode", "triple_diag", "triple_dist",
        "triple_bezel_mm", "triple_gap_mm", "triple_angle_left", "triple_angle_right",
        "one_tile", "mirror_rate", "shadow_rate", "reflect_rate", "engine_crossfade", "debug_server", "game_folder",
    };

    /// <summary>
    /// Parses with the invariant culture so a '.' decimal works under any system locale. Unparsable
    /// text returns fallback and out-of-range values are clamped: triple_diag=5 gives 10,
    /// triple_dist=abc gives 60.
    /// </summary>
    static double Num(string v, double fallback, double min, double max)
    {
        if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
            return fallback;
        return Math.Clamp(n, min, max);
    }

    public static GameSettings Load()
    {
        // Keys absent from the file keep these property defaults.
        var s = new GameSettings();
        // Pairs arrive in file order, so for a repeated key the last line wins.
        foreach (var (k, v) in Read())
        {
            switch (k)
            {
                case "profile": s.Profile = v; break;
                case "resolution": s.Resolution = v; break;
                case "aspect": s.Aspect = v; break;
                // Plain flags are on only for the exact text "1"; values like "true" or "yes" turn
                // them off.
                case "fullscreen": s.Fullscreen = v == "1"; break;
                case "vsync": s.Vsync = v == "1"; break;
                // A failed parse falls back to the default. MaxFps and Msaa are not range-checked
                // here, only when Save writes them.
                case "max_fps": s.MaxFps = int.TryParse(v, out var mf) ? mf : 60; break;
                case "msaa": s.Msaa = int.TryParse(v, out var msv) ? msv : 1; break;
                case "aa": s.Aa = Options.Aa.Any(x => x.Id == v) ? v : "off"; break;
                case "ssaa": s.Ssaa = Options.Ssaa.Any(x => x.Id == v) ? v : "1"; break;
                case "eqaa": s.Eqaa = v == "1"; break;
                case "gpu": s.Gpu = v; break;
                // The vr key sets VrMode only when the value is valid and otherwise leaves it
                // alone, while vr_mode replaces an invalid value with "stereo"; whichever of the
                // two comes later in the file wins.
                case "vr": if (Options.VrModes.Any(x => x.Id == v)) s.VrMode = v; break;
                case "vr_mode": s.VrMode = Options.VrModes.Any(x => x.Id == v) ? v : "stereo"; break;
                case "vr_resolution": s.VrResolution = v is { Length: > 0 } ? v : "same"; break;
                case "triple_resolution": s.TripleResolution = v is { Length: > 0 } ? v : "same"; break;
                case "triple_fullscreen": s.TripleFullscreen = v != "0"; break; // default on
                case "upscaler": s.Upscaler = Options.Upscalers.Any(u => u.Id == v) ? v : "off"; break;
                case "upscale_quality": s.Upscale = int.TryParse(v, out var uq) ? Math.Clamp(uq, 0, 4) : 1; break;
                // The file holds a 0 to 1 fraction and the property holds a percent: 0.35 becomes
                // 35. A value of 1.5 becomes 150 here and is clamped to 100 only on save.
                case "sharpness": s.Sharpening = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var sh) ? (int)Math.Round(sh * 100) : 50; break;
                // Zero, negative or unparsable values give 1.
                case "language": s.Language = int.TryParse(v, out var lg) && lg > 0 ? lg : 1; break;
                case "skip_intro": s.SkipIntro = v == "1"; break;
                case "quick_race": s.QuickRace = v == "1"; break;
                case "grid_test": s.GridTest = v == "1"; break;
                case "perf_preset": s.PerfPreset = GameSettings.PerfPresets.Contains(v) ? v : "off"; break;
                // Flags tested with != "0" are on for any text other than "0", including
                // unparsable text.
                case "anisotropy": s.Anisotropy = v != "0"; break;
                case "aniso_from_game": s.AnisoFromGame = v == "1"; break;
                case "car_lod_far": s.CarLodFar = v == "1"; break;
                case "hide_shader_overlay": s.HideShaderOverlay = v == "1"; break;
                case "timer": s.Timer = v != "0"; break;
                case "fps_panel": s.FpsPanel = v == "1"; break;
                case "perf_log": s.PerfLog = v == "1"; break;
                case "perf_log_light": s.PerfLogLight = v == "1"; break;
                case "draw_workers": s.DrawWorkers = v == "1"; break;
                case "async_present": s.AsyncPresent = v != "0"; break; // default on
                case "vram_upload_ring": s.VramUploadRing = v == "1"; break;
                // Any value other than exactly "dxc" gives false, which Save writes back as fxc.
                case "shader_compiler": s.DxcShaders = v == "dxc"; break;
                case "one_tile": s.OneTile = v != "0"; break;
                case "vr_camera_motion": s.VrCameraMotion = v == "1"; break;
                case "vr_pace": s.VrPace = v != "0"; break; // default on
                case "linux_runner": s.LinuxRunner = v is "auto" or "umu" or "proton" or "wine" ? v : "auto"; break;
                case "linux_proton": s.LinuxProton = v; break;
                case "linux_prefix": s.LinuxPrefix = v; break;
                case "vr_eye_limit": s.VrEyeLimit = Options.VrEyeLimit.Any(x => x.Id == v) ? v : "0"; break;
                case "triple_mode": s.TripleMode = v == "physical" ? "physical" : "auto"; break;
                case "triple_diag": s.TripleDiag = Num(v, 27, 10, 100); break;
                case "triple_dist": s.TripleDist = Num(v, 60, 20, 300); break;
                case "triple_bezel_mm": s.TripleBezelMm = Num(v, 0, 0, 100); break;
                case "triple_gap_mm": s.TripleGapMm = Num(v, 0, 0, 300); break;
                case "triple_angle_left": s.TripleAngleLeft = Num(v, 0, 0, 89); break;
                case "triple_angle_right": s.TripleAngleRight = Num(v, 0, 0, 89); break;
                case "triple_fov": s.TripleFov = Options.TripleFov.Any(x => x.Id == v) ? v : "0"; break;
                // Only "2" means half rate; any other value means full rate.
                case "mirror_rate": s.HalfRateMirror = v == "2"; break;
                case "shadow_rate": s.HalfRateShadows = v == "2"; break;
                case "reflect_rate": s.HalfRateReflections = v == "2"; break;
                case "engine_crossfade": s.EngineCrossfade = v == "1"; break;
                case "debug_server": s.DebugServer = v != "0"; break;
                case "game_folder": s.GameFolder = v; break;
            }
        }
        return s;
    }

    public void Save()
    {
        // Re-read so keys set outside the launcher survive.
        var extra = Read().Where(kv => !Known.Contains(kv.Key)).ToList();
        // The name is trimmed, stripped of control characters and '=', and capped at 15
        // characters. Dropping control characters keeps a newline from splitting the line into
        // extra keys. An empty result is saved as "Player".
        string profile = new string(Profile.Trim().Where(c => !char.IsControl(c) && c != '=').Take(15).ToArray());
        // Turns the percent back into a fraction, so 35 becomes "0.35". The invariant culture
        // keeps the '.' separator that Load parses.
        string sharp = (Math.Clamp(Sharpening, 0, 100) / 100.0).ToString(CultureInfo.InvariantCulture);
        // The header starts with '#', so Read skips it on the next load. Other comment lines
        // already in the file are not kept, because only key/value pairs are carried into extra.
        var sb = new StringBuilder("# Forza Motorsport 3 (fm3) settings; the launcher edits this file.\n");
        sb.Append($"profile={(profile.Length > 0 ? profile : "Player")}\n");
        // Video.
        sb.Append($"resolution={Resolution}\naspect={Aspect}\nfullscreen={B(Fullscreen)}\nvsync={B(Vsync)}\nmax_fps={Math.Clamp(MaxFps, 30, 360)}\n");
        // AA, upscaling, language, options.
        sb.Append($"msaa={(Options.Msaa.Any(x => x.Id == Msaa) ? Msaa : 1)}\n");
        // Ids that are not in the Options lists are replaced with the same fallbacks Load uses.
        sb.Append("aa=" + (Options.Aa.Any(x => x.Id == Aa) ? Aa : "off") + "\nssaa=" + (Options.Ssaa.Any(x => x.Id == Ssaa) ? Ssaa : "1") +
                  "\neqaa=" + B(Eqaa) + "\n");
        // Rounds the triple geometry values to one decimal, so 27.46 becomes "27.5".
        static string N(double n) => Math.Round(n, 1).ToString(CultureInfo.InvariantCulture);
        sb.Append($"gpu={new string(Gpu.Where(c => !char.IsControl(c) && c != '=').ToArray()).Trim()}\n");
        // vr is always written as off, and triple as 0 further down; the chosen mode is stored
        // under vr_mode.
        sb.Append($"vr=off\nvr_mode={(Options.VrModes.Any(x => x.Id == VrMode) ? VrMode : "stereo")}\nvr_resolution={VrResolution}\ntriple_resolution={TripleResolution}\ntriple_fullscreen={B(TripleFullscreen)}\n");
        sb.Append($"triple_mode={(TripleMode == "physical" ? "physical" : "auto")}\ntriple_diag={N(TripleDiag)}\ntriple_dist={N(TripleDist)}\ntriple_bezel_mm={N(TripleBezelMm)}\ntriple_gap_mm={N(TripleGapMm)}\ntriple_angle_left={N(TripleAngleLeft)}\ntriple_angle_right={N(TripleAngleRight)}\n");
        sb.Append($"upscaler={(Options.Upscalers.Any(u => u.Id == Upscaler) ? Upscaler : "off")}\nupscale_quality={Math.Clamp(Upscale, 0, 4)}\nsharpness={sharp}\n");
        sb.Append($"language={Language}\n");
        sb.Append($"skip_intro={B(SkipIntro)}\nquick_race={B(QuickRace)}\ngrid_test={B(GridTest)}\n");
        sb.Append($"perf_preset={(GameSettings.PerfPresets.Contains(PerfPreset) ? PerfPreset : "off")}\n");
        sb.Append($"anisotropy={B(Anisotropy)}\naniso_from_game={B(AnisoFromGame)}\ncar_lod_far={B(CarLodFar)}\nhide_shader_overlay={B(HideShaderOverlay)}\ntimer={B(Timer)}\nfps_panel={B(FpsPanel)}\nperf_log={B(PerfLog)}\nperf_log_light={B(PerfLogLight)}\ndraw_workers={B(DrawWorkers)}\nasync_present={B(AsyncPresent)}\nvram_upload_ring={B(VramUploadRing)}\none_tile={B(OneTile)}\nmirror_rate={(HalfRateMirror ? 2 : 1)}\nshadow_rate={(HalfRateShadows ? 2 : 1)}\nreflect_rate={(HalfRateReflections ? 2 : 1)}\nengine_crossfade={B(EngineCrossfade)}\nvr_camera_motion={B(VrCameraMotion)}\nvr_pace={B(VrPace)}\nlinux_runner={LinuxRunner}\nlinux_proton={LinuxProton}\nlinux_prefix={LinuxPrefix}\nvr_eye_limit={(Options.VrEyeLimit.Any(x => x.Id == VrEyeLimit) ? VrEyeLimit : "0")}\ntriple=0\ntriple_fov={(Options.TripleFov.Any(x => x.Id == TripleFov) ? TripleFov : "0")}\ndebug_server={B(DebugServer)}\n");
        sb.Append(DxcShaders ? "shader_compiler=dxc\n" : "shader_compiler=fxc\n");
        sb.Append($"game_folder={Clean(GameFolder)}\n");
        // Unknown keys go last, in their original order, with duplicates included.
        foreach (var (k, v) in extra)
            sb.Append($"{k}={v}\n");
        // Creates Paths.User if needed, which does nothing when it already exists, before the
        // whole file is overwritten.
        Directory.CreateDirectory(Paths.User);
        File.WriteAllText(Paths.SettingsFile, sb.ToString());
    }

    /// <summary>
    /// Booleans are stored as "1" or "0", which match the tests Load applies.
    /// </summary>
    static string B(bool b) => b ? "1" : "0";
    /// <summary>
    /// Removes control characters so a path cannot break the one-line-per-key format. '=' is kept
    /// because Read splits only at the first '='.
    /// </summary>
    static string Clean(string path) => new string(path.Where(c => !char.IsControl(c)).ToArray()).Trim();

    // Key/value pairs from the file, unknown keys included; comments and lines without '=' are skipped.
    static List<KeyValuePair<string, string>> Read()
    {
        var lines = new List<KeyValuePair<string, string>>();
        if (!File.Exists(Paths.SettingsFile))
            return lines;
        foreach (string line in File.ReadAllLines(Paths.SettingsFile))
        {
            // The line, and later the key and value, are trimmed, so "  max_fps = 90 " reads as
            // key max_fps with value 90.
            string t = line.Trim();
            int eq = t.IndexOf('=');
            // eq <= 0 drops lines with no '=' and lines whose key would be empty, such as "=5".
            if (t.StartsWith('#') || t.StartsWith(';') || eq <= 0)
                continue;
            // Splits at the first '=', so a value may itself contain '='.
            lines.Add(new KeyValuePair<string, string>(t[..eq].Trim(), t[(eq + 1)..].Trim()));
        }
        return lines;
    }

    /// <summary>
    /// Save trims this and caps it at 15 characters.
    /// </summary>
    public string Profile { get; set; } = "Player";
    public string Resolution { get; set; } = "1280x720";
    public string Aspect { get; set; } = "auto";
    public bool Fullscreen { get; set; }
    public bool Vsync { get; set; } = true;
    /// <summary>
    /// Save clamps this to 30 to 360, so 500 is written as 360.
    /// </summary>
    public int MaxFps { get; set; } = 60;
    public int Msaa { get; set; } = 1;
    public string Aa { get; set; } = "off";
    public string Ssaa { get; set; } = "1";
    public bool Eqaa { get; set; }
    public string Gpu { get; set; } = "";
    public string VrMode { get; set; } = "stereo";
    public string VrResolution { get; set; } = "same";
    public bool VrCameraMotion { get; set; }
    public bool VrPace { get; set; } = true;
    public string VrEyeLimit { get; set; } = "0";
    public string LinuxRunner { get; set; } = "auto"; // linux_runner: auto / umu / proton / wine
    public string LinuxProton { get; set; } = "";
    public string LinuxPrefix { get; set; } = "";
    public string TripleResolution { get; set; } = "same";
    public bool TripleFullscreen { get; set; } = true;
    public string TripleFov { get; set; } = "0";
    public string TripleMode { get; set; } = "auto"; // triple_mode: auto or physical
    public double TripleDiag { get; set; } = 27;
    public double TripleDist { get; set; } = 60;
    public double TripleBezelMm { get; set; }
    public double TripleGapMm { get; set; }
    public double TripleAngleLeft { get; set; }
    public double TripleAngleRight { get; set; }
    public string Upscaler { get; set; } = "off";
    public int Upscale { get; set; } = 1; // upscale_quality: 0 to 4
    public int Sharpening { get; set; } = 50; // sharpening, 0 to 100
    public int Language { get; set; } = 1;
    public bool SkipIntro { get; set; }
    public bool QuickRace { get; set; }
    public bool GridTest { get; set; }
    public string PerfPreset { get; set; } = "off"; // perf_preset: one of GameSettings.PerfPresets
    public bool Anisotropy { get; set; } = true;
    public bool AnisoFromGame { get; set; }
    public bool CarLodFar { get; set; }
    public bool HideShaderOverlay { get; set; }
    public bool Timer { get; set; } = true;
    public bool FpsPanel { get; set; }
    public bool PerfLog { get; set; }
    public bool PerfLogLight { get; set; }
    public bool DrawWorkers { get; set; }
    public bool OneTile { get; set; } = true;
    public bool VramUploadRing { get; set; } = true;
    public bool AsyncPresent { get; set; } = true;
    /// <summary>
    /// Maps to shader_compiler: true is written as dxc, false as fxc.
    /// </summary>
    public bool DxcShaders { get; set; }
    /// <summary>
    /// The half-rate flags map to the *_rate keys, written as 2 when on and 1 when off.
    /// </summary>
    public bool HalfRateMirror { get; set; }
    public bool HalfRateShadows { get; set; }
    public bool HalfRateReflections { get; set; }
    public bool EngineCrossfade { get; set; }
    /// <summary>
    /// On by default; Load turns it off only for the exact value "0".
    /// </summary>
    public bool DebugServer { get; set; } = true;
    public string GameFolder { get; set; } = ""; // saved game folder, "" = none
}
