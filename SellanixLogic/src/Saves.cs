#pragma warning disable CS1591
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sellanix.Logic;

/// <summary>Finds save sets on disk and copies them between Sellanix's save folder and the emulators'.</summary>
public sealed class Saves
{
    public const string TitleId = "0400486024DEC000";
    public const string SellanixUid = "5a3c9e1f0b7d24680000000000000001";
    public const int SlotCount = 6;

    private readonly SellanixContext ctx;

    public Saves(SellanixContext ctx) => this.ctx = ctx;

    public string SellanixFolder(string game) => ctx.Platform.SaveFolder(game, SellanixUid);

    /// <summary>The held-aside world sitting next to a save folder, or null for nand or anything off
    /// the save/&lt;dir&gt; layout. Can legitimately not exist.</summary>
    private static string? SellanixTx(string save)
    {
        // Trailing separators are trimmed first, because Path.GetDirectoryName of "…/save/x/"
        // would return "…/save/x" rather than "…/save".
        var parent = Path.GetDirectoryName(save.TrimEnd('\\', '/'));
        if (parent is null || !string.Equals(Path.GetFileName(parent), "save", StringComparison.OrdinalIgnoreCase))
            return null;
        var profile = Path.GetDirectoryName(parent);
        // For ".../profile/save/<dir>" this gives ".../profile/save-tx/<dir>"; any other layout,
        // nand included, gives null.
        return profile is null ? null : Path.Combine(profile, "save-tx", Path.GetFileName(save.TrimEnd('\\', '/')));
    }

    /// <summary>The save-set folder Sellanix reads: the newest ready-NNN commit in the held-aside
    /// world that holds a save, or else the save folder itself.</summary>
    public string SellanixNewest(string game)
    {
        var folder = SellanixFolder(game);
        try
        {
            var tx = SellanixTx(folder);
            if (tx is not null && Directory.Exists(tx))
            {
                // The pattern allows at most nine digits, so int.Parse cannot overflow; a folder
                // like ready-abc or ready-1234567890 is ignored rather than throwing.
                var ready = Directory.GetDirectories(tx, "ready-*")
                    .Select(d => (dir: d, m: Regex.Match(Path.GetFileName(d), @"^ready-(\d{1,9})$")))
                    .Where(r => r.m.Success && IsSaveSet(r.dir))
                    .OrderByDescending(r => int.Parse(r.m.Groups[1].Value)).FirstOrDefault().dir;
                if (ready is not null) return ready;
            }
        }
        catch (Exception) { }
        return folder;
    }

    public IReadOnlyList<SaveSlot> Slots(string game) => SlotsIn(SellanixNewest(game));

    public static IReadOnlyList<SaveSlot> SlotsIn(string saveFolder)
    {
        var list = new List<SaveSlot>();
        for (var i = 0; i < SlotCount; i++)
        {
            var dir = Path.Combine(saveFolder, "slot_" + i.ToString("00"));
            var save = Path.Combine(dir, "progress.sav");
            var caption = Path.Combine(dir, "caption.sav");
            var used = File.Exists(save);
            DateTime? written = null;
            // the later write time of the two files
            try
            {
                // Either file may be missing; a slot holding only caption.sav still gets a time
                // but stays unused.
                var times = new[] { save, caption }.Where(File.Exists).Select(File.GetLastWriteTime).ToList();
                if (times.Count > 0) written = times.Max();
            }
            catch (Exception) { }
            // Used depends only on progress.sav; Caption is null when caption.sav is absent.
            list.Add(new SaveSlot(i, dir, used, File.Exists(caption) ? caption : null, written));
        }
        return list;
    }

    public SaveSlot? Newest(string game) => Slots(game).Where(s => s.Used)
        .OrderByDescending(s => s.Caption is null ? s.Written ?? DateTime.MinValue : File.GetLastWriteTime(s.Caption)).FirstOrDefault();

    /// <summary>a folder counts only if it holds an actual save, so a cache directory never masquerades as one</summary>
    public static bool IsSaveSet(string dir)
    {
        if (!Directory.Exists(dir)) return false;
        // Any one of the three files is enough; all other folder contents are ignored.
        return File.Exists(Path.Combine(dir, "option.sav"))
            || File.Exists(Path.Combine(dir, "slot_00", "progress.sav"))
            || File.Exists(Path.Combine(dir, "account.sav"));
    }

    /// <summary>Reads a folder found on disk into the value the UI and the scanners share.</summary>
    public static SaveSet Describe(string name, string dir)
    {
        var set = new SaveSet { Name = name, Folder = dir };
        if (!Directory.Exists(dir)) { set.Empty = true; return set; }
        // Counts only slot folders that hold progress.sav, matching what SlotsIn treats as used.
        set.Slots = Directory.GetDirectories(dir, "slot_*").Count(d => File.Exists(Path.Combine(d, "progress.sav")));
        var files = Directory.GetFiles(dir, "*.sav", SearchOption.AllDirectories);
        set.Empty = files.Length == 0;
        // An existing folder with no .sav files gets DateTime.MinValue and so sorts after every
        // real set.
        set.Last = files.Length > 0 ? files.Max(f => File.GetLastWriteTime(f)) : DateTime.MinValue;
        return set;
    }

    /// <summary>The standalone client's save set under a folder: profile/save or save, preferring the
    /// newest ready-NNN commit in save-tx, else the most recently written user folder.</summary>
    public static string? NaviSave(string dir)
    {
        try
        {
            // The profile/save layout is tried before save directly under the folder, and the
            // first root that yields anything wins.
            foreach (var root in new[] { Path.Combine(dir, "profile"), dir })
            {
                var save = Path.Combine(root, "save");
                if (!Directory.Exists(save)) continue;
                var tx = Path.Combine(root, "save-tx");
                if (Directory.Exists(tx))
                {
                    // Ten digits are allowed here, so the number is parsed as long; nine digits
                    // would always fit in int.
                    var ready = Directory.GetDirectories(tx, "ready-*")
                        .Select(d => (path: d, m: Regex.Match(Path.GetFileName(d), @"^ready-(\d{1,10})$")))
                        .Where(r => r.m.Success && IsSaveSet(r.path))
                        .OrderByDescending(r => long.Parse(r.m.Groups[1].Value)).FirstOrDefault().path;
                    if (ready is not null) return ready;
                }
                // Only 32-hex-digit user folders that hold a save are considered; the most
                // recently written one wins.
                var user = Directory.GetDirectories(save)
                    .Where(d => Regex.IsMatch(Path.GetFileName(d), "^[0-9a-fA-F]{32}$") && IsSaveSet(d))
                    .OrderByDescending(d => Describe("", d).Last).FirstOrDefault();
                if (user != null) return user;
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>the game folder a launcher names in data/launcher.json, or null</summary>
    static string? NaviGameDir(string launcher)
    {
        try
        {
            var file = Path.Combine(launcher, "data", "launcher.json");
            if (!File.Exists(file)) return null;
            // A leading byte-order mark is stripped, since JsonDocument.Parse rejects one in a
            // string.
            using var doc = JsonDocument.Parse(File.ReadAllText(file).TrimStart('\uFEFF'));
            // Null unless game_dir is a non-empty string; any read or parse error also gives null.
            return doc.RootElement.TryGetProperty("game_dir", out var gameDir) && gameDir.ValueKind == JsonValueKind.String
                && gameDir.GetString() is { Length: > 0 } path ? path : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Every save set the emulators and the standalone client hold, newest first. On Windows the
    /// Desktop and Start Menu shortcuts are read for their targets as well.</summary>
    public List<SaveSet> FindEmulatorSaves()
    {
        var a = new Gathered
        {
            found = new List<SaveSet>(),
            seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal),
        };
        var (dataRoot, configRoot) = ctx.Platform.EmulatorDataRoots;
        if (ctx.IsWindows)
        {
            Siblings(Path.Combine(configRoot, "Programs", "NX2navi"), ref a);
            // Under a test root, drives, shortcuts and Flatpak folders are skipped so the real
            // machine's saves never leak into a test.
            if (ctx.TestRoot is null)
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                            Game(Path.Combine(drive.RootDirectory.FullName, "Games", "NX2navi"), ref a);
                    }
                    catch (Exception) { }
                }
            }
            foreach (var emu in Emulators)
            {
                var root = Path.Combine(dataRoot, emu);
                // Ryujinx uses the bis layout rather than nand, so it is kept out of From.
                if (emu == "Ryujinx") RyujinxBis("Ryujinx", root, ref a);
                else From(Pretty(emu), root, ref a);
            }
            foreach (var exe in ctx.TestRoot != null ? Enumerable.Empty<string>() : ShortcutTargets())
            {
                var dir = Path.GetDirectoryName(exe);
                if (dir is null) continue;
                var name = Path.GetFileNameWithoutExtension(exe) + " (" + dir + ")";
                From(name, Path.Combine(dir, "user"), ref a);
                RyujinxBis(name, Path.Combine(dir, "portable"), ref a);
                Game(dir, ref a);
                Siblings(dir, ref a);
            }
        }
        else
        {
            var home = ctx.TestRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var emu in Emulators.Where(x => x != "Ryujinx"))
            {
                From(Pretty(emu), Path.Combine(dataRoot, emu), ref a);
                // Both the listed spelling and its lower-case form are scanned, as folder names
                // differ by case on case-sensitive file systems.
                From(Pretty(emu), Path.Combine(dataRoot, emu.ToLowerInvariant()), ref a);
            }
            RyujinxBis("Ryujinx", Path.Combine(configRoot, "Ryujinx"), ref a);
            if (ctx.TestRoot is null)
            {
                var flatpak = Path.Combine(home, ".var", "app");
                foreach (var (app, emu) in new[]
                {
                    ("dev.eden_emu.eden", "eden"),
                    ("org.yuzu_emu.yuzu", "yuzu"),
                    ("org.suyu_emu.suyu", "suyu"),
                    ("org.citron_emu.citron", "citron"),
                })
                    From(Pretty(emu) + " (Flatpak)", Path.Combine(flatpak, app, "data", emu), ref a);
                RyujinxBis("Ryujinx (Flatpak)", Path.Combine(flatpak, "org.ryujinx.Ryujinx", "config", "Ryujinx"), ref a);
            }
            Game(Path.Combine(home, "Games", "Ocarina"), ref a);
        }
        // Newest first by the latest .sav write time across each set.
        return a.found.OrderByDescending(s => s.Last).ToList();
    }

    static readonly string[] Emulators = { "eden", "EvilOOT", "yuzu", "suyu", "sudachi", "citron", "torzu", "eglantine", "Ryujinx" };

    static void Put(string name, string dir, ref Gathered a)
    {
        try
        {
            if (!IsSaveSet(dir)) return;
            // Normalised before the seen check, so one folder reached by two routes (a shortcut
            // and a drive scan) is listed once.
            var full = Path.GetFullPath(dir).TrimEnd('\\', '/');
            if (a.seen.Add(full)) a.found.Add(Describe(name, full));
        }
        catch (Exception) { }
    }

    static void From(string name, string root, ref Gathered a)
    {
        var save = Path.Combine(root, "nand", "user", "save", "0000000000000000");
        if (!Directory.Exists(save)) return;
        foreach (var d in SafeDirs(save)) Put(name, Path.Combine(d, TitleId), ref a);
    }

    /// <summary>Ryujinx's layout: bis/user/save/&lt;id&gt;/0/.</summary>
    static void RyujinxBis(string name, string root, ref Gathered a)
    {
        var bis = Path.Combine(root, "bis", "user", "save");
        if (!Directory.Exists(bis)) return;
        foreach (var d in SafeDirs(bis)) Put(name, Path.Combine(d, "0"), ref a);
    }

    static void Game(string game, ref Gathered a)
    {
        var save = NaviSave(game);
        if (save != null) Put("NX2navi", save, ref a);
    }

    /// <summary>a launcher's own game folder, and the one its launcher.json names</summary>
    static void Siblings(string launcher, ref Gathered a)
    {
        Game(Path.Combine(launcher, "game"), ref a);
        var dir = NaviGameDir(launcher);
        if (dir != null) Game(dir, ref a);
    }

    private static string Pretty(string e) => e.ToLowerInvariant() switch
    {
        "eden" => "Eden",
        "yuzu" => "yuzu",
        "suyu" => "suyu",
        "sudachi" => "Sudachi",
        "citron" => "Citron",
        "torzu" => "torzu",
        "eglantine" => "Eglantine",
        "eviloot" => "EvilOOT",
        _ => e,
    };

    /// <summary>an unreadable grandchild must not abort the whole tree</summary>
    static IEnumerable<string> SafeDirs(string d)
    {
        try { return Directory.GetDirectories(d); } catch (Exception) { return Array.Empty<string>(); }
    }

    /// <summary>Executables named by any Desktop or Start Menu shortcut.</summary>
    static IEnumerable<string> ShortcutTargets()
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return found;
        var dirs = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        };
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null) return found;
        object? shell = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            foreach (var d in dirs.Where(p => p.Length > 0 && Directory.Exists(p)))
            {
                IEnumerable<string> lnks;
                // Only the Programs folders are searched recursively; the desktops are read
                // top-level only.
                try { lnks = Directory.GetFiles(d, "*.lnk", d.EndsWith("Programs", StringComparison.OrdinalIgnoreCase) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly); }
                catch (Exception) { continue; }
                // At most 400 shortcuts per folder, bounding the COM calls.
                foreach (var lnk in lnks.Take(400))
                {
                    try
                    {
                        var sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk })!;
                        var target = sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) as string;
                        // Each shortcut object is released at once so COM references do not pile
                        // up across hundreds of shortcuts.
                        Marshal.FinalReleaseComObject(sc);
                        if (target != null && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(target)) found.Add(target);
                    }
                    catch (Exception) { }
                }
            }
        }
        catch (Exception) { }
        finally
        {
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
        return found;
    }

    /// <summary>Wherever it sits, a save set is recognised by what is in it.
    ///
    /// A directory counts only when it holds an actual save, so a cache and a shader folder are never
    /// mistaken for one.</summary>
    public static string? FindIn(string dir)
    {
        if (IsSaveSet(dir)) return dir;
        // the standalone client's own save layout comes before a blind search
        var navi = NaviSave(dir);
        if (navi != null) return navi;
        // breadth first to depth 7, capped at 4000 folders, so the shallowest save set wins
        var queue = new Queue<(string d, int depth)>();
        queue.Enqueue((dir, 0));
        int chased = 0;
        // The counter caps dequeued folders at 4000; subfolders of the last one dequeued are still
        // checked before the loop ends.
        while (queue.Count > 0 && chased++ < 4000)
        {
            var (d, depth) = queue.Dequeue();
            foreach (var sub in SafeDirs(d))
            {
                if (IsSaveSet(sub)) return sub;
                // Depth counts from the starting folder, so a save set found at most eight levels
                // down can be returned.
                if (depth < 7) queue.Enqueue((sub, depth + 1));
            }
        }
        return null;
    }

    /// <summary>The name of a running emulator, client or Sellanix that could write saves, or null.</summary>
    public string? RunningGame()
    {
        var wanted = new[] { "Sellanix", "hookshot", "EvilOOT", "eden", "yuzu", "suyu", "sudachi", "citron", "torzu", "Ryujinx", "ocarina" };
        foreach (var p in ctx.Platform.FindProcesses(wanted))
            // under a test override only a process a test can have started may count; the
            // developer's real emulators must never block a simulated run
            if (ctx.TestRoot is null || (p.Exe is not null && SellanixContext.Inside(ctx.TestRoot, p.Exe)))
                // the standalone client runs as ocarina
                return p.Name == "ocarina" ? "NX2navi" : p.Name;
        return null;
    }

    /// <summary>Stage first, lock the destination, then swap in. The lock spans the copy so that nothing
    /// can write back into the tree while the copy is under way; the source is locked as well unless
    /// SaveLock.PathOf gives both the same lock.</summary>
    public string? Copy(string from, string to, string backupRoot, string label)
    {
        var src = Path.GetFullPath(from).TrimEnd('\\', '/');
        var dst = Path.GetFullPath(to).TrimEnd('\\', '/');
        ctx.Require(dst);
        // A copy onto itself would stage from and then wipe its own source.
        if (SellanixContext.SamePath(src, dst)) throw new InvalidOperationException("That is the same save folder.");
        // refuse any overlap, because the copy stages a sibling and wipes the destination:
        // overlapping trees would stage into, or from, itself.
        if (SellanixContext.Inside(src, dst) || SellanixContext.Inside(dst, src))
            throw new InvalidOperationException("One of those save folders is inside the other.");
        // SELLANIX_SAVE_LOCK=0 turns the locks off
        var locked = ctx.Env("SELLANIX_SAVE_LOCK") != "0";
        // The destination lock is taken before the source lock; both are held until the method
        // returns, across staging, backups and the swap.
        using var destinationLock = locked ? SaveLock.Take(dst) : null;
        // Compared case-insensitively on every platform, so two lock paths differing only in case
        // count as one lock and the source is not locked a second time.
        using var sourceLock = locked && !string.Equals(SaveLock.PathOf(src), SaveLock.PathOf(dst), StringComparison.OrdinalIgnoreCase)
            ? SaveLock.Take(src) : null;
        var staging = new Partial(ctx.Platform);
        // Recover runs on the destination before staging, so anything Partial left there by an
        // interrupted earlier copy is dealt with before the new stage goes down beside it.
        Partial.Recover(dst);
        var stage = staging.Stage(src, dst);
        string? backup = null;
        // Every invalid file-name character and every space becomes '-', so "Sellanix before Eden"
        // becomes "Sellanix-before-Eden" and the label cannot add a path separator to the backup
        // path.
        var safe = string.Concat(label.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '-' : c));
        // Local time at one-second resolution; the folder backup and the -newest backup share this
        // stamp so they sort and pair together. A stamp an earlier copy took in the same second gets
        // a number, so no backup is written over.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        for (int n = 2, at = stamp.Length; Directory.Exists(Path.Combine(backupRoot, stamp + "_" + safe)) || Directory.Exists(Path.Combine(backupRoot, stamp + "_" + safe + "-newest")); n++)
            stamp = stamp[..at] + "-" + n;
        try
        {
            // back up what the destination holds, under one stamp
            if (Directory.Exists(dst) && Directory.EnumerateFileSystemEntries(dst).Any())
            {
                backup = Path.Combine(backupRoot, stamp + "_" + safe);
                ctx.Require(backup);
                Directory.CreateDirectory(backup);
                CopyTree(dst, backup);
            }
            // a commit waiting beside the destination is backed up too, under the same stamp with
            // -newest added, and stands as the backup when the destination itself was empty
            var tx = WaitingCommit(dst);
            if (tx != null)
            {
                // For example "2024-05-01_12-00-00_Sellanix-before-Eden-newest", beside the plain
                // folder backup under the same stamp.
                var txBackup = Path.Combine(backupRoot, stamp + "_" + safe + "-newest");
                ctx.Require(txBackup);
                Directory.CreateDirectory(txBackup);
                CopyTree(tx, txBackup);
                // When the destination was empty, the held-aside commit is the only backup and its
                // path is the one returned.
                backup ??= txBackup;
            }
        }
        catch (Exception)
        {
            Partial.Remove(stage);
            throw;
        }

        // Only reached once staging succeeded and every backup was written; if a backup throws,
        // the stage is removed and the destination is left untouched.
        staging.SwapIn(stage, dst);

        // the swap has committed the new copy; the old slot's held-aside world would hide the new
        // save behind an older commit. Retiring it is only safe after that commit.
        var retainedTx = SellanixTx(dst);
        // Deletion failure is swallowed: the new copy has already committed, so a leftover save-tx
        // only means SellanixNewest may still prefer an older ready commit.
        if (retainedTx != null && Directory.Exists(retainedTx))
            try { Directory.Delete(retainedTx, recursive: true); } catch (Exception) { }
        return backup;
    }

    /// <summary>The newest ready-NNN commit held aside next to a save folder that holds a save, or null.</summary>
    static string? WaitingCommit(string save)
    {
        try
        {
            var tx = SellanixTx(save);
            if (tx is null || !Directory.Exists(tx)) return null;
            // Ordered numerically, so ready-10 outranks ready-9, which a string sort would
            // reverse.
            return Directory.GetDirectories(tx, "ready-*")
                .Select(d => (dir: d, m: Regex.Match(Path.GetFileName(d), @"^ready-(\d{1,9})$")))
                .Where(r => r.m.Success && IsSaveSet(r.dir))
                .OrderByDescending(r => long.Parse(r.m.Groups[1].Value)).FirstOrDefault().dir;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(from)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
    }

    void Refuse()
    {
        var running = RunningGame();
        // Checked before any copy starts, not during it; a program started after this check is not
        // caught.
        if (running != null) throw new SavesException("Close " + running + " first: it would write its own saves back over the copy when it closes.");
    }

    /// <summary>takes an emulator's saves for Sellanix, backing up what Sellanix had first</summary>
    public Task<string?> ImportAsync(SaveSet from, string game) => Task.Run(() =>
    {
        Refuse();
        // Both checks are needed: Empty comes from an earlier scan and the folder may have changed
        // since.
        if (from.Empty || !IsSaveSet(from.Folder)) throw new SavesException("That folder has no saves to bring in.");
        var backup = Copy(from.Folder, SellanixFolder(game), ctx.SaveBackupsFolder, "Sellanix before " + from.Name);
        ctx.Log.Write("saves: " + from.Folder + " -> Sellanix" + (backup != null ? " (backup " + backup + ")" : ""));
        return backup;
    });

    /// <summary>hands Sellanix's saves over to an emulator, backing up what it had first</summary>
    public Task<string?> ExportAsync(string game, SaveSet to) => Task.Run(() =>
    {
        Refuse();
        // Exports the folder Sellanix actually reads, which may be a ready commit rather than the
        // save folder.
        var from = SellanixNewest(game);
        if (!IsSaveSet(from)) throw new SavesException("Sellanix has no saves yet to take out.");
        var backup = Copy(from, to.Folder, ctx.SaveBackupsFolder, to.Name + " before Sellanix");
        ctx.Log.Write("saves: Sellanix -> " + to.Folder + (backup != null ? " (backup " + backup + ")" : ""));
        return backup;
    });

    struct Gathered
    {
        public HashSet<string> seen;
        public List<SaveSet> found;
    }
}
