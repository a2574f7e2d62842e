/*
 * Adapts a PhotinoWindow to IShell by forwarding each call: outgoing JSON becomes a web message,
 * page messages reach the registered handler, and the picker methods return the window's own
 * dialog tasks.
 */
using Photino.NET;

namespace FM3Launcher;

/// <summary>The window on Linux: the page talks to the program through web messages.</summary>
public sealed class PhotinoShell : IShell
{
    readonly PhotinoWindow _window;
    public PhotinoShell(PhotinoWindow window) { _window = window; }

    public void Send(string json) => _window.SendWebMessage(json);

    /// <summary>
    /// The sender argument is dropped, so the handler sees only the message text.
    /// </summary>
    public void OnMessage(Action<string> handler) => _window.RegisterWebMessageReceivedHandler((_, m) => handler(m));

    public Task<string[]> PickFolder(string title, string start) =>
        _window.ShowOpenFolderAsync(title, start, false);

    /// <summary>
    /// No starting folder is given here, unlike PickFolder.
    /// </summary>
    public Task<string[]> PickFile(string title, (string, string[])[] filters) =>
        _window.ShowOpenFileAsync(title, null, false, filters);

    public Task<string> PickSaveFile(string title, string name, (string, string[])[] filters) =>
        _window.ShowSaveFileAsync(title, name, filters);
}
