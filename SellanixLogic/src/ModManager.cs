using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sellanix.Logic;

/// <summary>
/// The game's mods folder: lists the mods in it, switches them on and off, orders and removes them,
/// and adds mods from archives. A folder whose name starts with - or _ is switched off, with everything in it;
/// the numbers in front of the top folders' names give the order the mods load in.
/// </summary>
public sealed class ModManager
{
    public long MaxBytes { get; set; } = 34359738368L;
    public int MaxFiles { get; set; } = 200000;
    /// <summary>
    /// GameRuns and Tar can be replaced after construction; by default they check the real game
    /// process and the installed tar.
    /// </summary>
    public ModManager(SellanixContext ctx) { this.ctx = ctx; GameRuns = f => new Game(ctx).IsRunning(f); Tar = DefaultTar; }
    readonly SellanixContext ctx;
    public Func<string, bool> GameRuns { get; set; }
    /// <summary>The tar program .7z and .rar archives are unpacked with; null where the PC has none.</summary>
    public Func<string> Tar { get; set; }

    static string? DefaultTar()
    {
        if (OperatingSystem.IsWindows())
        {
            var sys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
            return File.Exists(sys) ? sys : null;
        }
        // Elsewhere, bsdtar where it is installed.
        foreach (var path in new[] { "/usr/bin/bsdtar", "/bin/bsdtar", "/usr/local/bin/bsdtar" })
            if (File.Exists(path)) return path;
        return null;
    }

    // ------------------------------------------------------------------ What the launcher stores, and compares.

    static StringComparison PathCase => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// Paths are compared without case on Windows only, as its file system does.
    /// </summary>
    static bool Same(string a, string b) => string.Equals(a, b, PathCase);

    /// <summary>
    /// Eight lowercase hex characters, the form the sweep's pattern expects of a staging folder's
    /// name.
    /// </summary>
    static string Hex8() => Guid.NewGuid().ToString("N").Substring(0, 8);
    static string Full(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');
    static char Sep => Path.DirectorySeparatorChar;

    /// <summary>True when a full path names a place inside the mods folder (or the folder itself).</summary>
    public static bool Inside(string mods, string path) => SellanixContext.Inside(mods, path);

    /// <summary>
    /// Where the launcher will write or delete something, it writes only inside the mods folder,
    /// and says so out loud when a path comes out as anything else -- nothing is written or deleted.
    /// </summary>
    void Within(string mods, string path)
    {
        if (!Inside(mods, path))
            throw new InvalidOperationException("The launcher would have written outside the mods folder (" + path + "), and did not.");
        ctx.Require(path);
    }

    /// <summary>Makes a folder, under the check that it is in the mods folder -- the same as every write and delete.</summary>
    void MakeFolder(string mods, string dir) { Within(mods, dir); Directory.CreateDirectory(dir); }

    /// <summary>Renames a folder, within the mods folder only, on either end.</summary>
    void MoveFolder(string mods, string from, string to)
    {
        Within(mods, from);
        Within(mods, to);
        Directory.Move(from, to);
    }

    void Refuse(string mods)
    {
        // The game's folder is taken as the parent of the mods folder, both for the running check
        // and for the build mark.
        var folder = Path.GetDirectoryName(Full(mods)) ?? mods;
        if (GameRuns(folder)) throw new ModsException("Close the game first. Mods are added, switched, ordered and removed only while it is not running.");
    }

    static string[] Folders(string dir)
    {
        try { return Directory.GetDirectories(dir); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    // ------------------------------------------------------------------ Listing.

    /// <summary>
    /// Every mod in the folder, as the manager lists them. The numbers count the switched-on mods
    /// in the order they load, and the carried contents of a switched-on mod are what the game loads:
    /// whichever mod is later loaded wins where two carry the same file.
    /// </summary>
    public List<Mod> List(string mods, bool carried = true)
    {
        var found = new List<Mod>();
        if (Directory.Exists(mods)) Walk(mods, "", 0, null, found, carried);
        // At each level the numbers decide; levels never mix except below a switched-on parent, whose
        // contents load after it. Ties break on the text for a stable order.
        found.Sort((a, b) =>
        {
            // The order compares each level's number first. The ordinal text comparison makes
            // equal places come out the same on every run.
            var c = Mods.Compare(Mods.Place(a.Rel), Mods.Place(b.Rel));
            return c != 0 ? c : string.CompareOrdinal(a.Rel, b.Rel);
        });
        return found;
    }

    public List<Mod> ListGame(string game, bool carried = true) => List(Mods.FolderOf(game), carried);

    static void Walk(string dir, string rel, int depth, string? offAbove, List<Mod> found, bool carried)
    {
        var folder = depth > 0 ? Path.GetFileName(dir) : "";
        var (off, number, name) = Mods.Parse(folder);
        // A folder is a mod when it holds one of the parts a Switch mod has (a file of that name counts too,
        // but for cheats); nothing below it is searched then.
        if (depth > 0 && Mods.Parts.Any(part => Directory.Exists(Path.Combine(dir, part))
            || (part != "cheats" && File.Exists(Path.Combine(dir, part)))))
        {
            // Top is the first folder of the relative path, the one whose number sets the load
            // order.
            var m = new Mod { Path = dir, Rel = rel, Top = rel.Split('/')[0], Folder = folder,
                Name = name.Length > 0 ? name : folder, Number = number,
                On = offAbove == null && !off, OffAbove = offAbove, Info = ReadInfo(dir) };
            if (carried) Fill(m);
            found.Add(m);
            return;
        }
        // Mods are searched for at most four folders below the mods folder.
        if (depth >= 4) return;
        foreach (var sub in Folders(dir))
        {
            var key = Path.GetFileName(sub);
            // Folders starting with a dot are skipped, which keeps .removed and the staging
            // folders out of the list.
            if (key.Length == 0 || key[0] == '.') continue;
            Walk(sub, rel.Length > 0 ? rel + "/" + key : key, depth + 1, offAbove ?? (off ? folder : null), found, carried);
        }
    }

    public static ModInfo? ReadInfo(string dir)
    {
        try
        {
            var path = Path.Combine(dir, "sellanix_mod.json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = doc.RootElement;
            static string? S(string n, JsonElement r) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            static long N(string n, JsonElement r) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : 0L;
            // Absent or wrongly typed fields come out as null or 0. A file that cannot be read or
            // parsed gives no info at all rather than an error.
            return new ModInfo(S("name", root), S("author", root), S("page", root), N("gamebanana_id", root), S("gamebanana_model", root) == "Wip", S("file", root), N("file_date", root));
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The file a romfs-relative path comes out as: switched-on mods in the order they stack,
    /// the vanilla game under them. Null when nothing provides the file.
    /// </summary>
    public string? RomfsFile(string game, string rel)
    {
        var parts = rel.Replace('\\', '/').Split('/').Where(p => p.Length > 0).ToArray();
        // A path with "." or "..", or with a drive colon, is refused so it cannot climb out of
        // romfs.
        if (parts.Length == 0 || parts.Any(p => p == "." || p == ".." || p.IndexOf(':') >= 0)) return null;
        try
        {
            // The later a mod loads, the more it wins, so the on mods are searched from last to
            // first and the first hit is taken.
            foreach (var mod in List(Mods.FolderOf(game), false).Where(m => m.On).Reverse())
            {
                var hit = Resolve(Path.Combine(mod.Path, "romfs"), parts);
                if (hit != null) return hit;
            }
            var vanilla = Path.Combine(new[] { game, "romfs" }.Concat(parts).ToArray());
            return File.Exists(vanilla) ? vanilla : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Walks the parts down a romfs folder, never through a link.</summary>
    static string? Resolve(string romfs, string[] parts)
    {
        var dir = romfs;
        // parts holds at least one name here, so the loop always ends at the last part.
        for (var i = 0; ; i++)
        {
            if (!Directory.Exists(dir) || Mods.IsLink(dir)) return null;   // a link can lead anywhere
            dir = Path.Combine(dir, parts[i]);
            if (i == parts.Length - 1) return File.Exists(dir) ? dir : null;
        }
    }

    /// <summary>Fills in what the mod carries: its romfs files, exefs patches and cheats.</summary>
    static void Fill(Mod m)
    {
        var romfs = Path.Combine(m.Path, "romfs");
        if (Directory.Exists(romfs))
        {
            if (Mods.IsLink(romfs)) m.RomfsIsLink = true;
            else Index(m, romfs, "", 0);
        }
        m.Files.Sort(StringComparer.Ordinal);
        m.Patches = Count(Path.Combine(m.Path, "exefs"));
        m.Cheats = Count(Path.Combine(m.Path, "cheats"));
    }
    static void Index(Mod m, string dir, string rel, int depth)
    {
        if (depth > 32) return;
        FileSystemInfo[]? entries;
        try { entries = new DirectoryInfo(dir).GetFileSystemInfos(); }
        catch (Exception) { return; }
        foreach (var e in entries)
        {
            var isDir = (e.Attributes & FileAttributes.Directory) != 0;
            // Linked folders are not indexed, so a mod's file list cannot reach outside it.
            if (isDir && (e.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            var child = rel.Length > 0 ? rel + "/" + e.Name : e.Name;
            if (isDir) Index(m, e.FullName, child, depth + 1);
            else
            {
                m.Files.Add(Mods.Key(child));
                try { m.Bytes += ((FileInfo)e).Length; } catch (Exception) { }
            }
        }
    }
    static int Count(string dir)
    {
        try
        {
            return Directory.Exists(dir) && !Mods.IsLink(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length : 0;
        }
        catch (Exception) { return 0; }
    }

    // ------------------------------------------------------------------ Rebuilding.

    public string? BuiltMark(string game)
    {
        var stored = ctx.Settings.ModsBuilt;
        // The mark is stored as "game|state", and only one game's mark is kept at a time.
        return stored != null && stored.StartsWith(game + "|", StringComparison.OrdinalIgnoreCase)
            ? stored.Substring(game.Length + 1) : null;
    }

    public void MarkBuilt(string game) => ctx.Settings.ModsBuilt = game + "|" + Mods.CodeState(ListGame(game));
    /// <summary>Records a change to the exeFS patches where no build is marked for the game yet.</summary>
    public void MarkChanged(string game) { if (BuiltMark(game) == null) ctx.Settings.ModsBuilt = game + "|changed"; }

    /// <summary>True when exeFS patches changed since the game was last built by hand.</summary>
    public bool NeedsRebuild(string game) => Mods.NeedsBuild(Mods.CodeState(ListGame(game)), BuiltMark(game));

    // ------------------------------------------------------------------ The manager's actions. Each one is refused while the game runs.

    /// <summary>
    /// Switches a mod on or off by taking the - or _ off the front of its folder's name, or putting a - there.
    /// A mod inside a switched-off folder cannot be switched on by itself.
    /// Returns the mod's new folder.
    /// </summary>
    public string SetOn(string mods, Mod mod, bool on)
    {
        Refuse(mods);
        if (!Directory.Exists(mod.Path)) throw new ModsException(mod.Name + " is no longer in the mods folder.");
        var off = Mods.Parse(mod.Folder).Off;
        if (on && mod.OffAbove != null) throw new ModsException(mod.Name + " is inside the folder " + mod.OffAbove + ", whose name switches off everything in it. Take the - or _ off that folder's name.");
        // A mod already in the asked-for state is left as it is.
        if (on == !off) return mod.Path;
        var name = on ? mod.Folder.TrimStart('-', '_') : "-" + mod.Folder;
        // A folder named only "-" would keep no name, and one left starting with "." would be
        // hidden from the listing.
        if (name.Length == 0 || name[0] == '.') throw new ModsException("Without the " + mod.Folder[0] + " in front, the folder " + mod.Folder + " has no name the game looks at. Rename it by hand.");
        var target = Path.Combine(Path.GetDirectoryName(mod.Path)!, name);
        if (Directory.Exists(target) || File.Exists(target)) throw new ModsException("There is already a folder named " + name + " in the mods folder. Rename or remove one of the two first.");
        try
        {
            MoveFolder(mods, mod.Path, target);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            throw new ModsException(mod.Name + " could not be switched " + (on ? "on" : "off") + ": " + e.Message + " Close any window that shows its folder and try again.");
        }
        // Only mods marked Built change the exeFS build state, so only they mark the game as
        // changed.
        if (mod.Built) MarkChanged(Path.GetDirectoryName(Full(mods))!);
        ctx.Log.Write("mods: " + mod.Name + " switched " + (on ? "on" : "off"));
        return target;
    }

    /// <summary>
    /// Moves a mod one place earlier or later in the order, renumbering the top folders with their names kept.
    /// False where it is already first or last.
    /// </summary>
    public bool Move(string mods, Mod mod, bool later)
    {
        Refuse(mods);
        var tops = Mods.Tops(List(mods));
        var i = tops.FindIndex(t => Same(t, mod.Top));
        if (i < 0) throw new ModsException(mod.Name + " is no longer in the mods folder.");
        var j = i + (later ? 1 : -1);
        // False, not an error, when the mod is already at the end it would move towards.
        if (j < 0 || j >= tops.Count) return false;
        (tops[i], tops[j]) = (tops[j], tops[i]);
        Number(mods, tops);
        if (mod.Built) MarkChanged(Path.GetDirectoryName(Full(mods))!);
        return true;
    }

    void Number(string mods, List<string> tops)
    {
        // Three digits are used from 100 top folders on, so every name sorts the same as its
        // number.
        var width = tops.Count >= 100 ? "000" : "00";
        var moves = new List<(string From, string To)>();
        for (var i = 0; i < tops.Count; i++)
        {
            var (_, _, name) = Mods.Parse(tops[i]);
            // The switch marks of the folder stay in front of whatever the number is, on and off alike.
            var mark = tops[i][..^tops[i].TrimStart('-', '_').Length];
            var wanted = mark + (i + 1).ToString(width) + "-" + name;
            // Folders already named as wanted are left alone, so a swap renames only the two that
            // moved.
            if (!string.Equals(tops[i], wanted, StringComparison.Ordinal)) moves.Add((tops[i], wanted));
        }
        // Names leaving are compared without case, so a rename that only changes case is not
        // mistaken for a clash.
        var leaving = new HashSet<string>(moves.Select(p => p.From), StringComparer.OrdinalIgnoreCase);
        foreach (var (_, wanted) in moves)
        {
            var target = Path.Combine(mods, wanted);
            if (!leaving.Contains(wanted) && (Directory.Exists(target) || File.Exists(target)))
                throw new ModsException("There is already something named " + wanted + " in the mods folder, where a mod's folder would be renamed to. Rename or remove it first. Nothing was changed.");
        }
        var plan = new List<(string From, string To)>();
        // Swapping 01-a and 02-b would rename each onto the other's current name. Both are first
        // moved to free names, then to their new ones.
        if (moves.Any(p => leaving.Contains(p.To)))
        {
            // Where one folder takes another's name, all of them go through names nothing has first.
            var aside = ".moving-" + Hex8() + "-";
            // The temporary names start with a dot, so the listing skips them if it runs in
            // between.
            plan.AddRange(moves.Select((p, i) => (p.From, aside + i)));
            plan.AddRange(moves.Select((p, i) => (aside + i, p.To)));
        }
        else plan.AddRange(moves);
        var done = new List<(string From, string To)>();
        try
        {
            foreach (var (from, to) in plan)
            {
                MoveFolder(mods, Path.Combine(mods, from), Path.Combine(mods, to));
                done.Add((from, to));
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            var back = true;
            // Renames are undone last-first, so each folder returns to the name it left before
            // that name is needed again.
            for (var i = done.Count - 1; i >= 0; i--)
                try { MoveFolder(mods, Path.Combine(mods, done[i].To), Path.Combine(mods, done[i].From)); }
                catch (Exception) { back = false; }
            throw new ModsException("The mods could not be put in that order: " + e.Message + (back ? " Nothing was changed." : " Some folders have their new names and some their old ones.") + " Close any window that shows a mod's folder and try again.");
        }
    }

    /// <summary>Moves a mod into the mods folder's .removed folder, so nothing is deleted.</summary>
    public string Remove(string mods, Mod mod)
    {
        Refuse(mods);
        if (!Directory.Exists(mod.Path)) throw new ModsException(mod.Name + " is no longer in the mods folder.");
        var removed = Path.Combine(mods, ".removed");
        try
        {
            MakeFolder(mods, removed);
            // A folder made of marks alone is set aside under the name "mod".
            var target = Free(removed, mod.Folder.TrimStart('-', '_') is { Length: > 0 } n ? n : "mod");
            MoveFolder(mods, mod.Path, target);
            if (mod.Built) MarkChanged(Path.GetDirectoryName(Full(mods))!);
            ctx.Log.Write("mods: " + mod.Name + " removed to " + target);
            return target;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            throw new ModsException(mod.Name + " could not be removed: " + e.Message + " Close any window that shows its folder and try again.");
        }
    }

    internal static string Free(string dir, string name)
    {
        for (var i = 1; ; i++)
        {
            // The first free name is taken: "x", then "x (2)", "x (3)" and so on.
            var candidate = Path.Combine(dir, i == 1 ? name : name + " (" + i + ")");
            if (!Directory.Exists(candidate) && !File.Exists(candidate)) return candidate;
        }
    }

    // ------------------------------------------------------------------ Adding a mod: the archive is checked before anything is written, then unpacked into the mods folder whole.

    /// <param name="archive">a .zip, .7z or .rar file</param>
    public Mod Add(string mods, string archive, Action<double>? progress = null)
    {
        Refuse(mods);
        var kind = Path.GetExtension(archive).ToLowerInvariant();
        if (kind != ".zip" && kind != ".7z" && kind != ".rar") throw new ModsException("That is no .zip, .7z or .rar file.");
        if (!File.Exists(archive)) throw new ModsException("The file is not there: " + archive);
        string stage;
        try
        {
            MakeFolder(mods, mods);
            Sweep(mods);
            stage = Path.Combine(mods, ".adding-" + Hex8());
            MakeFolder(mods, stage);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            throw new ModsException("The mods folder could not be written to: " + e.Message);
        }
        try
        {
            var into = Path.Combine(stage, "x");
            Unpack(mods, archive, into, progress);
            var root = FindRoot(into);
            // An archive whose mod sits at its top level, or in a folder with a generic name,
            // takes its name from the archive file instead.
            var name = Mods.Clean(Same(Full(root), Full(into)) || Mods.Generic(Path.GetFileName(root))
                ? Path.GetFileNameWithoutExtension(archive) : Path.GetFileName(root));
            var taken = Mods.Tops(List(mods)).Select(t => Mods.Parse(t).Number)
                .Where(n => n != null).Select(n => n!.Value).ToList();
            // A new mod is numbered after the highest number already in use, so it loads last. A
            // name that already carries a number keeps it.
            if (taken.Count > 0 && Mods.Parse(name).Number == null)
            {
                // The width grows to three digits from 100 on: after 99 the new mod becomes
                // "100-name".
                var width = taken.Max() + 1 >= 100 ? "000" : "00";
                name = (taken.Max() + 1).ToString(width) + "-" + name;
            }
            var target = Free(mods, name);
            MoveFolder(mods, root, target);
            progress?.Invoke(1);
            // The mod is listed again so the caller gets what the listing would show, including
            // its carried files and switch state.
            var mod = List(mods).FirstOrDefault(m => Same(m.Path, target))
                ?? throw new ModsException("The mod was unpacked into " + target + ", but the game would not find it there.");
            if (mod.Built) MarkChanged(Path.GetDirectoryName(Full(mods))!);
            ctx.Log.Write("mods: added " + mod.Rel + " from " + Path.GetFileName(archive));
            return mod;
        }
        catch (ModsException) { throw; }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is NotSupportedException || e is ArgumentException)
        {
            throw new ModsException(ctx.Platform.IsDiskFull(e) ? "The disk filled while the archive was unpacked. Nothing was added."
                : "The archive could not be unpacked: " + e.Message + " Nothing was added.");
        }
        finally
        {
            // The mod root has already been moved out by this point. Whatever remains in the
            // staging folder, or the whole of it after a failure, is emptied here.
            Delete(mods, stage);
        }
    }

    /// <summary>Unpacks into an empty folder, checking the archive before and after: zip by the launcher, 7z and rar with the PC's tar.</summary>
    internal void Unpack(string mods, string archive, string into, Action<double>? progress = null)
    {
        var kind = Path.GetExtension(archive).ToLowerInvariant();
        if (kind == ".zip") UnpackZip(mods, archive, into, progress);
        else UnpackWithTar(mods, archive, into, kind);
        // Linked files are looked for after tar only. The zip path has already refused every link
        // from the entries' own attributes before writing.
        Check(into, kind != ".zip");
    }

    // Staging folders left behind by an earlier run are removed once they are a day old.
    static readonly Regex StagingName = new("^" + Regex.Escape(".adding-") + "[0-9a-f]{8}$");
    void Sweep(string mods)
    {
        foreach (var dir in Folders(mods))
            try { if (StagingName.IsMatch(Path.GetFileName(dir)) && DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) > TimeSpan.FromDays(1)) Delete(mods, dir); }
            catch (Exception) { }
    }
    void Delete(string mods, string dir)
    {
        try
        {
            Within(mods, dir);
            // Only the launcher's own staging folders, right in the mods folder, are ever emptied.
            if (!Same(Path.GetDirectoryName(Full(dir)) ?? "", Full(mods)) || !Path.GetFileName(Full(dir)).StartsWith(".adding-", StringComparison.Ordinal)) return;
            Empty(dir);           // a link inside is removed, never followed
        }
        catch (Exception) { }
    }
    internal static void Empty(string dir)
    {
        foreach (var e in new DirectoryInfo(dir).GetFileSystemInfos())
        {
            try
            {
                if ((e.Attributes & FileAttributes.ReadOnly) != 0) e.Attributes &= ~FileAttributes.ReadOnly;
                // The read-only flag is cleared first, or the delete of that entry would fail. A
                // linked folder is deleted as an entry and not walked into, so nothing outside it
                // is emptied.
                if ((e.Attributes & FileAttributes.Directory) != 0 && (e.Attributes & FileAttributes.ReparsePoint) == 0) Empty(e.FullName);
                else if ((e.Attributes & FileAttributes.Directory) != 0) Directory.Delete(e.FullName, false);
                else File.Delete(e.FullName);
            }
            catch (Exception) { }
        }
        // The folder is only removed once it is empty; whatever could not be deleted keeps it in
        // place without an error.
        try { Directory.Delete(dir, false); } catch (Exception) { }
    }

    void UnpackZip(string mods, string archive, string into, Action<double>? progress)
    {
        ZipArchive zip;
        try { zip = ZipFile.OpenRead(archive); }
        catch (Exception e) when (e is InvalidDataException || e is IOException || e is UnauthorizedAccessException || e is NotSupportedException)
        {
            throw new ModsException("That is not a zip file the launcher can read (" + e.Message + "). Nothing was added.");
        }
        using (zip)
        {
            ReadOnlyCollection<ZipArchiveEntry> entries;
            try { entries = zip.Entries; }      // the archive's directory is read here
            catch (ArgumentException) { throw new ModsException("The archive holds a name with a character Windows does not allow. Nothing was unpacked."); }
            catch (InvalidDataException e) { throw new ModsException("That is not a zip file the launcher can read (" + e.Message + "). Nothing was added."); }
            if (entries.Count > MaxFiles) throw new ModsException("The archive holds " + entries.Count + " files, more than the " + MaxFiles + " a mod may have. Nothing was added.");
            // Nothing is unpacked before all of it is known to be wanted: links in any form, devices, escapes,
            // an archive of more than the launcher's limit or than the folder has room for.
            long total = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                var named = Mods.Unsafe(entry.FullName, true);
                if (named != null) throw new ModsException("The archive holds " + named + ": \"" + Mods.Short(entry.FullName) + "\". Nothing was unpacked.");
                // The file type is taken from the upper bits of the external attributes. Entries
                // from archives that record none come out as 0 and are treated as plain.
                var type = entry.ExternalAttributes >> 16 & 0xF000;
                if (type == 0xA000 || (entry.ExternalAttributes & 0x400) != 0)
                    throw new ModsException("The archive holds a link (\"" + Mods.Short(entry.FullName) + "\"), which could point anywhere on this PC. Nothing was unpacked.");
                if (type is not (0 or 0x8000 or 0x4000)) throw new ModsException("The archive holds something that is neither a file nor a folder (\"" + Mods.Short(entry.FullName) + "\"). Nothing was unpacked.");
                // Names are compared as written down, with empty and "." parts dropped: "a//./b"
                // and "a/b" count as the same file. The comparison ignores case so a
                // case-insensitive disk cannot merge two of them.
                var key = string.Join("/", entry.FullName.Replace('\\', '/').Split('/').Where(p => p.Length > 0 && p != "."));
                if (key.Length == 0) continue;
                if (!seen.Add(key)) throw new ModsException("The archive holds two files of one name (\"" + Mods.Short(entry.FullName) + "\"). Nothing was unpacked.");
                // The total is only added to once the entry alone is within the limit, so the
                // running sum stays small enough never to overflow. A negative declared length is
                // refused outright.
                if (entry.Length < 0 || entry.Length > MaxBytes || (total += entry.Length) > MaxBytes) throw new ModsException(TooBig());
            }
            // Every entry is allowed 4096 bytes on top of its size for the disk's own overhead.
            // For example, 1000 entries holding 10 MB together ask for about 14 MB.
            var room = ctx.SpaceProblem("this mod", total + (long)entries.Count * 4096, mods);
            if (room != null) throw new ModsException(room);
            MakeFolder(mods, into);
            var under = Full(into) + Path.DirectorySeparatorChar;
            var buffer = new byte[65536];
            long written = 0;
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var path = entry.FullName.Replace('\\', '/');
                var target = Path.GetFullPath(Path.Combine(into, path.Replace('/', Path.DirectorySeparatorChar)));
                // The separator is appended on both sides, so a sibling such as x2 cannot pass as
                // lying under x. The staging folder itself, reached by an entry that resolves to
                // it, still matches.
                if (!(target + Path.DirectorySeparatorChar).StartsWith(under, PathCase))
                    throw new ModsException("The archive holds a path that leaves its own folder: \"" + Mods.Short(entry.FullName) + "\".");
                Within(mods, target);
                if (path.EndsWith('/')) { Directory.CreateDirectory(target); continue; }   // a folder written down as a file
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                long read = 0;
                using (var source = entry.Open())
                using (var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    int n;
                    while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The entry's declared length was already counted against the limits, so a
                        // stream that yields more than it declared is stopped here. `written` caps
                        // the whole archive as well.
                        if ((read += n) > entry.Length || (written += n) > MaxBytes) throw new ModsException("The archive unpacks to more than it says (\"" + Mods.Short(entry.FullName) + "\"). Nothing was added.");
                        file.Write(buffer, 0, n);
                    }
                }
                try { File.SetLastWriteTime(target, entry.LastWriteTime.DateTime); } catch (Exception) { }
                // Progress is reported every 32 entries and stays below 0.95. The final step to 1
                // is reported by Add once the mod is in place.
                if ((i & 31) == 0 && progress != null) progress.Invoke(0.95 * i / entries.Count);
            }
        }
    }

    /// <summary>
    /// With the default MaxBytes of 34359738368 this says 32 GB.
    /// </summary>
    string TooBig() => "The archive unpacks to more than " + (MaxBytes >> 30) + " GB, the most a mod may take. Nothing was added.";

    static string ByHand(string kind) => " Unpack the " + kind + " file yourself and put the mod's folder (the one that holds romfs) into the mods folder.";

    /// <summary>
    /// Unpacks a .7z or .rar with the PC's tar (tar.exe or bsdtar).
    /// Its listing is checked before anything is unpacked, as a zip's entries are.
    /// </summary>
    void UnpackWithTar(string mods, string archive, string into, string kind)
    {
        var tar = Tar();
        if (tar == null)
            throw new ModsException(OperatingSystem.IsWindows()
                ? "This PC has no tar.exe in its System32 folder (Windows 10 and 11 bring one), and the launcher opens " + kind + " files with nothing else." + ByHand(kind)
                : "This PC has no bsdtar (libarchive's tar; GNU tar does not read " + kind + " files)." + ByHand(kind));
        MakeFolder(mods, into);
        // Asking for one line more than MaxFiles lets the count check below tell "exactly at the
        // limit" from "over it".
        var (code, list, error) = Run(tar, new[] { "-tf", archive }, into, MaxFiles + 1);
        if (code != 0) throw new ModsException("This PC's tar could not read the " + kind + " file (" + Reason(error, code) + ")." + ByHand(kind));
        if (list.Count > MaxFiles) throw new ModsException("The archive holds more than the " + MaxFiles + " files a mod may have. Nothing was added.");
        foreach (var name in list)
        {
            var named = Mods.Unsafe(name, false);
            if (named != null) throw new ModsException("The archive holds " + named + ": \"" + Mods.Short(name) + "\". Nothing was unpacked.");
        }
        var (vcode, verbose, verror) = Run(tar, new[] { "-tvf", archive }, into, MaxFiles + 1);
        // Line i of the verbose listing is paired with name i of the plain listing for the
        // messages below, so the two listings must hold the same number of lines.
        if (vcode != 0 || verbose.Count != list.Count)
            throw new ModsException("This PC's tar could not list the " + kind + " file (" + Reason(verror, vcode) + ")." + ByHand(kind));
        long total = 0;
        for (var i = 0; i < verbose.Count; i++)
        {
            var f = verbose[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Each verbose line is read as a mode string of at least ten characters in the first
            // field and the size in the fifth. A line that does not fit refuses the whole archive
            // rather than guessing.
            if (f.Length < 6 || f[0].Length < 10 || !long.TryParse(f[4], out var size) || size < 0)
                throw new ModsException("This PC's tar lists the " + kind + " file in a way the launcher cannot read, so it was not unpacked." + ByHand(kind));
            // The first character of the mode gives the kind of entry; only plain files and
            // folders get past the next check.
            if (f[0][0] is 'l' or 'h') throw new ModsException("The archive holds a link (\"" + Mods.Short(list[i]) + "\"), which could point anywhere on this PC. Nothing was unpacked.");
            if (f[0][0] != '-' && f[0][0] != 'd') throw new ModsException("The archive holds something that is neither a file nor a folder (\"" + Mods.Short(list[i]) + "\"). Nothing was unpacked.");
            // Each size is at most MaxBytes, and the total is at most MaxBytes before each
            // addition, so the sum cannot overflow a long.
            if (size > MaxBytes || (total += size) > MaxBytes) throw new ModsException(TooBig());
        }
        var room = ctx.SpaceProblem("this mod", total + (long)list.Count * 4096, mods);
        if (room != null) throw new ModsException(room);
        Within(mods, into);
        var (ecode, _, eerror) = Run(tar, new[] { "-xf", archive, "-C", into }, into, 0);
        if (ecode != 0) throw new ModsException("This PC's tar could not unpack the " + kind + " file (" + Reason(eerror, ecode) + "). Nothing was added." + ByHand(kind));
    }

    static string Reason(string error, int code)
    {
        var line = error.Replace("\r", "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        return line == null ? "exit code " + code : Mods.Short(line);
    }

    /// <summary>Runs a PC tool: its output taken as it runs, its error text once it is done, and the process never left running.</summary>
    static (int Code, List<string> Output, string Error) Run(string exe, IEnumerable<string> arguments, string dir, int most)
    {
        var start = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();      // read as it runs, or a full pipe holds the whole thing up
        var output = new List<string>();
        string? line;
        while ((line = process.StandardOutput.ReadLine()) != null)
        {
            if (line.Length == 0) continue;
            output.Add(line);
            // A limit of 0 means no limit; the unpacking run passes 0 so its output is never cut
            // short. Once more lines than the limit have arrived, the rest is not read.
            if (output.Count > most && most > 0) { try { process.Kill(); } catch (Exception) { } break; }   // more than the launcher's limit proves it without listing the rest
        }
        process.WaitForExit();
        string err;
        try { err = error.Result; } catch (Exception) { err = ""; }
        // When the run was stopped for passing the limit, the exit code of the killed process is
        // ignored and 0 is returned. The caller then reports the file limit rather than a tar
        // failure.
        return (output.Count > most && most > 0 ? 0 : process.ExitCode, output, err);
    }

    /// <summary>What is unpacked is walked once more before any of it is accepted: links, device names, depth, file count and size.</summary>
    void Check(string into, bool links)
    {
        var files = 0;
        long bytes = 0;
        void Walk(string dir, int depth)
        {
            // Deeper nesting is refused rather than walked, which bounds the recursion.
            if (depth > 40) throw new ModsException("The archive's folders go more than " + 40 + " deep. Nothing was added.");
            foreach (var e in new DirectoryInfo(dir).GetFileSystemInfos())
            {
                // The path is shown relative to the staging folder, without its leading separator.
                var shown = Mods.Short(e.FullName.Substring(Full(into).Length + 1));
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0 || e.LinkTarget != null)
                    throw new ModsException("The archive holds a link (\"" + shown + "\"), which could point anywhere on this PC. Nothing was added.");
                if (Mods.IsDevice(e.Name)) throw new ModsException("The archive holds a name Windows keeps for a device (\"" + shown + "\"). Nothing was added.");
                if ((e.Attributes & FileAttributes.Directory) != 0) Walk(e.FullName, depth + 1);
                else
                {
                    // After tar, a file that has another name elsewhere on the disk counts as a link too.
                    if (links && ctx.Platform.HasOtherName(e.FullName))
                        throw new ModsException("The archive holds a link (\"" + shown + "\"), which could point anywhere on this PC. Nothing was added.");
                    if (++files > MaxFiles) throw new ModsException("The archive holds more than the " + MaxFiles + " files a mod may have. Nothing was added.");
                    if ((bytes += ((FileInfo)e).Length) > MaxBytes) throw new ModsException(TooBig());
                }
            }
        }
        Walk(into, 0);
    }

    /// <summary>The folder the mod itself is: the one that holds its romfs, exefs or cheats folder, which must be the only one.</summary>
    static string FindRoot(string into)
    {
        var found = new List<string>();
        // A folder is a mod's when it holds one of the folders a Switch mod has; nothing below it is searched.
        void Look(string dir, int depth)
        {
            // Unlike the listing, only folders count here; a file named like a part does not make
            // a mod root.
            if (Mods.Parts.Any(p => Directory.Exists(Path.Combine(dir, p)))) { found.Add(dir); return; }
            if (depth >= 4) return;
            foreach (var sub in Folders(dir)) Look(sub, depth + 1);
        }
        Look(into, 0);
        if (found.Count == 0)
            throw new ModsException("The archive holds no romfs, exefs or cheats folder, so the launcher cannot tell where the mod's files belong. Nothing was added. (A mod's files go into mods\\<name>\\romfs, laid out as the game's own files are.)");
        if (found.Count > 1)
            throw new ModsException("The archive holds " + found.Count + " mods (" + string.Join(", ", found.Select(Path.GetFileName).Take(4)) + (found.Count > 4 ? ", ..." : "") + "), most likely versions to choose from. Nothing was added. Unpack it yourself and put the one you want into the mods folder.");
        var name = Path.GetFileName(found[0]);
        // The title-folder check only applies when the mod sits below the staging root. A
        // top-level folder named by sixteen hex digits that is not this game's marks a mod meant
        // for another title.
        if (!Same(Full(found[0]), Full(into)) && Regex.IsMatch(name, "^[0-9A-Fa-f]{16}$") && !string.Equals(name, "0400486024DEC000", StringComparison.OrdinalIgnoreCase))
            throw new ModsException("The archive holds a mod for another game (title " + name.ToUpperInvariant() + "), not for this one (0400486024DEC000). Nothing was added.");
        return found[0];
    }
}
