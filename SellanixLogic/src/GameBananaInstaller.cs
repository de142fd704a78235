/*
 * Installs mods downloaded from GameBanana into a game's mods folder, or unpacks kits into a kits
 * folder beside the game and starts their executable. Installed and State find earlier installs by
 * reading the info file kept in each mod folder and in each kit folder. InstallAsync sends kits to
 * InstallKitAsync. For other mods it downloads and unpacks into a hidden stage folder through
 * DownloadUnpackAsync and finds mod roots with FindRoots. It then sets earlier copies aside in
 * .removed and moves each root into a numbered folder with a sellanix_mod.json. The stage is
 * removed in a finally whether or not the install succeeds.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Sellanix.Logic;

public sealed class GameBananaInstaller
{
    private readonly SellanixContext ctx;
    private readonly ModManager mods;

    /// <summary>
    /// Folder names that mark unwrapped game content: FindRoots treats a folder as bare when any
    /// direct subfolder has one of these names, compared case-insensitively.
    /// </summary>
    private static readonly string[] RomfsDirs =
    {
        "Model", "UI", "Tex", "Pack", "Sound", "Event", "Banc", "Effect", "Mals", "Font2", "Logic",
        "Phive", "Scene", "System", "GameData", "Voice", "Movie", "AS", "AI", "Game", "Env",
    };

    public GameBananaInstaller(SellanixContext ctx, ModManager? mods = null)
    {
        this.ctx = ctx;
        // With no ModManager passed in, one is built on the same context.
        this.mods = mods ?? new ModManager(ctx);
    }

    /// <summary>The GameBanana mods in the game's mods folder, and the kits installed beside the game.</summary>
    public IReadOnlyList<InstalledMod> Installed(string game)
    {
        var found = new List<InstalledMod>();
        string root = Mods.FolderOf(game);
        if (Directory.Exists(root))
        {
            foreach (string d in Directory.GetDirectories(root))
            {
                // Names starting with a dot are skipped, which keeps the .sellanix-download stage
                // and the .removed folder out of the list.
                if (Path.GetFileName(d).StartsWith('.')) continue;
                var info = ModManager.ReadInfo(d);
                // Folders with no readable info, or with a GameBananaId of 0 or below, do not
                // count as GameBanana installs.
                if (info is { GameBananaId: > 0 })
                    found.Add(new InstalledMod((int)info.GameBananaId, info.Wip, info.FileDate, d));
            }
        }
        foreach (Kit k in Kits.All)
        {
            string folder = Path.Combine(game, "kits", k.Folder);
            var v = ReadJson(Path.Combine(folder, KitInfoFile));
            // A kit counts only when its info file parses and names this kit's id; Wip comes from
            // the kit definition, not from the file.
            if (v is { } vv && vv.Id == k.Id)
                found.Add(new InstalledMod(k.Id, k.Wip, vv.Date, folder));
        }
        return found;
    }

    /// <summary>Is this version installed, and is a newer one waiting on GameBanana?</summary>
    public (bool Installed, bool Newer) State(string game, GbMod m, GbDetails d)
    {
        // Both Id and Wip must match, so a Wip and a Mod with the same number are kept apart.
        var have = Installed(game).FirstOrDefault(i => i.Id == m.Id && i.Wip == m.Wip);
        if (have == null) return (false, false);
        // Newest upload time among the page's files; a null details object or an empty file list
        // gives 0, which never counts as newer.
        long last = d?.Files.Count > 0 ? d.Files.Max(f => f.Added) : 0;
        // An unknown install date of 0 never reports an update. Example: files added at 100 and
        // 250, installed FileDate 200: (true, true).
        return (true, last > have.FileDate && have.FileDate > 0);
    }

    private const string KitInfoFile = "sellanix_kit.json";

    /// <summary>
    /// Returns null when the file is missing, is not valid JSON, or cannot be read; absent
    /// properties come back as 0 instead.
    /// </summary>
    private static (long Id, long Date)? ReadJson(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            using var d = JsonDocument.Parse(File.ReadAllText(file));
            var root = d.RootElement;
            // A property that is missing, is not a number, or does not fit a long reads as 0.
            long N(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long x) ? x : 0;
            return (N("gamebanana_id"), N("file_date"));
        }
        catch (Exception) { return null; }
    }

    /// <summary>Only characters a Windows folder name holds, because the archive's name in GameBanana is not one.</summary>
    public static string SafeName(string name)
    {
        // Drops control characters below space and the characters Windows forbids in names.
        // Example: "Cool: Mod?." becomes "Cool Mod.", then the next trim gives "Cool Mod".
        string s = new(name.Where(c => c >= 0x20 && "<>:\"/\\|?*".IndexOf(c) < 0).ToArray());
        // Leading dots are trimmed too, so the result never starts with the dot that makes the
        // scans in this class skip a folder.
        s = s.TrimEnd('.', ' ').TrimStart('_', '-', '.', ' ');
        if (s.Length > 60) s = s[..60];
        // Trimmed again because cutting at 60 characters can leave a trailing dot or space.
        s = s.TrimEnd('.', ' ');
        // An input with nothing usable left becomes "mod", so a path is always built from a
        // non-empty name.
        return s.Length == 0 ? "mod" : s;
    }

    /// <summary>What a mod is as it is saved: its name, who made it and where it came from, as JSON.</summary>
    private static string InfoJson(string name, GbMod m, GbFile f, bool kit)
    {
        // gamebanana_model is "Wip" or "Mod" for kits; for ordinary mods it is "Wip" only, and
        // null otherwise, which the next step drops.
        var doc = new Dictionary<string, object?>
        {
            ["name"] = name, ["author"] = m.Author, ["page"] = m.Page,
            ["gamebanana_id"] = m.Id,
            ["gamebanana_model"] = kit ? (m.Wip ? "Wip" : "Mod") : (m.Wip ? "Wip" : null),
            ["file"] = f.Name, ["file_date"] = f.Added,
            ["installed_by"] = "Sellanix's launcher",
        };
        // Null values are removed so the JSON has no keys with null in them.
        var clean = doc.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);
        return JsonSerializer.Serialize(clean, new JsonSerializerOptions { WriteIndented = true }) + "\n";
    }

    /// <summary>Download a mod and put it into the game's mods folder; a kit is unpacked beside the game and its installer started instead.</summary>
    public async Task<string> InstallAsync(HttpClient http, GbMod m, GbFile f, string game,
        Action<DownloadProgress>? progress, CancellationToken token = default)
    {
        // Kits are checked first, so they skip the game-running check and never touch the mods
        // folder.
        Kit? kit = Kits.Find(m.Wip, m.Id);
        if (kit != null) return await InstallKitAsync(http, m, f, game, kit, progress, token).ConfigureAwait(false);
        if (mods.GameRuns(game))
            throw new ModsException("Close the game first. Mods are added, switched, ordered and removed only while it is not running.");
        string root = Mods.FolderOf(game);
        string stage = Path.Combine(root, ".sellanix-download");
        ctx.Require(stage);
        // DownloadUnpackAsync removes the stage itself if it fails; after it returns, the finally
        // below removes it.
        string unpacked = await DownloadUnpackAsync(http, m, f, root, stage, progress, token).ConfigureAwait(false);
        try
        {
            // Roots hold a romfs or exefs folder; bare folders hold game folders such as Model or
            // UI directly.
            var (roots, bare) = FindRoots(unpacked);
            if (roots.Count == 0 && bare.Count > 0)
            {
                // the game's own folders with no romfs wrapper: wrap the first such folder in one
                string wrap = Path.Combine(stage, "wrapped");
                // The wrapper is built inside the stage, so it is deleted with the stage if a
                // later step throws; any other bare folders are ignored.
                Directory.CreateDirectory(wrap);
                Directory.Move(bare[0], Path.Combine(wrap, "romfs"));
                roots.Add(wrap);
            }
            if (roots.Count == 0)
                throw new ModsException("This download has no romfs folder in it, so it is not a mod Sellanix can load (it may need its own installer, or be for another version of the game).");

            // the number the new folders go under: the one the installed copy of this mod has, or a new one on the end
            {
                int line = 0;
                bool off = false;
                var older = new List<string>();
                // Ordinal order makes the first matching folder, whose number and on/off state are
                // reused, the same on every run.
                foreach (string d in Directory.GetDirectories(root).OrderBy(x => x, StringComparer.Ordinal))
                {
                    string b = Path.GetFileName(d);
                    if (b.StartsWith('.')) continue;
                    var info = ModManager.ReadInfo(d);
                    if (info == null || info.GameBananaId != m.Id || info.Wip != m.Wip) continue;
                    // Only the first match sets the number and the off state, but every match is
                    // set aside below.
                    if (older.Count == 0)
                    {
                        // A folder name with no number gives 0, and a new number is then picked
                        // from NextNumber.
                        var (o, n, _) = Mods.Parse(b);
                        off = o;
                        line = n.GetValueOrDefault();
                    }
                    older.Add(d);
                }

                // the installed copies of this mod are set aside in .removed
                var aside = new List<(string Old, string Moved)>();
                string removed = Path.Combine(root, ".removed");
                foreach (string o in older)
                {
                    try
                    {
                        Directory.CreateDirectory(removed);
                        // Leading '-' and '_' are stripped from the name in .removed; Free gives a
                        // name not yet used there.
                        string b = Path.GetFileName(o).TrimStart('-', '_');
                        string into = ModManager.Free(removed, b.Length > 0 ? b : "mod");
                        ctx.Require(into);
                        Directory.Move(o, into);
                        aside.Add((o, into));
                    }
                    catch (Exception ex)
                    {
                        ctx.Log.Write("mods: the old " + o + " could not be moved aside: " + ex.Message);
                        // Installing beside a copy that stays would leave the mod in twice: what was
                        // set aside goes back, and nothing is installed.
                        foreach (var (old, moved) in aside)
                            try { Directory.Move(moved, old); } catch (Exception) { }
                        throw new ModsException("It could not be installed: the one installed before could not be moved aside (" + ex.Message + ").");
                    }
                }

                string collapse = SafeName(m.Name);
                // Example: with 03-A and _07-B in the folder and no earlier copy, NextNumber
                // returns 8.
                if (line == 0) line = NextNumber(root);

                var made = new List<string>();
                string? fail = null;
                for (int i = 0; i < roots.Count; i++)
                {
                    string plain = collapse;
                    // With several roots each folder gets " - " and its own folder name, unless
                    // the root is the unpacked folder itself.
                    if (roots.Count > 1 && !SellanixContext.SamePath(roots[i], unpacked))
                        plain += " - " + SafeName(Path.GetFileName(roots[i]));
                    // options after the first start off, and so does every folder when the copy it replaces was off
                    string number = (i > 0 || off) ? "_" : "", into = Path.Combine(root, number + $"{line++:00}-" + plain);
                    // On a clash the folder keeps the number just used (line - 1) and gets " (2)",
                    // " (3)" and so on until the name is free.
                    for (int n = 2; Directory.Exists(into); n++) into = Path.Combine(root, number + $"{line - 1:00}-" + plain + $" ({n})");
                    try
                    {
                        ctx.Require(into);
                        Directory.Move(roots[i], into);
                    }
                    catch (Exception ex) { fail = "could not move it into " + into + " (" + ex.Message + ")"; break; }
                    // A single root is named after the whole mod; with several, each info file
                    // carries that option's folder name.
                    File.WriteAllText(Path.Combine(into, "sellanix_mod.json"), InfoJson(roots.Count == 1 ? m.Name : plain, m, f, false));
                    made.Add(into);
                }

                // The earlier copies are restored only when no folder landed; a partial install
                // keeps them in .removed.
                if (made.Count == 0)
                {
                    // Nothing landed: put back what was installed before.
                    foreach (var (old, moved) in aside)
                        try { Directory.Move(moved, old); } catch (Exception) { }
                    throw new ModsException("It could not be installed: " + fail + "." + (aside.Count == 0 ? "" : " The one installed before is kept."));
                }

                // mods.List is called again for each new folder; MarkChanged runs only when some
                // new folder is listed as Built and BuiltMark returns null.
                if (made.Select(p => mods.List(root, true).FirstOrDefault(x => SellanixContext.SamePath(x.Path, p)))
                        .Any(x => x != null && x.Built) && mods.BuiltMark(game) == null)
                {
                    mods.MarkChanged(game);
                }

                ctx.Log.Write("mods: installed " + m.Name + " (" + m.Id + ") into " + made.Count + " folder(s), the first " + made[0]);
                string answer = "Installed into mods" + Path.DirectorySeparatorChar + Path.GetFileName(made[0]) + ".";
                if (made.Count > 1)
                    answer += " It came with " + made.Count + " options: " + (off ? "all are off, as the one before was" : "the first is on, the others are off") + ". Choose on the Mods page.";
                if (fail != null)
                    answer += " The other options could not be installed: " + fail + ".";
                if (aside.Count > 0)
                    answer += " The version before is kept in mods" + Path.DirectorySeparatorChar + ".removed.";
                // The exefs hint is added only when a new folder has an exefs folder with at least
                // one entry in it.
                if (made.Any(p => Directory.Exists(Path.Combine(p, "exefs")) && Directory.EnumerateFileSystemEntries(Path.Combine(p, "exefs")).Any()))
                    answer += " It changes the game's code (exefs): build the game again to apply it.";
                return answer;
            }
        }
        finally { Partial.Remove(stage); }
    }

    /// <summary>Download one archive into the hidden stage folder and unpack it there; on failure the stage is removed.</summary>
    private async Task<string> DownloadUnpackAsync(HttpClient http, GbMod m, GbFile f, string within, string stage,
        Action<DownloadProgress>? progress, CancellationToken token)
    {
        // Leftovers from an earlier run are cleared before the stage is made again.
        Partial.Remove(stage);
        Directory.CreateDirectory(stage);
        // Failing to set the hidden attribute is ignored; the download goes ahead.
        try { File.SetAttributes(stage, File.GetAttributes(stage) | FileAttributes.Hidden); } catch (Exception) { }
        // An empty file name becomes "mod.zip"; any other name goes through SafeName first.
        string archive = Path.Combine(stage, SafeName(f.Name.Length == 0 ? "mod.zip" : f.Name));
        ctx.Log.Write("mods: installing " + m.Name + " (" + m.Id + "), file " + f.Name + " (" + f.Bytes + " bytes) from " + f.Url);
        try
        {
            // The limit handed to the downloader is twice the listed size plus 256 MiB, or 16 GiB
            // when the size is unknown. Example: a 10 MiB file gives 276 MiB.
            long cap = f.Bytes > 0 ? f.Bytes * 2 + (256L << 20) : 16L << 30;
            await new Downloader(ctx).ToFileAsync(http, f.Url, archive, 0, progress, token, cap).ConfigureAwait(false);
            string unpacked = Path.Combine(stage, "unpacked");
            // Unpacking runs on the thread pool; the token only keeps that work from starting if
            // it is already cancelled.
            await Task.Run(() => mods.Unpack(within, archive, unpacked), token).ConfigureAwait(false);
            return unpacked;
        }
        catch (Exception) { Partial.Remove(stage); throw; }
    }

    /// <summary>The folders that can be the root of a mod: one with a romfs or exefs, and, apart from those, folders that hold the game's own folders with no wrapper.</summary>
    private static (List<string> Roots, List<string> Top) FindRoots(string dir)
    {
        var roots = new List<string>();
        var bare = new List<string>();

        // A folder with romfs or exefs is a root, and nothing below it is searched. A folder with
        // a game folder directly inside is bare. Otherwise the search goes down, stopping below
        // depth 5.
        void Look(string d, int depth)
        {
            if (Directory.Exists(Path.Combine(d, "romfs")) || Directory.Exists(Path.Combine(d, "exefs"))) { roots.Add(d); return; }
            var subs = Directory.GetDirectories(d).OrderBy(x => x, StringComparer.Ordinal).ToList();
            if (subs.Any(s => RomfsDirs.Any(r => string.Equals(Path.GetFileName(s), r, StringComparison.OrdinalIgnoreCase)))) { bare.Add(d); return; }
            if (depth >= 5) return;
            foreach (string s in subs) Look(s, depth + 1);
        }
        Look(dir, 0);
        return (roots, bare);
    }

    /// <summary>The number the new mods continue from: one past the highest number already there.</summary>
    private static int NextNumber(string root)
    {
        // Folders whose names carry no number are ignored, so an empty mods folder gives 1.
        int n = 0;
        foreach (string d in Directory.GetDirectories(root))
            if (Mods.Parse(Path.GetFileName(d)).Item2 is { } k) n = Math.Max(n, k);
        return n + 1;
    }

    /// <summary>Install a kit into kits beside the game, unless this version is there already, and start its installer.</summary>
    private async Task<string> InstallKitAsync(HttpClient http, GbMod m, GbFile f, string game, Kit k,
        Action<DownloadProgress>? progress, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows())
            throw new ModsException(m.Name + " is not available on Linux from the launcher yet: download it from its page and follow its own steps.");
        string kits = Path.Combine(game, "kits");
        string folder = Path.Combine(kits, k.Folder);
        string stage = Path.Combine(kits, ".sellanix-download");
        ctx.Require(stage);
        // The download is skipped only when the info file names this kit, is at least as new as
        // the chosen file, and the start file exists.
        bool have = ReadJson(Path.Combine(folder, KitInfoFile)) is { } kv && kv.Id == k.Id && kv.Date >= f.Added
            && File.Exists(Path.Combine(folder, k.Start));
        if (!have)
        {
            ctx.Log.Write("mods: " + m.Name + " is a kit: into " + folder);
            string unpacked = await DownloadUnpackAsync(http, m, f, kits, stage, progress, token).ConfigureAwait(false);
            try
            {
                string? top = FindKitTop(unpacked, k.Start, 0);
                if (top == null) throw new ModsException("This download has no \"" + k.Start + "\" in it: GameBanana's file may have changed. Nothing was installed.");
                // MoveOver merges into the existing folder, so files from an older version that
                // the new archive lacks are left in place.
                try { MoveOver(top, folder); }
                catch (Exception ex) { throw new ModsException("It could not be put into kits\\" + k.Folder + ": " + ex.Message + ". If " + m.Name + " is running, close it and try again."); }
                // The info file is written only after the move succeeds, so a failed move leaves
                // the older date and the next attempt downloads again.
                File.WriteAllText(Path.Combine(folder, KitInfoFile), InfoJson(m.Name, m, f, true));
            }
            finally { Partial.Remove(stage); }
        }
        // This check runs whether or not the kit was just installed, before anything is started.
        if (!ctx.Allowed(folder))
            throw new ModsException(ctx.TestOnly);
        // started through cmd in a window of its own, which the user follows
        try
        {
            // The path goes inside an extra pair of quotes because cmd /c strips the outer pair,
            // which keeps a path with spaces whole.
            var si = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"), "/c \"\"" + Path.Combine(folder, k.Start) + "\"\"")
            { UseShellExecute = false, CreateNoWindow = false, WorkingDirectory = folder };
            // The process handle is let go at once; the launcher does not wait for the kit to
            // finish.
            Process.Start(si)?.Dispose();
        }
        catch (Exception ex) { throw new ModsException(k.Start + " could not be started (" + ex.Message + "). It is in kits\\" + k.Folder + " beside the game: start it from there."); }
        ctx.Log.Write("mods: kit " + m.Name + " " + (have ? "installed already" : "installed") + ", started: " + Path.Combine(folder, k.Start));
        return (have ? "Started" : "Installed into kits\\" + k.Folder + " and started") + " in a window of its own. Follow its steps there.";
    }

    /// <summary>The folder inside the unpacked archive that holds the kit's executable, looked for at the top and up to three levels down.</summary>
    private static string? FindKitTop(string dir, string start, int depth)
    {
        // The file name is matched case-insensitively; subfolders are tried in ordinal order and
        // the first hit wins.
        if (Directory.GetFiles(dir).Any(f => string.Equals(Path.GetFileName(f), start, StringComparison.OrdinalIgnoreCase))) return dir;
        if (depth >= 3) return null;
        foreach (string d in Directory.GetDirectories(dir).OrderBy(x => x, StringComparer.Ordinal))
            if (FindKitTop(d, start, depth + 1) is string t) return t;
        return null;
    }

    /// <summary>Move the contents of one folder into another, overwriting files already there, without deleting the target folder.</summary>
    private static void MoveOver(string from, string into)
    {
        Directory.CreateDirectory(into);
        foreach (string f in Directory.GetFiles(from))
        {
            string to = Path.Combine(into, Path.GetFileName(f));
            // Attributes are reset before overwriting, because File.Move with overwrite fails on a
            // read-only target.
            if (File.Exists(to)) File.SetAttributes(to, FileAttributes.Normal);
            File.Move(f, to, overwrite: true);
        }
        foreach (string d in Directory.GetDirectories(from))
            MoveOver(d, Path.Combine(into, Path.GetFileName(d)));
    }
}
