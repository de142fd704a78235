using System.Text;
 
namespace Sellanix.Logic;
 
/// <summary>
/// The one thing this launcher writes into Steam's own files.
///
/// Steam keeps its list of non-Steam games in <c>shortcuts.vdf</c>, and it rewrites that
/// file from its own memory whenever it closes. A launcher that edits the file while Steam is
/// open is therefore worse than useless: Steam puts the file back the way it was. This code
/// edits the file and nothing else, it refuses while Steam is running, it takes a backup the
/// first time and before every change, and when it cannot read the file the way Steam wrote
/// it, it leaves the file alone and says so.
///
/// The format is Valve's binary KeyValues: a map is a tag byte, a NUL-terminated name, its
/// contents, then an 0x08 that closes it; strings, 32-bit and 64-bit values each have their
/// own tag byte; another 0x08 closes the top level. The list of shortcuts maps "0" through
/// "n-1" to one map per game. The parser below records where each entry starts and ends, and
/// every edit keeps every byte it did not ask to change.
/// </summary>
public static class SteamVdf
{
    public const string Name = "Sellanix Online";
 
    public static readonly string[] GameExes = { "Sellanix.exe", "hookshot.exe", "sellanix", "hookshot" };
 
    /// <summary>The artwork Steam shows for a shortcut: its kind, the file name that follows the shortcut's id, and its size.</summary>
    public static readonly (string Kind, string Suffix, int Width, int Height)[] Pictures =
    {
        ("portrait", "p.png", 600, 900), ("wide", ".png", 920, 430),
        ("hero", "_hero.png", 1920, 620), ("logo", "_logo.png", 640, 360),
        ("icon", "_icon.png", 256, 256)
    };
 
    // ------------------------------------------------------------------ parsing
 
    private sealed class Node
    {
        public byte Type;
        /// <summary>Where this entry's tag byte is, and where the value following its name starts.</summary>
        public int Start, Value, End;
        public string Name = "";
        public List<Node>? Values;     // for maps
    }
 
    private static SteamException Bad(string why) => new(
        "Steam's shortcuts file is not as Steam writes it (" + why + "), so the launcher left it " +
        "alone. Nothing was changed.");
 
    /// <summary>The whole file: one map, with nothing after its close.</summary>
    private static List<Node> Read(byte[] b)
    {
        int at = 0;
        var all = Map(b, ref at, depth: 0);
        // Bytes after the top level's close make the file one that is not Steam's, so it is
        // refused rather than partly kept.
        if (at != b.Length) throw Bad("it goes on after its end");
        return all;
    }
 
    private static List<Node> Map(byte[] b, ref int at, int depth)
    {
        // A depth limit keeps a malformed file from driving the recursion deep enough to overflow
        // the stack.
        if (depth > 16) throw Bad("its maps are nested too deep");
        var nodes = new List<Node>();
        while (true)
        {
            if (at >= b.Length) throw Bad("it is cut off");
            var node = new Node { Start = at, Type = b[at++] };
            if (node.Type == 8) return nodes;               // the brace that closes this map
            int z = Array.IndexOf(b, (byte)0, at);
            if (z < 0) throw Bad("it is cut off");
            node.Name = Encoding.UTF8.GetString(b, at, z - at);
            node.Value = at = z + 1;
            switch (node.Type)
            {
                case 0: node.Values = Map(b, ref at, depth + 1); break;
                case 1: z = Array.IndexOf(b, (byte)0, at); if (z < 0) throw Bad("it is cut off"); at = z + 1; break;
                case 2 or 3 or 4 or 6: at += 4; break;       // int, float, pointer, color
                case 7 or 10: at += 8; break;                // unsigned 64-bit int, 64-bit int
                default: throw Bad("it holds a value of a kind the launcher does not know, " + node.Type);
            }
            // A fixed-size value past the end of the buffer counts as a truncated file, not a read
            // beyond it.
            if (at > b.Length) throw Bad("it is cut off");
            node.End = at;
            nodes.Add(node);
        }
    }
 
    private static Node? Named(IEnumerable<Node> values, string name, int type) =>
        values.FirstOrDefault(v => v.Type == type && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
 
    /// <summary>
    /// A string's End counts its terminating NUL, hence the one byte taken off.
    /// </summary>
    private static string Text(byte[] b, Node n) => Encoding.UTF8.GetString(b, n.Value, n.End - 1 - n.Value);
 
    private static byte[] Cut(byte[] b, int from, int to) => b.AsSpan(from, to - from).ToArray();
 
    // ------------------------------------------------------------------ writing
 
    private static void PutText(List<byte> o, string name, string text)
    {
        if (text.IndexOf('\0') >= 0)
            throw new SteamException("A path with a zero in it cannot be written into Steam's shortcuts file.");
        o.Add(1);
        o.AddRange(Encoding.UTF8.GetBytes(name)); o.Add(0);
        o.AddRange(Encoding.UTF8.GetBytes(text)); o.Add(0);
    }
 
    private static void PutNumber(List<byte> o, string name, uint number)
    {
        o.Add(2);
        o.AddRange(Encoding.UTF8.GetBytes(name)); o.Add(0);
        o.AddRange(BitConverter.GetBytes(number));
    }
 
    /// <summary>
    /// The number Steam uses for a non-Steam game: the CRC of the quoted Exe and the name
    /// written together, with the top bit set. The game's pictures are kept under this number.
    /// </summary>
    public static uint Id(string exe, string name)
    {
        // The standard reflected CRC-32 (polynomial 0xEDB88320) over the UTF-8 bytes of exe
        // followed by name; the callers pass the exe already in quotes.
        uint c = uint.MaxValue;
        foreach (byte x in Encoding.UTF8.GetBytes(exe + name))
        {
            c ^= x;
            for (int i = 0; i < 8; i++) c = (c & 1u) != 0 ? (c >> 1) ^ 0xEDB88320u : c >> 1;
        }
        // The top bit is always set, so an id never falls below 0x80000000.
        return ~c | 0x80000000u;
    }
 
    /// <summary>The map that holds the list of shortcuts; a file without one is not Steam's.</summary>
    private static Node Shortcuts(List<Node> top) =>
        Named(top, "shortcuts", 0) ?? throw Bad("it has no list of shortcuts");
 
    /// <summary>Whether this shortcut is this launcher's: by the id it declares, or by the name it gives together with the exe it starts.</summary>
    private static bool Ours(byte[] b, Node shortcut, uint id)
    {
        if (shortcut.Values is null) return false;
        var appid = Named(shortcut.Values, "appid", 2);
        // The appid is read as 4 little-endian bytes at the value's start; a type-2 node is always
        // 4 bytes long, so the read stays inside the entry.
        if (appid is not null && BitConverter.ToUInt32(b, appid.Value) == id) return true;
        var appname = Named(shortcut.Values, "AppName", 1);
        if (appname is null || Text(b, appname) != Name) return false;
        if (Named(shortcut.Values, "Exe", 1) is not { } exe) return false;
        // The exe is matched by file name only, whatever folder it is in, so a copy of the game
        // that was moved is still recognised by its name.
        string file = Text(b, exe).Trim().Trim('"').Replace('/', '\\');
        file = file[(file.LastIndexOf('\\') + 1)..];
        return GameExes.Any(g => string.Equals(g, file, StringComparison.OrdinalIgnoreCase));
    }
 
    /// <summary>Whether the map's own entries are counted from 0, as Steam's are; the empty one is.</summary>
    private static bool Counted(Node shortcuts) =>
        shortcuts.Values!.Select((v, i) => v.Type == 0 && v.Name == i.ToString()).All(ok => ok);
 
    /// <summary>
    /// A shortcuts file with no shortcuts in it, for an account that has no such file yet.
    /// The first shortcut is added onto this.
    /// </summary>
    private static byte[] Empty()
    {
        var o = new List<byte> { 0 };
        o.AddRange(Encoding.UTF8.GetBytes("shortcuts"));
        // The NUL ends the name "shortcuts", the first 0x08 closes that empty map, and the second
        // closes the top level.
        o.AddRange(new byte[] { 0, 8, 8 });
        return o.ToArray();
    }
 
    /// <summary>
    /// Another shortcuts file with this launcher's game set in it, giving this launcher's game
    /// exactly that shortcut and nothing else changed. Whether the game was already there is
    /// reported back, so the caller knows which of the two it did.
    /// </summary>
    public static byte[] With(byte[] file, string exe, string startDir, string icon, out uint id, out bool wasThere)
    {
        id = Id(exe, Name);
        // An account with no file yet starts from an empty list, so the first shortcut is simply
        // added onto it.
        if (file.Length == 0) file = Empty();
        var shortcuts = Shortcuts(Read(file));
        uint number = id;
        // Only the first matching shortcut is rewritten; it keeps its own key, so the other
        // shortcuts keep their numbering.
        var mine = shortcuts.Values!.FirstOrDefault(s => Ours(file, s, number));
        wasThere = mine is not null;
        var o = new List<byte>();
        if (mine is not null)
        {
            // The values already there are kept, except the five this launcher sets: each of
            // those is written where it first stood, once, and any that are missing are added
            // at the end.
            string[] wanted = { "appid", "AppName", "Exe", "StartDir", "icon" };
            // Everything up to the entry's own contents is copied as is, so its tag, its key and
            // everything before it stay byte for byte.
            o.AddRange(Cut(file, 0, mine.Value));
            var put = new HashSet<string>();
            foreach (var v in mine.Values!)
            {
                string? keep = wanted.FirstOrDefault(s => string.Equals(s, v.Name, StringComparison.OrdinalIgnoreCase));
                if (keep is null) o.AddRange(Cut(file, v.Start, v.End));
                else if (put.Add(keep)) Put(keep, v.Name);
            }
            // Values the entry never had are added after everything it kept, just before its
            // closing 0x08.
            foreach (var keep in wanted.Where(s => !put.Contains(s))) Put(keep, keep);
            o.Add(8);
            o.AddRange(Cut(file, mine.End, file.Length));
            void Put(string which, string spelled)
            {
                if (which == "appid") PutNumber(o, spelled, number);
                else PutText(o, spelled, which == "AppName" ? Name
                    : which == "Exe" ? exe : which == "StartDir" ? startDir : icon);
            }
        }
        else
        {
            // With keys counted from 0, the next key is the count, so three shortcuts "0","1","2"
            // get a fourth named "3".
            int key = shortcuts.Values.Count;
            if (!Counted(shortcuts))
            {
                // Keys that do not run from 0 get the lowest decimal key not yet in use, so no
                // existing entry is shadowed.
                key = 0;
                while (shortcuts.Values.Any(v => v.Name == key.ToString())) key++;
            }
            // The map's closing 0x08 is the last byte of its span; the new entry goes just before
            // it, and the cut below puts that byte and the top-level close back after it.
            o.AddRange(Cut(file, 0, shortcuts.End - 1));       // take the closing brace back off
            o.Add(0); o.AddRange(Encoding.UTF8.GetBytes(key.ToString())); o.Add(0);
            PutNumber(o, "appid", id);
            PutText(o, "AppName", Name);
            PutText(o, "Exe", exe);
            PutText(o, "StartDir", startDir);
            PutText(o, "icon", icon);
            PutText(o, "ShortcutPath", "");
            PutText(o, "LaunchOptions", "");
            PutNumber(o, "IsHidden", 0);
            PutNumber(o, "AllowDesktopConfig", 1);
            PutNumber(o, "AllowOverlay", 1);
            PutNumber(o, "OpenVR", 0);
            PutNumber(o, "Devkit", 0);
            PutText(o, "DevkitGameID", "");
            PutNumber(o, "DevkitOverrideAppID", 0);
            PutNumber(o, "LastPlayTime", 0);
            PutText(o, "FlatpakAppID", "");
            // An empty "tags" map: a tag byte 0, its name, a NUL, then an 0x08 that closes it at
            // once.
            o.Add(0); o.AddRange(Encoding.UTF8.GetBytes("tags")); o.AddRange(new byte[] { 0, 8 });
            // This 0x08 closes the new shortcut's own map.
            o.Add(8);
            o.AddRange(Cut(file, shortcuts.End - 1, file.Length));
        }
        // Proved must find exactly one of this launcher's shortcuts when none was there before,
        // and as many as were already there otherwise, because only the first match is rewritten
        // and any duplicates stay as they were.
        return Proved(file, o.ToArray(), number, Math.Max(1, shortcuts.Values.Count(s => Ours(file, s, number))));
    }
 
    /// <summary>Another shortcuts file with this launcher's game taken out, and the ids the removed shortcuts had.</summary>
    public static byte[] Without(byte[] file, string exe, out List<uint> ids)
    {
        ids = new List<uint>();
        if (file.Length == 0) return file;                 // nothing yet is nothing to take out of
        var shortcuts = Shortcuts(Read(file));
        uint id = Id(exe, Name);
        // When there is nothing of this launcher's to take out, the file comes back untouched and
        // the id list stays empty.
        if (!shortcuts.Values!.Any(s => Ours(file, s, id))) return file;
        bool counted = Counted(shortcuts);
        var o = new List<byte>();
        o.AddRange(Cut(file, 0, shortcuts.Value));
        int key = 0;
        foreach (var s in shortcuts.Values!)
        {
            // Where the removed entry has no appid, the id worked out from the exe stands in, so
            // its pictures are still found.
            if (Ours(file, s, id)) ids.Add(Named(s.Values!, "appid", 2) is { } a ? BitConverter.ToUInt32(file, a.Value) : id);
            else
            {
                // Keys are renumbered only where they already ran from 0 with no gaps, so the list
                // stays counted after a removal; otherwise every entry keeps the key it had.
                if (counted)
                {
                    // Only the name is retyped, so the map keeps everything else and only the
                    // numbers that follow it change.
                    o.Add(s.Type); o.AddRange(Encoding.UTF8.GetBytes(key.ToString())); o.Add(0);
                    o.AddRange(Cut(file, s.Value, s.End));
                }
                else o.AddRange(Cut(file, s.Start, s.End));
                key++;
            }
        }
        o.AddRange(Cut(file, shortcuts.End - 1, file.Length));
        // Zero of this launcher's shortcuts must be left behind after a removal.
        return Proved(file, o.ToArray(), id, 0);
    }
 
    /// <summary>Whether the file already has this launcher's game in it, where Steam keeps it.</summary>
    public static bool Has(byte[] file, string exe)
    {
        try { return file.Length != 0 && Shortcuts(Read(file)).Values!.Any(s => Ours(file, s, Id(exe, Name))); }
        catch (SteamException) { return false; }
    }
 
    /// <summary>Where this Steam account's shortcut currently points, if it has one: so the UI can show the user what they would overwrite.</summary>
    public static string? Where(byte[] file, string exe)
    {
        if (file.Length == 0) return null;
        uint id = Id(exe, Name);
        var shortcut = Shortcuts(Read(file)).Values!.FirstOrDefault(s => Ours(file, s, id));
        var exeName = shortcut is null ? null : Named(shortcut.Values!, "Exe", 1);
        return exeName is null ? shortcut is null ? null : "" : Text(file, exeName).Trim().Trim('"');
    }
 
    /// <summary>
    /// Checks the result before it is written: it must parse, hold this launcher's game as many
    /// times as asked, and keep every other shortcut byte for byte and in the same order. A
    /// file that fails any of this is not written; the caller keeps the one Steam wrote.
    /// </summary>
    private static byte[] Proved(byte[] old, byte[] fresh, uint id, int ours)
    {
        List<byte[]> Others(byte[] b, out int mine)
        {
            var all = Shortcuts(Read(b)).Values!;
            mine = all.Count(s => Ours(b, s, id));
            // Each shortcut is compared from its value onward, leaving out its key, because a
            // removal may change keys but must keep contents.
            return all.Where(s => !Ours(b, s, id)).Select(s => Cut(b, s.Value, s.End)).ToList();
        }
        var before = Others(old, out _);
        var after = Others(fresh, out int count);
        // The others are compared in order, so a reordering counts as a change just as an edit
        // does.
        if (count != ours || before.Count != after.Count
            || before.Where((x, i) => !x.AsSpan().SequenceEqual(after[i])).Any())
            throw new SteamException(
                "The launcher could not put Steam's shortcuts file together again without changing " +
                "other shortcuts, so it left the file alone. Nothing was changed.");
        return fresh;
    }
}
 
/// <summary>
/// The Steam accounts this computer keeps a library for, and the one with the launcher's
/// shortcut in it. Steam keeps one <c>shortcuts.vdf</c> per account, under its Steam folder.
/// </summary>
public sealed class SteamLibrary
{
    public const string Backup = ".sellanix-online-backup";
    public const string First = ".before-sellanix-online";
    public const string Temp = ".sellanix-online-tmp";
 
    /// <summary>What the user is told, every time this is the thing that stopped a change.</summary>
    public const string CloseFirst =
        "Close Steam first. Steam writes its own list of shortcuts when it closes, and would take this change away again.";
 
    private readonly SellanixContext ctx;
    public SteamLibrary(SellanixContext ctx)
    {
        this.ctx = ctx;
        // Without a test root any Steam process blocks a change; with one, only a Steam that runs
        // from inside that root does.
        Running = root => ctx.Platform.FindProcesses(new[] { "steam" }).Any(p =>
            ctx.TestRoot is null ? true : p.Exe is not null && SellanixContext.Inside(ctx.TestRoot, p.Exe));
    }
 
    /// <summary>Whether Steam is open, for this installation: the whole operation is refused while it is.</summary>
    public Func<string, bool> Running { get; set; }
 
    /// <summary>Whether a folder is one Steam's own files are kept in.</summary>
    public static bool Valid(string root) =>
        Directory.Exists(Path.Combine(root, "userdata")) || File.Exists(Path.Combine(root, "steam.exe"))
                                                         || File.Exists(Path.Combine(root, "steam.sh"));
 
    /// <summary>The Steam folder, where one can be found at all.</summary>
    public string? Root() => ctx.Platform.SteamRoots().FirstOrDefault(r => { try { return Valid(r); } catch (Exception) { return false; } });
 
    /// <summary>The words of a KeyValues file, with the braces and the quoted text on their own: all that reading the accounts needs of it.</summary>
    private static List<string> Words(string text)
    {
        var words = new List<string>();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '{' or '}') words.Add(c.ToString());
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '/') { while (i < text.Length && text[i] != '\n') i++; }
            else if (c == '"')
            {
                var quoted = new StringBuilder("\"");
                for (i++; i < text.Length && text[i] != '"'; i++) { if (text[i] == '\\' && i + 1 < text.Length) i++; quoted.Append(text[i]); }
                words.Add(quoted.ToString());
            }
        }
        return words;
    }
 
    /// <summary>
    /// Steam's own account folders, named as bare account numbers, with whatever Steam itself
    /// calls each account: the one most recently signed in comes first.
    /// </summary>
    public static List<SteamUser> Users(string root)
    {
        DateTime Written(SteamUser u)
        {
            try { return Directory.GetLastWriteTimeUtc(Directory.Exists(u.Config) ? u.Config : Path.GetDirectoryName(u.Config)); }
            catch (Exception) { return DateTime.MinValue; }
        }
        var users = new List<SteamUser>();
        string[] dirs = Array.Empty<string>();
        try { dirs = Directory.GetDirectories(Path.Combine(root, "userdata")); }
        catch (Exception) { }
        foreach (string d in dirs)
        {
            string name = Path.GetFileName(d);
            // Only folders named with at most ten digits are taken, and "0" is left out.
            if (name != "0" && name.Length <= 10 && name.All(c => c is >= '0' and <= '9'))
                users.Add(new SteamUser { Root = root, Id = name });
        }
        try
        {
            var w = Words(File.ReadAllText(Path.Combine(root, "config", "loginusers.vdf")));
            SteamUser? at = null;
            int depth = 0;
            for (int i = 0; i < w.Count; i++)
            {
                if (w[i] == "{") depth++;
                else if (w[i] == "}") { depth--; if (depth < 2) at = null; }
                else
                {
                    string q = w[i][1..];
                    if (depth == 1 && i + 1 < w.Count && w[i + 1] == "{")
                        at = long.TryParse(q, out long id64) && id64 > 76561197960265728L
                            ? users.FirstOrDefault(u => u.Id == (id64 - 76561197960265728L).ToString()) : null;
                    else if (depth == 2 && at is not null && i + 1 < w.Count && w[i + 1].StartsWith('"'))
                    {
                        string v = w[++i][1..];
                        if (string.Equals(q, "PersonaName", StringComparison.OrdinalIgnoreCase)) at.Name = v;
                        else if (string.Equals(q, "MostRecent", StringComparison.OrdinalIgnoreCase)) at.Recent = v == "1";
                        else if (string.Equals(q, "Timestamp", StringComparison.OrdinalIgnoreCase)) long.TryParse(v, out at.Seen);
                    }
                }
            }
        }
        catch (Exception) { }
        // Whoever signed in last, then the folder Steam has been writing to most recently.
        return users.OrderByDescending(u => u.Recent)
            .ThenByDescending(u => u.Seen).ThenByDescending(Written).ThenBy(u => u.Id, StringComparer.Ordinal).ToList();
    }
 
    /// <summary>The account this launcher adds its shortcut to.</summary>
    public SteamUser? User() => Root() is { } r ? Users(r).FirstOrDefault() : null;
 
    /// <summary>What the new shortcut starts: the launcher itself, so it reads the settings the user changed in it.</summary>
    public string ShortcutTarget(string gameFolder) => ctx.IsWindows
        ? new Game(ctx).FindExe(gameFolder) ?? Path.Combine(gameFolder, "Sellanix.exe")
        : new Game(ctx).FindExe(gameFolder) ?? Path.Combine(gameFolder, "sellanix");
 
    // ------------------------------------------------------------------ writing
 
    /// <summary>Every file this class writes is one under the account's own Steam settings folder, and nowhere else.</summary>
    private void Within(SteamUser user, string path)
    {
        // The settings folder itself is refused as well, so only files beneath it may be written.
        if (!SellanixContext.Inside(user.Config, path) || SellanixContext.SamePath(user.Config, path))
            throw new InvalidOperationException("The launcher would have written outside Steam's settings folder for the account (" + path + "), and did not.");
        ctx.Require(path);
    }
 
    private void WriteWhole(SteamUser user, string file, byte[] bytes)
    {
        Within(user, file);
        // The temporary file sits next to the real one, inside the same folder, so the check on
        // the real path also holds for the temporary one.
        string tmp = file + Temp;
        try
        {
            // Nothing else may open the temporary file while it is being written; it only
            // takes the real file's place once it is whole and on disk.
            using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                s.Write(bytes, 0, bytes.Length);
                s.Flush(flushToDisk: true);
            }
            ctx.Platform.ReplaceFile(tmp, file);
        }
        catch (Exception)
        {
            // A temporary file left over from a failed write is removed, and the original error
            // still goes to the caller.
            try { File.Delete(tmp); } catch (Exception) { }
            throw;
        }
    }
 
    private static byte[] Bytes(string file)
    {
        try { return File.ReadAllBytes(file); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return Array.Empty<byte>(); }
    }
 
    /// <summary>Puts the new bytes in, keeping a copy of the file as it was before this launcher first changed it, and one of the file as it was before this change.</summary>
    private void Replace(SteamUser user, byte[] old, byte[] fresh)
    {
        string file = user.Shortcuts;
        // Skipping an unchanged write keeps backups from being taken when nothing would change;
        // the file must exist, so the empty list still gets written the first time.
        if (old.AsSpan().SequenceEqual(fresh) && File.Exists(file)) return;
        if (Running(user.Root)) throw new SteamException(CloseFirst);
        // Steam may have written the file since it was read; then this change is not made.
        if (!Bytes(file).AsSpan().SequenceEqual(old))
            throw new SteamException(
                "Steam's shortcuts file changed while the launcher worked on it. Nothing was changed. Close Steam and try again.");
        if (File.Exists(file))
        {
            // The first backup is written only once, so it always holds the file as it was before
            // this launcher ever changed it.
            if (!File.Exists(file + First))
                WriteWhole(user, file + First, old);
            WriteWhole(user, file + Backup, old);
        }
        WriteWhole(user, file, fresh);
    }
 
    private static T Guarded<T>(Func<T> work)
    {
        try { return work(); }
        // A file that could not be read or written is reported as Steam's files not being writable.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new SteamException("Steam's files could not be written: " + ex.Message); }
    }
 
    private static string Quoted(string path) => "\"" + path + "\"";
 
    /// <summary>Whether this Steam account's library already has this copy.</summary>
    public bool Added(SteamUser user, string gameExe)
    {
        try { return SteamVdf.Has(Bytes(user.Shortcuts), Quoted(gameExe)); }
        catch (Exception) { return false; }
    }
 
    /// <summary>Where this account's shortcut for the game points, or null where it has none or the file cannot be read.</summary>
    public string? Where(SteamUser user, string gameExe)
    { try { return SteamVdf.Where(Bytes(user.Shortcuts), Quoted(gameExe)); } catch (Exception) { return null; } }
 
    /// <summary>
    /// Adds the shortcut for <paramref name="gameExe"/> with its pictures to this account's
    /// library, or takes over the one already there. Returns whether the shortcut is new.
    /// </summary>
    public bool Add(SteamUser user, string gameExe, IReadOnlyDictionary<string, byte[]> pictures) => Guarded(() =>
    {
        if (Running(user.Root)) throw new SteamException(CloseFirst);
        if (!Directory.Exists(Path.GetDirectoryName(user.Config)))
            throw new SteamException(
                "Steam has no folder for that account. Start Steam, sign in once, close it, then try again.");
        byte[] old = Bytes(user.Shortcuts);
        string quoted = Quoted(gameExe);
        string icon = Path.Combine(user.Grid, SteamVdf.Id(quoted, SteamVdf.Name) + "_icon.png");
        bool wasThere;
        uint id;
        byte[] fresh = SteamVdf.With(old, quoted, Quoted(Path.GetDirectoryName(gameExe) ?? ""),
            pictures.ContainsKey("icon") ? icon : gameExe, out id, out wasThere);
        // This checks that the grid folder lies within the account's settings folder before the
        // folder is created.
        Within(user, Path.Combine(user.Grid, "x"));
        Directory.CreateDirectory(user.Grid);
        var others = new List<uint>();
        // The old ids are read from the file as it stood before, so pictures kept under an earlier
        // id can follow the shortcut.
        if (wasThere) SteamVdf.Without(old, quoted, out others);
        // Pictures left under the ids of a copy taken over move to the new id, or are dropped
        // where the new id already has one; a picture is written only where none is kept.
        foreach (var (kind, suffix, _, _) in SteamVdf.Pictures)
        {
            string path = Path.Combine(user.Grid, id + suffix);
            foreach (string other in others.Where(h => h != id).Select(h => Path.Combine(user.Grid, h + suffix))
                         .Where(File.Exists))
            {
                Within(user, other);
                // A picture already kept under the new id takes precedence, and the old copy is
                // deleted.
                if (File.Exists(path)) File.Delete(other);
                else File.Move(other, path);
            }
            // Pictures are written before the shortcuts file, so the shortcut never points at an
            // icon that is not there yet.
            if (pictures.TryGetValue(kind, out var bytes) && (!wasThere || !File.Exists(path)))
                WriteWhole(user, path, bytes);
        }
        Replace(user, old, fresh);
        ctx.Log.Write("steam: the shortcut was " + (wasThere ? "set to " + gameExe : "added")
                                                 + " for the account Steam was last signed in with");
        return !wasThere;
    });
 
    /// <summary>Takes this launcher's shortcut out of this account's library, and its pictures with it. Nothing else is touched.</summary>
    public bool Remove(SteamUser user, string gameExe) => Guarded(() =>
    {
        if (Running(user.Root)) throw new SteamException(CloseFirst);
        byte[] old = Bytes(user.Shortcuts);
        byte[] fresh = SteamVdf.Without(old, Quoted(gameExe), out var ids);
        // With nothing removed, the file is not touched and no pictures are deleted.
        if (ids.Count == 0) return false;
        Replace(user, old, fresh);
        foreach (uint id in ids)
            foreach (var (_, suffix, _, _) in SteamVdf.Pictures)
            {
                string path = Path.Combine(user.Grid, id + suffix);
                Within(user, path);
                // A picture that cannot be deleted does not undo the removal, which has already
                // been written.
                try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
            }
        ctx.Log.Write("steam: the shortcut was removed for the account Steam was last signed in with");
        return true;
    });
}
