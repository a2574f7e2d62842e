namespace FM3Launcher;

using System;
using System.IO;

public static class Paths
{
    /// <summary>
    /// Static initializer: runs once per process, so changing FM3_ROOT after the first use of Paths
    /// has no effect.
    /// </summary>
    public static readonly string Root = Env("FM3_ROOT") ?? FindRoot();
    
    private static string Env(string name)
    {
        string v = Environment.GetEnvironmentVariable(name);
        // An empty variable counts as unset, so every Env() ?? fallback treats "" like a missing
        // variable.
        return string.IsNullOrEmpty(v) ? null : v;
    }
    
    /// <summary>
    /// Computed on each read, unlike Root and User, so FM3_EXE and the presence of Root\fm3.exe are
    /// checked again every time.
    /// </summary>
    public static string Exe => Env("FM3_EXE") ?? (File.Exists(Path.Combine(Root, "fm3.exe"))
        ? Path.Combine(Root, "fm3.exe")
        : Path.Combine(Root, "build", "rel", "fm3.exe"));
    
    public static readonly string User = FindUser();
    
    private static string FindUser()
    {
        string forced = Env("FM3_USER_DIR");
        // A relative override resolves against the current directory at first use, not against
        // Root.
        if (forced is not null)
            return Path.GetFullPath(forced);
        return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.MyDocuments), "fm3");
    }
    
    // The game: FM3_GAME_DIR if set, else the "Game folder" setting
    // (anywhere on disk), else the portable \game next to the app.
    public static string GameDir => Env("FM3_GAME_DIR")
        ?? (GameSettings.Load().GameFolder is { Length: > 0 } folder ? folder : GameDirDefault);
    
    public static string SettingsFile => Path.Combine(User, "settings.ini");
    
    public static string GameDirDefault => Path.Combine(Root, "game");
    
    public static bool GameDirFromEnv => Env("FM3_GAME_DIR") is not null;
    
    public static string RunDir => Path.Combine(Root, "out", "run");
    
    // fm3.log lives in REGPU_LOG_DIR if set, else in the run dir.
    public static string Log => Path.Combine(Env("REGPU_LOG_DIR") ?? RunDir, "fm3.log");
    
    // The root is the nearest folder up from the app containing
    // build\rel\fm3.exe or fm3.exe; else the app folder's parent.
    private static string FindRoot()
    {
        // Walks up to the drive root; the first match wins, so a nearer fm3.exe shadows a build
        // tree higher up.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "build", "rel", "fm3.exe")) || File.Exists(Path.Combine(dir.FullName, "fm3.exe")))
                return dir.FullName;
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    }
}
