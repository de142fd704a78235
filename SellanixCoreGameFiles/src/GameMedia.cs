using System.Buffers;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Sellanix.Core.GameFiles;

/// <summary>The game's art and sound: textures of its archives and recordings of its music.</summary>
/// <remarks>
/// Textures are written as PNG files and sounds as WAV files into a cache folder, keyed by the stamps of the game files they are made from.
/// </remarks>
public sealed class GameMedia
{
    const string CacheVersion = "gamemedia-1";
    /// <summary>
    /// Changing this makes every cached sound be made again.
    /// </summary>
    const string SoundVersion = "gamemedia-1+loop-1";

    /// <summary>The archive that holds the textures of the title logo.</summary>
    public const string TitleArchive = "UI/Layout2Archive/Title.Product.100.Nin_Ounce_NVN2.bntx.zs";

    /// <summary>The textures of the logo.</summary>
    public static readonly IReadOnlyList<string> LogoSet =
        ["Logo_USEU_00", "TitleLogoAura_00", "TitleBtnDeco_00", "Logo_GlowL_USEU_00"];

    /// <summary>Where a stream of the game's music is in its files.</summary>
    public static string StreamPath(string name) => "Sound/Resource/Stream/" + name + ".bwav";

    /// <summary>Sounds by id, each made of the streams that play at once.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> Sounds =
        new Dictionary<string, string[]>
        {
            ["saria"] = [.. Enumerable.Range(0, 8).Select(i => $"BGM_LostWood_{i}")],
            ["fairy"] = ["BGM_GreatFairyFountain"],
            ["temple"] = ["BGM_ShrineOfTime_Child"],
            ["itemget"] = ["BGM_ItemGet_Large"],
            // Menu sounds: moving the cursor, confirming, cancelling, and opening and closing the menu.
            ["cursor"] = ["SE_Sys_SysMenu_Cursor00"],
            ["tab_l"] = ["SE_Sys_MinusMenu_TabMove_L00"],
            ["tab_r"] = ["SE_Sys_MinusMenu_TabMove_R00"],
            ["decide"] = ["SE_Sys_SysMenu_DecideS00"],
            ["decide_l"] = ["SE_Sys_SysMenu_DecideL00"],
            ["cancel"] = ["SE_Sys_Cancel00"],
            ["open"] = ["SE_Sys_PlusMenu_Open00"],
            ["close"] = ["SE_Sys_PlusMenu_Close00"],
            // Success and error sounds.
            ["success"] = ["SE_Sys_OcarinaWindow_Success00"],
            ["error"] = ["SE_Sys_SysMenu_Error00"],
        };

    readonly IGameSource source;
    readonly string cacheDir;
    readonly Zs zs;

    readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Bntx>> archives = new(StringComparer.Ordinal);
    /// <summary>
    /// Static and ignoring case, so two instances never write the same cache file at once.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> gates = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="source">Where the game is read from.</param>
    /// <param name="cacheDir">Where the made files are kept, between runs too.</param>
    public GameMedia(IGameSource source, string cacheDir)
    {
        this.source = source;
        this.cacheDir = Path.GetFullPath(cacheDir);
        zs = new Zs(source);
    }

    /// <summary>Where the game is read from.</summary>
    public IGameSource Source => source;

    /// <summary>A texture of the logo, from its archive.</summary>
    /// <exception cref="KeyNotFoundException">the game's archive has no texture of that name.</exception>
    public byte[] Png(string textureName) => Png(TitleArchive, textureName);

    /// <summary>A texture of some archive of the game, as PNG bytes.</summary>
    public byte[] Png(string archive, string textureName)
        => File.ReadAllBytes(PngFile(archive, textureName));

    /// <summary>A sound of <see cref="Sounds"/>, as WAV bytes.</summary>
    public byte[] Wav(string id) => File.ReadAllBytes(WavFile(id));

    /// <summary>The cached PNG file of a texture, made when it is missing.</summary>
    public string PngFile(string archive, string textureName) => Cached(Safe(archive + "/" + textureName) + ".png",
        [archive, Zs.DictionaryPack], () =>
    {
        var a = Archive(archive);
        var t = a.Find(textureName)
            ?? throw new KeyNotFoundException($"The game's {archive} has no texture {textureName}");
        return Sellanix.Core.GameFiles.Png.Encode(a.DecodeRgba(t), t.Width, t.Height,
            CompressionLevel.Fastest);
    });

    /// <summary>That texture of the logo.</summary>
    public string PngFile(string textureName) => PngFile(TitleArchive, textureName);

    /// <summary>The cached WAV file of a sound of <see cref="Sounds"/>, made when it is missing.</summary>
    /// <remarks>The streams of a sound are decoded in parallel and mixed.</remarks>
    public string WavFile(string id)
    {
        // Only ids of Sounds can be made.
        if (!Sounds.TryGetValue(id, out var streams))
            throw new KeyNotFoundException($"No sound called {id} (known: {string.Join(", ", Sounds.Keys)})");
        var paths = streams.Select(StreamPath).ToArray();
        return Cached(Safe(id) + ".wav", paths, () =>
        {
            var tracks = new Pcm[paths.Length];
            // Each track has its own slot, so the writes do not race.
            System.Threading.Tasks.Parallel.For(0, paths.Length,
                i => tracks[i] = Bwav.Decode(source.Read(paths[i])));
            return Bwav.ToWav(Bwav.Mix(tracks));
        }, SoundVersion);
    }

    /// <summary>The textures an archive of the game holds.</summary>
    public IReadOnlyList<BntxTexture> Textures(
        string archive = TitleArchive)
        => Archive(archive).Textures;

    /// <summary>Drops the archives read so far.</summary>
    public void Trim() => archives.Clear();

    Bntx Archive(string archive)
        => archives.GetOrAdd(archive, a => new Lazy<Bntx>(() => new Bntx(
            a.EndsWith(".zs", StringComparison.Ordinal) ? zs.Unpack(a) : source.Read(a))))
            .Value;

    private string Cached(string fileName, string[] inputs, Func<byte[]> make, string version = CacheVersion)
    {
        // The key holds the version, the name and the stamp of every input; a changed input gives
        // a new file name.
        var key = new StringBuilder(version).Append('|').Append(fileName);
        foreach (var i in inputs)
            key.Append('|').Append(i).Append('=')
                .Append(source.Stamp(i) ?? throw new FileNotFoundException(
                    $"The game has no {i} ({source.Describe})", i));
        // Eight bytes of the hash give sixteen hex digits.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString())), 0, 8).ToLowerInvariant();
        string b = Path.GetFileNameWithoutExtension(fileName);
        string x = Path.GetExtension(fileName);
        var path = Path.Combine(cacheDir, b + "-" + id + x);
        lock (gates.GetOrAdd(path, _ => new object()))
        {
            if (File.Exists(path)) return path;
            var bytes = make();
            Directory.CreateDirectory(cacheDir);
            // Written under another name first and moved into place, so no reader sees half a
            // file.
            var part = path + "." + Environment.ProcessId + ".part";
            File.WriteAllBytes(part, bytes);
            File.Move(part, path, true);
            // Older files of the same name and key length are removed; one still in use is left.
            foreach (var old in Directory.EnumerateFiles(cacheDir, b + "-*" + x))
                if (!string.Equals(old, path, StringComparison.OrdinalIgnoreCase)
                         && Path.GetFileName(old).Length == Path.GetFileName(path).Length)
                {
                    try { File.Delete(old); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            return path;
        }
    }

    /// <summary>
    /// Anything but letters, digits, dots and underscores becomes "_", so an id cannot leave the
    /// cache folder.
    /// </summary>
    static string Safe(string name)
        => new(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' ? c : '_').ToArray());
}
