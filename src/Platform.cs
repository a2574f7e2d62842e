using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FM3Launcher;

public static class Platform
{
    [DllImport("libglib-2.0.so.0", EntryPoint = "g_set_prgname")]
    static extern void g_set_prgname(string name);

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr hwnd, string text, string caption, uint type);

    public static bool Linux => OperatingSystem.IsLinux();

    // The window's WM_CLASS has to match the desktop file's StartupWMClass:
    // otherwise the dock can't tell the window is ours and shows a generic
    // icon for it.
    public static void DesktopEntry()
    {
        // g_set_prgname sets the WM_CLASS. If glib can't be loaded, for example off Linux, the
        // entry would be useless, so nothing is written.
        try { g_set_prgname("fm3-regpu-launcher"); }
        catch { return; }

        // The entry is written into the user's applications folder, and only
        // if it's missing or different.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                   ".local", "share", "applications");
            // ProcessPath can be null, so this falls back to the executable name beside the app.
            var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FM3Launcher");
            var entry =
                "[Desktop Entry]\nType=Application\nName=Forza Motorsport 3 ReGPU\n" +
                $"Exec=\"{exe}\"\nIcon={Path.Combine(AppContext.BaseDirectory, "wwwroot", "icon.png")}\n" +
                "StartupWMClass=fm3-regpu-launcher\nCategories=Game;\nTerminal=false\n";

            var file = Path.Combine(dir, "fm3-regpu-launcher.desktop");
            // Comparing the content first avoids rewriting the file on every launch.
            if (File.Exists(file) && File.ReadAllText(file) == entry) return;
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, entry);
        }
        catch { }
    }

    // Windows opens the folder in explorer.exe; Linux hands it to xdg-open.
    public static void OpenFolder(string path)
    {
        // The quotes keep a path with spaces as one argument.
        if (!Linux) Process.Start("explorer.exe", "\"" + path + "\"");
        else Start("xdg-open", path);
    }

    // Windows opens the folder with the file selected; Linux just opens the
    // folder that holds it.
    public static void Reveal(string file)
    {
        // explorer needs "/select," directly before the quoted path.
        if (!Linux) Process.Start("explorer.exe", "/select,\"" + file + "\"");
        else Start("xdg-open", Path.GetDirectoryName(file)!);
    }

    public static void OpenUrl(string url)
    {
        if (Linux) Start("xdg-open", url);
        else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    // Copies a PNG image to the clipboard on Linux, through wl-copy under
    // Wayland and xclip otherwise.
    public static void CopyPng(byte[] png)
    {
        if (!Linux) throw new PlatformNotSupportedException("The clipboard isn't available.");

        // An empty WAYLAND_DISPLAY counts as unset, so xclip is used.
        var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") is { Length: > 0 };
        var psi = wayland
            ? new ProcessStartInfo("wl-copy", "--type image/png")
            : new ProcessStartInfo("xclip", "-selection clipboard -t image/png");

        psi.RedirectStandardInput = true;
        psi.UseShellExecute = false;

        Process proc;
        try { proc = Process.Start(psi)!; }
        catch { throw new InvalidOperationException(wayland
            ? "Copying needs wl-clipboard (wl-copy)."
            : "Copying needs xclip."); }

        // Disposing the stream closes stdin, which tells the tool the image is complete; the
        // process handle is released after it.
        using var started = proc;
        using var stdin = proc.StandardInput.BaseStream;
        stdin.Write(png);
    }

    // A standalone error dialog, for when there is no window to show it in.
    public static void Error(string title, string text)
    {
        // 0x10 shows the error icon with a single OK button, and the call waits until it is
        // dismissed.
        if (!Linux) { MessageBoxW(IntPtr.Zero, text, title, 0x10); return; }

        Console.Error.WriteLine($"{title}: {text}");
        // If zenity is missing the failure is ignored, since the message already went to stderr.
        try { Start("zenity", "--error", "--title", title, "--text", text)?.WaitForExit(); } catch { }
    }

    // Runs a program directly, passing each argument as is.
    static Process? Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { UseShellExecute = false };
        // ArgumentList passes each argument as is, so spaces or quotes in titles and text need no
        // escaping.
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        return Process.Start(psi);
    }
}
