using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Sellanix.Logic;

/// <summary>
/// The remastered HD textures ("Evil HD"): installed into their own folder, "sellanix_texpack",
/// inside the game folder. The pack is served as ordered zip parts, together with a manifest.json
/// that lists each part's name, size and SHA-256 digest.
/// </summary>
public sealed class TexturePack(SellanixContext ctx, Downloader? downloader = null)
{
    /// <summary>The folder inside the game folder that the textures are in.</summary>
    public const string FolderName = "sellanix_texpack";

    /// <summary>
    /// The record, inside the folder, of which parts are in so far: it lets an install that failed
    /// or was cancelled resume. Without it, a folder holding textures is taken as a whole install
    /// from an earlier build.
    /// </summary>
    public const string StateName = ".pack.json";

    /// <summary>The message given when no server is set for the pack.</summary>
    public const string TurnedOff = "The remastered textures download is turned off in this build.";

    private readonly SellanixContext ctx = ctx;
    private readonly Downloader downloader = downloader ?? new(ctx);

    /// <summary>
    /// Where the pack's files are: the environment variable "SELLANIX_TEXPACK_URL", without a
    /// trailing slash. Unset or blank, <see cref="Enabled" /> is false.
    /// </summary>
    public static string BaseUrl
    {
        get
        {
            string url = Environment.GetEnvironmentVariable("SELLANIX_TEXPACK_URL")?.Trim() ?? "";
            return url.TrimEnd('/');
        }
    }

    public static bool Enabled => BaseUrl.Length > 0;

    /// <summary>The pack's own folder, under the game's.</summary>
    public static string Folder(string game) => Path.Combine(game, FolderName);

    /// <summary>Parses "manifest.json" as the server writes it: incomplete or wrong is an error.</summary>
    public static TexturePackManifest Parse(string json)
    {
        JsonObject o = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("the pack's manifest is not an object");
        List<TexturePackPart> parts = [];
        foreach (JsonNode? p in (o["parts"] as JsonArray) ?? new JsonArray())
        {
            string name = (string?)p?["name"] ?? "";
            string sha = ((string?)p?["sha256"] ?? "").ToLowerInvariant();
            long size = (long?)p?["size"] ?? 0;
            // Part names must be plain zip file names, since each is joined onto the base URL and
            // the cache folder; a digest must be 64 hex characters and a size positive.
            if (!PartName.IsMatch(name) || sha.Length != 64 || size <= 0)
                throw new FormatException("the pack's manifest has a part it cannot use: " + name);
            parts.Add(new(name, size, sha, (int?)p?["files"] ?? 0, (long?)p?["unpacked"] ?? 0));
        }
        string id = (string?)o["id"] ?? "";
        // The id must be non-empty and safe as a plain token, and there must be at least one part.
        if (parts.Count == 0 || !Regex.IsMatch(id, "^[A-Za-z0-9._-]{1,60}$"))
            throw new FormatException("the pack's manifest names no pack or no parts");
        return new(
            id,
            (int?)o["textures"] ?? 0,
            (int?)o["files"] ?? 0,
            (long?)o["unpacked"] ?? parts.Sum(x => x.Unpacked),
            (long?)o["download"] ?? parts.Sum(x => x.Size),
            parts);
    }

    /// <summary>Fetches and parses the published manifest.</summary>
    public async Task<TexturePackManifest> ManifestAsync(HttpClient http, CancellationToken token)
    {
        if (!Enabled) throw new InvalidOperationException(TurnedOff);
        using HttpResponseMessage res = await http.GetAsync(BaseUrl + "/manifest.json", token).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        // The manifest is read with a 4 MB cap.
        return Parse(await Downloader.TextAsync(res.Content, 4 << 20, token).ConfigureAwait(false));
    }

    private static State? ReadState(string game)
    {
        try
        {
            // Any read or parse failure counts as no state at all.
            if (JsonNode.Parse(File.ReadAllText(Path.Combine(Folder(game), StateName))) is not JsonObject o) return null;
            return new((string?)o["id"] ?? "", ((o["done"] as JsonArray) ?? new JsonArray()).Select(x => (string?)x ?? "").Where(x => x.Length > 0).ToList(), (bool?)o["whole"] ?? false);
        }
        catch (Exception) { return null; }
    }

    private static void WriteState(string game, State s)
    {
        JsonObject o = new()
        {
            ["id"] = s.Id,
            ["whole"] = s.Whole,
            ["done"] = new JsonArray(s.Done.Select(x => JsonValue.Create(x)).ToArray()),
        };
        string path = Path.Combine(Folder(game), StateName);
        // Written to ".new" then moved over, so a crash never leaves a half-written state file.
        File.WriteAllText(path + ".new", o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".new", path, overwrite: true);
    }

    /// <summary>Whether the folder holds the textures whole, part-way, or not at all.</summary>
    public TexturePackHave Have(string game, TexturePackManifest? m = null)
    {
        State? s = ReadState(game);
        if (s is null)
        {
            // No state file: textures in the folder are a whole install made by an earlier build.
            try { return Directory.Exists(Folder(game)) && Directory.EnumerateFiles(Folder(game), "*.png").Any() ? TexturePackHave.Installed : TexturePackHave.None; }
            catch (Exception) { return TexturePackHave.None; }
        }
        // A state for another pack id is never whole for this manifest; its done parts still show
        // as partial.
        if (m is not null && s.Id != m.Id) return s.Done.Count > 0 ? TexturePackHave.Partial : TexturePackHave.None;
        return s.Whole ? TexturePackHave.Installed : s.Done.Count > 0 ? TexturePackHave.Partial : TexturePackHave.None;
    }

    /// <summary>How much there is still to download (parts that are done do not count).</summary>
    public long Remaining(string game, TexturePackManifest m)
    {
        State? s = ReadState(game);
        List<string> done = s is not null && s.Id == m.Id ? s.Done : [];
        // Parts recorded under another pack id do not count as done.
        return m.Parts.Where(p => !done.Contains(p.Name)).Sum(p => p.Size);
    }

    /// <summary>
    /// Fetches and verifies each remaining part, unpacks it into the folder, and deletes the zip.
    /// Each part is recorded as done once unpacked, so a cancelled or failed install resumes where
    /// it left off. Throws <see cref="NoRoomException" /> when there is not room enough.
    /// </summary>
    public async Task InstallAsync(HttpClient http, string game, TexturePackManifest m, Action<TexturePackProgress>? progress, CancellationToken token)
    {
        if (!Enabled) throw new InvalidOperationException(TurnedOff);
        string folder = Folder(game);
        State? s = ReadState(game);
        // A state left by another pack id is of no use to this one, so its textures are cleared
        // and it starts afresh.
        if (s is not null && s.Id != m.Id)
        { Remove(game); s = null; }
        else if (s is null && Directory.Exists(folder)) Remove(game);
        Directory.CreateDirectory(folder);
        s ??= new(m.Id, [], false);
        // Already whole and every listed part is done: nothing is fetched and the state is left as
        // it was.
        if (s.Whole && m.Parts.All(p => s.Done.Contains(p.Name))) return;
        // "whole" is taken false before the first part is unpacked, and only true again once the
        // last has been, so an install that is cancelled or fails part-way is one that resumes.
        s = s with { Whole = false };
        WriteState(game, s);
        string cache = Path.Combine(ctx.DownloadsFolder, "texpack");
        Directory.CreateDirectory(cache);
        List<TexturePackPart> todo = m.Parts.Where(p => !s.Done.Contains(p.Name)).ToList();
        // Room needed is every remaining part unpacked, or its zip size when the manifest gives no
        // unpacked size, plus the largest zip, since one zip sits in the cache while it is
        // unpacked. Two parts of 2 GB unpacked and 1 GB zipped need 5 GB.
        long need = todo.Sum(p => p.Unpacked > 0 ? p.Unpacked : p.Size) + (todo.Count > 0 ? todo.Max(p => p.Size) : 0);
        if (ctx.SpaceProblem("Evil HD's textures (" + (m.Download >> 30) + " GB)", need, folder) is { } no)
            throw new NoRoomException(no);
        long before = m.Parts.Where(p => s.Done.Contains(p.Name)).Sum(p => p.Size);
        long total = Math.Max(1, m.Parts.Sum(p => p.Size));
        for (int i = 0; i < m.Parts.Count; i++)
        {
            TexturePackPart p = m.Parts[i];
            if (s.Done.Contains(p.Name)) continue;
            token.ThrowIfCancellationRequested();
            int n = i + 1;
            string zip = Path.Combine(cache, p.Name);
            long start = before;
            // Overall progress counts whole parts done before this one plus this part's share,
            // capped at 1; total is at least 1 so an empty sum cannot divide by zero.
            void Progress(double f, string text) =>
                progress?.Invoke(new(n, m.Parts.Count, f, Math.Min(1, (start + f * p.Size) / total), text));
            // A zip of the right size that was fetched before is kept and checked by its digest.
            if (!File.Exists(zip) || new FileInfo(zip).Length != p.Size)
            {
                await downloader.ToFileAsync(
                    http, BaseUrl + "/" + p.Name, zip, p.Size,
                    d => Progress(d.Fraction * 0.9, "Downloading part " + n + " of " + m.Parts.Count), token).ConfigureAwait(false);
            }
            Progress(0.9, "Checking part " + n + " of " + m.Parts.Count);
            string sha = await Task.Run(
                () => { using FileStream f = File.OpenRead(zip); return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(f)); }, token).ConfigureAwait(false);
            // A wrong digest deletes the zip, so a retry downloads it again instead of trusting
            // the size check.
            if (sha != p.Sha256)
            {
                try { File.Delete(zip); } catch (Exception) { }
                throw new InvalidDataException("Part " + n + " of Evil HD's textures did not download whole. Try again: it is fetched anew.");
            }
            Progress(0.95, "Unpacking part " + n + " of " + m.Parts.Count);
            // Unpacking is not cancelled part-way, so a part is either fully unpacked and recorded
            // or not recorded at all.
            await Task.Run(() => Unpack(zip, folder), CancellationToken.None).ConfigureAwait(false);
            // The part is recorded only after it is unpacked and before its zip goes, so a failure
            // in between leaves the zip to be checked again next time.
            s.Done.Add(p.Name);
            WriteState(game, s);
            try { File.Delete(zip); } catch (Exception) { }
            before += p.Size;
            ctx.Log.Write("texture pack " + m.Id + ": part " + n + " of " + m.Parts.Count + " in (" + p.Name + ")");
        }
        WriteState(game, s with { Whole = true });
        progress?.Invoke(new(m.Parts.Count, m.Parts.Count, 1, 1, "Evil HD's textures are in"));
        ctx.Log.Write("texture pack " + m.Id + ": installed in " + folder);
    }

    private static readonly Regex FileName = new("^[0-9a-f]{16}(_m[0-9]{1,2})?\\.png\\z", RegexOptions.CultureInvariant);
    private static readonly Regex PartName = new("^[A-Za-z0-9._-]{1,80}\\.zip$", RegexOptions.CultureInvariant);

    private sealed record State(string Id, List<string> Done, bool Whole);

    private static void Unpack(string zip, string folder)
    {
        // Textures only, and within the pack's own folder: any other entry is refused.
        using ZipArchive arc = ZipFile.OpenRead(zip);
        foreach (ZipArchiveEntry e in arc.Entries)
        {
            // Directory entries are skipped, since only flat file names pass the check below.
            if (e.FullName.EndsWith('/')) continue;
            // The name pattern admits no slash or dot segment, so an entry can never land outside
            // the folder.
            if (!FileName.IsMatch(e.FullName))
                throw new InvalidDataException("a file Evil HD's textures do not have: " + e.FullName);
            // 256 MB per entry is the ceiling taken for a single texture.
            if (e.Length > 256L << 20)
                throw new InvalidDataException("a file far larger than a texture: " + e.FullName);
            string target = Path.Combine(folder, e.FullName);
            // Extracting to ".new" then moving means a texture file is never left half written
            // under its real name.
            e.ExtractToFile(target + ".new", overwrite: true);
            File.Move(target + ".new", target, overwrite: true);
        }
    }

    /// <summary>
    /// Removes the pack's own files, and the folder once nothing else is in it.
    /// </summary>
    public void Remove(string game)
    {
        string folder = Folder(game);
        if (!Directory.Exists(folder)) return;
        // A "folder" that is a link is removed as the link and not through it.
        if (new DirectoryInfo(folder).LinkTarget is not null) { Directory.Delete(folder); return; }
        foreach (string f in Directory.EnumerateFiles(folder).ToList())
        {
            string name = Path.GetFileName(f);
            // Only the state file, texture names and their leftover ".new" copies are deleted;
            // anything else is kept.
            if (name == StateName || FileName.IsMatch(name) || (name.EndsWith(".new", StringComparison.Ordinal) && FileName.IsMatch(name[..^4])))
                File.Delete(f);
        }
        // The folder goes as well, unless something else is in it still.
        if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        else ctx.Log.Write("texture pack: removed; other files in " + folder + " are kept");
    }
}
