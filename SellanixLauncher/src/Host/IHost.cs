namespace Sellanix.Launcher.Host;

/// <summary>The small surface the shared launcher UI needs from a window host.</summary>
public interface IHost
{
    void Run();
    /// <summary>Send a JSON message to the page (called from any thread).</summary>
    void Post(string json);
    /// <summary>Run an action on the host/UI thread.</summary>
    void Invoke(Action a);
    event Action<string, string[]>? Message;
    void Minimize();
    void ToggleMaximize();
    void Close();
    void Activate();
    void Attention(string title, string text);
    /// <summary>Whether files dropped on the window are taken.</summary>
    void Drop(bool on);
    /// <summary>Brings the window to the front once <paramref name="delay"/> has passed.</summary>
    void Raise(TimeSpan delay);
    string? PickFile(string title, string filterName, string pattern);
    string? PickFolder(string title);
    /// <summary>
    /// False for the Linux host, which keeps the system title bar.
    /// </summary>
    bool CustomChrome { get; }
    /// <summary>Where the page's files are served from.</summary>
    string Origin { get; }
}
