namespace FM3Launcher;

/// <summary>Services the engine expects from the host it runs in.</summary>
public interface IShell
{
    /// <summary>Emits JSON to the host shell.</summary>
    void Send(string json);
    /// <summary>Registers a callback for received message payloads.</summary>
    void OnMessage(Action<string> handler);
    /// <summary>Returns selected folder paths.</summary>
    Task<string[]> PickFolder(string title, string start);
    /// <summary>Returns selected file paths.</summary>
    Task<string[]> PickFile(string title, (string desc, string[] ext)[] filters);
    /// <summary>Returns the destination file path.</summary>
    Task<string> PickSaveFile(string title, string name, (string desc, string[] ext)[] filters);
}
