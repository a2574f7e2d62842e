using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Photino.NET;

namespace FM3Launcher;

// Entry point: command-line jobs (playing, installing the discs, listing graphics cards, benchmarking),
// or the launcher itself, in a native window or a browser tab.

static class Program
{
    const string Title = "Forza Motorsport 3 ReGPU";
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);
    [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int which);

    [STAThread]
    static int Main(string[] args)
    {
        // No window at all: the shortcut made when the game was installed comes here, so running the
        // game doesn't mean reopening the launcher that started it.
        if (args.Contains("--play"))
        {
            // Launch may return null. Only a returned object is disposed, and the game is not
            // waited on.
            try { Game.Launch(null, "normal")?.Dispose(); }
            catch (Exception e) { Platform.Error(Title, e.Message); return 1; }
            return 0;
        }

        // Disc 2 from the command line, with its progress on the console.
        int disc2 = Array.IndexOf(args, "--install-disc2");
        if (disc2 >= 0)
        {
            // Handle -11 is standard output. When it is missing, as in a program with no console
            // attached, the parent's console is borrowed so the output shows up.
            if (OperatingSystem.IsWindows() && GetStdHandle(-11) == IntPtr.Zero) AttachConsole(-1);
            try
            {
                if (disc2 + 1 >= args.Length) throw new ArgumentException("Usage: FM3Launcher --install-disc2 <Disc 2 .iso, its folder, or a package file>");
                Disc2.Install(args[disc2 + 1], Console.WriteLine);
                return 0;
            }
            catch (Exception e) { Console.WriteLine("Error: " + e.Message); return 1; }
        }

        // Disc 1 the same way, into the folder given if there is one, with progress shown every ten percent.
        int disc1 = Array.IndexOf(args, "--install-disc1");
        if (disc1 >= 0)
        {
            if (OperatingSystem.IsWindows() && GetStdHandle(-11) == IntPtr.Zero) AttachConsole(-1);
            try
            {
                if (disc1 + 1 >= args.Length) throw new ArgumentException("Usage: FM3Launcher --install-disc1 <Disc 1 .iso> [folder]");
                int last = -1;
                Disc1.Install(args[disc1 + 1], line =>
                {
                    // Progress lines end in '%'. Only the first line in each ten-percent band is
                    // printed, and any other line always is.
                    if (line.EndsWith('%') && int.TryParse(line[..^1], out int percent))
                    {
                        if (percent / 10 == last) return;
                        last = percent / 10;
                    }
                    Console.WriteLine(line);
                }, disc1 + 2 < args.Length ? args[disc1 + 2] : null);
                return 0;
            }
            catch (Exception e) { Console.WriteLine("Error: " + e.Message); return 1; }
        }

        // The graphics cards, with the memory each one has.
        if (args.Contains("--gpus"))
        {
            if (OperatingSystem.IsWindows() && GetStdHandle(-11) == IntPtr.Zero) AttachConsole(-1);
            foreach (Options.Gpu gpu in Options.Gpus()) Console.WriteLine($"{gpu.Name}: {gpu.MemoryMb} MB");
            return 0;
        }

        // A benchmark over a number of seconds (120 unless given): its progress while it runs, then the
        // result as JSON.
        int measure = Array.IndexOf(args, "--benchmark");
        if (measure >= 0)
        {
            if (OperatingSystem.IsWindows() && GetStdHandle(-11) == IntPtr.Zero) AttachConsole(-1);
            try
            {
                // A missing or non-numeric count falls back to 120 seconds.
                int seconds = measure + 1 < args.Length && int.TryParse(args[measure + 1], out int count) ? count : 120;
                string last = "";
                // Repeated progress texts are printed once. The async run is waited on
                // synchronously, since Main is not async.
                Console.WriteLine(JsonSerializer.Serialize(Benchmark.Run(seconds, t => { if (t != last) Console.WriteLine(last = t); }).GetAwaiter().GetResult(),
                    new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            catch (Exception e) { Console.WriteLine("Error: " + e.Message); return 1; }
        }

        // Only the first instance owns the mutex. The one-shot jobs above return before reaching
        // it, so they can run alongside an open launcher.
        using var mutex = new Mutex(true, "FM3ReGPU.Launcher", out bool first);

        // A second start brings the first one forward: its window, or, in a browser, its address again,
        // read from the file the first one left in the temp folder.
        if (!first)
        {
            if (args.Contains("--browser") || BrowserShell.UnderWine())
            {
                try
                {
                    string address = File.ReadAllText(Path.Combine(Path.GetTempPath(), "fm3-launcher-url.txt")).Trim();
                    // Only an absolute http or https address is opened. Anything else read from
                    // the temp file is ignored.
                    if (Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        if (BrowserShell.UnderWine())
                        {
                            // Under Wine the address goes to winebrowser, which hands it to the
                            // host's browser. Elsewhere the shell opens it with the default
                            // handler.
                            var start = new ProcessStartInfo("winebrowser.exe") { UseShellExecute = false };
                            start.ArgumentList.Add(address);
                            Process.Start(start);
                        }
                        else Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
                    }
                }
                catch { }
            }
            else if (OperatingSystem.IsWindows())
            {
                foreach (Process other in Process.GetProcessesByName("FM3Launcher"))
                    if (other.Id != Environment.ProcessId && other.MainWindowHandle != 0) SetForegroundWindow(other.MainWindowHandle);
            }
            return 0;
        }

        // A browser tab when asked for, or under Wine; the native window otherwise.
        if (args.Contains("--browser") || BrowserShell.UnderWine()) return RunInBrowser(BrowserShell.UnderWine() ? "Proton/Wine" : "--browser");
        if (Platform.Linux) Platform.DesktopEntry(); // a icon in the desktop and a way to start

        PhotinoWindow window;
        try { window = Web.Create(Title, "index.html", 1500, 900, 1000, 680); }
        catch (Exception e)
        {
            // When the window can't be made, Windows and macOS fall back to a browser tab. On
            // Linux the user is told which package is missing.
            if (!Platform.Linux) return RunInBrowser("no WebView2: " + e.Message);
            Platform.Error(Title, "The launcher needs WebKitGTK (libwebkit2gtk-4.1: e.g. sudo apt install libwebkit2gtk-4.1-0, sudo pacman -S webkit2gtk-4.1).\n\n" + e.Message);
            return 1;
        }

        // The bridge only needs to exist for the window's lifetime. It is kept in a local but
        // never read.
        var bridge = new Bridge(new PhotinoShell(window));
        window.WaitForClose();
        // Wheel.Stop runs once the window has closed.
        Wheel.Stop();
        return 0;
    }

    // One tab in whatever browser is to hand, for anything a window can't be (and, on Proton, not for any
    // other reason). It shares everything with the window: the bridge, and the file serving both of them use.
    static int RunInBrowser(string why)
    {
        var shell = new BrowserShell();
        _ = new Bridge(shell);
        Console.WriteLine($"FM3 launcher ({why}): {shell.Url}");
        // The address is left where a second start, or whatever else wants it, can find it.
        try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "fm3-launcher-url.txt"), shell.Url); } catch { }
        try { File.WriteAllText(Path.Combine(Paths.Root, "launcher-url.txt"), shell.Url + "\n"); } catch { }
        shell.OpenBrowser();
        shell.WaitForClose();
        Wheel.Stop();
        return 0;
    }
}
