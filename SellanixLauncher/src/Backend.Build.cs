using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellanix.Launcher.Host;
using Sellanix.Logic;

namespace Sellanix.Launcher;

/// <summary>
/// Everything between the window and Sellanix.Logic.
/// </summary>
public sealed partial class Backend
{
    /// <summary>A colour arrived from the page. One that is taken settles it; one that is not a
    /// colour is logged once a session and otherwise left out quietly.</summary>
    void ColorArrived(JsonNode m)
    {
        if (colorChoice.Take(m) is not null) return;
        // Only the first refusal of the session passes this check. The exchange makes that hold
        // even when calls race.
        if (Interlocked.Exchange(ref colorRefused, 1) != 0) return;
        var bad = m["hex"]?.ToJsonString() ?? "(none)";
        // The logged value is cut to 40 characters, so odd input cannot flood the log.
        Log.Write($"color: not a #rrggbb, left out: {(bad.Length > 40 ? bad[..40] + "..." : bad)}");
    }

    void OnReady()
    {
        Send(new JsonObject { ["t"] = "hello", ["chrome"] = host.CustomChrome,
                              ["os"] = OperatingSystem.IsWindows() ? "windows" : "linux" });

        var s = ctx.Settings;
        var state = new JsonObject
        {
            ["sound"] = new JsonObject { ["music"] = s.MusicVolume / 100.0, ["sfx"] = s.SoundVolume / 100.0, ["muted"] = s.Muted },
            ["color"] = colorChoice.Current
        };

        AddSettingsState(state);
        SendState(state);
        // Startup is signalled only after the first state is sent.
        if (start.SignalUpWhenShown) Startup.SignalUp(ctx);
        // With the window up, a second start's call brings it to the front.
        start.Lock?.Listen(() => host.Raise(TimeSpan.Zero));

        if (start.Screen == StartScreen.Uninstall)
        {
            var p = new Uninstaller(ctx).Describe();
            Ask("Uninstall Sellanix?",
                $"<p><b>Removes</b> {H(string.Join(", ", p.Removes))}</p><p><b>Keeps</b> {H(string.Join(", ", p.Keeps))}</p>",
                "uninstallanswer", [("no", "Keep it", false), ("yes", "Uninstall", true)], AskKey(ref uninstallKey));
            return;
        }

        // --play names a folder whose game is played: it becomes the game folder when it holds one,
        // and a folder without one plays nothing, as --launch refuses it.
        bool play = start.Args.Play;
        if (start.Args.PlayFolder is { } named && Path.GetFullPath(named) is var full)
        {
            if (new Game(ctx).FindExe(full) is not null) ctx.Settings.GameFolder = full;
            else { play = false; Log.Write("start: --play " + full + " holds no game: nothing is played"); }
        }
        if (GameDir is { } g)
        {
            UseMedia(g);
            RefreshHome();
            var playing = new Game(ctx).IsRunning(g);
            Go(playing ? "playing" : "home");
            // A game already running opens on the playing screen, and it is watched from the
            // start; --play starts it otherwise.
            if (playing) WatchGame();
            else if (play) Play();
        }
        else
        {
            SendMedia();
            Go("welcome");
            // A folder handed over by a test run, so the welcome screen's intake can be exercised
            // without a drop.
            if (ctx.TestRoot is not null && ctx.Env("SELLANIX_TEST_INTAKE") is { Length: > 0 } intake)
                Intake(intake);
        }

        Guarded("check", CheckRelease);
    }

    // ---------------------------------------------------------------------------------
    // checking for a release

    /// <summary>
    /// Checks for a new release in the background, once at start. When one is there and a game
    /// is built, or an update folder was given, the update starts at once.
    /// </summary>
    async Task CheckRelease()
    {
        // This guard stops overlapping checks. checking is cleared in finally, so a failed check
        // does not block the next one.
        if (checking) return;
        checking = true;
        Exception? error = null;
        try
        {
            // The check gives up after 20 s. The timeout surfaces as an exception, and Decide then
            // turns it into a failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            release = await new Updater(ctx).CheckAsync(http, cts.Token);
        }
        catch (Exception e)
        {
            error = e;
        }
        finally { checking = false; }

        // Decide runs even after an error, so checkFailed always reflects the latest attempt.
        var decision = new Updater(ctx).Decide(start.Args, release, error, false);
        checkFailed = decision.Failure;
        Log.Write($"release check: {decision.Outcome}{(release is not null ? " " + release.Tag : "")}{(decision.Failure is not null ? " · " + decision.Failure.Title : "")}");

        RefreshHome();

        // An update starts only when a game is built and a release is known, and the start asked
        // for one: a merge start goes straight on, and an update folder given at start forces it.
        if (release is not null && GameDir is not null
            && (decision.Outcome == CheckOutcome.Merge || start.Args.UpdateFolder is not null))
        {
            await UpdateNow(start.Args.UpdateFolder);
        }
    }

    void RequestClose()
    {
        if (runner?.Running == true || workCts is not null)
            Ask(workKind == "update" ? "Close Sellanix and stop the update?" : "Close Sellanix and stop the build?",
                "<p>What is done so far is kept: next time it carries on from where it stopped.</p>",
                "closeanswer", [("no", "Keep going", true), ("yes", "Stop and close", false)], null);
        else if (randoCts is not null || randoToolBusy)
            Ask(randoCts is not null ? "Close Sellanix and stop the seed?" : "Close Sellanix and stop the randomizer's download?",
                randoCts is not null ? "<p>The seed being made is not kept. Make it again any time.</p>"
                                     : "<p>It goes on from where it stopped next time.</p>",
                "closeanswer", [("no", "Keep going", true), ("yes", "Stop and close", false)], null);
        else host.Close();
    }

    void StopEverything()
    {
        try { workCts?.Cancel(); } catch { }
        try { runner?.Stop(); } catch { }
        try { randoCts?.Cancel(); } catch { }
    }

    // ---------------------------------------------------------------------------------
    // game intake: the welcome drop, the reveal, the estimate

    /// <summary>
    /// A game arrived on the welcome screen, by drop or picker. It is checked, and the answer is
    /// the reveal, or what is wrong with it (the welcome screen stays, and the next drop works).
    /// </summary>
    async Task Intake(string path)
    {
        Send(new JsonObject { ["t"] = "check", ["st"] = "checking", ["name"] = Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) });
        var t0 = DateTime.UtcNow;
        string? bad = null;
        GameSource? s = null;
        await Task.Run(async () =>
        {
            try
            {
                s = GameIntake.Normalize(path, source);
                // A path that cannot be made into a game source is refused by its own folder name,
                // whether it came from a file or a folder.
                if (s is null) { bad = Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) + " is not your game. Drop your .nup, or the folder with romfs and exefs in it."; return; }
                if (s.Kind == SourceKind.Folders && s.Missing is { } missing)
                {
                    // The partial folder is kept as the source, so a second drop of the missing
                    // half can complete it.
                    source = s;
                    bad = $"That folder has no {missing}. Drop the folder that holds both romfs and exefs, or drop the {missing} folder too.";
                    return;
                }

                var q = GameIntake.Quick(s);
                if (!q.Ok) { bad = q.Text; return; }

                // The full check runs only when the quick one was not final and the tools are
                // present. A result of missing tools is not treated as bad.
                if (!q.Final && new Tools(ctx).Find() is not null)
                {
                    var r = await new GameIntake(ctx).CheckAsync(s, CancellationToken.None);
                    if (!r.Ok && !r.ToolsMissing) { bad = r.Text; return; }
                }

                // Missing art is only logged, never refused.
                if (!UseMedia(s.Kind == SourceKind.Nup ? s.Nup! : s.Romfs!))
                    Log.Write($"intake: no art from {path} (the build can still go ahead)");
            }
            catch (Exception e) { bad = e.Message; Log.Write("intake: " + e); }
        });

        // A check that lands at once would only flicker, so it is shown for at least 700 ms.
        var dwell = TimeSpan.FromMilliseconds(700) - (DateTime.UtcNow - t0);
        if (dwell > TimeSpan.Zero) await Task.Delay(dwell);

        if (bad is not null)
        {
            Send(new JsonObject { ["t"] = "check", ["st"] = "bad", ["msg"] = bad });
            return;
        }

        source = s;
        // The folder chosen earlier is kept. Otherwise it falls back to the settings, then to the
        // default.
        outFolder ??= ctx.Settings.GameFolder ?? ctx.DefaultGameFolder;
        Send(new JsonObject { ["t"] = "check", ["st"] = "idle" });
        SendReveal();
        Sfx("success");
        Go("reveal");
    }

    /// <summary>The game found: its name and size, the language, where it goes, whether DLSS is
    /// included, and what the build will take on this machine. Sent as a patch over the state.</summary>
    void SendReveal()
    {
        if (source is null) return;
        var lang = Languages.Find(ctx.Settings.Language) ?? Languages.Default();
        var estimate = Estimate(false);
        var space = new GameIntake(ctx).Space(outFolder);
        var rows = new JsonArray
        {
            new JsonObject { ["label"] = "Language", ["value"] = lang.NativeName, ["act"] = "lang" },
            new JsonObject
            {
                ["label"] = "Where it goes", ["value"] = outFolder,
                ["act"] = "folder", ["bad"] = space.TooLittle,
                ["small"] = space.Free is { } free
                    ? $"{space.NeedWhileBuilding >> 30} GB while building · {free >> 30} GB free on {space.Disk}" + (space.TooLittle ? " · not enough" : "")
                    : $"{space.NeedWhileBuilding >> 30} GB while building, about {space.NeedAfter >> 30} GB after"
            }
        };
        var dlss = new Dlss(ctx);
        if (dlss.Available)
            rows.Add(new JsonObject { ["label"] = "NVIDIA DLSS", ["value"] = dlss.Chosen ? "Included" : "Not included",
                                      ["act"] = "dlss", ["actLabel"] = dlss.Chosen ? "Leave out" : "Include" });

        // Only a .nup has one file to measure. A folder source shows its parts instead.
        var size = source.Kind == SourceKind.Nup ? $"{new FileInfo(source.Nup!).Length / 1e9:0.0} GB" : "romfs and exefs";
        SendState(new JsonObject
        {
            ["reveal"] = new JsonObject
            {
                ["found"] = $"<b>&#9670; Your game is ready to build</b> <em>· {H(source.DisplayName)} · {H(size)}</em>",
                ["rows"] = rows,
                ["canBuild"] = !space.TooLittle,
                ["under"] = estimate.Text + " on this PC, the tools included · you can keep using it meanwhile"
            }
        });
    }

    /// <summary>What the build will take on this machine, from the builds it kept, its processors
    /// and its graphics card.</summary>
    BuildEstimate Estimate(bool update) => BuildEstimator.Estimate(
        BuildHistory.Load(ctx.WorkFolder), update, Environment.ProcessorCount, Gpus.Main()?.Vendor, true);

    // ---------------------------------------------------------------------------------
    // building

    /// <summary>
    /// Builds the game found: the tools first if they are not there, then the build itself.
    /// Only one piece of work runs at a time.
    /// </summary>
    async Task BuildFirst()
    {
        if (source is null) { Go("welcome"); return; }
        // When other work already holds the slot, the work screen is shown instead of starting a
        // second job.
        if (!TakeWork()) { Go("work"); return; }
        try { await BuildFirstOne(); }
        finally { FreeWork(); }
    }

    async Task BuildFirstOne()
    {
        var space = new GameIntake(ctx).Space(outFolder);
        // The room is checked again here, because the disk may have filled since the reveal.
        if (space.TooLittle)
        {
            Toast($"Not enough room on {H(space.Disk)}: the build needs {space.NeedWhileBuilding >> 30:0} GB free.", "error");
            return;
        }

        retry = BuildFirst;
        workKind = "build";
        // workCts is set together with the local source, so StopWork and RequestClose can cancel
        // this run. The finally below clears it before the using disposes the source.
        using var cts = workCts = new CancellationTokenSource();
        try
        {
            // On Windows the launcher is installed first, if it is not yet.
            if (ctx.IsWindows && ctx.InstalledDir is null)
            {
                var ip = new Installer(ctx);
                ip.Run(ip.DefaultDir, true, true);
            }
            await EnsureTools(cts.Token);

            var lang = (Languages.Find(ctx.Settings.Language) ?? Languages.Default()).Code;
            var request = BuildRequest.New(source, outFolder!, lang);
            await RunBuild(request, cts.Token);
        }
        catch (OperationCanceledException) { WorkStopped(); }
        catch (Exception e) { WorkFailed("The build stopped", Failure.Of(e, false).Note, e); }
        finally { workCts = null; }
    }

    public void StartRebuild()
    {
        var g = GameDir;
        if (g is null) { Go("welcome"); return; }
        if (!TakeWork()) { Go("work"); return; }
        Guarded("rebuild", async () =>
        {
            host.Drop(false);
            // The check gets its own source, so Stop also works while the game is being validated.
            // It is cleared and disposed before the build's source replaces it.
            var vcts = new CancellationTokenSource();
            workCts = vcts;
            Go("work");
            try
            {
                var v = await new GameIntake(ctx).ValidateAsync(g, vcts.Token);
                if (!v.Ok) { Toast(v.Text, "error"); Go("home"); return; }
            }
            catch (OperationCanceledException) { Go("home"); return; }
            catch (Exception e) { Toast("Could not check the game: " + e.Message, "error"); Go("home"); return; }
            finally { workCts = null; vcts.Dispose(); }

            // The validation has to pass before this point: a failed or stopped check goes back
            // home and never starts a build.
            host.Raise(TimeSpan.FromMilliseconds(500));
            source = GameSource.Folder(g);
            retry = BuildFirst;
            workKind = "build";
            // Unlike the first build, this source is never disposed. Only the field is cleared.
            var cts = workCts = new CancellationTokenSource();
            try
            {
                await EnsureTools(cts.Token);
                var lang = (Languages.Find(ctx.Settings.Language) ?? Languages.Default()).Code;
                // replaceExisting builds over the game already in place, into the same folder it
                // was checked from.
                await RunBuild(BuildRequest.New(source, g, lang, replaceExisting: true), cts.Token);
            }
            catch (OperationCanceledException) { WorkStopped(); }
            catch (Exception e) { WorkFailed("The build stopped", Failure.Of(e, false).Note, e); }
            finally { workCts = null; }
        }).ContinueWith(_ => { FreeWork(); host.Drop(true); });
    }

    // ---------------------------------------------------------------------------------
    // tools

    /// <summary>
    /// Gets the tool set the build stages with, downloading it if it is not there or is out of
    /// date, and shows the download as its own step on the work screen. Offline with a set
    /// already there, the build goes ahead with that.
    /// </summary>
    async Task EnsureTools(CancellationToken token)
    {
        var ti = new ToolsInstaller(ctx);

        if (release is null)
        {
            try { release = await new Updater(ctx).CheckAsync(http, token); }
            catch (Exception) when (new Tools(ctx).Find() is not null)
            {
                // Offline and the local store has a set: build with what is there.
                return;
            }
        }

        // The download is skipped when no release is known, or when the tools are current and
        // present. A present but outdated set, or a missing one, is fetched.
        if (release is null || (!ti.Needed(release) && new Tools(ctx).Find() is not null)) return;

        // A local copy of the release is taken so the Push closure and the download keep the
        // release seen here.
        var offered = release;
        // Prefers the whole-set size; when it is zero, falls back to code plus base. The shift by
        // 20 turns bytes into whole MB, e.g. 1,610,612,736 bytes gives 1536.
        var sizeMb = (offered.ToolsSize > 0 ? offered.ToolsSize : offered.ToolsCodeSize + offered.ToolsBaseSize) >> 20;
        var eyebrow = workKind == "update" ? $"Updating to {offered.Tag}" : "Building your game";
        var lastPush = DateTime.MinValue;

        void Push(ToolsStep step, double frac)
        {
            // An unpack reports per file; the screen does not need each one.
            var now = DateTime.UtcNow;
            // Every step but Verifying is pushed at once, so a change of step or a download tick
            // is never dropped. Verifying reports are thinned to at most one every 250 ms.
            var force = step != ToolsStep.Verifying;
            if (!force && now - lastPush < TimeSpan.FromMilliseconds(250)) return;
            lastPush = now;

            WorkScreen(eyebrow, "Getting Sellanix's tools", frac, Steps((step, frac, sizeMb), null), "", true);
        }

        ti.Progress += p => Push(p.Step, p.Fraction);
        Push(ToolsStep.Downloading, 0);
        Go("work");

        await ti.UpdateAsync(http, offered, token);
        Sfx("success");
    }

    // ---------------------------------------------------------------------------------
    // running it, and the progress it earns

    /// <summary>How far the build is: the stages done and the share of the current one, each
    /// weighed by its estimated time; whole once the build is done.</summary>
    static double Fraction(BuildEstimate e, BuildTracker t)
    {
        if (t.DoneFolder is not null) return 1;

        double total = 0, elapsed = 0;
        var ids = BuildStages.All.Select(s => s.Id).ToList();
        // A stage that is not in the list, or no stage yet, gives -1, so nothing counts as elapsed
        // and every stage counts only toward the total.
        var si = t.Stage is null ? -1 : ids.IndexOf(t.Stage);
        for (var i = 0; i < ids.Count; i++)
        {
            // Each stage is weighed by the middle of its estimate. Stages the estimate lacks weigh
            // 0, so they neither slow nor speed the bar.
            var s = e.Of(ids[i])?.Mid.TotalSeconds ?? 0;
            total += s;
            if (i < si) elapsed += s;
            else if (i == si) elapsed += s * Math.Clamp(t.StageProgress, 0, 1);
        }
        // For example, stages of 60, 120 and 20 s with the second half done give (60 + 60) / 200 =
        // 0.6. With no estimate at all the total is 0 and the bar stays empty instead of dividing
        // by zero.
        return total > 0 ? Math.Clamp(elapsed / total, 0, 1) : 0;
    }

    /// <summary>The rows of the work screen: the tools' download when there is one, then each
    /// build stage with what is done, what runs now and what is still to come.</summary>
    JsonArray Steps(
        (ToolsStep Step, double Frac, long SizeMb)? tools, (BuildEstimate Estimate, BuildTracker Tracker)? build)
    {
        var arr = new JsonArray();
        if (tools is { } tl)
            arr.Add(new JsonObject { ["name"] = "Downloading Sellanix's tools", ["st"] = "n",
                ["right"] = tl.Step == ToolsStep.Unpacking ? "unpacking" : tl.SizeMb > 0 ? $"{(long)(tl.Frac * tl.SizeMb)} of {tl.SizeMb} MB" : "now" });

        // Once the build is done, every stage shows as done.
        var ids = BuildStages.All;
        // FindIndex gives -1 for a stage not in the list, so every row then shows as still to come
        // unless the build is done.
        var cur = build?.Tracker.Stage is { } stage ? ids.ToList().FindIndex(s => s.Id == stage) : -1;
        var est = build?.Estimate ?? Estimate(false);
        var gpu = Gpus.Main();
        for (var k = 0; k < ids.Count; k++)
        {
            var row = ids[k];
            // The finish stage gets no row of its own.
            if (row.Id == "finish") continue;
            var p = est.Of(row.Id);
            // With no build every row shows its estimated range. Once the build is done, every row
            // counts as done, whatever the current stage. A done stage with no recorded time reads
            // "done".
            var (cls, right) = build is null ? ("", p is not null ? BuildClock.About(p.Low, p.High) : "")
                : k < cur || build.Value.Tracker.DoneFolder is not null ? ("d", build.Value.Tracker.StageSeconds.TryGetValue(row.Id, out var s) ? BuildClock.Span(TimeSpan.FromSeconds(s)) : "done")
                : k == cur ? ("n", build.Value.Tracker.Plan is { } plan && row.Id == "compile" ? $"{build.Value.Tracker.FilesBuilt} of {plan.Changed} files"
                                   : build.Value.Tracker.StageProgress > 0 ? $"{(int)(build.Value.Tracker.StageProgress * 100)} %" : "now")
                : ("", p is not null ? BuildClock.About(p.Low, p.High) : "");
            // The graphics card's name is added only to a shaders row still to come that already
            // has an estimate.
            if (row.Id == "shaders" && cls == "" && gpu is not null && right.Length > 0) right = right + " on " + gpu.Name;
            arr.Add(new JsonObject { ["name"] = row.Text, ["st"] = cls, ["right"] = right });
        }
        return arr;
    }

    void WorkScreen(string eyebrow, string title, double frac, JsonArray steps, string note, bool canStop = true,
                    (string Name, string State)[]? path = null)
    {
        var p = new JsonArray();
        foreach (var (name, st) in path ?? [])
            p.Add(new JsonObject { ["name"] = name, ["st"] = st });

        Send(new JsonObject
        {
            ["t"] = "work",
            ["kind"] = workKind,
            ["eb"] = eyebrow,
            ["title"] = title,
            ["lead"] = "",
            ["frac"] = Math.Clamp(frac, 0, 1),
            ["steps"] = steps,
            ["note"] = note,
            ["canStop"] = canStop,
            ["error"] = null,
            ["path"] = p,
            ["stopTitle"] = workKind == "update" ? "Stop the update?" : "Stop the build?",
            ["stopText"] = "What is done so far is kept, so it carries on from here next time."
        });
    }

    void WorkFailed(string title, string text, Exception? e = null)
    {
        if (e is not null) Log.Write("work failed: " + e);

        // The exception's type and message are kept only in lastFailure and the logs, not in the
        // text shown on the page.
        lastFailure = title + ": " + text + (e is not null ? $" ({e.GetType().Name}: {e.Message})" : "");
        lastResult = null;

        try { ctx.Log.Write("work failed: " + lastFailure); } catch (Exception) { }
        // Pending tool output is pushed first, so the log view ends with the lines that led to the
        // failure.
        FlushLog();

        Send(new JsonObject
        {
            ["t"] = "work",
            ["eb"] = workKind == "update" ? "Updating" : "Building your game",
            ["title"] = title,
            ["lead"] = text,
            ["error"] = new JsonObject { ["msg"] = text },
            ["retry"] = "Try again",
            ["canStop"] = false,
            ["path"] = new JsonArray()
        });
        Go("work");
    }

    void WorkStopped()
    {
        FlushLog();
        Toast(workKind == "update" ? "Update stopped · it carries on from here next time" : "Build stopped · it carries on from here next time");
        // A stopped first build goes back to the reveal so it can be started again. Otherwise it
        // goes home.
        Go(workKind == "update" || GameDir is not null ? "home" : "reveal");
    }

    void StopWork()
    {
        try { workCts?.Cancel(); } catch { }
        try { runner?.Stop(); } catch { }
    }

    // ---------------------------------------------------------------------------------
    // the technical log

    void StartLog()
    {
        lock (logOut) logOut.Clear();
        logTimer?.Dispose();
        // Fires every 300 ms. The previous timer is disposed first, so two timers never flush
        // together.
        logTimer = new System.Threading.Timer(_ => FlushLog(), null, 300, 300);
    }

    /// <summary>Pushes the lines the tools printed since the last push to the log view.</summary>
    void FlushLog()
    {
        string text;
        // The buffer is swapped out under the lock and sent outside it, so writers are not held up
        // by Send.
        lock (logOut)
        {
            if (logOut.Length == 0) return;
            text = logOut.ToString();
            logOut.Clear();
        }

        var lines = new JsonArray();
        // Empty lines are dropped, and a trailing \r from Windows line ends is trimmed.
        foreach (var line in text.Split('\n'))
            if (line.Length > 0) lines.Add(line.TrimEnd('\r'));

        Send(new JsonObject { ["t"] = "log", ["lines"] = lines });
    }

    async Task UpdateNow(string? folder)
    {
        if (!TakeWork()) { Go("work"); return; }
        try { await UpdateNowOne(folder); }
        finally { FreeWork(); }
    }
}
