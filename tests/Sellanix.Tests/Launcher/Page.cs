/*
 * Acts as the window host for tests. Each JSON message the backend posts is parsed and appended to
 * a list, which tests read forward from a cursor through Next and its wrappers Go, State and
 * Toast. Messages toward the backend are serialized and handed straight to Backend.OnMessage.
 * Window actions do nothing or set fields that the tests check.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellanix.Launcher;
using Sellanix.Launcher.Host;
using Sellanix.Logic;

namespace Sellanix.Tests.Launcher;

/// <summary>
/// The page as the tests play it: a host that records what the backend posts, and sends the
/// page's messages to the backend as the window would.
/// </summary>
sealed class Page : IHost, IDisposable
{
    readonly List<JsonObject> posted = [];
    /// <summary>
    /// Index of the first posted message that Next has not yet passed; it only moves forward.
    /// </summary>
    int from;
    public Backend Backend { get; }
    public string? Picked { get; set; }
    public bool Closed { get; private set; }
    public bool Drops { get; private set; } = true;
    /// <summary>
    /// Raise increments it atomically, so calls from any thread are all counted.
    /// </summary>
    public int Raised;

    public Page(SellanixContext ctx, params string[] args)
    {
        // The backend gets the startup result for the given arguments and a launcher folder under
        // the test root, and is then sent ready as the page would send it on load.
        var start = Startup.Run(ctx, args);
        Backend = new Backend(this, new Content(), ctx, start, Path.Combine(ctx.TestRoot!, "launcher"));
        Send(new { t = "ready" });
    }

    public void Dispose() => Backend.Shutdown();

    public void Send(object message, params string[] files) => Backend.OnMessage(JsonSerializer.Serialize(message), files);

    public void Cmd(string c, object? fields = null)
    {
        // The extra fields are serialized first and t and c set afterwards, so fields named t or c
        // among them are overwritten.
        var o = JsonSerializer.SerializeToNode(fields ?? new { })!.AsObject();
        o["t"] = "cmd";
        o["c"] = c;
        Backend.OnMessage(o.ToJsonString(), []);
    }

    /// <summary>The next message of that type (and match) posted since the last one waited for.</summary>
    public JsonObject Next(string t, Func<JsonObject, bool>? match = null, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 20 ms, reading under the same lock that Post takes for appending.
        while (DateTime.UtcNow < until)
        {
            lock (posted)
            {
                for (int i = from; i < posted.Count; i++)
                    if ((string?)posted[i]["t"] == t && (match?.Invoke(posted[i]) ?? true)) { from = i + 1; return posted[i]; }
            }
            Thread.Sleep(20);
        }
        // The timeout message shows the last eight posted messages, each cut to 300 characters.
        lock (posted) throw new TimeoutException($"no {t} message came; the last were:\n" + string.Join("\n", posted.TakeLast(8).Select(p => p.ToJsonString()[..Math.Min(300, p.ToJsonString().Length)])));
    }

    public JsonObject Go(string screen, int seconds = 30) => Next("go", m => (string?)m["s"] == screen, seconds);

    /// <summary>The next state message that carries the part.</summary>
    public JsonNode State(string part, Func<JsonNode, bool>? match = null, int seconds = 30) =>
        Next("state", m => m.ContainsKey(part) && (match?.Invoke(m[part]!) ?? true), seconds)[part]!;

    /// <summary>
    /// Matches on a substring of the toast's html, and a missing html counts as empty.
    /// </summary>
    public JsonObject Toast(string containing, int seconds = 30) => Next("toast", m => ((string?)m["html"] ?? "").Contains(containing), seconds);

    // ---- IHost: what the window does, recorded.
    public void Post(string json) { lock (posted) posted.Add(JsonNode.Parse(json)!.AsObject()); }
    /// <summary>
    /// Runs the action at once on the calling thread.
    /// </summary>
    public void Invoke(Action a) => a();
    /// <summary>
    /// Handlers are never kept, so messages reach the backend only through Send and Cmd.
    /// </summary>
    public event Action<string, string[]>? Message { add { } remove { } }
    public void Run() { }
    public void Minimize() { }
    public void ToggleMaximize() { }
    public void Close() => Closed = true;
    public void Activate() { }
    public void Attention(string title, string text) { }
    public void Drop(bool on) => Drops = on;
    public void Raise(TimeSpan delay) => Interlocked.Increment(ref Raised);
    /// <summary>
    /// Both pickers return whatever Picked holds, which is null until a test sets it.
    /// </summary>
    public string? PickFile(string title, string filterName, string pattern) => Picked;
    public string? PickFolder(string title) => Picked;
    public bool CustomChrome => false;
    public string Origin => "app://localhost/";
}
