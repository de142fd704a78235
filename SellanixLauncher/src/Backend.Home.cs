using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Sellanix.Launcher.Host;
using Sellanix.Core;
using Sellanix.Core.GameFiles;
using Sellanix.Logic;

namespace Sellanix.Launcher;

/// <summary>Everything the window needs, as small commands the UI sends and JSON it draws from.</summary>
public sealed partial class Backend
{
    private readonly HttpClient http = Downloader.CreateHttp();
    private readonly StringBuilder logOut = new();

    private readonly Dictionary<string, Action<JsonNode, string[]>> cmds = new();

    // Mod Hub: what it last said, so the tab a mod was opened from can be said again on Back.
    private readonly object gameOptsGate = new();
    private readonly Lazy<HttpClient> gbHttp = new(GameBanana.Create);
    private readonly object modsGate = new();
    private string modsTab = "browse", modsQuery = "";
    private List<GbMod> gbCards = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, GbDetails> gbDetails = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> modsBusy = new(); // rows being added/removed
    private RandoChoices randoChoices = new();
    private JsonObject randoValues = new();
    private string randoLine = "", randoToolLine = "";
    private readonly object randoGate = new();
    private readonly SemaphoreSlim randoCheckGate = new(1, 1), randoSchemaGate = new(1, 1);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SaveSet> savesPending = new();
    private List<SaveSet> savesFound = new();
    private string packLine = "";

    public Backend(IHost host, Content content, SellanixContext ctx, StartupResult start, string dataDir)
    { this.host = host; this.content = content; this.ctx = ctx; this.start = start; this.dataDir = dataDir;
        // Media and picture sources are set before the commands are registered, so content can
        // serve them as soon as the UI asks.
        content.Media = new Content.MediaSource(MediaFor);
        content.SavePicture = SavePicture;
        RegisterCore();
        RegisterSaves();
        RegisterMods();
        RegisterSettings();
        RegisterBench();
        RegisterGameOpts();
        RegisterTexturePack();
        RegisterRandomizer();
    }

    /// <summary>The Saves sheet: what is in the game's save folder, and import/export between the game and the save picker.</summary>
    private void RegisterSaves()
    {
        On("saves.list", _ => SendSaves());
        On("saves.import", _ => SavesFlow(true));
        On("saves.export", _ => SavesFlow(false));
        On("saves.from", m => SavesChosen(true, (string?)m["id"]));
        On("saves.to", m => SavesChosen(false, (string?)m["id"]));
        OnAsync("saves.confirm", m => SavesConfirm((string?)m["id"], (string?)m["ctx"]));
        On("saves.open", _ =>
        {
            // The game's own save folder if there is one, otherwise the game folder.
            var game = GameDir;
            if (game is null) { Toast("There is no game folder yet. Build the game first.", null); return; }
            var saveFolder = new Saves(ctx).SellanixFolder(game);
            // Falls back to the game folder when the game has not made its own save folder yet.
            OpenPlace(Directory.Exists(saveFolder) ? saveFolder : game);
        });
        On("saves.backups", _ =>
        {
            if (!Directory.Exists(ctx.SaveBackupsFolder))
            { Toast("Nothing has been backed up yet. A copy of your saves is made there before anything replaces them.", null); return; }
            OpenPlace(ctx.SaveBackupsFolder);
        });
    }

    /// <summary>The Mods sheet: GameBanana's catalogue, adding and removing mods, and opening a mod's page.</summary>
    private void RegisterMods()
    {
        OnAsync("mods.list", m => ModsList((string?)m["tab"] ?? "browse", (string?)m["q"] ?? ""));
        OnAsync("mods.more", _ => ModsMore());
        OnAsync("mods.main", m => ModsMain((string?)m["id"]));
        OnAsync("mods.file", m => ModsFileChosen((string?)m["id"], (string?)m["ctx"]));
        On("mods.remove", m => ModsRemove((string?)m["id"]));
        On("mods.page", m => {
            var id = (string?)m["id"] ?? "";
            // The link is looked up in order: a catalogue card, then an installed mod (ids "m:"
            // plus its relative path), then a kit.
            var link = CardOf(id)?.Page
                       ?? (GameDir is { } g ? MineMods(g, false).FirstOrDefault(x => "m:" + x.Rel == id)?.Info?.Page : null)
                       ?? KitInfo(id)?.Page;
            if (link is not null) OpenLink(link);
        });
    }

    /// <summary>The Settings page: its list, the language, NVIDIA DLSS and removing the app.</summary>
    private void RegisterSettings()
    {
        On("settings.list", _ => SendSettings(true));
        On("setting", m => SettingPressed((string?)m["id"] ?? (string?)m["arg"]));
        On("settings.lang", m => LanguageChosen((string?)m["id"]));
        // Acts only on "yes" carrying the key of the prompt that asked, so a stale or repeated
        // reply does nothing.
        On("settings.dlss", m => { if ((string?)m["id"] == "yes" && Answered(ref dlssKey, m))
            { new Dlss(ctx).Accept(); Toast("NVIDIA DLSS is included from the next build.", "success"); SendSettings(false); } });
        On("settings.uninstall", m => {
            if ((string?)m["id"] != "yes" || !Answered(ref uninstallKey, m)) return;
            Log.Write("uninstall from Settings");
            try { new Uninstaller(ctx).Run(); }
            catch (Exception e) { Log.Write("uninstall: " + e); Toast("Sellanix could not be removed: " + H(e.Message), "error"); return; }
            // The window closes only after the uninstall returned; on failure the app stays open
            // and says why.
            host.Close();
        });
    }

    /// <summary>A command that also gets the arguments sent with it.</summary>
    private void On(string name, Action<JsonNode, string[]> handler)
        => cmds[name] = handler;

    /// <summary>A command with no answer worth giving straight back.</summary>
    private void On(string name, Action<JsonNode> handler)
        => cmds[name] = (m, _) => handler(m);

    /// <summary>A command whose work is asynchronous.
    /// If it throws, the reason is logged and said, rather than the question silently going unanswered.</summary>
    private void OnAsync(string name, Func<JsonNode, Task> handler)
        => cmds[name] = (m, _) => Guarded(name, () => handler(m));

    /// <summary>
    /// The handler's task is awaited here so its failure is logged and shown as a toast rather than
    /// lost.
    /// </summary>
    private async Task Guarded(string what, Func<Task> f)
    {
        try { await f(); }
        catch (Exception ex) { Log.Write($"{what}: {ex}"); Toast("Something went wrong: " + H(ex.Message), "error"); }
    }

    /// <summary>Updates the launcher and its tools where needed, then rebuilds the game.</summary>
    private async Task UpdateNowOne(string folder)
    {
        // One check is tried if no release is known yet; a second null means the server could not
        // be reached.
        if (release is null) await CheckRelease();
        if (release is null)
        { Toast("Could not reach the update server. You can still play.", "error"); return; }
        var rel = release;
        var up = new Updater(ctx);
        var plan = up.Plan(start.Args, rel);
        retry = () => UpdateNow(folder);
        workKind = "update";
        // workCts is the same source as cts so the UI can cancel it; the finally clears it before
        // cts is disposed.
        using var cts = workCts = new();
        try
        {
            if (plan.SelfUpdate)
            {
                var title = "Updating to " + rel.Tag;
                WorkScreen(title, "Downloading the new launcher", 0, new JsonArray(), "Your saves, mods and shaders stay.");
                Go("work");
                var outcome = await up.SelfUpdateAsync(http, rel, start.Args, start.Lock,
                    p => WorkScreen(title, "Downloading the new launcher", p.Fraction * 0.1, new(), "Your saves, mods and shaders stay."),
                    () => host.Minimize(), cts.Token);
                // Once the new launcher has taken over, this one closes at once and does none of
                // the remaining steps.
                if (outcome == SelfUpdateResult.CloseNow) { host.Close(); return; }
            }

            if (plan.Tools)
                await EnsureTools(cts.Token);

            // A folder the updater asks to rebuild wins over the one passed in; when both are null
            // no build runs and Home is shown instead.
            var rebuild = up.RebuildFolderNow(start.Args) ?? folder;
            if (rebuild is not null)
            {
                await RunBuild(BuildRequest.Update(rebuild), cts.Token);
                return;
            }
            RefreshHome();
            Go("home");
            Toast("<b>&#9670;</b> Updated to " + H(rel.Tag), "success");
        }
        catch (NotStartedException ns)
        { host.Activate(); WorkFailed("The new launcher did not start", ns.Message); }
        catch (OperationCanceledException)
        { WorkStopped(); }
        catch (Exception e) { WorkFailed("The update stopped", Failure.Of(e, false).Note, e); }
        finally { workCts = null; }
    }

    /// <summary>Push the saved game folder and its state at the front end.</summary>
    public void RefreshHome()
    {
        var folder = GameDir;
        var state = new JsonObject();
        var files = new JsonArray();
        var running = folder is not null && new Game(ctx).IsRunning(folder);
        if (folder is not null)
        {
            foreach (var s in new Saves(ctx).Slots(folder)
                         .Where(s => s.Used && s.Caption is not null)
                         .OrderByDescending(s => s.Written))
                files.Add(new JsonObject
                {
                    ["slot"] = s.FileNumber,
                    ["label"] = "File " + s.FileNumber,
                    ["place"] = null,
                    ["pic"] = SavePicUrl(s),
                    ["last"] = files.Count == 0,
                    ["when"] = When(s.Written),
                    ["meta"] = "Saved " + When(s.Written, withTime: true),
                    ["time"] = ""
                });
        }
        state["files"] = files;
        var version = folder is null ? null : Game.BuiltVersion(folder);
        var update = release is null ? null : new Updater(ctx).State(release);
        var home = new JsonArray();
        if (folder is null)
        {
            state["home"] = new JsonObject
            {
                ["mode"] = "missing",
                ["eb"] = "Needs attention",
                ["title"] = "No game built yet",
                ["meta"] = "Add your game to build it",
                ["button"] = "Add your game",
                ["act"] = "go:welcome"
            };
            state["pill"] = new JsonObject { ["text"] = "Not built", ["dot"] = "amber" };
        }
        else if (update is not null && update.Any)
        {
            // Launcher and tools sizes add only for the parts that are newer; the tools take the
            // larger of their two sizes. Shifting by 20 gives whole megabytes, so 3,500,000 bytes
            // shows as 3 MB and anything under 1 MB shows no size at all.
            var size = (update.LauncherNewer ? release!.SetupSize : 0)
                     + (update.ToolsNewer ? Math.Max(release!.ToolsSize, release.ToolsCodeSize) : 0);
            var mb = size >> 20;
            state["home"] = new JsonObject
            {
                ["mode"] = "update",
                ["eb"] = "An update is ready",
                ["title"] = "Version " + release!.Tag.TrimStart('v'),
                ["meta"] = (mb > 0 ? $"{mb} MB download · " : "") + Estimate(true).Text + " · your saves and mods stay",
                ["button"] = "Update",
                ["act"] = "update"
            };
            home.Add(new JsonObject { ["html"] = "<b>Play " + H(version?.TrimStart('v') ?? "it") + " first</b>", ["act"] = "playold" });
            home.Add(new JsonObject { ["html"] = "See all changes", ["act"] = "open:changes" });
            state["pill"] = new JsonObject { ["text"] = "Update ready", ["dot"] = "amber", ["act"] = "update" };
        }
        else
        {
            state["home"] = new JsonObject
            {
                ["mode"] = files.Count > 0 ? "ready" : "nosave",
                ["eb"] = "Ready to play",
                ["title"] = "Ocarina of Time",
                ["meta"] = "Version " + (version?.TrimStart('v') ?? "?"),
                ["button"] = "Play",
                ["act"] = "play"
            };
            home.Add(new JsonObject { ["html"] = "Version " + H(version?.TrimStart('v') ?? "?") + " · <b>" +
                (checkFailed is not null ? "offline" : release is not null ? "up to date" : "checking") + "</b>" });
            home.Add(new JsonObject { ["html"] = H(folder), ["act"] = "open:game" });
            // A failed check shows Offline; while no release is known yet only the built version
            // shows.
            state["pill"] = checkFailed is not null
                ? new JsonObject { ["text"] = "Offline", ["dot"] = "grey" }
                : new JsonObject { ["text"] = release is null ? version?.TrimStart('v') ?? "" : "Up to date · " + version?.TrimStart('v'), ["dot"] = "" };
        }
        // Applied after the state is chosen, so a running game overrides Play and Update alike.
        if (running)
        {
            // While the game runs, the button says so and does nothing.
            ((JsonObject)state["home"]!)["button"] = "Running";
            ((JsonObject)state["home"]!)["off"] = true;
            state["pill"] = new JsonObject { ["text"] = "Playing", ["dot"] = "blue" };
        }
        // If a randomizer seed is on, say so.
        var seedOn = folder is null ? null : RandoSeedOn(folder);
        if (seedOn is not null)
            home.Add(new JsonObject { ["html"] = "<b>&#9670; Randomizer seed " + H(seedOn) + "</b> is on", ["act"] = "go:rando" });
        ((JsonObject)state["home"]!)["links"] = home;
        // What is new in the latest release.
        var notes = release?.NewIn;
        if (notes is { Count: > 0 })
        {
            var items = new JsonArray();
            foreach (var n in notes) items.Add(new JsonObject { ["b"] = n.Title, ["p"] = n.Text });
            ((JsonObject)state["home"]!)["news"] = new JsonObject
            {
                ["title"] = "New in " + release!.Tag.TrimStart('v'),
                ["items"] = items,
                ["more"] = release.PageUrl != null
            };
        }
        AddSettingsState(state);
        SendState(state);
    }

    /// <summary>Shorten an absolute path down to drive ⋯ last two parts for display.</summary>
    public static string ShortPath(string p)
    {
        // Paths of 44 characters or fewer, and empty ones, come back unchanged; null comes back as
        // "".
        if (string.IsNullOrEmpty(p) || p.Length <= 44) return p ?? "";
        var parts = p.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // With four or more parts, e.g. C:\Games\Zelda\build\oot, this gives C:\…\build\oot. With
        // fewer parts the long path is kept whole.
        if (parts.Length >= 4) return parts[0] + Path.DirectorySeparatorChar + "…" + Path.DirectorySeparatorChar + parts[^2] + Path.DirectorySeparatorChar + parts[^1];
        return p;
    }

    private static string? When(DateTime? t, bool withTime = false)
    {
        // A missing time gives an empty string, never null, despite the return type.
        if (t is null) return "";
        // Age is in whole calendar days, so a save at 23:59 yesterday is "yesterday" even a minute
        // later.
        var age = (DateTime.Now.Date - t.Value.Date).TotalDays;
        var day = age < 1 ? "today" : age < 2 ? "yesterday"
                 : t.Value.Year == DateTime.Now.Year ? t.Value.ToString("d MMM") : t.Value.ToString("d MMM yyyy");
        // A day alone cannot tell you which of two saves on the same day was the world you play.
        return withTime && age < 2 ? $"{day}, {t.Value:HH:mm}" : day;
    }

    private void Play()
    {
        // Only one start at a time: a second Play while the first is still starting returns at
        // once instead of launching the game twice.
        if (Interlocked.CompareExchange(ref playStarting, 1, 0) != 0) return;
        try { PlayOne(); }
        finally { Interlocked.Exchange(ref playStarting, 0); }
    }

    private void PlayOne()
    {
        var folder = GameDir;
        if (folder is null) { Go("welcome"); return; }
        if (Volatile.Read(ref workBusy) != 0) { Go("work"); return; }
        var game = new Game(ctx);
        if (game.IsRunning(folder)) { Go("playing"); ShowGame(); return; }
        gameProc = game.Play(folder);
        if (gameProc is null)
        {
            Toast("The game would not start. Settings, Build the game again, repairs a broken game folder.", "error");
            return;
        }
        Log.Write("play " + folder);
        Go("playing");
        RefreshHome();
        WatchGame();
    }

    /// <summary>Poll until the game window goes away, then put the launcher back. Sees a game this session did not start too.</summary>
    private void WatchGame()
    {
        // Any earlier watcher is dropped first, so two timers never both bring the launcher back.
        runningTimer?.Dispose();
        // First look after 3 seconds, then every 2, so a game that is still opening its window is
        // not taken for one that has ended.
        runningTimer = new System.Threading.Timer(_ =>
        {
            var folder = GameDir;
            // The check is by folder, not by the process this session started, so a game launched
            // some other way keeps the launcher in its playing state too.
            if (folder is not null && new Game(ctx).IsRunning(folder)) return;
            // The callback disposes its own timer; runningTimer is nulled so a later WatchGame or
            // check does not reuse a disposed one.
            runningTimer?.Dispose();
            runningTimer = null;
            Log.Write("the game ended");
            RefreshHome();
            Go("home");
            host.Activate();
        }, null, 3000, 2000);
    }

    /// <summary>Bring the running game forward, restored if it was minimised, however it was started.</summary>
    private void ShowGame()
    {
        if (!OperatingSystem.IsWindows()) return;
        Process[] found = [];
        try
        {
            // Prefers the process this session started while it lives, otherwise the first process
            // matching one of the game's names; the ones looked up are let go again below.
            var proc = gameProc is { HasExited: false } p ? p
                     : (found = new Game(ctx).ProcessNames.SelectMany(Process.GetProcessesByName).ToArray()).FirstOrDefault();
            // A process with no main window yet, or a hidden one, has a zero handle, and there is
            // nothing to bring forward.
            if (proc is null || proc.MainWindowHandle == nint.Zero) return;
            // 9 is the value that restores a minimised window before it is made foreground.
            ShowWindow(proc.MainWindowHandle, 9); // SW_RESTORE
            SetForegroundWindow(proc.MainWindowHandle);
        }
        catch (Exception ex) { Log.Write("show game: " + ex.Message); }
        finally { foreach (var f in found) f.Dispose(); }
    }

    /// <summary>A fresh random key for the next prompt, kept in its slot.</summary>
    private static string AskKey(ref string slot) => slot = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>True for a prompt's own answer, and clears it; never again, so a reply cannot trigger twice.</summary>
    private static bool Answered(ref string? slot, JsonNode m)
    {
        // Swapping the key out before comparing means a second copy of the same reply finds null
        // and is refused, even if two arrive together; a wrong answer also spends the key, so the
        // prompt must be asked again.
        var id = Interlocked.Exchange(ref slot, null);
        // Only a string "ctx" counts; a number, object or missing field leaves the answer null,
        // which never matches.
        var answer = m["ctx"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        return id is not null && answer == id;
    }

    /// <summary>Opens one of the site's named pages or any https link in the browser, or else one of the app's folders.</summary>
    private void OpenThing(string what)
    {
        var link = what switch
        {
            "help" => "https://sellanix.example",
            "changes" => release?.PageUrl ?? "https://sellanix.example",
            _ when what.StartsWith("https://", StringComparison.Ordinal) => what,
            _ => null
        };
        if (link is not null) { OpenLink(link); return; }
        var place = what switch { "game" => GameDir, "log" => ctx.WorkFolder, "backups" => ctx.SaveBackupsFolder, _ => null };
        if (place is not null && Directory.Exists(place)) ctx.Platform.OpenFolder(place);
    }

    private byte[]? SavePicture(int slot)
    {
        var game = GameDir;
        var path = game is null ? null : new Saves(ctx).Slots(game).FirstOrDefault(x => x.FileNumber == slot)?.Caption;
        return path is null ? null : Caption.JpegFromFile(path);
    }

    public static string SavePicUrl(SaveSlot s) =>
        "img/save" + s.FileNumber + ".jpg?v=" + (s.Written?.Ticks ?? 0);
}
