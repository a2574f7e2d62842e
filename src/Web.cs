using System.Runtime.InteropServices;
using Photino.NET;

namespace FM3Launcher;

// The page's files from wwwroot beside the program, for the window (through its own app:// scheme) and
// for the browser tab (BrowserShell) alike.
public static class Web
{
    public static readonly string Root = Path.Combine(AppContext.BaseDirectory, "wwwroot");

    static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".png"] = "image/png",
    };

    /// <summary>A file of the page by its path in the address, or null when there is none.</summary>
    public static Stream? Open(string path, out string contentType)
    {
        var file = Path.GetFullPath(Path.Combine(Root, Uri.UnescapeDataString(path).TrimStart('/')));
        contentType = Types.GetValueOrDefault(Path.GetExtension(file), "application/octet-stream");
        // Only what is inside wwwroot is served.
        return file.StartsWith(Root + Path.DirectorySeparatorChar) && File.Exists(file) ? File.OpenRead(file) : null;
    }

    public static PhotinoWindow Create(string title, string page, int width, int height, int minWidth, int minHeight)
    {
        // The window's library is loaded here, so a machine that can't run it fails where Program
        // catches it, not later in WaitForClose.
        NativeLibrary.Load("Photino.Native", typeof(PhotinoWindow).Assembly, null);
        var window = new PhotinoWindow()
            .SetTitle(title)
            .SetUseOsDefaultSize(false)
            .SetSize(width, height)
            .SetMinSize(minWidth, minHeight)
            .SetIconFile(Path.Combine(Root, "icon.png"))
            .Center()
            .RegisterCustomSchemeHandler("app", (object _, string _, string url, out string contentType) =>
                Open(new Uri(url).AbsolutePath, out contentType)!);
        window.Load($"app://localhost/{page}");
        return window;
    }
}
