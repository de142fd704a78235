using System.Text.RegularExpressions;
using Photino.NET;

namespace Sellanix.Launcher.Host;

/// <summary>Linux host: Photino.NET, which is the .NET binding over webkit2gtk. It serves the
/// same UI as the other hosts through a custom "app" scheme.</summary>
public sealed class LinuxHost : IHost
{
    private readonly Content content;
    private readonly PhotinoWindow win;
    private bool pageReady;
    private volatile bool drops = true;
    private volatile bool closing;

    public string Origin => "app://localhost/";
    public bool CustomChrome => false;
    public event Action<string, string[]>? Message;

    public LinuxHost(Content content, string dataDir, bool devTools)
    {
        this.content = content;
        win = new PhotinoWindow()
            .SetTitle("Sellanix Online").SetUseOsDefaultSize(false).SetSize(1280, 800)
            .SetMinSize(1024, 640)
            .Center().SetResizable(true).SetDevToolsEnabled(devTools).SetContextMenuEnabled(devTools)
            // Grant the page's browser permission requests automatically.
            .SetGrantBrowserPermissions(true)
            .SetTemporaryFilesPath(dataDir)
            .RegisterCustomSchemeHandler("app", Serve)
            .RegisterWebMessageReceivedHandler((_, m) => OnMessage(m))
            // The title bar's close asks the Backend, as the page's close does; a close it
            // confirms (Close) goes through.
            .RegisterWindowClosingHandler((_, _) =>
            {
                if (closing) return false;
                Task.Run(() => Message?.Invoke("{\"t\":\"win\",\"a\":\"close\"}", []));
                return true;
            });
        string icon = Path.Combine(AppContext.BaseDirectory, "sellanix.png");
        if (File.Exists(icon)) win.SetIconFile(icon);
    }

    Stream Serve(object sender, string scheme, string url, out string contentType)
    {
        string path = url[(url.IndexOf("://", StringComparison.Ordinal) + 3)..];
        path = path[(path.IndexOf('/') is var i && i >= 0 ? i : path.Length)..];
        var hit = content.Get(path);
        // A miss still returns an empty text/plain stream rather than null, so every request to
        // the scheme gets a body.
        if (hit is { } v) { contentType = v.Type; return new MemoryStream(v.Bytes); }
        contentType = "text/plain"; return new MemoryStream(Array.Empty<byte>());
    }

    readonly List<string> early = new();

    void OnMessage(string json)
    {
        // Messages posted before the page reports {"t":"ready"} wait in the queue until then.
        var files = new List<string>();
        if (drops)
            foreach (Match m in Regex.Matches(json, "\"file://([^\"]+)\"")) files.Add(Uri.UnescapeDataString(m.Groups[1].Value));
        // The queue is flushed in arrival order only on the first ready; a later ready finds it
        // empty and only sets the flag again.
        if (json.Contains("\"t\":\"ready\"")) { pageReady = true; foreach (var e in early) win.SendWebMessage(e); early.Clear(); }
        Message?.Invoke(json, files.ToArray());
    }

    public void Run()
    {
        // SELLANIX_START is appended verbatim, so it must carry its own "?" or "#"; when unset,
        // nothing is added.
        win.Load(new Uri(Origin + "ui/index.html" + Environment.GetEnvironmentVariable("SELLANIX_START")));
        win.WaitForClose();
    }

    /// <summary>
    /// Runs on the window thread, so the flag and queue are only touched there, alongside
    /// OnMessage.
    /// </summary>
    public void Post(string json) => Invoke(() =>
    {
        // Queued until the page's first {"t":"ready"}.
        if (!pageReady) { early.Add(json); return; }
        win.SendWebMessage(json);
    });

    public void Invoke(Action a) => win.Invoke(a);

    public void Minimize() => Invoke(() => win.SetMinimized(true));
    public void ToggleMaximize() => Invoke(() => win.SetMaximized(!win.Maximized));
    public void Close() { closing = true; Invoke(() => win.Close()); }
    /// <summary>
    /// Notification failures are swallowed so an alert can never take down the UI thread.
    /// </summary>
    public void Attention(string title, string text) => Invoke(() => { try { win.SendNotification(title, text); } catch { } });
    public void Activate() => Invoke(() => win.SetMinimized(false));
    /// <summary>With drops off, a dropped file's address is not passed on, so a drop does nothing.</summary>
    public void Drop(bool on) => drops = on;
    /// <summary>Un-minimised and put on top for a moment, which brings the window to the front.</summary>
    public void Raise(TimeSpan delay) => Task.Delay(delay).ContinueWith(_ => Invoke(() =>
    {
        win.SetMinimized(false);
        win.SetTopMost(true);
        win.SetTopMost(false);
    }));

    public string? PickFile(string title, string filterName, string pattern)
    {
        var f = win.ShowOpenFile(title, null, false, [(filterName, new[] { pattern }), ("All files", new[] { "*" })]);
        // Cancel or an empty selection yields null; with several results only the first is used.
        return f is { Length: > 0 } ? f[0] : null;
    }

    public string? PickFolder(string title)
    {
        string[]? f = win.ShowOpenFolder(title, null, false);
        return f is { Length: > 0 } ? f[0] : null;
    }
}
