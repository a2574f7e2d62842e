using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace FM3Launcher;

/// <summary>
/// The launcher in a browser tab: a small HTTP server on 127.0.0.1 serves the page (through Web), takes
/// the page's messages as POSTs to /message and sends the program's to it as server-sent events (/events).
/// </summary>
public sealed class BrowserShell : IShell
{
    readonly HttpListener _listener = new();
    readonly List<Stream> _pages = new();
    Action<string>? _handler;

    public string Url { get; }

    public BrowserShell()
    {
        // A free port: the system picks one for a moment, then the listener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            _ = Task.Run(() => Handle(context));
        }
    }

    async Task Handle(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        try
        {
            var path = request.Url!.AbsolutePath;
            if (path == "/events")
            {
                // Kept open: each message to the page is one event on it.
                response.ContentType = "text/event-stream";
                response.Headers["Cache-Control"] = "no-cache";
                response.SendChunked = true;
                // Listed before the page hears that it's open, so no answer to its first message is missed.
                lock (_pages)
                {
                    _pages.Add(response.OutputStream);
                    response.OutputStream.Write(": open\n\n"u8);
                    response.OutputStream.Flush();
                }
                return;
            }
            if (path == "/message" && request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                _handler?.Invoke(await reader.ReadToEndAsync());
                response.StatusCode = 204;
            }
            else if (Web.Open(path == "/" ? "index.html" : path, out var type) is { } file)
            {
                using (file)
                {
                    response.ContentType = type;
                    await file.CopyToAsync(response.OutputStream);
                }
            }
            else response.StatusCode = 404;
            response.Close();
        }
        catch (Exception) { response.Abort(); }
    }

    public void Send(string json)
    {
        var data = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
        lock (_pages)
            foreach (var page in _pages.ToList())
            {
                // A closed tab drops out of the list.
                try { page.Write(data); page.Flush(); }
                catch (Exception) { _pages.Remove(page); }
            }
    }

    public void OnMessage(Action<string> handler) => _handler = handler;

    /// <summary>The desktop's browser; under Wine, the host's through winebrowser.</summary>
    public void OpenBrowser()
    {
        // The address is printed too, so a browser that doesn't start leaves it to be opened by hand.
        try
        {
            if (!UnderWine()) Platform.OpenUrl(Url);
            else Process.Start(new ProcessStartInfo("winebrowser.exe", [Url]) { UseShellExecute = false });
        }
        catch (Exception) { }
    }

    /// <summary>Returns when the launcher is stopped (Ctrl+C).</summary>
    public void WaitForClose()
    {
        using var stopped = new ManualResetEventSlim();
        ConsoleCancelEventHandler stop = (_, e) => { e.Cancel = true; stopped.Set(); };
        Console.CancelKeyPress += stop;
        stopped.Wait();
        Console.CancelKeyPress -= stop;
        _listener.Stop();
    }

    /// <summary>The Windows build running under Wine (or Proton): Wine's ntdll has wine_get_version.</summary>
    public static bool UnderWine() =>
        OperatingSystem.IsWindows() && NativeLibrary.TryLoad("ntdll.dll", out var ntdll) && NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _);

    // The file dialogs ask zenity, which answers with the path, or exit code 1 when cancelled.
    static async Task<string?> Zenity(string title, (string desc, string[] ext)[] filters, params string[] args)
    {
        var psi = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in (string[])["--file-selection", "--title", title, .. args]) psi.ArgumentList.Add(a);
        foreach (var (desc, ext) in filters) { psi.ArgumentList.Add("--file-filter"); psi.ArgumentList.Add($"{desc} | {string.Join(' ', ext)}"); }
        Process process;
        try { process = Process.Start(psi)!; }
        catch { throw new InvalidOperationException("Choosing files from the browser needs zenity."); }
        using (process)
        {
            var path = (await process.StandardOutput.ReadToEndAsync()).TrimEnd('\n');
            await process.WaitForExitAsync();
            return process.ExitCode == 0 && path.Length > 0 ? path : null;
        }
    }

    public async Task<string[]> PickFolder(string title, string start) =>
        await Zenity(title, [], start is null ? ["--directory"] : ["--directory", "--filename", start + "/"]) is { } path ? [path] : [];

    public async Task<string[]> PickFile(string title, (string desc, string[] ext)[] filters) =>
        await Zenity(title, filters) is { } path ? [path] : [];

    public Task<string> PickSaveFile(string title, string name, (string desc, string[] ext)[] filters) =>
        Zenity(title, filters, "--save", "--confirm-overwrite", "--filename", name)!;
}
