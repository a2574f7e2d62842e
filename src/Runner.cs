/*
 * Finds a way to run the game's Windows exe on Linux and builds the process to do it. Three
 * runners are considered: umu-launcher and Wine, found on PATH, and Proton folders, found under
 * known Steam install roots. Choices reports which runners exist for the settings page. Resolve
 * turns the saved setting into a runner kind plus a path or a message. StartInfo loads the
 * settings, resolves them, creates the prefix and sets the environment for that kind. Resolutions
 * separately asks xrandr for screen modes.
 */
namespace FM3Launcher;

public static class Runner
{
    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Where the prefix is created when the settings do not provide one.
    /// </summary>
    public static string DefaultPrefix => Path.Combine(Home, ".local", "share", "fm3-regpu", "prefix");

    /// <summary>
    /// Checks each PATH entry in order and returns the first one where the file exists, skipping
    /// empty entries; returns null if PATH is unset or nothing matches.
    /// </summary>
    static string? OnPath(string name)
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").
            Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var path = Path.Combine(dir, name);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Yields only the candidate Steam roots that exist, in this fixed order.
    /// </summary>
    static IEnumerable<string> SteamRoots()
    {
        string[] roots = [
            Path.Combine(Home, ".steam", "steam"),
            Path.Combine(Home, ".local", "share", "Steam"),
            Path.Combine(Home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"),
        ];
        foreach (var r in roots) if (Directory.Exists(r)) yield return r;
    }

    /// <summary>The compatibility tools that end in /proton: GE first (the newest), stock Proton after.</summary>
    public static List<string> Protons()
    {
        // Each root is scanned in compatibilitytools.d before steamapps/common, and the most
        // recently modified folder comes first within each directory. A folder counts only if it
        // holds a "proton" file, and a name already found in an earlier root is skipped.
        var found = new List<string>();
        foreach (var root in SteamRoots())
            foreach (var sub in new[] { "compatibilitytools.d", Path.Combine("steamapps", "common") })
            {
                var dir = Path.Combine(root, sub);
                if (!Directory.Exists(dir)) continue;
                foreach (var t in Directory.GetDirectories(dir).OrderByDescending(d =>
                    File.GetLastWriteTimeUtc(d)))
                    if (File.Exists(Path.Combine(t, "proton")) &&
                        !found.Any(f => Path.GetFileName(f) == Path.GetFileName(t)))
                        found.Add(t);
            }
        return found;
    }

    /// <summary>
    /// Value is the key stored in settings, Name the label shown, and Available whether the runner
    /// was found.
    /// </summary>
    public sealed record Choice(string Value, string Name, bool Available);

    /// <summary>The options for each compatibility system; available when the program already exists.</summary>
    public static List<Choice> Choices() => [
        new("auto", "Automatic (umu-launcher, then Steam's Proton, then Wine)", true),
        new("umu", "umu-launcher (Proton outside Steam)"+ (OnPath("umu-run") == null ? ": not installed" : ""),
            OnPath("umu-run") != null),
        new("proton", "Proton from Steam"+ (Protons().Count == 0 ? ": none found"
            : " (" + Path.GetFileName(Protons()[0]) + ")"), Protons().Count > 0),
        new("wine", "Wine"+ (OnPath("wine") == null ? ": not installed" : ""),
            OnPath("wine") != null),
    ];

    /// <summary>
    /// The program in use: for "auto" the first that is available (umu, then Proton, then Wine).
    /// Returns the kind ("umu", "proton" or "wine") and the full command.
    /// </summary>
    public static (string Kind, string Command) Resolve(GameSettings s)
    {
        var runner = s.LinuxRunner;
        // A configured Proton folder is used only if it contains a "proton" file; otherwise the
        // first folder from Protons() is used, and null means none was found.
        var proton = s.LinuxProton is { Length: > 0 } p && File.Exists(Path.Combine(p, "proton")) ? p
            : Protons().FirstOrDefault();
        // An explicit "umu" is honoured even when umu-run is missing, and "auto" picks umu only
        // when it exists.
        if (runner == "umu" || (runner == "auto" && OnPath("umu-run") != null))
        {
            var umu = OnPath("umu-run");
            // Command is the umu-run path followed by descriptive text, or a message when umu-run
            // is missing. StartInfo recovers the path by taking the text before the first space.
            return (umu is null ? ("umu", "umu-run isn't installed") : ("umu", umu + (s.LinuxProton is { Length: > 0 }
                    ? " with " + s.LinuxProton : " (UMU-Proton)")));
        }
        // An explicit "proton" with nothing found yields a message instead of a folder, which
        // StartInfo then rejects.
        if (runner == "proton" || (runner == "auto" && proton is not null))
            return ("proton", proton ?? "no Proton found in Steam");
        // Any other setting, including "wine" or an unknown value, ends here.
        var wine = OnPath("wine");
        return ("wine", wine ?? "wine isn't installed");
    }

    /// <summary>A Linux path expressed as Windows (the "Z:" drive), which is where the exe sees the files.</summary>
    public static string WinePath(string linuxPath) =>
        "Z:" + Path.GetFullPath(linuxPath).Replace('/', '\\');

    public static System.Diagnostics.ProcessStartInfo StartInfo(string exe, IEnumerable<string> args, string workingDir)
    {
        // Settings are reloaded on every call. A missing runner surfaces as an
        // InvalidOperationException whose text is meant for the user.
        var s = GameSettings.Load();
        var (kind, command) = Resolve(s);
        var prefix = s.LinuxPrefix is { Length: > 0 } p ? p : DefaultPrefix;
        // The prefix directory is created before launch, whichever runner is used.
        Directory.CreateDirectory(prefix);
        System.Diagnostics.ProcessStartInfo psi;
        switch (kind)
        {
            case "umu":
                if (!File.Exists(command.Split(' ')[0]))
                    throw new InvalidOperationException(
                        "umu-launcher (umu-run) isn't installed: install it, or pick another way in Settings > Linux.");
                psi = new System.Diagnostics.ProcessStartInfo(command.Split(' ')[0]);
                // umu and Wine get prefix/pfx, while Proton gets the prefix itself and creates its
                // own pfx inside it, so all three share one Wine prefix.
                psi.Environment["WINEPREFIX"] = Path.Combine(prefix, "pfx");
                psi.Environment["GAMEID"] = "umu-default";
                // Without this, umu uses its default Proton, shown as "(UMU-Proton)" by Resolve.
                if (s.LinuxProton is { Length: > 0 }) psi.Environment["PROTONPATH"] = s.LinuxProton;
                psi.ArgumentList.Add(exe);
                break;
            case "proton":
                if (!File.Exists(Path.Combine(command, "proton")))
                    throw new InvalidOperationException(
                        "No Proton found: install one in Steam (or GE-Proton), set its folder in Settings > Linux, or pick Wine.");
                psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(command, "proton"));
                psi.Environment["STEAM_COMPAT_DATA_PATH"] = prefix;
                // Uses the first existing Steam root, falling back to ~/.steam/steam when none
                // exists.
                psi.Environment["STEAM_COMPAT_CLIENT_INSTALL_PATH"] = SteamRoots().FirstOrDefault()
                    ?? Path.Combine(Home, ".steam", "steam");
                // Proton takes the "run" verb before the exe.
                psi.ArgumentList.Add("run");
                psi.ArgumentList.Add(exe);
                break;
            default:
                if (!File.Exists(command))
                    throw new InvalidOperationException(
                        "Wine isn't installed: install wine (with vkd3d), Proton from Steam or umu-launcher.");
                psi = new System.Diagnostics.ProcessStartInfo(command);
                psi.Environment["WINEPREFIX"] = Path.Combine(prefix, "pfx");
                psi.ArgumentList.Add(exe);
                break;
        }
        // Caller arguments always follow the exe.
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.WorkingDirectory = workingDir;
        psi.UseShellExecute = false;
        // Keeps the user's WINEDEBUG if set; otherwise "-all" turns off Wine's debug output.
        psi.Environment["WINEDEBUG"] = Environment.GetEnvironmentVariable("WINEDEBUG") ?? "-all";
        return psi;
    }

    /// <summary>The modes the monitor reports (1280x720+, without duplicates), smallest first.</summary>
    public static List<string> Resolutions()
    {
        // These common modes are kept only if xrandr cannot be started; the exception is
        // swallowed.
        var found = new HashSet<(int W, int H)> { (1280, 720), (1920, 1080), (2560, 1440), (3840, 2160) };
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("xrandr", "--query")
            { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p != null)
            {
                var txt = p.StandardOutput.ReadToEnd(); p.WaitForExit(2000);
                // Once xrandr runs, its modes replace the defaults, but 1280x720 is always kept.
                found.Clear(); found.Add((1280, 720));
                foreach (var line in txt.Split('\n'))
                {
                    // Only the first token of each line is parsed. For example, "  1920x1080
                    // 60.00*+" gives 1920 and 1080. Lines like "Screen 0:" or "HDMI-1 connected
                    // 1920x1080+0+0" start with a token that does not split into two numbers and
                    // are skipped.
                    var t = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                    var d = t.Split('x');
                    if (d.Length == 2 && int.TryParse(d[0], out var w) && int.TryParse(d[1], out var h)
                        && w >= 1280 && h >= 720)
                        found.Add((w, h));
                }
            }
        }
        catch { }
        // Sorted by pixel count, computed as long, so 1280x720 (921,600) comes before 1920x1080
        // (2,073,600).
        return found.OrderBy(m => (long)m.W * m.H).Select(m => $"{m.W}x{m.H}").ToList();
    }
}
