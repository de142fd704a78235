/*
 * Runs the randomizer page and the saves page, along with small helpers that open files, folders
 * and links and build rows for the settings page. The randomizer options live in randoValues,
 * which is guarded by randoGate. The user's choices live in randoChoices and are kept by
 * RandoKeep, and almost every action ends by sending the page again with SendRando. A seed is made
 * in three steps: a check behind randoCheckGate, then a make guarded by the randoMaking flag, with
 * progress reported through randoLine and randoCts. Moving saves is a chain that runs SavesFlow,
 * then a choice, then SavesChosen or SavesFolderPicked, then SavesAsk, then SavesConfirm, with the
 * chosen set waiting in savesPending under a one-off key.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellanix.Logic;

namespace Sellanix.Launcher;

public sealed partial class Backend
{
    /// <summary>
    /// Nothing changes when there is no schema, the id is null, or no preset has this id. Otherwise
    /// the preset's values replace the options, a check is scheduled, and the toast names any
    /// settings the schema cannot give.
    /// </summary>
    private void RandoPreset(string? id)
    {
        var sc = randoSchema;
        if (sc is null || id is null || sc.Presets.All(p => p.Id != id))
        {
            return;
        }
        // The swap happens under randoGate because RandoMakeOne clones randoValues under the same
        // lock.
        lock (randoGate)
        {
            randoValues = sc.WithPreset(id);
        }
        RandoKeep();
        RandoCheckSoon();
        // First cannot fail here, because the guard above already found a preset with this id in
        // the same schema object sc.
        var preset = sc.Presets.First(x => x.Id == id);
        var gap = sc.Gaps(preset.Settings);
        // Each gap is shown as "label is default (value needs a newer OOTRR)".
        Toast("Settings: <b>" + H(preset.Name) + "</b>" + (gap.Count == 0 ? "" : " · " + H(string.Join("; ", gap.Select(g => g.Label + " is " + g.Default + " (" + g.Value + " needs a newer OOTRR)")))));
        SendRando(false);
    }

    /// <summary>
    /// Replaces one cosmetic field in a copy made with `with`. A null value turns music, sfx or
    /// colors off, and title is on only for exactly "on". An unknown key keeps the record, which
    /// still passes through Clean.
    /// </summary>
    private void RandoCos(string? key, string? value)
    {
        var c = randoChoices.Cosmetics;
        randoChoices.Cosmetics = (key switch
        {
            "music" => c with { Music = value ?? "off" },
            "sfx" => c with { Sfx = value ?? "off" },
            "colors" => c with { Colors = value ?? "off" },
            "title" => c with { Title = value == "on" },
            _ => c,
        }).Clean();
        RandoKeep();
        SendRando(false);
    }

    // A settings string is read into the options; what OOTRR says about it is shown, not guessed at.
    private async Task RandoDecode(string? text)
    {
        // The schema is read once into sc, so the whole decode, including the await, works with
        // one schema.
        var sc = randoSchema;
        if (sc is null)
        {
            Toast("Get the randomizer first.", "error");
            return;
        }
        try
        {
            // The decoded values replace the options whole, under the same lock that RandoPreset
            // uses. Only OotrrException is caught here.
            var (values, fixedOnes) = await Rando.DecodeAsync(sc, text!, CancellationToken.None);
            lock (randoGate)
            {
                randoValues = values;
            }
            RandoKeep();
            RandoCheckSoon();
            // At most three corrected settings are named. For example, with five, three are shown
            // and then "and 2 more". All of them go to the log below. The toast is marked success
            // only when nothing was corrected.
            Toast(fixedOnes.Count == 0 ? "Settings taken from the string" : "Settings taken from the string · " + H(string.Join("; ", fixedOnes.Take(3))) + (fixedOnes.Count > 3 ? " · and " + (fixedOnes.Count - 3) + " more (the launcher's log has them)" : ""), fixedOnes.Count == 0 ? "success" : null);
            foreach (var f in fixedOnes)
            {
                Log.Write("randomizer: settings string: " + f);
            }
        }
        catch (OotrrException e)
        {
            Toast(H(e.Message), "error");
        }
        // This runs whether decoding worked or not, so the page shows the values now held.
        SendRando(false);
    }

    /// <summary>
    /// Needs a schema, a game folder and no build in progress. randoMaking is a 0/1 flag set with
    /// CompareExchange, so a second call while a make runs returns with no message. The finally
    /// clears the flag even if RandoMakeOne throws.
    /// </summary>
    private async Task RandoMake()
    {
        var sc = randoSchema;
        if (sc is null)
        {
            Toast("Get the randomizer first.", "error");
            return;
        }
        var game = GameDir;
        if (game is null)
        {
            Toast("Build the game first: seeds go into its mods folder.", "error");
            return;
        }
        if (RefusedWhileBuilding())
        {
            SendRando(false);
            return;
        }
        if (Interlocked.CompareExchange(ref randoMaking, 1, 0) != 0)
        {
            return;
        }
        try
        {
            await RandoMakeOne(sc, game);
        }
        finally
        {
            Interlocked.Exchange(ref randoMaking, 0);
        }
    }

    private async Task RandoMakeOne(RandoSchema s, string game)
    {
        // A seed number the user left blank is picked here.
        if (randoChoices.Seed.Length == 0)
        {
            randoChoices.Seed = Randomizer.RandomSeed();
        }
        JsonObject values;
        lock (randoGate)
        {
            // A deep copy is taken under the lock, so the check and the make below use one fixed
            // set of options even if a preset or decode replaces randoValues meanwhile.
            values = (JsonObject)randoValues.DeepClone();
        }
        // The check waits its turn on randoCheckGate and releases it in finally. An OOTRR, I/O or
        // access error while checking is logged and counts as no problem, so the make still goes
        // ahead.
        await randoCheckGate.WaitAsync();
        string? check;
        try
        {
            check = await Rando.CheckAsync(s, values, CancellationToken.None);
        }
        catch (Exception e) when (e is OotrrException or IOException or UnauthorizedAccessException)
        {
            check = null;
            Log.Write("randomizer: check before make: " + e.Message);
        }
        finally
        {
            randoCheckGate.Release();
        }
        // A non-null result is the problem text. It is kept in randoProblem for the page, and
        // nothing is made.
        if (check is not null)
        {
            randoProblem = check;
            Toast("OOTRR cannot make these settings yet: " + H(check), "error");
            SendRando(false);
            return;
        }
        // The preset name passed to MakeAsync is that of the preset these values match. When
        // PresetOf gives null, Preset("") is asked instead, and a null answer there gives
        // "Custom".
        var pid = s.PresetOf(values);
        var madePreset = s.Preset(pid ?? "")?.Name ?? "Custom";
        // The seed number is captured so that, after the make, the code can tell whether the user
        // typed another one meanwhile.
        var seedId = randoChoices.Seed;
        // A non-null randoCts marks a make in progress, and RandoSeedDo refuses a remove while it
        // is set. The inner finally clears it, then the outer finally disposes the source.
        var cts = randoCts = new CancellationTokenSource();
        try
        {
            randoLine = "Starting";
            SendRando(false);
            // Each progress line is stored, but the page is sent one at most every 300 ms. `at`
            // starts at MinValue, so the first line goes out at once. For example, lines at 0, 100
            // and 350 ms are sent at 0 and 350, while the 100 ms line is only stored.
            var at = DateTime.MinValue;
            try
            {
                var done = await Rando.MakeAsync(game, s, values, seedId, randoChoices.Cosmetics, l =>
                {
                    randoLine = l;
                    if ((DateTime.UtcNow - at).TotalMilliseconds >= 300)
                    {
                        at = DateTime.UtcNow;
                        SendRando(false);
                    }
                }, cts.Token, madePreset);

                // Other seeds that are on and change some of the same files are named.
                var same = done.Shared.Where(x => x.Wins).ToList();
                var shown = "<b>&#9670;</b> Seed <b>" + H(done.Seed.Seed) + "</b> is on · start a <b>new game</b> in an empty file";
                if (same.Count > 0)
                {
                    // One seed reads "A changes some of the same files and wins them"; two read
                    // "A, B change … and win them".
                    shown += " · " + H(string.Join(", ", same.Select(x => x.Name))) + " " + (same.Count == 1 ? "changes" : "change") + " some of the same files and " + (same.Count == 1 ? "wins" : "win") + " them (Mods page)";
                }
                Toast(shown, "success");
                Sfx("success");
                // A new seed number for next time, unless the user has typed another meanwhile.
                if (randoChoices.Seed == seedId)
                {
                    randoChoices.Seed = Randomizer.RandomSeed();
                }
                RandoKeep();
                // The page is given the new seed's mod path relative to the mods folder. This is
                // the same id that RandoFind looks seeds up by.
                SendState(new JsonObject { ["randoMade"] = done.Seed.Mod.Rel });
            }
            catch (OperationCanceledException)
            {
                // A cancel through randoCts shows no error, and this return still runs both
                // finally blocks.
                Toast("Stopped · no seed was made");
                return;
            }
            catch (Exception e) when (e is OotrrException or ModsException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The full exception goes to the log, but only its message is shown.
                Log.Write("randomizer: make: " + e);
                Toast(H(e.Message), "error");
                return;
            }
            finally
            {
                // This runs on success, cancel and error alike. It clears the progress state and
                // refreshes both the randomizer page and home.
                randoCts = null;
                randoLine = "";
                SendRando(false);
                RefreshHome();
            }
        }
        finally
        {
            cts.Dispose();
        }
    }

    // The seed that is on in the player's game now; a problem reading the mods folder is logged and reads as none.
    private string? RandoSeedOn(string game)
    {
        try
        {
            // The first seed whose mod is on is taken. Any exception is caught here, not only I/O
            // ones.
            return Rando.Seeds(game).FirstOrDefault(s => s.Mod.On)?.Seed;
        }
        catch (Exception e)
        {
            Log.Write("randomizer: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Looks a seed up by its mod's relative path. It gives null for a null id or when there is no
    /// game folder.
    /// </summary>
    private RandoSeed? RandoFind(string? id)
    {
        var game = GameDir;
        return id is null || game is null ? null : Rando.Seeds(game).FirstOrDefault(x => x.Mod.Rel == id);
    }

    /// <summary>
    /// Only "use" and "remove" change the mods folder, so only they are refused during a build and
    /// refresh home afterwards. The seed is looked up again by id, because the page may still list
    /// one that is gone. An unknown action only sends the page again.
    /// </summary>
    private void RandoSeedDo(string? id, string? what)
    {
        var game = GameDir;
        if (game is null)
        {
            return;
        }
        if (what is "use" or "remove" && RefusedWhileBuilding())
        {
            SendRando(false);
            return;
        }
        var seed = RandoFind(id);
        if (seed is null)
        {
            Toast("That seed is no longer in the mods folder.", "error");
            SendRando(false);
            return;
        }
        try
        {
            switch (what)
            {
                case "use":
                    Rando.Use(game, seed);
                    Toast("Seed <b>" + H(seed.Seed) + "</b> is on · its saves are the ones you make with it on", "success");
                    break;
                case "remove":
                    // A remove waits while a seed is being made. This return also skips sending
                    // the page at the end.
                    if (randoCts is not null)
                    {
                        Toast("Wait for the seed being made.", "error");
                        return;
                    }
                    Rando.Remove(game, seed);
                    // The message builds the folder name with this OS's separator, so it reads
                    // mods\.removed on Windows.
                    Toast("Seed <b>" + H(seed.Seed) + "</b> is removed. Its folder is kept in mods" + Path.DirectorySeparatorChar + ".removed.", "success");
                    break;
                case "copy":
                    // An empty settings string is refused before anything reaches the clipboard.
                    if (seed.Settings.Length == 0)
                    {
                        Toast("This seed has no settings string.", "error");
                        return;
                    }
                    Copy(seed.Settings);
                    break;
                case "folder":
                    OpenPlace(seed.Mod.Path);
                    break;
                case "spoiler":
                    RandoOpenFile(seed.Spoiler);
                    break;
            }
        }
        catch (Exception e) when (e is ModsException or IOException or InvalidOperationException)
        {
            Toast(H(e.Message), "error");
        }
        SendRando(false);
        if (what is "use" or "remove")
        {
            RefreshHome();
        }
    }

    /// <summary>
    /// Turns every seed off. It is refused with no game folder or during a build, and the page is
    /// sent again either way.
    /// </summary>
    private void RandoAllOff()
    {
        var game = GameDir;
        if (game is null || RefusedWhileBuilding())
        {
            SendRando(false);
            return;
        }
        try
        {
            Rando.Off(game);
            Toast("Every seed is off: the game is the game as it comes", "success");
        }
        catch (Exception e) when (e is ModsException or IOException or InvalidOperationException)
        {
            Toast(H(e.Message), "error");
        }
        SendRando(false);
        RefreshHome();
    }

    /// <summary>
    /// Opens a file with the desktop's default app. On Windows this goes through the shell;
    /// elsewhere it runs LinuxPlatform.XdgOpen with the file as its only argument. A test run only
    /// logs the path. `using` releases the Process object at once, but the started program keeps
    /// running.
    /// </summary>
    private void RandoOpenFile(string file)
    {
        if (!File.Exists(file))
        {
            Toast("That file is not there: " + H(file), "error");
            return;
        }
        if (ctx.TestRoot is not null)
        {
            // A test run never opens a window.
            Toast("Test run: no window opens. " + H(file));
            Log.Write("open file (test run, not opened): " + file);
            return;
        }
        try
        {
#pragma warning disable CA1416
            if (OperatingSystem.IsWindows())
            {
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
            }
            else
            {
                // UseShellExecute is false, so the path travels whole in ArgumentList with no
                // shell quoting, and spaces in it are kept.
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LinuxPlatform.XdgOpen) { UseShellExecute = false, ArgumentList = { file } });
            }
#pragma warning restore CA1416
        }
        catch (Exception e)
        {
            Log.Write("open " + file + ": " + e.Message);
            Toast("The file could not be opened: " + H(file), "error");
        }
    }

    private void SendSaves()
    {
        SendState(new JsonObject { ["saves"] = SavesState() });
    }

    // The save files in the game folder for the saves page, with a line on what a search for emulator saves found.
    private JsonObject SavesState()
    {
        var game = GameDir;
        var items = new JsonArray();
        var sets = new Saves(ctx);
        // With no game folder, the slots are read from a no-game-folder path under dataDir, so the
        // page still gets a list of files, and no newest save is looked for.
        var files = game is null ? Saves.SlotsIn(Path.Combine(dataDir, "no-game-folder")) : sets.Slots(game);
        var latest = game is null ? null : sets.Newest(game);
        foreach (var f in files)
        {
            var name = "File " + f.FileNumber;
            if (!f.Used)
            {
                // An unused slot carries only its number, label and empty flag.
                items.Add(new JsonObject { ["slot"] = f.FileNumber, ["label"] = name, ["empty"] = true });
                continue;
            }
            // "when" is the day word alone, while "meta" adds the time, as in "Saved yesterday,
            // 14:05". "last" marks the slot whose Index matches the newest save.
            items.Add(new JsonObject
            {
                ["slot"] = f.FileNumber,
                ["label"] = name,
                ["place"] = null,
                ["when"] = f.Written is { } day ? DayWord(day) : "",
                ["time"] = "",
                ["meta"] = f.Written is { } at ? "Saved " + DayWord(at) + ", " + at.ToString("HH:mm") : "",
                ["pic"] = f.Caption is null ? "" : SavePicUrl(f),
                ["last"] = latest is not null && latest.Index == f.Index,
                ["empty"] = false,
            });
        }
        var shown = files.Count(s => s.Used);
        var eb = game is null ? "No game folder yet" : shown == 0 ? "No saves yet in your game folder" : "Six files in your game folder";
        // The same search the import uses, shown where the person looks first.
        List<SaveSet> found;
        try
        {
            // Any failure in the emulator search is logged and counts as nothing found, so the
            // saves page still builds.
            found = sets.FindEmulatorSaves();
        }
        catch (Exception e)
        {
            Log.Write("saves: " + e.Message);
            found = [];
        }
        var line = "From an emulator on this PC, or a folder.";
        if (found.Count > 0)
        {
            // At most three sets are named with their file counts. For example, five found gives
            // three names and then "and 2 more".
            line += " Found: " + string.Join(", ", found.Take(3).Select(f => f.Name + " (" + Files(f.Slots) + ")")) + (found.Count > 3 ? " and " + (found.Count - 3) + " more" : "") + ".";
        }
        return new JsonObject { ["eb"] = eb, ["found"] = line, ["items"] = items };
    }

    /// <summary>
    /// Gives "1 file" for one and "n files" otherwise, zero included.
    /// </summary>
    private static string Files(int n) => n == 1 ? "1 file" : n + " files";

    // "today", "yesterday", or 8 May: the year only once it is not this one.
    private static string DayWord(DateTime t)
    {
        // Days are counted between calendar dates, so a save at 23:59 yesterday counts as one day
        // even a minute later. A future date gives a negative count and falls through to the
        // day-and-month form.
        var days = (DateTime.Today - t.Date).Days;
        return days == 0 ? "today"
            : days == 1 ? "yesterday"
            : t.Day + " " + MonthNames[t.Month - 1] + (t.Year == DateTime.Today.Year ? "" : " " + t.Year);
    }

    /// <summary>
    /// A set with 3 slots last saved today reads "3 files, saved today". Zero slots read "no
    /// files", and a Last of MinValue drops the "saved" part.
    /// </summary>
    private static string SetLine(SaveSet s) => (s.Slots > 0 ? Files(s.Slots) : "no files") + (s.Last > DateTime.MinValue ? ", saved " + DayWord(s.Last) : "");

    // Game saves: bring in from an emulator or a chosen folder, or copy back out.
    private void SavesFlow(bool into)
    {
        var game = GameDir;
        if (game is null)
        {
            Toast(into ? "Build the game first: your saves go into its folder." : "There is no game folder yet, so there are no saves to copy out.", "error");
            return;
        }
        var sets = new Saves(ctx);
        if (sets.RunningGame() is { } running)
        {
            Toast("Close " + H(running) + " first: it would write its own saves back over the copy when it closes.", "error");
            return;
        }
        // Copying out needs Sellanix's newest save folder to hold a save set.
        if (!into && !Saves.IsSaveSet(sets.SellanixNewest(game)))
        {
            Toast("Sellanix has no saves yet to copy out.", "error");
            return;
        }
        List<SaveSet> found;
        try
        {
            found = sets.FindEmulatorSaves();
        }
        catch (Exception e)
        {
            Log.Write("saves: " + e.Message);
            found = [];
        }
        // The found list is kept in savesFound because each choice id carries only its index (s0,
        // s1, …), and SavesChosen maps the id back to the set.
        savesFound = found;
        // The first found set is preselected. When none are found, the folder choice is
        // preselected instead.
        var choices = found.Select((f, i) => ("s" + i, f.Name, SetLine(f), i == 0)).ToList();
        choices.Add(new("folder", "A folder…", "Choose it yourself", found.Count == 0));
        if (into)
        {
            Choice("Bring saves in", found.Count > 0 ? "Where are the saves you want to play with?" : "No emulator saves were found on this PC. Choose the folder they are in.", "saves.from", choices, "Next");
            return;
        }
        Choice("Copy saves out", "Where should Sellanix's saves go?", "saves.to", choices, "Next");
    }

    /// <summary>
    /// A null id means the choice was dismissed. An id like s2 picks savesFound[2], and one that
    /// does not parse or is out of range is ignored. `all` is read once, so the bounds check and
    /// the lookup use the same list.
    /// </summary>
    private void SavesChosen(bool into, string? id)
    {
        if (id is null)
        {
            return;
        }
        if (id == "folder")
        {
            // The picked path goes to SavesFolderPicked with the same direction.
            PickThen(true, into ? "Choose the folder with your saves" : "Choose where the saves go", path => SavesFolderPicked(into, path), "All files", "*.*");
            return;
        }
        var all = savesFound;
        if (!id.StartsWith('s') || !int.TryParse(id.AsSpan(1), out var i) || i < 0 || i >= all.Count)
        {
            return;
        }
        SavesAsk(into, all[i]);
    }

    // A folder with saves in it is taken as it is; otherwise saves copied out go into the folder when it is empty, or into a new "Sellanix saves" folder inside it.
    private void SavesFolderPicked(bool into, string path)
    {
        var found = Saves.FindIn(path);
        if (found is not null)
        {
            // The folder is named by its last segment once trailing separators are trimmed, so
            // ...\Saves\ gives "the folder Saves". An empty name gives "that folder".
            var folder = Path.GetFileName(found.TrimEnd('\\', '/'));
            SavesAsk(into, Saves.Describe(folder is { Length: > 0 } ? "the folder " + folder : "that folder", found));
            return;
        }
        if (into)
        {
            Toast("There are no saves of this game in that folder.", "error");
            return;
        }
        // A folder that does not exist counts as empty, so the saves go straight into the picked
        // path.
        var empty = !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any();
        // Saves copied out never go loose into a folder that has other things in it; they go into
        // a "Sellanix saves" folder inside it.
        var dest = empty ? path : Path.Combine(path, "Sellanix saves");
        // An existing "Sellanix saves" folder is only reused when it is empty or already holds a
        // save set.
        if (!empty && Directory.Exists(dest) && Directory.EnumerateFileSystemEntries(dest).Any() && !Saves.IsSaveSet(dest))
        {
            Toast("That folder already has a \"Sellanix saves\" folder with other files in it. Choose an empty folder.", "error");
            return;
        }
        // The direction is always out here, because bringing saves in returned above.
        SavesAsk(false, Saves.Describe(empty ? "the folder " + Path.GetFileName(path.TrimEnd('\\', '/')) : "a new folder, Sellanix saves", dest));
    }

    /// <summary>
    /// Stores the chosen set in savesPending under a fresh key, then asks the user to confirm. The
    /// key's in: or out: prefix is how SavesConfirm knows the direction. `now` describes Sellanix's
    /// newest saves for the text. With no game folder, nothing is stored.
    /// </summary>
    private void SavesAsk(bool into, SaveSet set)
    {
        var game = GameDir;
        if (game is null)
        {
            return;
        }
        var key = (into ? "in:" : "out:") + Guid.NewGuid().ToString("N");
        savesPending[key] = set;
        var now = Saves.Describe("Sellanix", new Saves(ctx).SellanixNewest(game));
        string text;
        if (into)
        {
            // Names and folders pass through H before going into the HTML.
            text = $"<p>The saves from <b>{H(set.Name)}</b> ({H(SetLine(set))}) become Sellanix's.</p>"
                + (now.Empty ? "<p>Sellanix has no saves yet, so nothing is replaced.</p>" : "<p>Sellanix's own saves (" + H(SetLine(now)) + ") are replaced. They are backed up first, so you can go back to them.</p>");
        }
        else
        {
            text = $"<p>Sellanix's saves ({H(SetLine(now))}) are copied to <b>{H(set.Name)}</b>.</p>"
                + (set.Empty ? "<p>Nothing is there yet, so nothing is replaced.</p>" : "<p>What is there now (" + H(SetLine(set)) + ") is replaced. It is backed up first, so you can go back to it.</p>")
                + "<p style=\"color:var(--text3);font-size:12.5px;overflow-wrap:anywhere\">" + H(set.Folder) + "</p>";
        }
        // The key travels with the ask, so the answer reaches SavesConfirm together with it.
        Ask(into ? "Bring saves in" : "Copy saves out", text, "saves.confirm", [("cancel", "Cancel", false), ("go", into ? "Bring saves in" : "Copy saves out", true)], key);
    }

    /// <summary>
    /// The entry is removed before the answer is checked, so a Cancel clears it too.
    /// </summary>
    private async Task SavesConfirm(string? id, string? key)
    {
        // The pending copy is taken once: a second answer to the same ask finds nothing.
        if (key is null || !savesPending.TryRemove(key, out var set) || id != "go")
        {
            return;
        }
        var game = GameDir;
        if (game is null)
        {
            return;
        }
        var sets = new Saves(ctx);
        // The prefix is fixed ASCII set by SavesAsk, so an ordinal compare is enough.
        var into = key.StartsWith("in:", StringComparison.Ordinal);
        string? backup;
        try
        {
            // Import takes the set and then the game; export takes the game and then the set. A
            // non-null result means the replaced saves were backed up, and the toast says so.
            backup = into ? await sets.ImportAsync(set, game) : await sets.ExportAsync(game, set);
        }
        catch (Exception e) when (e is SavesException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Log.Write("saves: " + e.Message);
            Toast(H(e.Message), "error");
            return;
        }
        Toast((into ? "Your saves are in." : "Your saves are copied to " + H(set.Name) + ".") + (backup is null ? "" : " The ones they replaced are backed up in save-backups."), "success");
        SendSaves();
        if (into)
        {
            // Only saves coming in change Sellanix's own saves, so only then is the home page
            // refreshed.
            RefreshHome();
        }
    }

    private void OpenPlace(string folder)
    {
        // A missing folder gets an error toast rather than a call to the platform.
        if (!Directory.Exists(folder))
        {
            Toast("That folder is not there: " + H(folder), "error");
            return;
        }
        if (ctx.TestRoot is not null)
        {
            Toast("Test run: no window opens. " + H(folder));
            Log.Write("open folder (test run, not opened): " + folder);
            return;
        }
        // Through the platform, so each OS's own file manager is used.
        ctx.Platform.OpenFolder(folder);
    }

    /// <summary>
    /// Only https links are opened; anything else returns with no message. Opening works like
    /// RandoOpenFile: through the shell on Windows, and through XdgOpen with the url as one
    /// argument elsewhere.
    /// </summary>
    private void OpenLink(string url)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (ctx.TestRoot is not null)
        {
            Toast("Test run: no browser opens. " + H(url));
            Log.Write("open link (test run, not opened): " + url);
            return;
        }
        try
        {
#pragma warning disable CA1416
            if (OperatingSystem.IsWindows())
            {
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            else
            {
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LinuxPlatform.XdgOpen) { UseShellExecute = false, ArgumentList = { url } });
            }
#pragma warning restore CA1416
        }
        catch (Exception e)
        {
            Log.Write("open " + url + ": " + e.Message);
            Toast("The page could not be opened: " + H(url), "error");
        }
    }

    /// <summary>
    /// The current colour choice is added only when asked for.
    /// </summary>
    private void SendSettings(bool color = false)
    {
        var st = new JsonObject();
        AddSettingsState(st);
        if (color)
        {
            st["color"] = colorChoice.Current;
        }
        SendState(st);
    }

    private static JsonObject Head(string h) => new() { ["h"] = h };

    /// <summary>
    /// A null value becomes an empty string. danger and off are written only when true, so
    /// otherwise the page finds them missing rather than false.
    /// </summary>
    private static JsonObject Row(string id, string label, string? value, string act, bool danger = false, bool off = false)
    {
        var r = new JsonObject { ["id"] = id, ["label"] = label, ["value"] = value ?? "", ["actLabel"] = act };
        if (danger)
        {
            r["danger"] = true;
        }
        if (off)
        {
            r["off"] = true;
        }
        return r;
    }
}
