using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellanix.Logic;

#region Rando settings, read from the randomizer itself

/// <summary>The settings this randomizer takes, read out of the randomizer itself.</summary>
public sealed class RandoSchema
{
    public int Version { get; init; }
    public string StringPrefix { get; init; } = "";
    public IReadOnlyList<RandoGroup> Groups { get; init; } = Array.Empty<RandoGroup>();
    public IReadOnlyList<RandoSetting> Settings { get; init; } = Array.Empty<RandoSetting>();
    public IReadOnlyList<RandoPreset> Presets { get; init; } = Array.Empty<RandoPreset>();

    public RandoSetting? Find(string id) => Settings.FirstOrDefault(s => s.Id == id);

    static string Str(JsonNode? n, string key) =>
        n?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    static long Num(JsonNode? n, string key, long otherwise) =>
        n?[key] is JsonValue v && v.TryGetValue<long>(out var l) ? l : otherwise;

    static bool Flag(JsonNode? n, string key) =>
        n?[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// The schema, read at run time from the JSON the randomizer's tooling dumps.
    /// </summary>
    public static RandoSchema Parse(string json)
    {
        JsonNode? root;
        // A JSON error is rethrown as a FormatException, so callers only need to catch one
        // exception type.
        try { root = JsonNode.Parse(json); }
        catch (JsonException e) { throw new FormatException($"The randomizer's settings could not be read: {e.Message}"); }

        if (root?["groups"] is not JsonArray groups || root["settings"] is not JsonArray items || items.Count == 0)
            throw new FormatException("The randomizer's settings could not be read: no groups or no settings.");

        // Groups without an id are dropped.
        var gs = groups.Select(g => new RandoGroup(Str(g, "id"), Str(g, "label"), Str(g, "tip"))).Where(g => g.Id.Length > 0).ToList();

        var notLive = new Dictionary<string, HashSet<string>>();
        NotLiveIn(root["menu"], notLive);

        var settings = new List<RandoSetting>();
        foreach (var n in items)
        {
            if (n is null || Str(n, "id").Length == 0) continue;
            // A dependency takes one of three forms: "in" lists values, "not" names one value to
            // avoid, and "is" names one value to match. A missing "is" gives null, which matches a
            // setting that is absent or null. A dependency without "on" is dropped.
            var deps = (n["deps"] as JsonArray ?? []).Select(d =>
                d?["in"] is JsonArray values
                    ? new RandoDep(Str(d, "on"), false, values.Select(x => x?.DeepClone()).ToList())
                    : d is not null && ((JsonObject)d).ContainsKey("not")
                        ? new RandoDep(Str(d, "on"), true, new[] { d["not"]?.DeepClone() })
                        : new RandoDep(Str(d, "on"), false, new[] { d?["is"]?.DeepClone() })
            ).Where(d => d.On.Length > 0).ToList();
            // A "disabled" key whose value is null counts as having no disabled value. Such a
            // setting is hidden, not held, when its dependencies fail.
            var hasDisabled = n is JsonObject o && o.ContainsKey("disabled") && n["disabled"] is not null;

            settings.Add(new RandoSetting
            {
                Id = Str(n, "id"), Num = (int)Num(n, "num", 0), Label = Str(n, "label"),
                Group = Str(n, "group"), Kind = Str(n, "kind"), Tag = Str(n, "tag"), Tip = Str(n, "tip"),
                Default = n["default"]?.DeepClone(),
                Choices = (n["choices"] as JsonArray ?? []).Select(c =>
                    new RandoChoice(Str(c, "id"), Str(c, "label"), Str(c, "tip"))).ToList(),
                Min = Num(n, "min", 0), Max = Num(n, "max", 0), Step = Math.Max(1, Num(n, "step", 1)),
                MaxBy = Str(n, "max_by") is { Length: > 0 } m ? m : null,
                Times = Math.Max(0, Num(n, "times", 0)),
                MaxItems = (int)Num(n, "max_items", 0),
                Deps = deps, HasDisabled = hasDisabled, Disabled = n["disabled"]?.DeepClone(),
                Legacy = Flag(n, "legacy"), Unsupported = Flag(n, "unsupported"),
                NotLive = notLive.TryGetValue(Str(n, "id"), out var q) ? q : new(),
            });
        }

        var presets = (root["presets"] as JsonArray ?? [])
            .Where(p => p?["settings"] is JsonObject)
            .Select(p => new RandoPreset(Str(p, "id"), Str(p, "name"), Str(p, "tip"),
                (int)Num(p, "order", 0), (JsonObject)p!["settings"]!.DeepClone()))
            .OrderBy(p => p.Order).ToList();

        return new RandoSchema
        {
            Version = (int)Num(root, "schema_version", 0),
            StringPrefix = Str(root, "string_prefix"),
            Groups = gs, Settings = settings, Presets = presets,
        };
    }

    // The menu's options marked as not live, by the id of the setting they belong to.
    static void NotLiveIn(JsonNode? n, Dictionary<string, HashSet<string>> dead)
    {
        if (n is JsonArray arr) { foreach (var c in arr) NotLiveIn(c, dead); return; }
        if (n is not JsonObject o) return;
        var id = Str(o, "id");
        if (id.Length > 0 && o["view"]?["opts"] is JsonArray opts)
            foreach (var x in opts)
                if (Str(x, "ours") is { Length: > 0 } ours && x?["live"] is JsonValue v && v.TryGetValue<bool>(out var live) && !live)
                    (dead.TryGetValue(id, out var set) ? set : dead[id] = new()).Add(ours);
        foreach (var (_, c) in o) NotLiveIn(c, dead);
    }

    /// <summary>Asked settings the schema would refuse — each as its label, the value asked and the default.</summary>
    public List<(string Label, string Value, string Default)> Gaps(JsonObject asked)
    {
        var gone = new List<(string, string, string)>();
        foreach (var (id, v) in asked)
            if (Find(id) is { Legacy: false } s && Clean(s, v) is null)
                gone.Add((s.Label, Show(s, v), Show(s, s.Default)));
        return gone;
    }

    public RandoPreset? Preset(string id) => Presets.FirstOrDefault(p => p.Id == id);

    /// <summary>Everything at its default.</summary>
    public JsonObject Defaults()
    {
        var o = new JsonObject();
        // A JsonNode can belong to only one parent, so every value is cloned before it goes into a
        // new object.
        foreach (var s in Settings) o[s.Id] = s.Default?.DeepClone();
        return o;
    }

    /// <summary>A preset's values, laid over the defaults.</summary>
    public JsonObject WithPreset(string id)
    {
        var p = Presets.FirstOrDefault(x => x.Id == id)
            ?? throw new FormatException($"The randomizer has no preset {id}.");
        var o = Defaults();
        foreach (var (k, v) in p.Settings)
            if (Find(k) is { } s) o[k] = Clean(s, v) ?? s.Default?.DeepClone();
        return o;
    }

    /// <summary>
    /// What an address still asks for of the schema it has now: its own setting, where the
    /// schema still has it, the default where it does not. A retired setting is dropped —
    /// the randomizer no longer has it. Settings new since then answer with the default.
    /// </summary>
    public JsonObject Adopt(JsonObject? saved)
    {
        var o = Defaults();
        if (saved is null) return o;
        foreach (var (k, v) in saved)
            if (Find(k) is { } s && Clean(s, v) is { } c) o[k] = c;
        return o;
    }

    static bool Same(JsonNode? a, JsonNode? b) => JsonNode.DeepEquals(a, b);

    // A dependency holds if ANY of its values matches — OR within one dep.
    static bool Holds(RandoDep d, JsonObject values) =>
        d.Not != d.Values.Any(x => Same(x, values[d.On]));
    public bool DepsHold(RandoSetting s, JsonObject values) =>
        s.Deps.All(d => Holds(d, values));

    /// <summary>The cell's state, when held by its own menu — its dependency is not met: faded out, or off the menu altogether.</summary>
    public RandoState StateOf(RandoSetting s, JsonObject values) =>
        !DepsHold(s, values) ? (s.HasDisabled ? RandoState.Held : RandoState.Hidden) : RandoState.Open;

    /// <summary>The values in effect: a held setting takes its disabled value, and a number above its ceiling is snapped below it. The values passed in are left as they are.</summary>
    public JsonObject Effective(JsonObject values)
    {
        // A setting that is held may hold others in turn; a few passes settle the chain.
        var o = (JsonObject)values.DeepClone();
        // Four passes settle a chain of held settings up to four links deep, each pass releasing
        // the next link. A longer chain may still hold a stale value when the loop ends. The loop
        // stops early once a pass changes nothing.
        for (var pass = 0; pass < 4; pass++)
        {
            var moved = false;
            foreach (var s in Settings)
                if (s.HasDisabled && !DepsHold(s, o) && !Same(o[s.Id], s.Disabled))
                    { o[s.Id] = s.Disabled?.DeepClone(); moved = true; }
            if (!moved) break;
        }

        // A ceiling that moved below the setting asked keeps the NEAREST value below it.
        foreach (var s in Settings)
            if (s.Kind == "number" && s.MaxBy is not null && Whole(o[s.Id]) is { } v && v > MaxOf(s, o))
                o[s.Id] = JsonValue.Create(Snap(s, MaxOf(s, o)));
        return o;
    }

    // The nearest value at or below v on the setting's step from its minimum.
    public static long Snap(RandoSetting s, long v) =>
        Math.Max(s.Min, s.Min + (long)Math.Floor((v - s.Min) / (double)Math.Max(1, s.Step)) * Math.Max(1, s.Step));

    /// <summary>The settings in effect that differ from their defaults, leaving out legacy and hidden ones.</summary>
    public JsonObject ForOotrr(JsonObject values)
    {
        var eff = Effective(values);
        var o = new JsonObject();
        foreach (var s in Settings)
            if (!s.Legacy && StateOf(s, eff) != RandoState.Hidden)
            {
                var v = eff[s.Id];
                // Values are compared after effects are applied, so a held setting sitting at its
                // default is left out.
                if (!Same(v, s.Default)) o[s.Id] = v?.DeepClone();
            }
        return o;
    }

    /// <summary>The highest this ceiling may stand now (its own max, cut to where the other one is).</summary>
    public long MaxOf(RandoSetting s, JsonObject values) =>
        s.MaxBy is { } b && Whole(values[b]) is { } v ? Math.Min(s.Max, v) : s.Max;

    /// <summary>
    /// A JSON number as a whole number: an integer, or a real such as <c>1.0</c> or <c>9e5</c>
    /// that is whole; null for anything else.
    /// </summary>
    public static long? Whole(JsonNode? v)
    {
        if (v is not JsonValue j || j.GetValueKind() != JsonValueKind.Number) return null;
        var t = j.ToJsonString();
        // Integers are parsed as long first, so large ones stay exact. A real such as 9e5 falls
        // through to the double branch and becomes 900000.
        if (long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole)) return whole;
        // Whole-ness is tested with a 1e-9 tolerance, so a value such as 2.0000000001 counts as 2.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)
            && Math.Abs(real - Math.Round(real)) < 1e-9 && Math.Abs(real) < 1e15) return (long)Math.Round(real);
        return null;
    }

    /// <summary>The address's own value — or null, where a live schema would refuse it.</summary>
    public static JsonNode? Clean(RandoSetting s, JsonNode? v)
    {
        switch (s.Kind)
        {
            case "toggle":
                if (v is not JsonValue jb || !jb.TryGetValue<bool>(out var b)
                    || !s.IsLive(b ? "true" : "false")) return null;
                return JsonValue.Create(b);
            case "choice":
                if (v is not JsonValue js || !js.TryGetValue<string>(out var id)
                    || !s.Choices.Any(c => c.Id == id) || !s.IsLive(id)) return null;
                return JsonValue.Create(id);
            case "multi":
                if (v is not JsonArray ja) return null;
                var picked = new List<string>();
                foreach (var x in ja)
                {
                    if (x is not JsonValue jv || !jv.TryGetValue<string>(out var xid)
                        || !s.Choices.Any(c => c.Id == xid)) return null;
                    // Duplicate picks are dropped, and any unknown pick refuses the whole value.
                    if (!picked.Contains(xid)) picked.Add(xid);
                }
                // In the order of the schema's choices.
                return new JsonArray(s.Choices.Where(c => picked.Contains(c.Id))
                    .Select(c => (JsonNode?)JsonValue.Create(c.Id)).ToArray());
            case "number":
                // The step counts from Min, not from zero. With Min 1 and Step 2, 3 is accepted
                // and 4 is refused. Step is at least 1 from parsing, so the modulo cannot divide
                // by zero.
                if (Whole(v) is not { } n || n < s.Min || n > s.Max || (n - s.Min) % s.Step != 0) return null;
                return JsonValue.Create(n);
            case "list":
                // A MaxItems of zero or less allows only an empty list.
                if (v is not JsonArray la || la.Count > Math.Max(0, s.MaxItems)) return null;
                var names = new JsonArray();
                foreach (var x in la)
                    if (x is not JsonValue jn || !jn.TryGetValue<string>(out var name) || name.Length is 0 or > 200) return null;
                    else names.Add(name);
                return names;
        }
        return null;
    }

    /// <summary>What a value is called out loud (without its prefix).</summary>
    public static string Show(RandoSetting s, JsonNode? v)
    {
        switch (s.Kind)
        {
            case "toggle":
                return v is JsonValue b && b.TryGetValue<bool>(out var bb) && bb ? "On" : "Off";
            case "choice":
                var id = v is JsonValue j && j.TryGetValue<string>(out var sid) ? sid : "";
                return s.Choices.FirstOrDefault(c => c.Id == id)?.Label ?? id;
            case "multi":
            case "list":
                var picks = (v as JsonArray ?? [])
                    .Select(n => n is JsonValue jv && jv.TryGetValue<string>(out var t) ? t : "")
                    .Where(t => t.Length > 0).ToList();
                if (picks.Count == 0) return "None";
                var shown = picks.Select(i => s.Choices.FirstOrDefault(c => c.Id == i)?.Label ?? i).ToList();
                // Up to three picks are listed in full. Four picks read like "A, B and 2 more".
                return shown.Count <= 3 ? string.Join(", ", shown) : $"{string.Join(", ", shown.Take(2))} and {shown.Count - 2} more";
            case "number":
                return v is JsonValue n && Whole(n) is { } w ? Number(s, w) : v?.ToJsonString() ?? "";
        }
        return v?.ToJsonString() ?? "";
    }

    /// <summary>A whole number as the randomizer's cell reads: 60× for 6000 at <c>times 100</c>.</summary>
    public static string Number(RandoSetting s, long n) =>
        s.Times <= 0 ? n.ToString(CultureInfo.InvariantCulture)
            : $"{(n / (double)s.Times).ToString("0.##", CultureInfo.InvariantCulture)}×";

    /// <summary>The first preset the values match, setting for setting wherever one is shown, or null where none does.</summary>
    public string? PresetOf(JsonObject values)
    {
        var eff = Effective(values);
        foreach (var p in Presets)
        {
            var want = Effective(WithPreset(p.Id));
            // A setting hidden under both the values and the preset counts as matching whatever it
            // holds, because the player cannot see it. Any other setting must hold the same
            // effective value on both sides.
            if (Settings.All(s => StateOf(s, eff) == RandoState.Hidden && StateOf(s, want) == RandoState.Hidden || Same(eff[s.Id], want[s.Id])))
                return p.Id;
        }
        return null;
    }
}

#endregion
