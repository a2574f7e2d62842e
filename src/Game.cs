/*
 * Decides whether the game is already running and starts it with environment variables built from
 * the saved settings and the launch mode. On Linux the exe starts through Runner with Wine-form
 * paths; elsewhere it starts directly. Launch refuses when fm3.exe or default.xex is missing or
 * the game is running. It then keeps the previous log and layers settings, mode and caller extras
 * onto the environment, in that order.
 */
using System.Diagnostics;

namespace FM3Launcher;

public static class Game
{
    /// <summary>
    /// On Linux any process named fm3.exe or fm3 counts, and unreadable ones are skipped. Elsewhere
    /// an fm3 process counts only if its main module is Paths.Exe, but one whose module can't be
    /// read counts as running.
    /// </summary>
    public static bool Running => Platform.Linux
        ? Process.GetProcesses().Any(process => { try { var name = process.ProcessName; return name == "fm3.exe" || name == "fm3"; } catch { return false; } })
        : Process.GetProcessesByName("fm3").Any(process => { try { return string.Equals(process.MainModule?.FileName, Paths.Exe, StringComparison.OrdinalIgnoreCase); } catch { return true; } });

    public static Process Launch(IReadOnlyDictionary<string, string> extra = null, string mode = "normal")
    {
        if (!File.Exists(Paths.Exe)) throw new InvalidOperationException($"fm3.exe isn't at {Paths.Exe}.");
        if (!File.Exists(Path.Combine(Paths.GameDir, "default.xex"))) throw new InvalidOperationException("No game files yet: choose the game folder (the extracted Disc 1) on the Play tab.");
        if (Running) throw new InvalidOperationException("The game is already running.");
        Directory.CreateDirectory(Paths.RunDir);
        // Keeps the last run's log, for example fm3.log becomes fm3.prev.log. An IOException is
        // ignored so the launch still goes ahead.
        try { if (File.Exists(Paths.Log)) File.Copy(Paths.Log, Path.ChangeExtension(Paths.Log, ".prev.log"), true); } catch (IOException) { }
        ProcessStartInfo info;
        if (Platform.Linux)
        {
            info = Runner.StartInfo(Paths.Exe, new[] { Runner.WinePath(Paths.GameDir) }, Paths.RunDir);
            info.Environment["FM3_USER_DIR"] = Runner.WinePath(Paths.User);
        }
        else
        {
            info = new ProcessStartInfo(Paths.Exe) { WorkingDirectory = Paths.RunDir, UseShellExecute = false, CreateNoWindow = true };
            info.ArgumentList.Add(Paths.GameDir);
            info.Environment["FM3_USER_DIR"] = Paths.User;
        }
        var settings = GameSettings.Load();
        // Stops a value inherited from the launcher's own environment from reaching the game;
        // extras can still set it.
        info.Environment.Remove("FM3_PROFILE");
        if (!settings.Anisotropy) info.Environment["REGPU_NO_ANISO"] = "1";
        if (settings.HideShaderOverlay) info.Environment["REGPU_NO_OVERLAY"] = "1";
        if (!settings.Timer) info.Environment["FM3_NO_TIMER"] = "1";
        if (settings.PerfLog) info.Environment["REGPU_PERF"] = "1";
        if (settings.DrawWorkers) info.Environment["FM3_DRAW_THREAD_PIECES"] = "1";
        if (settings.DebugServer) info.Environment["REGPU_DEBUG"] = "1";
        // For mode "vr", FM3_VR takes the VR setting and FM3_TRIPLE is 0. For any mode other than
        // vr or triple, FM3_VR is off, FM3_TRIPLE is 0 and the resolution is "same", so
        // FM3_RESOLUTION is left unset.
        info.Environment["FM3_VR"] = mode == "vr" ? settings.VrMode : "off";
        info.Environment["FM3_TRIPLE"] = mode == "triple" ? "1" : "0";
        var resolution = mode == "vr" ? settings.VrResolution : mode == "triple" ? settings.TripleResolution : "same";
        if (resolution != "same") info.Environment["FM3_RESOLUTION"] = resolution;
        if (mode == "triple") info.Environment["FM3_FULLSCREEN"] = settings.TripleFullscreen ? "1" : "0";
        // Applied last, so extras override any variable set above.
        if (extra != null)
            foreach (var (key, value) in extra) info.Environment[key] = value;
        return Process.Start(info);
    }
}
