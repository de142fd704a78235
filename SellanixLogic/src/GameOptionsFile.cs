using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Sellanix.Logic;

/// <summary>
/// The game's options file: read on the game's own terms, changed key by key, saved in place.
/// <para>
/// Writing never rewrites the whole file. The options file is the user's file, not ours: a save
/// replaces the line for every key the user changed and appends what is missing, and writes the
/// result to a sibling and renames it — a failed save leaves the old file whole.
/// </para>
/// <para>
/// Nothing here knows a widget.
/// </para>
/// </summary>
public sealed class GameOptionsFile : IGameOptionValues
{
    /// <summary>Where the game stands now; <c>null</c> when there is no display.</summary>
    private readonly (int W, int H)? mainScreen;

    /// <summary>
    /// The options file line by line: values and every line we do not recognise (a comment, a key
    /// this version does not have, a blank).
    /// </summary>
    private List<string> lines = new();

    /// <summary>The keys the file spells, with their trimmed text.</summary>
    private Dictionary<string, string> raw = new(StringComparer.Ordinal);

    /// <summary>
    /// Every key, on the game's own terms — defaults filled in, parts read, migrations run.
    /// </summary>
    private Dictionary<string, int> read = new(StringComparer.Ordinal);

    /// <summary>
    /// What the user changed, on the game's terms — never the file's spelling of it. A key set back
    /// to what is read takes its entry out.
    /// </summary>
    private readonly Dictionary<string, int> changes = new(StringComparer.Ordinal);

    private GameOptionsFile(string path, (int W, int H)? mainScreen)
    {
        Path = path;
        this.mainScreen = mainScreen;
        Reload();
    }

    /// <summary>Opens <c>sellanix_options.ini</c> in the game folder.</summary>
    public static GameOptionsFile Load(string gameFolder, (int W, int H)? mainScreen = null)
        => new(System.IO.Path.Combine(gameFolder, "sellanix_options.ini"), mainScreen);

    public string Path { get; }

    /// <summary>False when there is no file yet: a first run, and every value shown is a default.</summary>
    public bool Exists { get; private set; }

    /// <summary>The display the derived rows are computed against; null when there is none.</summary>
    public (int Width, int Height)? Screen => mainScreen;

    /// <summary>options_version, as the file writes it; 0 when it is missing.</summary>
    public int Version { get; private set; }

    /// <summary>Parses the file from disk, discarding anything changed and not saved.</summary>
    public void Reload()
    {
        Exists = File.Exists(Path);
        // Latin-1 maps every byte to one char, so the bytes of any encoding survive a read and
        // write unchanged.
        var text = Exists ? File.ReadAllText(Path, Encoding.Latin1) : "";
        Parse(text);
        changes.Clear();
        customSizeUsed = false;
    }

    private void Parse(string text)
    {
        lines = SplitLines(text);
        raw = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines)
            if (KeyOf(line) is { } k)
                raw[k] = Trim(line[(k.Length + 1)..]);

        // A file without options_version reads as version 0, so every migration step in Migrated
        // applies to it.
        Version = raw.TryGetValue("options_version", out var v) ? Atoi(v) : 0;
        read = Effective(raw, Exists);
    }

    /// <summary>The key of a line, or null when there is none (no '=' first).</summary>
    private static string? KeyOf(string line)
    {
        var eq = line.IndexOf('=');
        // A line starting with '=' has no key and is kept as text.
        return eq > 0 ? line[..eq] : null;
    }

    private static string Trim(string v) => v.Trim(' ', '\t', '\r', '\n');

    /// <summary>
    /// A C-style atoi: skips whitespace like C's isspace (tab through carriage return, and a
    /// space), takes an optional sign, then digits — and stops at anything else ("1 (highest)"
    /// reads as 1). Overflow saturates at the int range.
    /// </summary>
    internal static int Atoi(string s)
    {
        int i = 0;
        while (i < s.Length && (s[i] is ' ' or >= '\t' and <= '\r')) i++;
        var neg = false;
        if (i < s.Length && s[i] is '+' or '-') neg = s[i++] == '-';
        long v = 0;
        // The loop stops once v passes int.MaxValue, so the long cannot overflow however many
        // digits follow; Clamp then saturates.
        while (i < s.Length && s[i] is >= '0' and <= '9' && v <= int.MaxValue)
            v = v * 10 + (s[i++] - '0');

        v = neg ? -v : v;
        return (int)Math.Clamp(v, int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// Every key, on the game's own terms. Rows and parts are read from the file or take their
    /// default; the custom size, the migrations and the older spellings are applied on top.
    /// </summary>
    private Dictionary<string, int> Effective(Dictionary<string, string> lines, bool exists)
    {
        var read = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in GameOptionsSchema.All.Where(r => !r.IsMerged))
            read[r.Key] = exists && lines.TryGetValue(r.Key, out var v) ? r.AsRead(Atoi(v)) : r.Default;

        foreach (var p in GameOptionsSchema.Parts.Values)
            read[p.Key] = exists && lines.TryGetValue(p.Key, out var v) ? p.AsRead(Atoi(v)) : p.Default;

        // With no file, every value is a default; custom size and migrations only apply to what a
        // file spells.
        if (!exists) return read;
        var (w, h) = GameOptionsSchema.CustomRowsRead(
            lines.TryGetValue("output_width", out var cw) ? Atoi(cw) : 0,
            lines.TryGetValue("output_height", out var ch) ? Atoi(ch) : 0);

        read["output_width"] = w;
        read["output_height"] = h;
        foreach (var (key, v) in Migrated(lines))
            if (read.ContainsKey(key)) read[key] = v;

        // An older file with only dynamic_resolution maps 0 to resolution 1 and anything else to
        // 0.
        if (!lines.ContainsKey("resolution") && lines.TryGetValue("dynamic_resolution", out var dyn))
            read["resolution"] = Atoi(dyn) == 0 ? 1 : 0;

        // Without a named device there is nothing to choose, so a device preference (2 and up)
        // falls back to 1.
        if (!lines.ContainsKey("microphone_device") && read["microphone"] >= 2) read["microphone"] = 1;
        return read;
    }

    /// <summary>
    /// True when there is no display to judge by and a file older than version 6 has ultrawide on:
    /// the shape is then left for the game to decide.
    /// </summary>
    private bool WaitsForGame(Dictionary<string, string> lines)
        => mainScreen is null && (lines.TryGetValue("options_version", out var v) ? Atoi(v) : 0) < 6
            && lines.TryGetValue("ultrawide", out var uw) && Atoi(uw) == 1;

    /// <summary>
    /// What a stored older version changes into when next written, as the game will read it. An
    /// empty list is the common case.
    /// </summary>
    private List<(string Key, int Value)> Migrated(Dictionary<string, string> lines)
    {
        var list = new List<(string, int)>();
        void Force(string key, int value)
        {
            // A key is forced only when the file lacks it or holds another value, so an up-to-date
            // file gives an empty list.
            if (!lines.TryGetValue(key, out var v) || Atoi(v) != value)
                list.Add((key, value));
        }

        var hasVersion = lines.TryGetValue("options_version", out var vt);
        var vn = hasVersion ? Atoi(vt!) : 0;

        // Version 8 files count as needing the shape migration only while they still carry one of
        // the size keys.
        var shape = vn < 8 || (vn == 8 && (lines.ContainsKey("output_width")
            || lines.ContainsKey("output_height") || lines.ContainsKey("output_custom_size")));
        if (shape)
        {
            if (lines.TryGetValue("handheld_profile", out var hp0) && Atoi(hp0) != 0)
                Force("output_res", 7);

            {
                var sz = lines.TryGetValue("stick_dead_zone", out var zoneText) ? Atoi(zoneText) : 0;
                // Only stick_dead_zone 1 to 5 indexes SharedZone; 0, a negative or anything above
                // 5 gives -1.
                var shared = sz is > 0 and < 6 ? GameOptionsSchema.SharedZone[sz] : -1;
                foreach (var zk in (string[])["left_stick_dead_zone", "right_stick_dead_zone"])
                {
                    var z = lines.TryGetValue(zk, out var zv) ? GameOptionsSchema.Get(zk).AsRead(Atoi(zv)) : -1;
                    // A per-stick zone that is missing reads as -1 and takes the shared one; a
                    // zone already in the file is left alone.
                    if (z < 0 && shared != z) list.Add((zk, shared));
                }
            }
        }

        if (!hasVersion) Force("game_speed", 1);

        if (vn < 4) Force("descriptor_reuse", 1);

        if (vn < 5)
        {
            Force("sampler_cache", 1);
            Force("fast_pipeline_link", 1);
            Force("lazy_write-back", 1);
            Force("opaque_textures_as_bc1", 1);
            Force("nvidia_reflex", 2);
        }

        if (vn < 6)
        {
            Force("tail_early", 1);
            if (!WaitsForGame(lines) && lines.TryGetValue("ultrawide", out var uw) && Atoi(uw) == 1)
                Force("ultrawide", NearestShape(mainScreen));
        }

        if (vn < 7) Force("frame_pacing", 1);

        if (vn < 9 && !WaitsForGame(lines) && lines.TryGetValue("output_res", out var outputRes))
        {
            var uw = lines.TryGetValue("ultrawide", out var uwv) ? Math.Clamp(Atoi(uwv), 0, 3) : 0;
            if (vn < 6 && uw == 1) uw = NearestShape(mainScreen);

            var v = GameOptionsSchema.OutputResRead(Atoi(outputRes), shape ? vn : 7, uw);
            // On a migrated shape, read values 7 and 8 move up one, so 7 becomes 8 and 8 becomes
            // 9; the unsigned cast makes any value below 7 wrap high and fail the test.
            if (shape && (uint)(v - 7) <= 1)
                v++;

            // A set handheld_profile overrides the derived output choice with 7, matching the
            // handheld branch above.
            if ((vn < 8 || shape) && lines.TryGetValue("handheld_profile", out var hp0) && Atoi(hp0) != 0)
                v = 7;

            if (v != Atoi(outputRes))
                Force("output_res", v);
        }

        if (vn == 9 && lines.TryGetValue("handheld_profile", out var hp9) && Atoi(hp9) != 0)
            Force("output_res", 7);

        return list;
    }

    /// <summary>
    /// The mode nearest a display by its aspect ratio. Used only to carry an old ultrawide=on
    /// forward. No display: Normal (0).
    /// </summary>
    internal static int NearestShape((int W, int H)? screen)
    {
        if (screen is not { W: > 0, H: > 0 } s) return 0;

        var u = (double)s.W / s.H;
        ReadOnlySpan<double> need = [16.0 / 9, 1.6, 32.0 / 13.5, 64.0 / 18];

        // Strict <: the first shape wins on an exact tie.
        int best = 0;
        double bestGap = 0;
        for (int i = 0; i < need.Length; i++)
        {
            // The gap is a ratio of at least 1, so a display 10% too wide and one 10% too narrow
            // count alike; for 2560x1080, u is about 2.37, nearest 32/13.5, so the result is 2.
            var gap = u > need[i] ? u / need[i] : need[i] / u;
            if (i == 0 || gap < bestGap) { best = i; bestGap = gap; }
        }

        return best;
    }

    // ---- reading ---------------------------------------------------------------------------

    private int Value(string key) => changes.TryGetValue(key, out var v) ? v : read[key];

    /// <summary>
    /// What the user has, in terms of the game — defaults filled in, parts merged by the game's own
    /// derivations. A full-scale upscaler reports the resolution as -1.
    /// </summary>
    public int Get(string key)
    {
        if (GameOptionsSchema.Part(key) is not null) return Value(key);

        var row = GameOptionsSchema.Get(key);
        if (row.Merge is { } m) return m.Of(row.Parts.Select(p => Value(p.Key)).ToArray());

        // A full-scale upscaler renders at the screen size, so the resolution is reported as -1
        // whatever is stored.
        if (key == "resolution" && GameOptionsSchema.FullScale(Value("dlss"))) return -1;
        return Value(key);
    }

    /// <summary>What the options file itself spells.</summary>
    public string? Raw(string key) => raw.GetValueOrDefault(key);

    public string Label(string key) => GameOptionsSchema.Get(key).Label(Get(key), this);

    /// <summary>
    /// Widget-free data for a surface that chooses from a list: exactly what its picker offers. A
    /// saved value outside the list is added so the current value is always shown, and a GPU that
    /// is no longer there is kept.
    /// </summary>
    public IReadOnlyList<GameOptionChoice> ChoicesOf(string key)
    {
        var row = GameOptionsSchema.Get(key);
        if (row.Kind == GameOptionKind.Slider) return [];

        var now = Get(key);
        var values = key switch
        {
            "resolution" => GameOptionsSchema.ResolutionSteps(Value("dlss")).ToList(),

            // The entry of the current engine is the value the game holds.
            "dlss" => GameOptionsSchema.UpscalerOrder.Select(e => e == GameOptionsSchema.Engine(now) ? now : e).ToList(),

            // Without a named device there is no device choice.
            "microphone" => Raw("microphone_device") is null or ""
                ? new List<int> { 0, 1 }
                : [0, 1, 2],

            "ultrawide" when GameOptionsSchema.OutputShaped(this) => [Get(key)],

            _ => row.Choices.Select(c => c.Value).ToList(),
        };

        var list = values.ToList();
        if (!list.Contains(now)) list.Add(now);
        if (key == "gpu_device")
        {
            var named = row.Choices.ToList();
            // A saved GPU missing from the list is kept, labelled by the row, so the current
            // device stays shown.
            if (!named.Any(c => c.Value == now)) named.Add(new GameOptionChoice(now, row.Label(now)));
            return named;
        }

        // A saved device preference is the only device choice offered.
        if (key == "microphone" && now >= 2) list = list.Where(v => v < 2 || v == now).ToList();
        return list.Select(v => new GameOptionChoice(v, row.Label(v, this))).ToList();
    }

    // ---- the custom output size ------------------------------------------------------------

    /// <summary>A custom size typed in this session — works once, then gives way to the choices.</summary>
    private bool customSizeUsed;

    /// <summary>
    /// The text of output_custom_size, accepted only when it is <c>{width}x{height}</c> — digits,
    /// one 'x', both sides inside their bounds. Null when there is nothing to offer (no text, another
    /// shape, out of bounds, already used once this session).
    /// </summary>
    public (int Width, int Height)? EnteredCustomSize
    {
        get
        {
            if (customSizeUsed) return null;
            if (Raw("output_custom_size") is not { } text) return null;

            var x = text.IndexOfAny(['x', 'X']);
            // The index must be above 0 so a width is present; a string such as "x720" or "1280x"
            // gives a null or zero side that the bounds check then refuses.
            if (x <= 0
                || !text.All(c => c is >= '0' and <= '9' or 'X' or 'x')
                || text.Count(c => c is 'X' or 'x') != 1) return null;

            var w = Atoi(text[..x]);
            var h = Atoi(text[(x + 1)..]);
            var wg = GameOptionsSchema.Get("output_width");
            var hg = GameOptionsSchema.Get("output_height");

            return w < wg.Lo || w > wg.Hi || h < hg.Lo || h > hg.Hi ? null : (w, h);
        }
    }

    /// <summary>What a save would write.</summary>
    public IReadOnlyDictionary<string, int> Changes => changes;

    /// <summary>
    /// Every keyed line that is not one of this version's value keys, with its text. Display only:
    /// a save keeps them all.
    /// </summary>
    public IReadOnlyList<(string Key, string Text)> OtherLines =>
        lines.Select(l => (Key: KeyOf(l), Line: l))
            .Where(l => l.Key is not null && !GameOptionsSchema.IsValueKey(l.Key))
            .Select(l => (l.Key!, l.Line[(l.Key!.Length + 1)..])).ToList();

    /// <summary>The keys among <see cref="OtherLines"/> that this version does not keep, once each.</summary>
    public IReadOnlyList<string> UnknownKeys =>
        OtherLines.Select(o => o.Key).Where(k => !GameOptionsSchema.IsKept(k)).Distinct().ToList();

    // ---- writing ---------------------------------------------------------------------------

    /// <summary>
    /// Sets a key to an external value (an integer). Out-of-range clamps to the row's bounds.
    /// Parts split by the game's own derivation. Changed keys are recorded for a save; setting back
    /// what the file has removes the entry.
    /// </summary>
    public int Set(string key, int value)
    {
        if (GameOptionsSchema.Part(key) is { } part) { Put(key, part.AsRead(value)); return Value(key); }
        var row = GameOptionsSchema.Get(key);

        if (row.Merge is { } m)
        {
            var parts = row.Parts;
            var split = m.Split(row.Clamp(value), parts.Select(p => Value(p.Key)).ToArray());
            for (int i = 0; i < parts.Count; i++) Put(parts[i].Key, parts[i].AsRead(split[i]));
            return Get(key);
        }

        if (key == "dlss")
        {
            var choice = row.Clamp(value);
            var newEngine = GameOptionsSchema.Engine(choice);
            // Switching engine only moves to native when the old setting was native; otherwise the
            // resolution is snapped below.
            if (!GameOptionsSchema.FullScale(choice) && newEngine != GameOptionsSchema.Engine(Value("dlss"))
                && GameOptionsSchema.NativeSize(Value("dlss"), Value("resolution")))
            {
                // Switching engine from native: land at native on the new engine too.
                if (newEngine == 0) Put("resolution", 1);
                else choice = GameOptionsSchema.NativeOf(newEngine);
            }
            else if (!GameOptionsSchema.FullScale(choice) && newEngine == GameOptionsSchema.Engine(Value("dlss")))
                // The same engine keeps the value it has.
                choice = Value("dlss");

            Put("dlss", choice);
            // The resolution is snapped after dlss is stored so it fits the steps of the new
            // choice.
            Put("resolution", GameOptionsSchema.SnapResolution(choice, Value("resolution")));
            return Get(key);
        }

        if (key == "resolution")
        {
            var engine = Value("dlss");
            if (value == -1)
            {
                // Render at the screen: native resolution, or the engine's native mode.
                if (GameOptionsSchema.Engine(engine) == 0) Put("resolution", 1);
                else Put("dlss", GameOptionsSchema.NativeOf(GameOptionsSchema.Engine(engine)));
            }
            else
            {
                // Picking an explicit resolution leaves a full-scale mode for the plain engine,
                // since full scale has no resolution of its own.
                if (GameOptionsSchema.FullScale(engine)) Put("dlss", GameOptionsSchema.Engine(engine));
                Put("resolution", row.Clamp(value));
            }

            return Get(key);
        }

        var v = row.Clamp(value);
        var changed = Get(key) != v;

        // Entering either axis of the size retires the typed custom size.
        if (changed && key is "output_width" or "output_height") customSizeUsed = true;

        // A size just entered is taken along when the output choice changes.
        if (changed && key == "output_res" && EnteredCustomSize is { } custom)
        {
            Put("output_width", custom.Width);
            Put("output_height", custom.Height);
            customSizeUsed = true;
        }

        Put(key, v);
        return Get(key);
    }

    private void Put(string key, int v)
    {
        // A GPU with the same index but another stored name stays recorded, so the name is
        // rewritten.
        if (read[key] == v && !(key == "gpu_device" && GpuNameDiffers(v))) changes.Remove(key);
        else changes[key] = v;
    }

    /// <summary>
    /// True when the GPU asked for has a name and the file names another device.
    /// </summary>
    private bool GpuNameDiffers(int v) => GameOptionsSchema.GpuNameOf(v) is { } n
        && (Raw("gpu_device_name") ?? "").Trim() != AsFileText(n);

    /// <summary>
    /// What the game holds as text, shown as the file stores it: UTF-8, octet for octet.
    /// </summary>
    private static string AsFileText(string s) => Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// Applies a set of values in one go — external values, changed keys only. Returns the settled
    /// values of every key asked for. Throws on a key that is not this version's.
    /// </summary>
    public IReadOnlyDictionary<string, int> Apply(IReadOnlyDictionary<string, int> values)
    {
        // Every key is checked before any is set, so a bad key throws with nothing changed.
        foreach (var k in values.Keys) if (GameOptionsSchema.Part(k) is null) GameOptionsSchema.Get(k);
        foreach (var (key, v) in values) Set(key, v);
        return values.Keys.ToDictionary(k => k, Get, StringComparer.Ordinal);
    }

    public IReadOnlyDictionary<string, int> Apply(Dictionary<string, int> values)
        => Apply((IReadOnlyDictionary<string, int>)values);

    /// <summary>
    /// Writes only what was changed and not saved, in place. A key the user never touched is never
    /// rewritten. A key the file did not have is appended before options_version. The write goes
    /// to a sibling file that then replaces the old one.
    /// </summary>
    public void Save()
    {
        // A save with nothing changed touches no file but still ends the custom size's session.
        if (changes.Count == 0) { customSizeUsed = false; return; }

        var exists = File.Exists(Path);
        var text = exists ? File.ReadAllText(Path, Encoding.Latin1) : "";
        var current = SplitLines(text);
        // Line endings follow the file; a new or single-line file takes the platform's.
        var nl = text.Contains("\r\n") ? "\r\n" : text.Contains('\n') ? "\n" : OperatingSystem.IsWindows() ? "\r\n" : "\n";

        var stored = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in current)
            if (KeyOf(line) is { } k) stored[k] = Trim(line[(k.Length + 1)..]);

        var hasVersion = stored.TryGetValue("options_version", out var had);
        // A file old enough to leave the ultrawide shape to the game is written without
        // migrations, handheld sync or a version stamp, unless the user set ultrawide; stamping it
        // would stop the game from deciding the shape.
        var forApply = WaitsForGame(stored) && !changes.ContainsKey("ultrawide");

        var write = new Dictionary<string, string>(StringComparer.Ordinal);
        if (exists && !forApply)
        {
            // What the game rewrites on its first load is written along.
            foreach (var (k, v) in Migrated(stored))
                write[k] = v.ToString(System.Globalization.CultureInfo.InvariantCulture);

            if (!stored.ContainsKey("resolution") && stored.TryGetValue("dynamic_resolution", out var dyn))
                write["resolution"] = (Atoi(dyn) == 0 ? 1 : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        foreach (var (k, v) in changes)
            write[k] = v.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // handheld_profile follows the output choice that is written.
        if (!forApply && stored.ContainsKey("handheld_profile"))
        {
            var resAfter = write.TryGetValue("output_res", out var o) ? Atoi(o) : Get("output_res");
            // handheld_profile is 1 exactly when the output choice written is 7.
            write["handheld_profile"] = resAfter == 7 ? "1" : "0";
        }

        if (changes.TryGetValue("gpu_device", out var g))
            write["gpu_device_name"] = AsFileText((GameOptionsSchema.GpuNameOf(g) ?? "").Replace('\r', ' ').Replace('\n', ' '));

        // Width and height are written together.
        foreach (var (have, other) in (ReadOnlySpan<(string Have, string Other)>)
            [("output_width", "output_height"), ("output_height", "output_width")])
            if (write.ContainsKey(have) && !write.ContainsKey(other))
                write[other] = Get(other).ToString(System.Globalization.CultureInfo.InvariantCulture);

        // A typed custom size that was used is cleared.
        if (customSizeUsed && exists && stored.TryGetValue("output_custom_size", out var priorSize) && priorSize.Length > 0)
            write["output_custom_size"] = "";

        // A new file or an older schema is stamped with version 9.
        var stamp = !forApply && (!exists || !hasVersion || Atoi(had!) < 9);
        if (stamp) write["options_version"] = "9";

        var result = new List<string>(current.Count + write.Count);
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in current)
            if (KeyOf(line) is { } k && write.TryGetValue(k, out var nv))
            {
                result.Add(k + "=" + nv);
                done.Add(k);
            }
            else result.Add(line);

        // New keys, in this version's order.
        var added = write.Keys.Where(k => !done.Contains(k) && k != "options_version")
            .OrderBy(k => GameOptionsSchema.RowOfLine(k) is { } r ? IndexOf(r) : int.MaxValue)
            .Select(k => k + "=" + write[k]).ToList();
        // New keys go before options_version, or at the end when the file has none.
        var at = result.FindIndex(l => KeyOf(l) == "options_version");
        if (at < 0) at = result.Count;
        result.InsertRange(at, added);
        // A stamped version line is only inserted when no existing line was replaced.
        if (stamp && !done.Contains("options_version")) result.Insert(at + added.Count, "options_version=" + 9);

        var sb = new StringBuilder();
        foreach (var l in result) sb.Append(l).Append(nl);
        WriteWhole(Path, Encoding.Latin1.GetBytes(sb.ToString()));
        Exists = true;
        // Parsing the text just written, not the disk, makes read match the saved file; changes is
        // cleared after this, so Put compares later edits against the new values.
        Parse(sb.ToString());
        changes.Clear();
        customSizeUsed = false;
    }

    private static int IndexOf(GameOptionRow r)
    {
        for (int i = 0; i < GameOptionsSchema.All.Count; i++)
            if (ReferenceEquals(GameOptionsSchema.All[i], r)) return i;
        return int.MaxValue;
    }
    /// <summary>Splits on LF, dropping each line's trailing CR; a final newline does not add a blank line.</summary>
    private static List<string> SplitLines(string text)
    {
        var result = new List<string>();
        for (int i = 0; i < text.Length;)
        {
            var nl = text.IndexOf('\n', i);
            var end = nl < 0 ? text.Length : nl;
            var line = text[i..end];
            if (line.EndsWith('\r')) line = line[..^1];
            result.Add(line);
            // A final newline ends the loop with no empty line after it; an empty text gives an
            // empty list.
            i = nl < 0 ? text.Length : nl + 1;
        }

        return result;
    }

    /// <summary>
    /// Writes the whole content to a sibling file, flushes it to disk and moves it over the
    /// target in one step.
    /// </summary>
    internal static void WriteWhole(string path, byte[] data)
    {
        var tmp = path + ".new";
        try
        {
            using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                s.Write(data);
                // Flushing to disk before the move keeps a crash from leaving a renamed but empty
                // file.
                s.Flush(true);
            }
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // The sibling is removed; the original file stays as it was.
            try { File.Delete(tmp); } catch { }
            // The failure is rethrown after cleanup so the caller sees the save did not happen.
            throw;
        }
    }
}
