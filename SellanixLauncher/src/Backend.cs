/*
 * Answers named page messages with JSON for the benchmark section and the core build, play and
 * choice actions. Register methods map message names to handlers, and handlers reply with toasts,
 * navigation, dialogs or state objects. A benchmark pass runs one at a time behind an interlocked
 * flag. It stores the baseline run, the comparison pass and the recommended changes in fields that
 * the results view and the apply step later read. After each run or apply, the settings page's
 * state is rebuilt from its parts and sent whole.
 */
using System.Diagnostics;
using Sellanix.Logic;
using System.Text.Json.Nodes;

namespace Sellanix.Launcher;

/// <summary>
/// Everything the page can ask for, handed back and forth as JSON.
/// </summary>
public sealed partial class Backend
{
    /// <summary>
    /// Set while a pass runs and cleared in that pass's finally; BenchAsk treats a non-null value
    /// as a run in progress, and "benchstop" cancels through it.
    /// </summary>
    private CancellationTokenSource? benchCts;
    /// <summary>
    /// The baseline run: a compare pass needs it, and SendBenchResults builds its places and
    /// recommendations from it.
    /// </summary>
    private BenchRun? benchRun;
    /// <summary>
    /// The comparison pass; it is reset to null each time a new baseline run finishes, so results
    /// then show the baseline alone.
    /// </summary>
    private BenchRun? benchRun2;
    /// <summary>
    /// The setting value and display name the comparison pass runs with; recomputed after each
    /// baseline run and kept by a compare run.
    /// </summary>
    private (int Value, string Name)? benchSecond;
    /// <summary>
    /// The changes last shown to the page, which ApplyBench writes to the game.
    /// </summary>
    private IReadOnlyList<SettingChange>? benchRecs;
    private string? benchLast;
    /// <summary>
    /// 0 or 1, flipped with Interlocked so a second start that arrives during a run returns at
    /// once.
    /// </summary>
    private int benchBusy;
    private Release? release; private BuildResult? lastResult;
    private Failure? checkFailed;
    private bool checking;
    private GameSource? source;
    private string? outFolder;
    private CancellationTokenSource? workCts;
    /// <summary>
    /// The same 0/1 guard for other work, taken by TakeWork and released by FreeWork.
    /// </summary>
    private int workBusy;
    private int playStarting;
    private BuildRunner? runner;
    private string? workKind;
    private Func<Task>? retry;
    private System.Threading.Timer? logTimer;
    private string? lastFailure;
    private Process? gameProc;
    private System.Threading.Timer? runningTimer;
    private LauncherColorChoice? colorChoice;
    private int colorRefused;
    private string? uninstallKey;
    private string? dlssKey;
    private readonly Sellanix.Launcher.Host.IHost host;
    private readonly Content content;
    private readonly string dataDir;
    private readonly SellanixContext ctx;
    private readonly StartupResult start;
    private bool gpusHooked;
    private Sellanix.Core.GameFiles.GameMedia? media;
    private string? mediaFrom;
    private int mediaVersion;
    private GameBanana? gbApi;
    private int modsPage, modsGen;
    private bool modsNameFilter;
    private bool modsMore, modsLoaded;
    private string? modsError;
    private string? rebuildTime;
    private int gbInstalling;
    private Randomizer? rando;
    private RandoSchema? randoSchema;
    private int randoSchemaV;
    private bool randoLoaded;
    private bool randoSchemaSent;
    private CancellationTokenSource? randoCts;
    private double randoToolFrac;
    private bool randoToolBusy;
    private string? randoProblem;
    private CancellationTokenSource? randoCheckCts;
    private string? randoSchemaError;
    private int randoMaking;
    private int randoInstalling;
    private const string DiscordUrl = "https://discord.gg/example";
    private CancellationTokenSource? packCts;
    private TexturePackManifest? packManifest;
    private double packFrac;
    private int packBusy;

    /// <summary>
    /// Win32 window functions declared from user32.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32")]
    private static extern bool SetForegroundWindow(nint h);

    [System.Runtime.InteropServices.DllImport("user32")]
    private static extern bool ShowWindow(nint h, int c);

    [System.Runtime.InteropServices.DllImport("user32")]
    private static extern int GetSystemMetrics(int i);

    private void RegisterBench()
    {
        On("bench", _ => BenchAsk());
        // The dialog answer picks the pass: "go" runs a plain pass, "helpers" adds the
        // helper-thread test, and any other id, such as "no", completes without work.
        OnAsync("bench.go", m => (string?)m["id"] switch { "go" => RunBench(false), "helpers" => RunBench(false, helperTest: true), _ => Task.CompletedTask });
        OnAsync("bench.compare", _ => RunBench(compare: true));
        // The catch covers a source that a finishing run has already disposed, since Cancel on a
        // disposed source throws.
        On("benchstop", _ => { try { benchCts?.Cancel(); } catch { } });
        On("benchapply", _ => ApplyBench());
        // Runs once at registration, before any benchmark message can be handled.
        new Benchmark(ctx).RestoreIfLeft();
    }

    // The idle state of the whole section: the result of the last run, and whether the game is up to date.
    private JsonObject BenchState()
    {
        // GameDir is null until a game exists, and FindExe may still find no exe in it.
        var dir = GameDir; var exe = dir == null ? null : new Game(ctx).FindExe(dir);
        var ready = exe != null && new Benchmark(ctx).Ready(exe);
        // For example, a folder with an exe that is not benchmark-ready gives the update notice,
        // while no folder at all falls back to the last-run text.
        var last = ready || dir == null ? (benchLast ?? "Not run yet on this PC") : "Comes with the next update: your game was built before the benchmark existed.";
        return new JsonObject { ["available"] = dir != null, ["ready"] = ready, ["last"] = last };
    }

    private void BenchAsk()
    {
        var dir = GameDir;
        if (dir == null) { Toast("Build the game first.", "error"); return; }
        // While a pass runs, asking again only navigates to the running view instead of opening
        // the dialog a second time.
        if (benchCts != null) { Go("brun"); return; }
        var exe = new Game(ctx).FindExe(dir);
        if (exe == null || !new Benchmark(ctx).Ready(exe)) { Toast("The benchmark comes with the next update: your game was built before it existed.", "error"); return; }
        // The answer comes back as a "bench.go" message carrying the chosen id.
        Ask("Find my best settings",
            "<p>The game opens full screen, loads your newest save by itself and flies through four places: Hyrule Field, Castle Town Market, Kokiri Forest and Lake Hylia. Its own panel shows where it is and the frame rate.</p>"
            + "<p><b>About 2 minutes.</b> Leave the controls alone meanwhile. Esc in the game stops it.</p>"
            + "<p>Your saves are not touched, and your settings are put back as they were. Then this window shows what it found.</p>"
            + "<p><b>With the helper-thread test</b> it measures each place twice, with the replay helper threads off and on, and says which your PC runs faster (about 1 minute more).</p>",
            "bench.go",
            new[] { ("no", "Not now", false), ("helpers", "With the helper-thread test", false), ("go", "Start", true) }, null);
    }

    // Runs the benchmark and reports the result.
    private async Task RunBench(bool compare, bool helperTest = false)
    {
        var dir = GameDir;
        // A compare pass is meaningless without a baseline run to compare against.
        if (dir == null) return; if (compare && benchRun == null) return;
        // CompareExchange sets 1 only when the flag was 0 and returns the old value, so only the
        // first caller proceeds.
        if (Interlocked.CompareExchange(ref benchBusy, 1, 0) != 0) return;
        // The finally frees the flag even when the pass throws.
        try { await RunBenchOne(dir, compare, helperTest); } finally { Interlocked.Exchange(ref benchBusy, 0); }
    }

    // One benchmarked pass.
    private async Task RunBenchOne(string g, bool compare, bool helperTest)
    {
        // A compare pass reuses the stored second setting, or asks Benchmark for one from the
        // options file; a plain pass gets null.
        var bm = new Benchmark(ctx); var second = compare ? (benchSecond ?? bm.SecondPass(g, BenchIni.Read(Path.Combine(g, "sellanix_options.ini")))) : null;
        // A null second setting means there is no alternative to measure against.
        if (compare && second == null) { Toast("You already use an upscaler: there is nothing to compare it with.", "error"); return; }
        // Kept in a local as well, so the outer finally disposes this pass's source even after the
        // inner finally has cleared the field.
        var cts = benchCts = new CancellationTokenSource();
        try
        {
            var save = new Saves(ctx).Newest(g);
            var pic = save != null ? SavePicUrl(save) : null; var t0 = DateTime.UtcNow;
            void Running(string step) => Send(new JsonObject { ["t"] = "bench", ["phase"] = "running", ["step"] = step,
                ["pic"] = pic, ["elapsed"] = Clock(DateTime.UtcNow - t0) });
            Running("Starting the game");
            var last = DateTime.MinValue;
            // Updates are throttled to one every 400 ms: progress at 0, 150 and 450 ms sends at 0
            // and 450 only, the first because last starts at MinValue.
            var ui = new Progress<BenchmarkProgress>(p =>
            {
                // Scene progress reads, for example, "1 of 2: Hyrule Field"; without a place the
                // raw text is used.
                var step = BenchLine(string.IsNullOrEmpty(p.Place) ? p.Text : string.Format("{0} of {1}: {2}", p.Pass, p.Passes, p.Place));
                if (DateTime.UtcNow - last >= TimeSpan.FromMilliseconds(400)) { last = DateTime.UtcNow; Running(step); }
            });
            try
            {
                var run = await bm.RunOnceAsync(g, second, ui, cts.Token, helperTest);
                // A compare pass keeps the baseline; a new baseline drops the old comparison and
                // works out the next second setting.
                if (compare) { benchRun2 = run; benchSecond = second; }
                else { benchRun = run; benchRun2 = null; benchSecond = bm.SecondPass(g, BenchIni.Read(Path.Combine(g, "sellanix_options.ini"))); }
                benchLast = "Last run " + DateTime.Now.ToString("d MMM, HH:mm");
                // Results are sent before the window is brought forward.
                SendBenchResults(); Sfx("success"); host.Activate();
            }
            catch (OperationCanceledException) { Send(new JsonObject { ["t"] = "bench", ["phase"] = "stopped" }); Toast("Benchmark stopped · your settings are as they were", null); host.Activate(); }
            catch (BenchmarkException e) { Send(new JsonObject { ["t"] = "bench", ["phase"] = "stopped" }); Toast(H(e.Message), "error"); host.Activate(); }
            catch (Exception e) { Log.Write("benchmark: " + e); Send(new JsonObject { ["t"] = "bench", ["phase"] = "stopped" }); Toast("The benchmark stopped: " + H(e.Message), "error"); host.Activate(); }
            finally { benchCts = null; RefreshSettingsState(); }
        }
        finally { cts.Dispose(); }
    }

    // The same line the rest of the screens use, without the moving dots (the stopwatch says it is alive).
    private static string BenchLine(string? s)
    {
        // Empty or blank progress falls back to the first step's text.
        if (string.IsNullOrWhiteSpace(s)) return "Starting the game";
        s = s.Trim();
        // A 75-character line becomes its first 70 characters plus an ellipsis.
        return s.Length <= 70 ? s : s[..70] + "…";
    }

    private void SendBenchResults()
    {
        // Nothing is sent without a game folder and a baseline run.
        var g = GameDir; if (g == null || benchRun == null) return;
        var old = BenchIni.Read(Path.Combine(g, "sellanix_options.ini")); var first = benchRun; var second = benchRun2;
        var help = Benchmark.RecommendHelpers(old, first.Scenes); // the helper thread test's own answer first
        // When the helper test gives an answer, the scenes are passed through AsRecommended with
        // that answer's target value before other recommendations are made.
        var shown = help == null ? first.Scenes : Benchmark.AsRecommended(first.Scenes, help.To);
        // The second pass's scenes and settings are included only when a compare run exists, along
        // with the display refresh rate.
        var recs = Benchmark.Recommend(old, shown, second?.Scenes, second == null ? null : benchSecond, Benchmark.DisplayHz());
        // The helper answer is appended after the other recommendations.
        if (help != null) recs.Add(help);
        benchRecs = recs;
        // With no compare run, scenes that carry helper data fill the second column with their
        // helpers-on figures.
        var helpersToggle = second == null && first.Scenes.Any(s => s.Helpers != null);
        var places = new JsonArray();
        for (var i = 0; i < first.Scenes.Count; i++)
        {
            // ElementAtOrDefault gives null when the compare run has fewer scenes, which leaves
            // that place with one column.
            var a = first.Scenes[i]; var b = second?.Scenes.ElementAtOrDefault(i);
            var o = new JsonObject { ["name"] = a.Place, ["fps"] = Math.Round(a.AverageFps), ["low"] = Math.Round(a.OnePercentLow), ["img"] = null, ["graph"] = Graph(a.FrameTimes) };
            if (b != null) { o["fps2"] = Math.Round(b.AverageFps); o["low2"] = Math.Round(b.OnePercentLow); o["graph2"] = Graph(b.FrameTimes); }
            else if (helpersToggle && a.Helpers is { } h) // the second bench is the same settings with the helper threads on, and its own result is in it
            {
                o["fps"] = Math.Round(h.OffFps); o["low"] = Math.Round(h.OffLow); o["graph"] = Graph(h.OffTimes);
                o["fps2"] = Math.Round(h.OnFps); o["low2"] = Math.Round(h.OnLow); o["graph2"] = Graph(h.OnTimes);
            }
            places.Add(o);
        }
        // "from" is labelled with the values before the change and "to" with those after, which
        // matters for resolution and DLSS.
        var recsArr = new JsonArray(); foreach (var c in benchRecs) recsArr.Add(new JsonObject
        { ["name"] = c.Label, ["from"] = BenchLabel(c.Key, c.From, benchRecs), ["to"] = BenchLabel(c.Key, c.To, benchRecs, true), ["same"] = !c.Changes });
        // Falls back to the main GPU's name when the run did not record one.
        var gpu = first.Gpu ?? Gpus.Main()?.Name;
        // The compare offer appears only when no compare run exists yet and a second setting is
        // known; "apply" is true if any recommendation changes something.
        Send(new JsonObject
        {
            ["t"] = "bench", ["phase"] = "done", ["places"] = places, ["recs"] = recsArr,
            ["verdict"] = Benchmark.Summary(first.Scenes, second?.Scenes, second == null ? null : benchSecond?.Name) + Benchmark.SkippedNote(first.Skipped) + Benchmark.HelperNote(first),
            ["eb"] = "Benchmark finished · " + BuildClock.Span(first.Took + (second?.Took ?? TimeSpan.Zero)) + (gpu == null ? "" : " · " + gpu),
            ["compare"] = second == null && benchSecond != null ? "Compare with " + benchSecond.Value.Name : null,
            ["second"] = second != null ? benchSecond?.Name : helpersToggle ? "Helpers on" : null, ["first"] = helpersToggle ? "Helpers off" : first.Scenes.Any(s => s.Helpers != null) ? "Your settings, helpers off" : null,
            ["apply"] = benchRecs.Any(c => c.Changes)
        });
    }

    // The frame times of one place, reduced to what the graph will draw: about 120 points, rounded to 0.01 ms.
    private static JsonArray Graph(IReadOnlyList<double> ft)
    {
        // No frames gives an empty graph.
        var j = new JsonArray(); if (ft.Count == 0) return j;
        // The step is count/120 but at least 1. 3000 frames step by 25 for 120 points; 300 frames
        // step by 2.5, truncated to indices 0, 2, 5, 7 and so on; 50 frames are all kept.
        var step = Math.Max(1, ft.Count / 120.0);
        for (double i = 0; i < ft.Count; i += step) j.Add(Math.Round(ft[(int)i], 2));
        return j;
    }

    private void ApplyBench()
    {
        var g = GameDir;
        // Without a game or recommendations, the request just opens the settings page.
        if (g == null || benchRecs == null) { Go("settings"); return; }
        // Writing while the game runs is refused.
        if (new Game(ctx).IsRunning(g)) { Toast("Close the game first: it keeps its own settings while it runs.", "error"); return; }
        new Benchmark(ctx).Apply(g, benchRecs);
        // Only the changes that differ from the current values are logged.
        Log.Write("benchmark: applied " + string.Join(", ", benchRecs.Where(c => c.Changes).Select(c => c.Key + "=" + c.To)));
        // Marks the last-run text as applied, starting from "Last run" if no run text exists.
        benchLast = (benchLast ?? "Last run") + " · applied";
        RefreshSettingsState();
        Go("settings");
        Toast("<b>&#9670;</b> Applied · the game uses them the next time you play", "success");
    }

    private void RefreshSettingsState()
    {
        // A fresh object with every settings part is sent, so the page replaces its whole settings
        // view.
        var state = new JsonObject();
        AddSettingsState(state);
        SendState(state);
    }

    // What a setting reads as. The resolution's label depends on the DLSS value before or after the change.
    private static string BenchLabel(string key, int v, IReadOnlyList<SettingChange> all, bool after = false)
    {
        // 0 reads "Off", 1 to 7 read as v+1 threads (3 gives "Auto, 4 threads"), and any other
        // value reads "Automatic".
        if (key == "replay_helper_threads") return v == 0 ? "Off" : v is < 1 or > 7 ? "Automatic"
            : $"Auto, {v + 1} threads";
        var row = GameOptionsSchema.ByKey(key);
        // Keys without a schema row use a part's label, or else the bare number.
        if (row is null) return GameOptionsSchema.Part(key)?.Label(v) ?? v.ToString();
        if (key == "resolution")
        {
            // The DLSS value comes from the DLSS change in the same list, its new or old value
            // depending on "after"; with no DLSS change it is 0.
            var dlss = all.FirstOrDefault(r => r.Key == "dlss") is { } r2 ? (after ? r2.To : r2.From) : 0;
            return row.Label(v, new OneValue("dlss", dlss));
        }
        return row.Label(v);
    }

    /// <summary>A stopwatch's reading: minutes and seconds.</summary>
    private static string Clock(TimeSpan elapsed) => $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";

    /// <summary>
    /// True only for the caller that flipped the flag from 0 to 1.
    /// </summary>
    private bool TakeWork() => Interlocked.CompareExchange(ref workBusy, 1, 0) == 0;
    private void FreeWork() => Interlocked.Exchange(ref workBusy, 0);

    // The settings page's state: its rows, the benchmark, the game options and the texture pack.
    private void AddSettingsState(JsonObject state) { state["settings"] = SettingsRows(); state["bench"] = BenchState(); state["gameopts"] = GameOptsState(); state["texpack"] = PackState(); }

    // Building the game, and everything that happens with the result.
    private void RegisterCore()
    {
        OnAsync("build", _ => BuildFirst());
        On("stop", _ => StopWork());
        // Runs whatever retry action is stored; with none it completes at once.
        OnAsync("retry", _ => retry is not null ? retry() : Task.CompletedTask);
        On("workback", _ => { StopWork(); Go(workKind == "update" ? "home" : "reveal"); }); // first build: back to the folder choice; update: back to the game
        On("play", _ => Play());
        On("playold", _ => Play());
        On("showgame", _ => ShowGame());
        // The update uses the folder given in the startup arguments.
        OnAsync("update", _ => UpdateNow(start.Args.UpdateFolder));
        // Drops the chosen source and reloads the media from the current game folder.
        On("forget", _ => { source = null; UseMedia(GameDir); });
        On("choose", m =>
        {
            switch ((string?)m["id"])
            {
                case "lang":
                {
                    // The current language is the saved one, or the default when none is saved.
                    var cur = ctx.Settings.Language ?? Languages.Default(null).Code;
                    // Each entry gives code, native name, the English name only when it differs,
                    // and whether it is the current language.
                    Choice("Game language", "The language the game's text and voices are in.", "lang",
                        Languages.All.Select(l => (l.Code, l.NativeName, l.NativeName != l.EnglishName ? l.EnglishName : (string?)null, l.Code == cur)),
                        "Choose", null);
                    break;
                }
                // The game always goes into a folder named "Sellanix Online"; if the picked folder
                // already has that name, in any case, it is used as is rather than nested.
                case "folder": PickThen(true, "Where should the game go?", p => { outFolder = Path.GetFileName(Path.TrimEndingDirectorySeparator(p)).Equals("Sellanix Online", StringComparison.OrdinalIgnoreCase) ? p : Path.Combine(p, "Sellanix Online"); SendReveal(); }, "All files", "*.*"); break;
                case "dlss":
                    var dlss = new Dlss(ctx);
                    // Choosing DLSS when it is already on turns it off; otherwise the licence is
                    // shown and must be accepted.
                    if (dlss.Chosen) { dlss.TurnOff(); SendReveal(); }
                    else Ask("NVIDIA DLSS", "<p>" + H(dlss.LicenseText).Replace("\n\n", "</p><p>").Replace("\n", "<br>") + "</p>", "dlssanswer",
                        new[] { ("no", "Leave it out", false), ("yes", "I accept", true) }, AskKey(ref dlssKey));
                    break;
            }
        });
        // An unknown language id is ignored.
        On("lang", m => { var l = Languages.Find((string?)m["id"]); if (l is not null) { ctx.Settings.Language = l.Code; SendReveal(); } });
        // Accepts only on "yes" with a key check that passes; the view is refreshed either way.
        On("dlssanswer", m => { if ((string?)m["id"] == "yes" && Answered(ref dlssKey, m)) new Dlss(ctx).Accept(); SendReveal(); });
        On("screen", _ => { });
        On("open", m => OpenThing((string?)m["arg"] ?? ""));
        // Copies a report built from the last result, the runner's details (empty when there is no
        // runner), the installed tool version and the last failure text.
        On("report", _ => Copy(Report.ForBuild(ctx, lastResult, runner?.Details ?? "", new Tools(ctx).InstalledVersion, lastFailure)));
        // The page sends fractions from 0 to 1, which are stored as percentages; missing values
        // become 40, 70 and not muted.
        On("sound", m => { ctx.Settings.MusicVolume = (int)Math.Round(((double?)m["music"] ?? 0.4) * 100); ctx.Settings.SoundVolume = (int)Math.Round(((double?)m["sfx"] ?? 0.7) * 100); ctx.Settings.Muted = (bool?)m["muted"] ?? false; });
        // Created before the "color" handler, which uses it.
        colorChoice = new LauncherColorChoice(ctx.Settings);
        On("color", _ => colorChoice.Keep());
        // Everything is stopped before the window closes, and only on "yes".
        On("closeanswer", m => { if ((string?)m["id"] == "yes") { StopEverything(); host.Close(); } });
        // Any answer but "yes" closes without uninstalling; "yes" uninstalls and closes only if
        // the key check passes, and otherwise does nothing.
        On("uninstallanswer", m => { if ((string?)m["id"] != "yes") host.Close(); else if (Answered(ref uninstallKey, m)) { new Uninstaller(ctx).Run(); host.Close(); } });
        // Platform notifications are logged and then shown through the host.
        ctx.Platform.NotificationRequested += (_, n) => { Log.Write("notice: " + n.Title + " · " + n.Text); host.Attention(n.Title, n.Text); };
    }

}
