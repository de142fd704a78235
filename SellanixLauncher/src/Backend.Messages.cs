/*
 * Dispatches JSON messages from the hosted page to window actions, logging, file picking and
 * registered command handlers, and sends typed JSON messages back through the host. It also reads
 * and writes game options from an ini file in the current game folder, and refuses changes while
 * the game runs. It loads art and sounds from a chosen game source. It pages GameBanana mod
 * listings into cards. Mod state is guarded by modsGate and option writes by gameOptsGate. A
 * generation counter drops listing results that a newer request has overtaken.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellanix.Core;
using Sellanix.Core.GameFiles;
using Sellanix.Launcher.Host;
using Sellanix.Logic;

namespace Sellanix.Launcher;

public sealed partial class Backend
{
    /// <summary>
    /// The message must be a JSON object whose string "t" picks the action. Anything else is logged
    /// and dropped. Command handlers run on the thread pool, so slow work does not hold up the
    /// caller.
    /// </summary>
    public void OnMessage(string json, string[] files)
    {
        JsonNode? m;
        try { m = JsonNode.Parse(json); }
        catch
        {
            // Long input is cut for the log, so a 500-character message logs its first 200
            // characters plus "...".
            Log.Write("bad message " + (json.Length > 200 ? json.Substring(0, 200) + "..." : json));
            return;
        }
        // A numeric tag such as {"t":5} is rejected, because TryGetValue<string> fails on it.
        if (m is not JsonObject || m["t"] is not JsonValue tv || !tv.TryGetValue<string>(out var t))
        {
            Log.Write("bad message (not a command)");
            return;
        }
        try
        {
            switch (t)
            {
                case "ready":
                    Guarded("ready", () => Task.Run(OnReady));
                    break;
                case "win":
                    // Unknown or missing "a" values fall through and do nothing.
                    switch ((string?)m["a"])
                    {
                        case "min": host.Minimize(); break;
                        case "max": host.ToggleMaximize(); break;
                        case "close": RequestClose(); break;
                    }
                    break;
                case "log":
                    Log.Write("page: " + (string?)m["s"]);
                    break;
                case "pick":
                    OnPick((string?)m["kind"] == "folder");
                    break;
                case "drop":
                    // Only the first dropped path is taken in, and an empty drop is ignored.
                    if (files.Length != 0) Intake(files[0]);
                    break;
                case "cmd":
                    string c = (string?)m["c"] ?? "";
                    // "color" is handled inline first. If cmds also has a "color" entry, that
                    // entry runs as well.
                    if (c == "color") ColorArrived(m);
                    // A handler's exception is logged and shown as an error toast with its message
                    // HTML-encoded. A command with no handler is only logged.
                    if (cmds.TryGetValue(c, out var h))
                        Task.Run(() => { try { h(m, files); } catch (Exception e) { Log.Write("cmd " + c + ": " + e); Toast("Something went wrong: " + H(e.Message), "error"); } });
                    else Log.Write("unhandled cmd " + c);
                    break;
            }
        }
        catch (Exception x)
        {
            // Catches synchronous failures, such as host window calls, so one bad message does not
            // escape to the host.
            Log.Write("message " + t + ": " + x);
        }
    }

    public void Send(JsonNode n) => host.Post(n.ToJsonString());

    public void SendState(JsonObject parts)
    {
        // Sets the tag on the caller's own object and overwrites any "t" it already had.
        parts["t"] = "state";
        Send(parts);
    }

    public void Go(string screen) => Send(new JsonObject { ["t"] = "go", ["s"] = screen });

    public void Sfx(string id) => Send(new JsonObject { ["t"] = "sfx", ["id"] = id });

    public void Toast(string html, string? sfx = null)
    {
        var o = new JsonObject { ["t"] = "toast", ["html"] = html };
        // The "sfx" key is left out entirely when no sound is given.
        if (sfx is not null) o["sfx"] = sfx;
        Send(o);
    }

    public void Copy(string text) => Send(new JsonObject { ["t"] = "copy", ["text"] = text });

    /// <summary>
    /// Each option carries a "sel" flag for the current pick. The context goes out as "ctx", and
    /// gopt.set reads that back as the option key.
    /// </summary>
    public void Choice(string title, string textHtml, string reply, IEnumerable<(string id, string name, string? sub, bool sel)> options, string ok = "Choose", string? context = null)
    {
        var list = new JsonArray();
        foreach (var (id, name, sub, sel) in options)
            list.Add(new JsonObject { ["id"] = id, ["name"] = name, ["sub"] = sub, ["sel"] = sel });
        Send(new JsonObject { ["t"] = "choice", ["title"] = title, ["text"] = textHtml, ["reply"] = reply, ["options"] = list, ["ok"] = ok, ["ctx"] = context });
    }

    public void Ask(string title, string html, string reply, IEnumerable<(string id, string label, bool main)> buttons, string? context = null)
    {
        var list = new JsonArray();
        foreach (var (id, label, main) in buttons)
            list.Add(new JsonObject { ["id"] = id, ["label"] = label, ["main"] = main });
        Send(new JsonObject { ["t"] = "ask", ["title"] = title, ["html"] = html, ["reply"] = reply, ["buttons"] = list, ["ctx"] = context });
    }

    /// <summary>
    /// Null becomes an empty string. For example, "&lt;b&gt;" becomes "&amp;lt;b&amp;gt;".
    /// </summary>
    public static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    public string? GameDir => new Game(ctx).Current;

    /// <summary>
    /// The dialog runs through host.Invoke, and a cancelled pick (null path) does nothing. The
    /// callback then runs on the thread pool, and its errors become an error toast.
    /// </summary>
    public void PickThen(bool folder, string title, Action<string> then, string filterName = "All files", string pattern = "*.*")
    {
        host.Invoke(() =>
        {
            string? path = folder ? host.PickFolder(title) : host.PickFile(title, filterName, pattern);
            if (path is null) return;
            Task.Run(() =>
            {
                try { then(path); }
                catch (Exception x) { Log.Write("pick: " + x); Toast("Something went wrong: " + H(x.Message), "error"); }
            });
        });
    }

    private void OnPick(bool folder)
    {
        // The *.nup filter only applies to the file dialog, not the folder picker.
        PickThen(folder, folder ? "Choose the folder with romfs and exefs in it" : "Choose your game", p => { Intake(p); }, "Game file (*.nup)", "*.nup");
    }

    public void Shutdown()
    {
        // Each step has its own try, so a failure while stopping work still lets the lock be
        // disposed.
        try { StopEverything(); } catch { }
        try { start.Lock?.Dispose(); } catch { }
    }

    private void RegisterGameOpts()
    {
        On("gopt.choose", m =>
        {
            string key = (string?)m["key"] ?? "";
            // Returns silently on an unknown key. CanChangeGame shows its own toast when the game
            // is running or the path is refused.
            if (!CanChangeGame(out var file) || GameOptionsSchema.ByKey(key) is not { } row) return;
            int now = file.Get(key);
            string text = H(row.Help ?? "") + (row.Restart ? "<br><span style=\"color:var(--text3)\">Takes effect the next time the game starts.</span>" : "");
            IEnumerable<GameOptionChoice> choices = file.ChoicesOf(key);
            if (key == "dlss")
            {
                bool dlss = Gpus.HasNvidia() && new Game(ctx).HasDlss(GameDir);
                bool amd = Gpus.List().Any(x => x.Vendor == GpuVendor.Amd);
                // Choices 1 or 2 stay only with an NVIDIA GPU and DLSS in the game, and 4 or 5
                // only with an AMD GPU. The current value is always kept so the selection still
                // shows. With no NVIDIA card and now=0, value 1 is dropped and 0 is kept.
                choices = choices.Where(c => c.Value == now || ((c.Value is not (1 or 2) || dlss) && (c.Value is not (4 or 5) || amd)));
            }
            if (key == "@frame_generation")
            {
                bool dlssg = Gpus.HasNvidia() && new Game(ctx).HasDlss(GameDir);
                // Values of 10 and above need an NVIDIA GPU and DLSS in the game. With neither, 10
                // is dropped and 3 stays.
                choices = choices.Where(c => c.Value == now || c.Value < 10 || dlssg);
            }
            Choice(row.Name, text, "gopt.set", choices.Select(c => (c.Value.ToString(), c.Label, (string?)null, c.Value == now)), "Choose", key);
        });
        On("gopt.set", m =>
        {
            // The key comes from "ctx" first, as echoed by a Choice reply, then from "key". The id
            // comes from "id", then from the text of "value".
            string key = (string?)m["ctx"] ?? (string?)m["key"] ?? "";
            string? id = (string?)m["id"] ?? m["value"]?.ToString();
            // A non-integer reply is ignored.
            if (!int.TryParse(id, out int v)) return;
            SetGameOption(key, v);
        });
        On("gopt.value", m =>
        {
            string key = (string?)m["key"] ?? "";
            // A JSON number and a numeric string both parse here, because the node's text is used.
            if (m["value"] is { } value && int.TryParse(value.ToString(), out int v))
                SetGameOption(key, v);
        });
    }

    private void SetGameOption(string key, int v)
    {
        // The file is loaded fresh for each change, so the lock stops two quick changes from
        // saving over each other.
        lock (gameOptsGate) SetGameOptionOne(key, v);
    }

    private void SetGameOptionOne(string key, int v)
    {
        // The state is still refreshed on refusal, so the page returns to the value that is
        // actually stored.
        if (!CanChangeGame(out var file) || GameOptionsSchema.ByKey(key) is null)
        {
            RefreshSettingsState();
            return;
        }
        file.Set(key, v);
        // The file may adjust other keys when one changes; those side changes are logged beside
        // the requested one, read before Save clears them.
        var changes = file.Changes.ToList();
        file.Save();
        // Logs the value read back after Set, which may differ from v if the file adjusted it.
        Log.Write("game option " + key + "=" + file.Get(key) + (changes.Any(c => c.Key != key)
            ? " (with " + string.Join(", ", changes.Where(c => c.Key != key).Select(c => c.Key + "=" + c.Value)) + ")"
            : ""));
        RefreshSettingsState();
    }

    private bool CanChangeGame(out GameOptionsFile file)
    {
        // The file is null whenever this returns false, so callers must check the result before
        // using it.
        file = null!;
        string? dir = GameDir;
        if (dir is null) return false;
        if (new Game(ctx).IsRunning(dir))
        {
            Toast("Close the game to change these: it keeps its own settings while it runs.", "error");
            return false;
        }
        string path = Path.Combine(dir, "sellanix_options.ini");
        if (!ctx.AllowedForGame(path))
        {
            Toast(H(ctx.TestOnly), "error");
            return false;
        }
        // Load failures are not caught here and reach the caller, such as a command handler's
        // catch.
        file = GameOptionsFile.Load(dir, MainScreen());
        return true;
    }

    /// <summary>
    /// Returns null when there is no game folder or the file fails to load. Consecutive rows with
    /// the same heading share a section, and a row without a Section falls under the tab name.
    /// Headings A, A, B, A give three sections.
    /// </summary>
    private JsonObject? GameOptsState()
    {
        string? dir = GameDir;
        if (dir is null) return null;
        // The schema hooks are registered on the first call only, and gpusHooked records that.
        if (!gpusHooked)
        {
            GameOptionsSchema.UseGameGpus(() => GameDir);
            GameOptionsSchema.UseSystemLatency();
            gpusHooked = true;
        }
        GameOptionsFile file;
        try { file = GameOptionsFile.Load(dir, MainScreen()); }
        catch (Exception x)
        {
            Log.Write("game options: " + x.Message);
            return null;
        }
        // The "locked" flag reflects whether the game is running at the moment the state is built.
        bool running = new Game(ctx).IsRunning(dir);
        var tabs = new JsonArray();
        var data = new JsonObject();
        foreach (var (tab, id, name) in GameTabs)
        {
            tabs.Add(new JsonObject { ["id"] = id, ["name"] = name });
            var sections = new JsonArray();
            JsonObject? section = null;
            foreach (var row in GameOptionsSchema.RowsOf(tab))
            {
                string heading = row.Section ?? name;
                if (section is null || (string?)section["h"] != heading)
                {
                    section = new JsonObject { ["h"] = heading, ["rows"] = new JsonArray() };
                    sections.Add(section);
                }
                int v = file.Get(row.Key);
                section["rows"]!.AsArray().Add(new JsonObject
                {
                    ["key"] = row.Key, ["label"] = row.Name, ["value"] = file.Label(row.Key), ["v"] = v,
                    ["kind"] = row.Kind == GameOptionKind.Slider ? "slider" : "choice",
                    ["lo"] = row.Lo, ["hi"] = row.Hi, ["step"] = row.Step, ["restart"] = row.Restart, ["help"] = row.Help
                });
            }
            data[id] = sections;
        }
        return new JsonObject
        {
            ["tabs"] = tabs, ["data"] = data, ["locked"] = running,
            ["note"] = running ? "Close the game to change these: it keeps its own settings while it runs." : "The same settings as the game's own menu. They take effect the next time you play."
        };
    }

    /// <summary>
    /// Returns the primary screen's width and height from the Win32 GetSystemMetrics call. It gives
    /// null off Windows or if the call throws.
    /// </summary>
    private static (int, int)? MainScreen()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try { return (GetSystemMetrics(0), GetSystemMetrics(1)); }
        catch { return null; }
    }

    private byte[]? MediaFor(string kind, string name)
    {
        // Copies the field to a local, so a concurrent UseMedia swap cannot change it halfway
        // through this call.
        var m = media;
        if (m is null) return null;
        return kind switch
        {
            "png" => m.Png(name),
            "wav" => m.Wav(name),
            _ => null
        };
    }

    /// <summary>
    /// Calling again with the same path and loaded media is a no-op that returns true. A null path
    /// clears media and disposes the old source. Otherwise the logos and "saria" are prepared
    /// before the swap. mediaVersion is bumped so the page reloads the files, and the old source is
    /// disposed after the new one is in place.
    /// </summary>
    private bool UseMedia(string? path)
    {
        if (path == mediaFrom && media is not null) return true;
        if (path is null)
        {
            var gone = media;
            media = null;
            mediaFrom = null;
            if (gone is not null) gone.Source.Dispose();
            SendMedia();
            return false;
        }
        IGameSource? source = null;
        try
        {
            source = Sellanix.Core.GameFiles.GameSource.Open(path);
            var m = new GameMedia(source, Path.Combine(dataDir, "media"));
            var sw = Stopwatch.StartNew();
            foreach (string logo in GameMedia.LogoSet) m.PngFile(logo);
            m.WavFile("saria");
            Log.Write($"media from {path}: logo + Saria's Song ready in {sw.ElapsedMilliseconds} ms");
            var old = media;
            media = m;
            mediaFrom = path;
            mediaVersion++;
            if (old is not null) old.Source.Dispose();
            // The remaining sounds are extracted in the background from the new media. Failures
            // there are only logged.
            Task.Run(() =>
            {
                try
                {
                    foreach (string sound in GameMedia.Sounds.Keys) m.WavFile(sound);
                }
                catch (Exception x) { Log.Write("media: " + x.Message); }
            });
            SendMedia();
            return true;
        }
        catch (Exception x)
        {
            Log.Write("media from " + path + ": " + x.Message);
            // A source opened here and not put in use is closed again.
            if (source is not null && media?.Source != source) source.Dispose();
            // The page is told only when no media is loaded at all.
            if (media is null) SendMedia();
            return false;
        }
    }

    private void SendMedia()
    {
        bool has = media is not null;
        // All three flags follow the same single check.
        Send(new JsonObject { ["t"] = "state", ["media"] = new JsonObject { ["art"] = has, ["music"] = has, ["sfx"] = has, ["v"] = mediaVersion } });
    }

    private GameBanana Gb => gbApi ??= new GameBanana(gbHttp.Value);

    private bool RefusedWhileBuilding()
    {
        // A nonzero workBusy means a build is running. The mods state is resent along with the
        // refusal.
        if (Volatile.Read(ref workBusy) == 0) return false;
        Toast("Wait for the build to end: it reads the mods folder.", "error");
        SendMods();
        return true;
    }

    /// <summary>
    /// A WIP with id 12 gives "gb:w:12", which keeps it apart from a mod with the same id
    /// ("gb:m:12").
    /// </summary>
    private static string CardKey(GbMod m) => "gb:" + (m.Wip ? "w" : "m") + ":" + m.Id;

    private GbMod? CardOf(string id)
    {
        lock (modsGate) return gbCards.FirstOrDefault(c => CardKey(c) == id);
    }

    /// <summary>
    /// "mine" only resends state. Otherwise each call bumps modsGen, and results are applied only
    /// if no newer call happened. If query "a" (gen 3) returns after "ab" (gen 4), its results are
    /// discarded.
    /// </summary>
    private async Task ModsList(string tab, string q)
    {
        modsTab = tab == "mine" ? "mine" : "browse";
        if (modsTab == "mine") { SendMods(); return; }
        int gen;
        lock (modsGate)
        {
            gen = ++modsGen;
            modsQuery = q.Trim();
            modsError = null;
        }
        try
        {
            // An empty query lists page 1. Any other query is a search with the name filter off.
            GbPage page = modsQuery.Length == 0
                ? await Gb.ListAsync(1, default)
                : await Gb.SearchAsync(modsQuery, 1, false, default);
            lock (modsGate)
            {
                if (gen != modsGen) return;
                gbCards = page.Mods.ToList();
                modsPage = 1;
                modsNameFilter = page.NameFilter;
                // An empty page ends paging even if the page is not marked complete.
                modsMore = !page.Complete && page.Mods.Count > 0;
                modsLoaded = true;
            }
        }
        catch (Exception x) when (x is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            lock (modsGate)
            {
                if (gen != modsGen) return;
                gbCards = new List<GbMod>();
                modsMore = false;
                modsLoaded = false;
                modsError = "GameBanana could not be reached (" + x.Message + "). Check this PC's connection and open the page again.";
            }
            Log.Write("mods: " + x.Message);
        }
        // The user may have switched to "mine" while the request was pending.
        if (modsTab != "browse") return;
        SendMods();
        await FetchDetails(gen);
    }

    private async Task ModsMore()
    {
        int gen, next;
        string query;
        bool nameFilter;
        lock (modsGate)
        {
            // Does nothing when there is no further page.
            if (!modsMore) return;
            gen = modsGen;
            next = modsPage + 1;
            query = modsQuery;
            nameFilter = modsNameFilter;
        }
        try
        {
            GbPage page = query.Length == 0
                ? await Gb.ListAsync(next, default)
                : await Gb.SearchAsync(query, next, nameFilter, default);
            lock (modsGate)
            {
                if (gen != modsGen) return;
                // HashSet.Add returns false for keys already present, so a card repeated on the
                // next page is dropped.
                var have = new HashSet<string>(gbCards.Select(CardKey));
                gbCards = gbCards.Concat(page.Mods.Where(m => have.Add(CardKey(m)))).ToList();
                modsPage = next;
                modsMore = !page.Complete && page.Mods.Count > 0;
            }
        }
        catch (Exception x) when (x is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            // On failure the existing cards and page number are kept, so "more" can be tried
            // again.
            Toast("GameBanana could not be reached (" + H(x.Message) + ").", "error");
            return;
        }
        SendMods();
        await FetchDetails(gen);
    }

    /// <summary>
    /// Fetches details for cards that have none, at most four requests at a time. A failed card
    /// stays without details and is tried again on the next fetch.
    /// </summary>
    private async Task FetchDetails(int gen)
    {
        List<GbMod> missing;
        lock (modsGate) missing = gbCards.Where(c => !gbDetails.ContainsKey(CardKey(c))).ToList();
        if (missing.Count == 0) return;
        using var gate = new SemaphoreSlim(4);
        await Task.WhenAll(missing.Select(async c =>
        {
            await gate.WaitAsync();
            try { gbDetails[CardKey(c)] = await Gb.DetailsAsync(c.Id, c.Wip, default); }
            catch (Exception x) { Log.Write("mods: details of " + c.Id + ": " + x.Message); }
            finally { gate.Release(); }
        }));
        // State is sent only if this listing is still current and the browse tab is open.
        if (gen == modsGen && modsTab == "browse") SendMods();
    }
}
