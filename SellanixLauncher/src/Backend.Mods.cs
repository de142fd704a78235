/*
 * Builds the Mods view's state for the window and carries out that view's row actions. Under the
 * "browse" tab it turns a snapshot of the listed GameBanana cards into rows. Each card gets a
 * state worked out from installed copies, cached details, kits and whether its folders are on. The
 * other tab lists the mods-folder mods, then kits that have a kit file. The actions ModsMain,
 * ModsFileChosen and ModsRemove find their target by the row id's form ("m:", "kit:" or a card
 * key), then switch, install or remove it, and redraw through SendMods. Shared state: modsBusy
 * holds progress text per key, gbDetails caches details per card key, and gbInstalling admits one
 * install at a time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Photino.NET;
using Sellanix.Logic;

namespace Sellanix.Launcher;

public sealed partial class Backend
{
    // --- the Mods view -----------------------------------------------------

    /// <summary>
    /// Sends the Mods view's state to the window; when it cannot be worked
    /// out, the error is shown as its note.
    /// </summary>
    void SendMods()
    {
        // When building the state throws, the view is not blanked: the exception is logged and
        // replaced by an empty, loaded list that keeps the current tab and carries the message as
        // its note.
        JsonObject mods;
        try { mods = ModsState(); }
        catch (Exception ex)
        {
            Log.Write($"mods: {ex}");
            mods = new()
            {
                ["tab"] = modsTab, ["items"] = new JsonArray(),
                ["more"] = false, ["loaded"] = true, ["note"] = H(ex.Message),
            };
        }
        SendState(new() { ["mods"] = mods });
    }

    /// <summary>
    /// One game's mods, or none when they cannot be read.
    /// </summary>
    List<Mod> MineMods(string game, bool carried)
    {
        // Any failure reading the folder is logged and gives an empty list, so callers treat an
        // unreadable folder like one with no mods.
        try { return new ModManager(ctx).ListGame(game, carried); }
        catch (Exception ex) { Log.Write($"mods: {ex.Message}"); return []; }
    }

    /// <summary>
    /// Each row carries id, name, sub, state, img, desc, page and removable; tab, more, loaded and
    /// note describe the whole list, and the note set in either branch may be replaced at the end.
    /// </summary>
    JsonObject ModsState()
    {
        string? game = GameDir;
        var items = new JsonArray();
        string note = "";
        string tab = modsTab;
        bool more, loaded;

        if (tab == "browse")
        {
            List<GbMod> listed;
            // Cards, paging flags and the error are copied together under modsGate, so the loop
            // below works on one consistent snapshot.
            lock (modsGate)
            {
                listed = [.. gbCards];
                more = modsMore;
                loaded = modsLoaded;
                if (modsError is not null) note = H(modsError);
            }
            // Without a game folder both lists are empty, so every card can only end up as "page",
            // "kit" or "get".
            IReadOnlyList<InstalledMod> installed = game is null
                ? Array.Empty<InstalledMod>()
                : new GameBananaInstaller(ctx).Installed(game);
            var mine = game is null ? [] : MineMods(game, carried: false);

            foreach (GbMod c in listed)
            {
                string key = CardKey(c);
                gbDetails.TryGetValue(key, out GbDetails? d);
                bool kit = Kits.Find(c.Wip, c.Id) is not null;
                InstalledMod? have = installed.FirstOrDefault(i =>
                    i.Id == c.Id && i.Wip == c.Wip);

                string state;
                // The first matching case wins. A card with no copy and cached details listing
                // zero files shows "page". A kit shows "kit", or "start" once installed. Any other
                // card with no copy shows "get". An installed card whose cached details report
                // Newer shows "update". Otherwise the card shows "on" when any matching folder is
                // on, else "off". With no cached details an installed card can never show
                // "update".
                if (have is null && d is not null && d.Files.Count == 0) state = "page";
                else if (kit) state = have is null ? "kit" : "start";
                else if (have is null) state = "get";
                else if (d is not null && game is not null
                    && new GameBananaInstaller(ctx).State(game, c, d).Newer) state = "update";
                else state = mine.Any(m => Ours(m, c) && m.On) ? "on" : "off";

                // Empty parts are dropped, so author "Ann" with no category on a finished mod
                // gives just "Ann", with no stray separators.
                string sub = string.Join(" · ",
                    new[] { c.Author, c.Category, c.Wip ? "work in progress" : "" }
                        .Where(s => s.Length > 0));

                // while a download or an Update runs on this card the box shows it
                if (modsBusy.TryGetValue(key, out string? doing))
                { state = "busy"; sub = doing; }

                items.Add(new JsonObject
                {
                    ["id"] = key,
                    ["name"] = c.Name,
                    ["sub"] = sub,
                    ["state"] = state,
                    ["img"] = c.ThumbUrl is { } t && t.StartsWith("https://", StringComparison.Ordinal) ? t : null,
                    ["desc"] = d is null ? null : Describe(d, kit),
                    ["page"] = c.Page is { } p && p.StartsWith("https://", StringComparison.Ordinal) ? p : null,
                    ["removable"] = !kit && have is not null && state != "busy",
                });
            }
            // This note appears only once loading has finished, with no cards and no error note; a
            // non-empty query picks the "matches" wording.
            if (loaded && listed.Count == 0 && note.Length == 0)
                note = modsQuery.Length > 0
                    ? $"Nothing on GameBanana matches “{H(modsQuery)}”."
                    : "GameBanana lists no mods for this game right now.";
        }

        // "Yours": every mod in the mods folder, then the kits in it
        else
        {
            // The Yours list has no paging, so it is always complete and loaded.
            more = false;
            loaded = true;
            if (game is not null)
            {
                foreach (Mod m in MineMods(game, carried: true))
                {
                    // ModsMain and ModsRemove find the mod again by rebuilding this same "m:" plus
                    // Rel string, so the three must change together.
                    string id = $"m:{m.Rel}";
                    var subs = new List<string>();
                    if (m.Info?.Author is { Length: > 0 } a) subs.Add(a);
                    subs.Add(Mods.Carries(m));
                    if (m.OffAbove is not null) subs.Add($"off with its folder {m.OffAbove}");

                    string state = m.On ? "on" : "off";
                    string sub = string.Join(" · ", subs);
                    // Progress text from modsBusy replaces both the state and the subtitle while
                    // an action runs on this row.
                    if (modsBusy.TryGetValue(id, out string? doing)) { state = "busy"; sub = doing; }

                    items.Add(new JsonObject
                    {
                        ["id"] = id,
                        ["name"] = m.Info?.Name is { Length: > 0 } n ? n : m.Name,
                        ["sub"] = sub,
                        ["state"] = state,
                        ["img"] = ThumbOf(m),
                        ["desc"] = $"Its folder: mods{Path.DirectorySeparatorChar}"
                            + $"{m.Rel.Replace('/', Path.DirectorySeparatorChar)}. "
                            + (m.Built
                                ? "It changes the game's code, so the game is built again for it."
                                : "Its files are read when the game starts."),
                        ["page"] = m.Info?.Page is { } p && p.StartsWith("https://", StringComparison.Ordinal) ? p : null,
                        ["removable"] = state != "busy",
                    });
                }
                // Kits follow the folder mods, in the order of Kits.All.
                foreach (Kit k in Kits.All)
                {
                    KitFile? f = KitInfo($"kit:{k.Id}");
                    // A kit appears under Yours only once its sellanix_kit.json exists in the
                    // game's kits folder.
                    if (f is null) continue;
                    // Busy text is looked up under the gb:w:/gb:m: form of the kit's id rather
                    // than its row id, so a download started from the kit's card shows on this
                    // row.
                    string kid = $"gb:{(k.Wip ? "w" : "m")}:{k.Id}";
                    string? doing = modsBusy.TryGetValue(kid, out string? d) ? d : null;
                    items.Add(new JsonObject
                    {
                        ["id"] = $"kit:{k.Id}",
                        ["name"] = f.Name,
                        ["sub"] = doing ?? $"A program of its own, in kits{Path.DirectorySeparatorChar}{k.Folder}",
                        ["state"] = doing is not null ? "busy" : "start",
                        ["img"] = null,
                        ["desc"] = "It runs beside the game in a window of its own. Start it, "
                            + "then follow its steps there.",
                        ["page"] = f.Page,
                        ["removable"] = false,
                    });
                }
                // The empty note is shown only when there are neither folder mods nor installed
                // kits.
                if (items.Count == 0)
                    note = $"There are no mods in your mods folder yet. Install one from Browse, "
                        + $"or put a mod's folder into {H(Mods.FolderOf(game))}.";
            }
        }

        // These notes replace whatever note was set above, including a browse error; a missing
        // game outranks the rebuild notice.
        if (game is null) note = "Build the game first: mods go into its mods folder.";
        else if (SafeNeedsRebuild(game))
            note = $"Changes take effect after the game is built again: <b>{H(RebuildTime())}</b>.";

        return new()
        {
            ["tab"] = tab, ["items"] = items, ["more"] = more,
            ["loaded"] = loaded, ["note"] = note,
        };
    }

    /// <summary>
    /// The preview shown for one of your mods, taken from its GameBanana card
    /// while that card is listed and left out otherwise.
    /// </summary>
    string? ThumbOf(Mod m)
    {
        ModInfo? info = m.Info;
        // Only mods whose info names a positive GameBanana id can have a thumbnail; the lock
        // guards gbCards while it is searched.
        if (info is null || info.GameBananaId <= 0) return null;
        lock (modsGate)
        {
            string? u = gbCards.FirstOrDefault(c => Ours(m, c))?.ThumbUrl;
            return u is not null && u.StartsWith("https://", StringComparison.Ordinal) ? u : null;
        }
    }

    /// <summary>
    /// Both the id and the Wip flag must match, so an item with the same number but the other Wip
    /// flag is not counted.
    /// </summary>
    static bool Ours(Mod m, GbMod c) =>
        m.Info is { } i && i.GameBananaId == c.Id && i.Wip == c.Wip;

    bool SafeNeedsRebuild(string game)
    {
        // Any failure counts as "no rebuild needed", which just leaves out the rebuild notice.
        try { return new ModManager(ctx).NeedsRebuild(game); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The wording for how long a new build of the game would take, worked
    /// out once from the build history and this machine's hardware.
    /// </summary>
    string RebuildTime()
    {
        // The wording is worked out on first use and kept in rebuildTime for the life of this
        // object.
        if (rebuildTime is not null) return rebuildTime;
        try
        {
            string text = BuildEstimator.Estimate(BuildHistory.Load(ctx.WorkFolder),
                update: false, threads: Environment.ProcessorCount,
                gpu: Gpus.Main()?.Vendor).Text;
            // A leading "About " is lowered to fit mid-sentence: "About 20 minutes" becomes "about
            // 20 minutes", since text[6..] skips those six characters.
            rebuildTime = text.StartsWith("About ", StringComparison.Ordinal) ? "about " + text[6..] : text;
        }
        catch (Exception) { rebuildTime = "about 5 to 60 minutes"; }
        return rebuildTime;
    }

    static string Describe(GbDetails d, bool kit)
    {
        // Zero files gives "No file to download.", one file of 3,500,000 bytes gives "One file, 3
        // MB.", and four files give "4 files to choose from.".
        string tail = d.Files.Count switch
        {
            0 => "No file to download.",
            1 => $"One file, {Size(d.Files[0].Bytes)}.",
            int n => $"{n} files to choose from.",
        };
        if (kit) tail += " It is installed beside the game and started in a window of its own.";
        // The trimmed text and the tail are separated by a blank line, which is left out when the
        // text is empty.
        string text = d.Text.Trim();
        return (text.Length > 0 ? text + "\n\n" : "") + tail;
    }

    /// <summary>
    /// Below 1 MiB the size is whole KB and below 1 GiB whole MB, each at least 1, so 500 bytes
    /// shows "1 KB". Larger sizes show GB to one place in the invariant culture, so 1,610,612,736
    /// bytes shows "1.5 GB".
    /// </summary>
    static string Size(long b) => b < 1024 * 1024 * 1024L
        ? (b < 1024 * 1024 ? $"{Math.Max(1, (int)Math.Round(b / 1024.0))} KB"
                            : $"{Math.Max(1, (int)Math.Round(b / 1048576.0))} MB")
        : (b / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";

    /// <summary>kits/{folder}/sellanix_kit.json, or null when it is not one.</summary>
    KitFile? KitInfo(string id)
    {
        // The id must be "kit:" followed by an integer that matches a kit's Id in Kits.All.
        if (GameDir is not { } game || !id.StartsWith("kit:", StringComparison.Ordinal)
            || !int.TryParse(id.AsSpan(4), out int n)) return null;
        Kit? k = Kits.All.FirstOrDefault(x => x.Id == n);
        if (k is null) return null;
        try
        {
            string f = Path.Combine(game, "kits", k.Folder, "sellanix_kit.json");
            if (!File.Exists(f)) return null;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(f));
            string? page = Release.Str(doc.RootElement, "page"), name = Release.Str(doc.RootElement, "name");
            return new(name is { Length: > 0 } ? name : k.Folder,
                page is not null && page.StartsWith("https://", StringComparison.Ordinal) ? page : null);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The main action of a row: turning one of your mods on or off, or
    /// getting and updating one from GameBanana.
    /// </summary>
    async Task ModsMain(string? id)
    {
        if (id is null) return;
        string? game = GameDir;
        if (game is null)
        {
            Toast("Build the game first: mods go into its mods folder.", "error"); return;
        }
        // A row that is already busy, or an action refused during a build, is dropped without a
        // message.
        if (modsBusy.ContainsKey(id) || RefusedWhileBuilding()) return;

        if (id.StartsWith("m:", StringComparison.Ordinal))
        {
            // A mod that has gone from the folder gets an error toast and a redraw, so its stale
            // row disappears.
            Mod? m = MineMods(game, carried: true).FirstOrDefault(x => $"m:{x.Rel}" == id);
            if (m is null) { Toast("That mod is no longer in the mods folder.", "error"); SendMods(); return; }
            Switch(game, [m], !m.On);
            return;
        }

        GbMod? card;
        if (id.StartsWith("kit:", StringComparison.Ordinal))
        {
            Kit? k = int.TryParse(id.AsSpan(4), out int n)
                ? Kits.All.FirstOrDefault(x => x.Id == n)
                : null;
            if (k is null) return;
            // Kit rows have no listed card, so one is built from the kit's id and Wip flag, with
            // its name and page from the kit file and the remaining fields empty or zero.
            card = new GbMod(k.Id, k.Wip, KitInfo(id)?.Name ?? k.Folder, "", "",
                KitInfo(id)?.Page, 0, 0, 0, null);
        }
        else card = CardOf(id);
        if (card is null) return;
        string key = CardKey(card);
        bool kit = Kits.Find(card.Wip, card.Id) is not null;

        // What the card is showing right now: Turn on/off when the mod is on
        // disk, otherwise Update or Get
        if (!kit)
        {
            InstalledMod? have = new GameBananaInstaller(ctx).Installed(game)
                .FirstOrDefault(i => i.Id == card.Id && i.Wip == card.Wip);
            gbDetails.TryGetValue(key, out GbDetails? already);
            // An installed, non-kit card not known to be Newer is toggled instead of downloaded.
            // When any matching folder is on, all the on ones are turned off; otherwise only the
            // first is turned on. With two folders, both off, just the first goes on.
            if (have is not null && !(already is not null && new GameBananaInstaller(ctx).State(game, card, already).Newer))
            {
                var mods = MineMods(game, carried: true).Where(m => Ours(m, card)).ToList();
                bool on = mods.Any(m => m.On);
                Switch(game, on ? mods.Where(m => m.On).ToList() : mods.Take(1).ToList(), !on);
                return;
            }
        }

        GbDetails d;
        try
        {
            // Details come from gbDetails when cached; otherwise they are fetched and stored under
            // the card key, and only network, cancel and JSON errors are turned into a toast.
            d = gbDetails.TryGetValue(key, out GbDetails? cached)
                ? cached
                : gbDetails[key] = await Gb.DetailsAsync(card.Id, card.Wip);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        { Toast($"GameBanana could not be reached ({H(ex.Message)}).", "error"); return; }

        if (d.Files.Count == 0)
        { Toast("This one has no file to download on GameBanana.", "error"); return; }
        // A mod with several files asks the window to choose, with indices as option ids and
        // DefaultFile(false) preselected. The answer returns through ModsFileChosen with the card
        // key. Kits skip the choice and take DefaultFile(true).
        if (!kit && d.Files.Count > 1)
        {
            int first = d.DefaultFile(false);
            Choice("Which file?",
                $"<b>{H(card.Name)}</b> comes as {d.Files.Count} files. Most players want just one.",
                "mods.file",
                d.Files.Select((f, i) => (i.ToString(), f.Name,
                    Size(f.Bytes) + (f.Description.Length > 0 ? " · " + f.Description : ""), i == first)),
                "Install", key);
            return;
        }
        await Install(game, card, d.Files[d.DefaultFile(kit)]);
    }

    async Task ModsFileChosen(string? id, string? key)
    {
        if (id is null || key is null || GameDir is not { } game
            || !int.TryParse(id, out int i)) return;
        var card = CardOf(key);
        // The chosen index is checked against the cached details; when the card or its details are
        // gone, nothing happens.
        if (card is null || !gbDetails.TryGetValue(key, out GbDetails? d) || i < 0 || i >= d.Files.Count) return;
        await Install(game, card, d.Files[i]);
    }

    /// <summary>
    /// Downloads one file and unpacks it into the mods folder.
    /// </summary>
    async Task Install(string game, GbMod card, GbFile file)
    {
        string key = CardKey(card);
        if (RefusedWhileBuilding()) return;
        // gbInstalling goes from 0 to 1 only for the first caller. When the key is already busy
        // the flag is put back to 0, otherwise every later install would be refused.
        if (Interlocked.CompareExchange(ref gbInstalling, 1, 0) != 0)
        { Toast("One download at a time: wait for the one on its way.", "error"); return; }
        if (!modsBusy.TryAdd(key, $"Downloading {Size(file.Bytes)}"))
        { Interlocked.Exchange(ref gbInstalling, 0); return; }
        SendMods();
        // Starting at MinValue lets the first progress report through at once.
        DateTime last = DateTime.MinValue;
        try
        {
            string what = await new GameBananaInstaller(ctx).InstallAsync(gbHttp.Value, card, file, game,
                p =>
                {   // at most one reply every 0.7 s, so the window does not drown
                    if ((DateTime.UtcNow - last).TotalMilliseconds < 700) return;
                    last = DateTime.UtcNow;
                    // Fraction 0.426 of a 50 MB total reads "Downloading, 42 % of 50 MB". A total
                    // of zero or less falls back to the file's listed size, and a fraction of 1 or
                    // more shows "Unpacking".
                    modsBusy[key] = p.Fraction >= 1
                        ? "Unpacking"
                        : $"Downloading, {(int)(p.Fraction * 100)} % of {Size(p.Total > 0 ? p.Total : file.Bytes)}";
                    SendMods();
                });
            Toast(H(what), "success");
        }
        catch (Exception ex) when (ex is ModsException or InvalidOperationException
            or HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        { Log.Write($"mods: install {card.Id}: {ex}"); Toast(H(ex.Message), "error"); }
        finally
        {
            // Clearing the busy mark and the flag in finally makes them reset even when an
            // exception of an uncaught type leaves this method.
            modsBusy.TryRemove(key, out _);
            Interlocked.Exchange(ref gbInstalling, 0);
            SendMods();
        }
    }

    /// <summary>
    /// Turns mods on or off.
    /// </summary>
    void Switch(string game, IReadOnlyList<Mod> list, bool on)
    {
        // An empty list does nothing, not even a redraw; the toast names only the first mod, and a
        // failure stops the loop with earlier mods already switched.
        if (list.Count == 0) return;
        var manager = new ModManager(ctx);
        try
        {
            foreach (Mod m in list) manager.SetOn(Mods.FolderOf(game), m, on);
            string who = list[0].Info?.Name is { Length: > 0 } n ? n : list[0].Name;
            Toast($"<b>{H(who)}</b> is {(on ? "on" : "off")}.", "success");
        }
        catch (Exception ex) when (ex is ModsException or InvalidOperationException or IOException)
        { Toast(H(ex.Message), "error"); }
        SendMods();
    }

    void ModsRemove(string? id)
    {
        if (id is null || GameDir is not { } game || RefusedWhileBuilding()) return;
        var mine = MineMods(game, carried: true);
        List<Mod> gone;
        // An "m:" id removes that one folder; a card key removes every folder matching the card;
        // anything else is ignored.
        if (id.StartsWith("m:", StringComparison.Ordinal))
            gone = mine.Where(m => $"m:{m.Rel}" == id).ToList();
        else if (CardOf(id) is { } c) gone = mine.Where(m => Ours(m, c)).ToList();
        else return;

        if (gone.Count == 0) { Toast("That mod is no longer in the mods folder.", "error"); SendMods(); return; }
        var manager = new ModManager(ctx);
        try
        {   // deepest first, so a folder goes before the one above it
            // Longer Rel paths go first, so "pack/extra" is removed before "pack".
            foreach (Mod m in gone.OrderByDescending(m => m.Rel.Length))
                manager.Remove(Mods.FolderOf(game), m);
            string who = gone[0].Info?.Name is { Length: > 0 } n ? n : gone[0].Name;
            Toast($"<b>{H(who)}</b> is removed. Its folder is kept in "
                + $"mods{Path.DirectorySeparatorChar}.removed, should you want it back.", "success");
        }
        catch (Exception ex) when (ex is ModsException or InvalidOperationException or IOException)
        { Toast(H(ex.Message), "error"); }
        SendMods();
    }

    /// <summary>
    /// The Randomizer is created on first use and kept in rando.
    /// </summary>
    Randomizer Rando => rando ??= new(ctx);
}
