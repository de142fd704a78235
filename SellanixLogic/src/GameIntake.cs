using System.Diagnostics;
using System.Text.RegularExpressions;
namespace Sellanix.Logic;
/// <summary>
/// The result of checking the game files: whether they serve, the text
/// to show, the build id read from them, and whether the tools are missing.
/// </summary>
public sealed record CheckResult(
    bool Ok,
    string Text,
    string? BuildId,
    bool ToolsMissing = false
);
/// <summary>What the games folder has: the free room and what a build takes.</summary>
public sealed record SpaceInfo(string Disk, long? Free, long NeedWhileBuilding, long NeedAfter)
{
    /// <summary>
    /// With no known free space this is false, so the warning appears only when a measured amount
    /// falls short.
    /// </summary>
    public bool TooLittle => Free is { } free && free < NeedWhileBuilding;
    /// <summary>
    /// Sizes are shifted by 30, giving whole GiB rounded down: 64424509440 shows as 60 and
    /// 25769803776 as 24.
    /// </summary>
    public string Text => $"Takes {NeedWhileBuilding >> 30} GB while building, about {NeedAfter >> 30} GB after." + (Free is { } f ? $" {f >> 30} GB free on {Disk.TrimEnd('\\', '/')}." : "");
}
/// <summary>Everything about the game files the people use: finding them, checking them.</summary>
public sealed class GameIntake
{
    readonly SellanixContext ctx;
    public const string SupportedBuildId = "e0f3ccfa";
    public const long NeededWhileBuilding = 64424509440;
    public const long NeededAfter = 25769803776;
    /// <summary>
    /// The warning a romfs folder earns when it is NX2navi's packed one:
    /// its game data arrives in one file (romfs.bin), not the game's own
    /// files, so Sellanix cannot build from it.
    /// </summary>
    public const string PackedRomfs = "This romfs folder is NX2navi's: it holds the game's data packed in one file (romfs.bin), which Sellanix cannot read, so the game would crash at start. Choose your game file (.nup) instead, or romfs and exefs folders with the game's files unpacked in them.";
    public GameIntake(SellanixContext ctx)
    {
        this.ctx = ctx;
    }
    /// <summary>
    /// Whatever path somebody points at, as a game source. Also when the
    /// person chooses the folders one by one: `merge` is the half already
    /// chosen, and it fills in the other half of the new pick when that
    /// half is not beside it.
    /// </summary>
    public static GameSource? Normalize(string path, GameSource? merge = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Quotes are stripped after trimming so a pasted path like "C:\game" still resolves.
        path = path.Trim().Trim('"');
        // Trailing separators are removed so GetFileName below returns the last folder name, not
        // an empty string.
        try { path = Path.GetFullPath(path).TrimEnd('\\', '/'); }
        catch { return null; }
        var name = Path.GetFileName(path).ToLowerInvariant();
        // A .nup name is only taken as a file when no folder has that name; the file need not
        // exist yet, and Quick reports it if missing.
        if(name.EndsWith(".nup", StringComparison.Ordinal) && !Directory.Exists(path)) return new GameSource(SourceKind.Nup, path, null, null);
        if(!Directory.Exists(path)) return null;
        var parent = Path.GetDirectoryName(path);
        // Only a folders source can supply a missing half; a .nup merge is ignored.
        GameSource? half = merge is not null && merge.Kind == SourceKind.Folders ? merge : null;
        // The named parts, when the person chose them one by one.
        if(name == "romfs") return new GameSource(SourceKind.Folders, null, path, ExefsBeside(parent) ?? half?.Exefs);
        if(name == "exefs" || name == ".sellanix_exefs" || name == ".hookshot_exefs") return new GameSource(SourceKind.Folders, null, parent is not null && Directory.Exists(Path.Combine(parent, "romfs")) ? Path.Combine(parent, "romfs") : half?.Romfs, path);
        // A folder with both, or with exactly one .nup.
        if(Directory.Exists(Path.Combine(path, "romfs")) && ExefsBeside(path) is { } exefs) return new GameSource(SourceKind.Folders, null, Path.Combine(path, "romfs"), exefs);
        try
        {
            var nups = Directory.GetFiles(path, "*.nup");
            // Two or more .nup files are ambiguous, so only a single one is taken.
            if(nups.Length == 1) return new GameSource(SourceKind.Nup, nups[0], null, null);
        }
        catch { }
        return null;
    }
    /// <summary>The exefs folder a game folder has, whichever spelling.</summary>
    internal static string? ExefsBeside(string? folder)
    {
        if(folder is null) return null;
        // The plain name is tried first, so it wins when several spellings exist.
        foreach(var name in new[] { "exefs", ".sellanix_exefs", ".hookshot_exefs" })
            if(Directory.Exists(Path.Combine(folder, name))) return Path.Combine(folder, name);
        return null;
    }
    /// <summary>
    /// A source's files checked as far as reading them goes, without the
    /// tools: whether the .nup holds Ocarina of Time, or whether the
    /// folders' exefs is the supported build. A failure keeps the reason
    /// to show.
    /// </summary>
    public static QuickCheck Quick(GameSource s)
    {
        if(s.Kind == SourceKind.Nup)
        {
            if(!File.Exists(s.Nup)) return new(false, "The file is not there: " + s.Nup);
            try
            {
                var titles = ReadNupTitles(s.Nup!);
                if(titles.Count == 0) return new QuickCheck(false, "This .nup file holds no game.");
                if(titles.Any(t => t.Id.Equals("0400486024dec000", StringComparison.OrdinalIgnoreCase)) == false)
                    return new QuickCheck(false, "This .nup file holds another game (" + string.Join(", ", titles.Select(t => t.Id.ToUpperInvariant())) + "), not Ocarina of Time (0400486024DEC000).", Titles: titles);
                return new QuickCheck(true, "The game file reads.", Titles: titles);
            }
            catch(Exception e) { return new(false, "This is not a .nup game file Sellanix can read (" + e.Message + ")."); }
        }
        if(s.Missing == "romfs") return new(false, "Choose the romfs folder too.");
        // A romfs folder holding romfs.bin is NX2navi's packed one.
        if(s.Romfs is not null && File.Exists(Path.Combine(s.Romfs, "romfs.bin"))) return new(false, PackedRomfs);
        if(s.Missing == "exefs") return new(false, "Choose the exefs folder too.");
        var main = Path.Combine(s.Exefs!, "main");
        if(!File.Exists(main)) return new(false, "The exefs folder has no main file: it is not the game's exefs.");
        var id = BuildIdOf(main);
        if(id is null) return new(false, main + " is not a game executable");
        // Only the first 8 hex digits of the 64-digit id are compared and shown, so id[..8] is
        // always in range here.
        if(!id.StartsWith(SupportedBuildId, StringComparison.Ordinal))
            return new QuickCheck(false, "This is build " + id[..8] + ". Sellanix supports build " + SupportedBuildId + ".", BuildId: id);
        return new(true, "This is the version Sellanix supports (build " + id[..8] + ").", BuildId: id);
    }
    /// <summary>The build id of an NSO0 executable: the 32 bytes at 0x40, as hex.</summary>
    public static string? BuildIdOf(string main)
    {
        try
        {
            using var stream = new FileStream(main, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var head = new byte[96];
            // Fewer than 96 bytes cannot hold the magic plus the 32 id bytes at 0x40 (0x40 + 32 =
            // 96), so a short file yields no id instead of throwing.
            if(stream.ReadAtLeast(head, head.Length, false) < head.Length) return null;
            if(head[0] != 'N' || head[1] != 'S' || head[2] != 'O' || head[3] != '0') return null;
            return Convert.ToHexStringLower(head, 0x40, 32);
        }
        catch { return null; }
    }
    /// <summary>The titles a .nup holds: read, not decrypted.</summary>
    public static IReadOnlyList<NupTitle> ReadNupTitles(string nup)
    {
        using var stream = new FileStream(nup, FileMode.Open, FileAccess.Read, FileShare.Read);
        var head = new byte[0x80];
        if(stream.ReadAtLeast(head, head.Length, false) < head.Length) throw new InvalidDataException("the file is too short");
        if(head[0] != 'N' || head[1] != 'U' || head[2] != 'P' || head[3] != 1) throw new InvalidDataException("not a NUP package");
        // A file shorter than its header promises was cut off: name it
        // plainly, with the one thing that fixes it, instead of failing
        // further in on the content table.
        long declared = BitConverter.ToInt64(head, 0x40);
        // A declared size of zero or less skips this test, so only a positive header size is
        // compared; the message gives sizes in MB, e.g. 3221225472 bytes shows as 3072.
        if(declared > 0 && stream.Length < declared) throw new InvalidDataException("the .nup file is incomplete: it is " + (stream.Length >> 20) + " MB, its header says " + (declared >> 20) + " MB. Download or copy it again (wait for the download to finish) and check that the drive had room");
        var toc = new byte[0x30];
        if(stream.ReadAtLeast(toc, toc.Length, false) < toc.Length || toc[0] != 'T' || toc[1] != 'O' || toc[2] != 'C' || toc[3] != 1) throw new InvalidDataException("no table of contents");
        uint count = BitConverter.ToUInt32(toc, 4);
        // Zero or more than 64 entries is taken as a bad table, which also keeps a damaged count
        // from starting a huge read loop.
        if(count == 0 || count > 64) throw new InvalidDataException("an odd number of titles (" + count + ")");
        var raw = new List<NupTitle>();
        var entry = new byte[0x40];
        for(int i = 0; i < count; i++)
        {
            if(stream.ReadAtLeast(entry, entry.Length, false) < entry.Length) throw new InvalidDataException("the title table is cut off");
            // The title id is printed as 16 lower-case hex digits, zero-padded, so it compares
            // with the lower-case id in Quick without case trouble.
            raw.Add(new(BitConverter.ToUInt64(entry, 0).ToString("x16"), BitConverter.ToUInt32(entry, 0x14)));
        }
        // Newest first: the entry with the highest version comes first in the list.
        return raw.OrderByDescending(x => x.Version).ToList();
    }
    public async Task<CheckResult> CheckAsync(GameSource s, CancellationToken token = default)
    {
        var tools = new Tools(ctx).Find();
        if(tools is null) return new(false, "The Sellanix tools are not here yet: they come with the first update check.", null, ToolsMissing: true);
        // In tests, the work folder is the build folder under TestRoot, keeping test runs out of
        // the real work folder.
        var args = new List<string> { "--check", "--work", ctx.TestRoot is not null ? Path.Combine(ctx.TestRoot, "build") : ctx.WorkFolder };
        // Missing folders are passed as empty strings, so the argument list keeps its pairs.
        args.AddRange(s.Kind == SourceKind.Nup ? new[] { "--nup", s.Nup! } : new[] { "--exefs", s.Exefs ?? "", "--romfs", s.Romfs ?? "" });
        var result = new CheckResult(false, "The game files could not be read.", null);
        Process p;
        try
        {
            p = Process.Start(BuildRunner.StartInfo(ctx, tools, args))!;
        }
        catch(Exception)
        {
            // A python folder without python.exe points to a removed executable rather than
            // missing tools, so it gets its own message.
            if(ctx.IsWindows && Directory.Exists(Path.Combine(tools.Root, "python")) && !File.Exists(Path.Combine(tools.Root, "python", "python.exe")))
                return new(false, "Sellanix's own Python (tools\\python\\python.exe) is missing. Your antivirus probably removed it: restore it from quarantine, or start Sellanix again to download the tools once more.", null);
            return new(false, "Python was not found. Start Sellanix again to download the Sellanix tools.", null);
        }
        using(p)
        {
            // Cancelling kills the process tree, which ends the stdout read; a process already
            // gone makes the kill throw, and that is ignored.
            using var reg = token.Register(() => { try { ctx.Platform.KillTree(p); } catch(Exception) {/* gone */} });
            // Stderr is drained into an empty handler so the child cannot block on a full error
            // pipe while stdout is being read.
            p.ErrorDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            string? line;
            // Later events overwrite earlier ones: the last Check or Error line read decides the
            // result, and unparsed lines leave it alone.
            while((line = await p.StandardOutput.ReadLineAsync(token).ConfigureAwait(false)) is not null)
            {
                if(BuildProtocol.Parse(line) is { } ev) result = ev switch {
                    BuildEvent.Check c => new(c.Ok, c.Text, ParseBuildId(c.Text)),
                    BuildEvent.Error er => new(false, er.Text, null),
                    _ => result
                };
            }
            // Waiting for exit keeps the process alive until after stdout closes, so the using
            // block disposes it only once it has ended.
            await p.WaitForExitAsync(token).ConfigureAwait(false);
        }
        ctx.Log.Write("check " + string.Join(" ", args) + ": " + (result.Ok ? "OK " : "BAD ") + result.Text);
        return result;
    }
    /// <summary>
    /// A built game checked before it is built again over itself: its kept files must be there and
    /// read as the supported game, and pass the tools' check when the tools are here.
    /// </summary>
    public async Task<CheckResult> ValidateAsync(string game, CancellationToken token = default)
    {
        if(!Game.KeptFiles(game)) return new(false, "This game folder no longer holds your game's own files. Add your game again to build it.", null);
        var s = GameSource.Folder(game);
        var q = Quick(s);
        if(!q.Ok) return new(false, q.Text, q.BuildId);
        var r = await CheckAsync(s, token).ConfigureAwait(false);
        return r.ToolsMissing ? new(true, q.Text, q.BuildId) : r;
    }
    static string? ParseBuildId(string text)
    {
        // Picks the first 8 lower-case hex digits after "build ", matching the text Quick
        // produces; upper-case ids are not matched.
        var m = Regex.Match(text, @"build ([0-9a-f]{8})");
        return m.Success ? m.Groups[1].Value : null;
    }
    /// <summary>Whether a check's text says the files are another build.</summary>
    public static bool IsWrongVersion(string text) => text.StartsWith("This is build", StringComparison.Ordinal);
    /// <summary>What the games folder has, beside the needs.</summary>
    public SpaceInfo Space(string outFolder) => new(ctx.Platform.Disk(outFolder), ctx.FreeBytes(outFolder), NeededWhileBuilding, NeededAfter);
}
/// <summary>One choice of a game option: its value, and what is shown for it.</summary>
public sealed record GameOptionChoice(int Value, string Label);
/// <summary>Where game option values come from.</summary>
public interface IGameOptionValues
{
    int Get(string key);
    string Raw(string key);
    /// <summary>The screen size in effect, when known.</summary>
    (int Width, int Height)? Screen => null;
    /// <summary>The custom size the options page entered, when known.</summary>
    (int Width, int Height)? EnteredCustomSize => null;
}
/// <summary>
/// A game option's key, range and default, and the text for a value.
/// </summary>
public sealed record GameOptionPart(string Key, int Lo, int Hi, int Default, Func<int, string> Label)
{
    /// <summary>The value, clamped to the range.</summary>
    public int AsRead(int value) => Math.Clamp(value, Lo, Hi);
}
