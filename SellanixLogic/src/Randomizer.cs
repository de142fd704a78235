using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellanix.Logic;

/// <summary>A seed's cosmetics: the music, the sounds, the colours and the title screen.</summary>
public sealed record RandoCosmetics(string Music = "off", string Sfx = "off", string Colors = "off", bool Title = false)
{
    public static readonly string[] MusicChoices = ["off", "shuffle"], SfxChoices = ["off", "shuffle"], ColorChoices = ["off", "random"];

    /// <summary>Every value one the randomizer takes: anything else is off.</summary>
    public RandoCosmetics Clean()
    {
        static string One(string? v, string[] allowed) => v?.Trim().ToLowerInvariant() is { } t && allowed.Contains(t) ? t : "off";
        return new(One(Music, MusicChoices), One(Sfx, SfxChoices), One(Colors, ColorChoices), Title);
    }
}

/// <summary>What the player chose on the randomizer page, kept between runs.</summary>
public sealed class RandoChoices
{
    public string Seed { get; set; } = "";
    /// <summary>The settings that differ from their defaults; null when nothing was ever saved, so
    /// the first preset is the start, and empty when every setting is at its default.</summary>
    public JsonObject? Values { get; set; }
    public RandoCosmetics Cosmetics { get; set; } = new();
}

/// <summary>A seed in the mods folder, as its sellanix_rando.json describes it.</summary>
/// <param name="Spoiler">The full path of its spoiler log, which may be missing.</param>
public sealed record RandoSeed(Mod Mod, string Seed, DateTime? Made, string Preset, string Version, string Settings,
    string Spoiler, RandoCosmetics Cosmetics);

/// <summary>A seed just made, and the switched-on mods that carry some of its files: each with how
/// many, and whether it loads after the seed and so wins them.</summary>
public sealed record RandoMade(RandoSeed Seed, IReadOnlyList<(string Name, int Files, bool Wins)> Shared);

/// <summary>The randomizer program, OOTRR, in the launcher's own randomizer folder.</summary>
public sealed class RandoTool(SellanixContext ctx, string folder)
{
    /// <summary>Stands where the release archive's SHA-256 goes: not in this build, so nothing is downloaded.</summary>
    public const string Placeholder = "REPLACE-WITH-THE-SHA256-OF-THE-OOTRR-RELEASE-ARCHIVE";

    /// <summary>The release archive: its name, size and fingerprint. The size and fingerprint of the
    /// real archive are not known to this build, so they are placeholders and the download is refused.</summary>
    public OotrrFile File { get; } = new($"ootrr-{Randomizer.Version}-{(OperatingSystem.IsWindows() ? "win" : "linux")}-x64.zip", 0, Placeholder);

    public string Folder => Path.Combine(folder, "ootrr-" + Randomizer.Version);

    public string Exe => Path.Combine(Folder, OperatingSystem.IsWindows() ? "ootrr.exe" : "ootrr");

    public bool Have => System.IO.File.Exists(Exe);

    public string Url => $"https://github.com/ootrando/ootrr/releases/download/v{Randomizer.Version}/{File.Name}";

    /// <summary>Downloads the release, checked against its size and fingerprint, and unpacks it in place.</summary>
    public async Task InstallAsync(HttpClient http, Action<DownloadProgress> progress, CancellationToken token)
    {
        if (UpdateTrust.Sha256Of(File.Sha256) is null || File.Size <= 0)
            throw new OotrrException($"This build does not know the fingerprint of OOTRR {Randomizer.Version}'s download, so it does not download it.");
        var archive = Path.Combine(ctx.DownloadsFolder, File.Name);
        ctx.Require(archive);
        ctx.Require(Folder);
        await new Downloader(ctx).ToFileAsync(http, Url, archive, File.Size, progress, token, 0, File.Sha256).ConfigureAwait(false);
        var unpacked = Folder + ".new";
        if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
        System.IO.Compression.ZipFile.ExtractToDirectory(archive, unpacked);
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.Move(unpacked, Folder);
        System.IO.File.Delete(archive);
        if (!OperatingSystem.IsWindows() && System.IO.File.Exists(Exe))
            System.IO.File.SetUnixFileMode(Exe, System.IO.File.GetUnixFileMode(Exe) | UnixFileMode.UserExecute);
        ctx.Log.Write("randomizer: OOTRR " + Randomizer.Version + " in " + Folder);
    }
}

/// <summary>
/// The randomizer: runs OOTRR for its settings, checks and settings strings, makes seeds into the
/// game's mods folder, switches and removes them, and keeps the player's choices.
/// </summary>
public sealed class Randomizer
{
    public const string Version = "0.8.2";
    const string Marker = "sellanix_rando.json";
    const string StagePrefix = ".rando-";

    readonly SellanixContext ctx;
    readonly ModManager mods;

    public Randomizer(SellanixContext ctx)
    {
        this.ctx = ctx;
        mods = new ModManager(ctx);
        Tool = new RandoTool(ctx, Folder);
    }

    /// <summary>The launcher's own randomizer folder: the tool and the saved choices.</summary>
    public string Folder => Path.Combine(ctx.Home, "randomizer");

    string ChoicesFile => Path.Combine(Folder, "choices.json");

    public RandoTool Tool { get; }

    /// <summary>Ten letters and digits, picked at random.</summary>
    public static string RandomSeed() => RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 10);

    /// <summary>Runs the tool to its end, or until cancelled, when it and what it started are stopped.</summary>
    async Task<OotrrRun> RunAsync(IEnumerable<string> args, string? input, CancellationToken token, Action<string>? line = null)
    {
        var psi = new ProcessStartInfo(Tool.Exe)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Tool.Folder,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Process p;
        try { p = ctx.Platform.StartTree(psi); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new OotrrException("OOTRR could not be started: " + e.Message);
        }
        using (p)
        using (token.Register(() => ctx.Platform.KillTree(p)))
        {
            await p.StandardInput.WriteAsync(input ?? "").ConfigureAwait(false);
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync(CancellationToken.None);
            var output = new StringBuilder();
            for (string? l; (l = await p.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false)) is not null;)
            {
                output.AppendLine(l);
                line?.Invoke(l);
            }
            await p.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return new OotrrRun(p.ExitCode, output.ToString(), await err.ConfigureAwait(false));
        }
    }

    static OotrrException Failed(string what, OotrrRun run) =>
        new($"OOTRR could not {what}: " + (run.Err.Trim() is { Length: > 0 } e ? e : "exit code " + run.Exit) + ".", run.Exit);

    /// <summary>The settings the tool takes, as it describes them.</summary>
    public async Task<RandoSchema> SchemaAsync(CancellationToken token)
    {
        var run = await RunAsync(["schema"], null, token).ConfigureAwait(false);
        if (run.Exit != 0) throw Failed("describe its settings", run);
        return RandoSchema.Parse(run.Out);
    }

    /// <summary>Null when the tool takes these settings, else the one sentence that says why not.</summary>
    public async Task<string?> CheckAsync(RandoSchema schema, JsonObject values, CancellationToken token)
    {
        var run = await RunAsync(["check"], schema.ForOotrr(values).ToJsonString(), token).ConfigureAwait(false);
        return run.Exit switch
        {
            0 => null,
            2 => run.Out.Trim(),
            _ => throw Failed("check the settings", run),
        };
    }

    /// <summary>A settings string read back into values, with the settings this schema could not
    /// take as the tool gave them, in words.</summary>
    public async Task<(JsonObject Values, IReadOnlyList<string> Fixed)> DecodeAsync(RandoSchema schema, string text, CancellationToken token)
    {
        var run = await RunAsync(["decode"], text.Trim(), token).ConfigureAwait(false);
        if (run.Exit != 0) throw Failed("read that settings string", run);
        JsonObject decoded;
        try { decoded = JsonNode.Parse(run.Out) as JsonObject ?? throw new JsonException("not an object"); }
        catch (JsonException e) { throw new OotrrException("OOTRR's answer could not be read: " + e.Message, run.Exit); }
        return (schema.Adopt(decoded), schema.Gaps(decoded).Select(g => $"{g.Label} is {g.Default} ({g.Value} needs a newer OOTRR)").ToList());
    }

    /// <summary>
    /// Makes a seed: OOTRR writes the changed game files into a hidden folder in the mods folder,
    /// which becomes a mod once OOTRR has written them; the other seeds are switched off.
    /// </summary>
    public async Task<RandoMade> MakeAsync(string game, RandoSchema schema, JsonObject values, string seed,
        RandoCosmetics cosmetics, Action<string> line, CancellationToken token, string preset)
    {
        var folder = Mods.FolderOf(game);
        if (mods.GameRuns(game)) throw new ModsException("Close the game first. Mods are added, switched, ordered and removed only while it is not running.");
        var stage = Path.Combine(folder, StagePrefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)));
        ctx.Require(stage);
        Directory.CreateDirectory(stage);
        var c = cosmetics.Clean();
        try
        {
            List<string> args = ["make", "--seed", seed, "--romfs", Path.Combine(game, "romfs"), "--out", stage,
                "--music", c.Music, "--sfx", c.Sfx, "--colors", c.Colors];
            if (c.Title) args.Add("--title");
            string? last = null;
            var run = await RunAsync(args, schema.ForOotrr(values).ToJsonString(), token, l =>
            {
                if (l.StartsWith('{')) last = l;
                else if (l.Trim().Length > 0) line(l.Trim());
            }).ConfigureAwait(false);
            if (run.Exit != 0) throw Failed("make the seed", run);
            JsonObject made;
            try { made = JsonNode.Parse(last ?? "") as JsonObject ?? throw new JsonException("no result"); }
            catch (JsonException e) { throw new OotrrException("OOTRR's answer could not be read: " + e.Message, run.Exit); }
            var files = (made["files"] as JsonArray ?? []).Select(f => new OotrrFile((string?)f?["name"] ?? "", (long?)f?["size"] ?? -1, (string?)f?["sha256"] ?? "")).ToList();
            if (!Directory.Exists(Path.Combine(stage, "romfs"))) throw new OotrrException("OOTRR wrote no game files for the seed.");

            var info = new JsonObject
            {
                ["seed"] = seed, ["made"] = DateTime.UtcNow.ToString("o"), ["preset"] = preset,
                ["version"] = (string?)made["version"] ?? Version, ["settings"] = (string?)made["settings_string"] ?? "",
                ["spoiler"] = (string?)made["spoiler"] ?? "",
                ["cosmetics"] = new JsonObject { ["music"] = c.Music, ["sfx"] = c.Sfx, ["colors"] = c.Colors, ["title"] = c.Title },
                ["files"] = new JsonArray(files.Select(f => (JsonNode)new JsonObject { ["name"] = f.Name, ["size"] = f.Size, ["sha256"] = f.Sha256 }).ToArray()),
            };
            File.WriteAllText(Path.Combine(stage, Marker), info.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.WriteAllText(Path.Combine(stage, "sellanix_mod.json"), new JsonObject { ["name"] = "Randomizer seed " + seed }.ToJsonString());

            // The seed goes after the mods there are, and the seeds before it are switched off.
            var tops = Mods.Tops(mods.List(folder));
            var number = tops.Select(t => Mods.Parse(t).Number ?? 0).DefaultIfEmpty(0).Max() + 1;
            var target = ModManager.Free(folder, number.ToString("00") + "-" + GameBananaInstaller.SafeName("Randomizer " + seed));
            ctx.Require(target);
            Off(game);
            Directory.Move(stage, target);
            ctx.Log.Write("randomizer: seed " + seed + " made into " + target);

            var list = mods.List(folder);
            var mine = Seeds(game).First(s => SellanixContext.SamePath(s.Mod.Path, target));
            var keys = mine.Mod.Files.ToHashSet();
            var shared = list.Where(m => m.On && m.Rel != mine.Mod.Rel && m.Files.Any(keys.Contains))
                .Select(m => (m.Info?.Name ?? m.Name, m.Files.Count(keys.Contains), Mods.Compare(Mods.Place(m.Rel), Mods.Place(mine.Mod.Rel)) > 0))
                .ToList();
            return new RandoMade(mine, shared);
        }
        finally
        {
            if (Directory.Exists(stage)) Partial.Remove(stage);
        }
    }

    /// <summary>The seeds in the game's mods folder, with what each was made from.</summary>
    public List<RandoSeed> Seeds(string game)
    {
        var seeds = new List<RandoSeed>();
        foreach (var m in mods.ListGame(game))
        {
            try
            {
                var marker = Path.Combine(m.Path, Marker);
                if (!File.Exists(marker) || JsonNode.Parse(File.ReadAllText(marker)) is not JsonObject o) continue;
                var cos = o["cosmetics"];
                seeds.Add(new RandoSeed(m, (string?)o["seed"] ?? "",
                    DateTime.TryParse((string?)o["made"], null, System.Globalization.DateTimeStyles.RoundtripKind, out var made) ? made.ToUniversalTime() : null,
                    (string?)o["preset"] ?? "", (string?)o["version"] ?? "", (string?)o["settings"] ?? "",
                    Path.Combine(m.Path, (string?)o["spoiler"] is { Length: > 0 } sp ? sp : "spoiler.json"),
                    new RandoCosmetics((string?)cos?["music"] ?? "off", (string?)cos?["sfx"] ?? "off", (string?)cos?["colors"] ?? "off",
                        (bool?)cos?["title"] ?? false).Clean()));
            }
            catch (Exception e) when (e is JsonException or IOException or InvalidOperationException or FormatException)
            {
                ctx.Log.Write("randomizer: " + m.Rel + ": " + e.Message);
            }
        }
        return seeds;
    }

    /// <summary>Switches this seed on and the others off.</summary>
    public void Use(string game, RandoSeed seed)
    {
        Off(game, seed.Mod.Rel);
        mods.SetOn(Mods.FolderOf(game), seed.Mod, true);
    }

    /// <summary>Switches every seed off, or every one but the one named.</summary>
    public void Off(string game, string? keep = null)
    {
        foreach (var s in Seeds(game).Where(s => s.Mod.On && s.Mod.Rel != keep))
            mods.SetOn(Mods.FolderOf(game), s.Mod, false);
    }

    /// <summary>Moves the seed into the mods folder's .removed folder.</summary>
    public void Remove(string game, RandoSeed seed) => mods.Remove(Mods.FolderOf(game), seed.Mod);

    /// <summary>Clears what a make that never finished left in the mods folder.</summary>
    public void LeftOvers(string modsFolder)
    {
        try
        {
            if (!Directory.Exists(modsFolder)) return;
            foreach (var d in Directory.GetDirectories(modsFolder, StagePrefix + "*"))
                if (ctx.Allowed(d)) ModManager.Empty(d);
        }
        catch (Exception e) { ctx.Log.Write("randomizer: leftovers: " + e.Message); }
    }

    public RandoChoices LoadChoices()
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(ChoicesFile)) is not JsonObject o) return new();
            var cos = o["cosmetics"];
            return new RandoChoices
            {
                Seed = (string?)o["seed"] ?? "",
                Values = o["values"] is JsonObject v ? (JsonObject)v.DeepClone() : null,
                Cosmetics = new RandoCosmetics((string?)cos?["music"] ?? "off", (string?)cos?["sfx"] ?? "off",
                    (string?)cos?["colors"] ?? "off", (bool?)cos?["title"] ?? false).Clean(),
            };
        }
        catch (Exception) { return new(); }
    }

    public void SaveChoices(RandoChoices choices)
    {
        ctx.Require(ChoicesFile);
        Directory.CreateDirectory(Folder);
        var c = choices.Cosmetics;
        var o = new JsonObject
        {
            ["seed"] = choices.Seed, ["values"] = choices.Values?.DeepClone(),
            ["cosmetics"] = new JsonObject { ["music"] = c.Music, ["sfx"] = c.Sfx, ["colors"] = c.Colors, ["title"] = c.Title },
        };
        File.WriteAllText(ChoicesFile + ".new", o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(ChoicesFile + ".new", ChoicesFile, true);
    }
}
