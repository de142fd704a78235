/*
 * Remembers recent builds as two JSON files in a working folder: build_times.json holds
 * whole-build totals and launcher_stages.json holds seconds per stage. Load reads each file on its
 * own, so a failure in one stops reading only that file and leaves whatever entries it had already
 * added. RecordStages appends one entry to the stages file, trims the oldest and replaces the
 * file, swallowing every error.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellanix.Logic;

/// <summary>What we remember from recent builds on this machine, the full Windows
/// build and Update Project, kept apart.</summary>
public sealed class BuildHistory
{
    public const string TimesFile = "build_times.json";
    public const string StagesFile = "launcher_stages.json";
    /// <summary>
    /// Only RecordStages trims to this count, and Load reads a longer file in full.
    /// </summary>
    private const int Keep = 20;

    public IReadOnlyList<PastBuild> Builds { get; init; } = Array.Empty<PastBuild>();
    public IReadOnlyList<PastStages> Stages { get; init; } = Array.Empty<PastStages>();

    public static BuildHistory Load(string work)
    {
        List<PastBuild> builds = new();
        try
        {
            JsonNode? root = JsonNode.Parse(
                File.ReadAllText(Path.Combine(work, TimesFile)));
            // Any format other than 1, or a missing builds array, gives no entries from this file.
            if (root is not null && root["format"]?.GetValue<int>() == 1 &&
                root["builds"] is JsonArray array)
            {
                foreach (JsonObject entry in array.OfType<JsonObject>())
                {
                    // An entry without a numeric total_seconds is skipped, while missing kind
                    // becomes "build" and missing counts or compile time become 0.
                    if (entry["total_seconds"] is not JsonValue total
                        || !total.TryGetValue<double>(out double seconds))
                        continue;
                    // A missing or unparseable when leaves DateTime.MinValue, but a non-string
                    // when throws and ends reading of the rest of the file.
                    _ = DateTime.TryParse(entry["when"]?.GetValue<string>(), out DateTime when);
                    builds.Add(new PastBuild(when,
                        entry["kind"]?.GetValue<string>() ?? "build",
                        Int(entry["modules"]), Int(entry["compiled"]),
                        Dbl(entry["compile_seconds"]), seconds));
                }
            }
        }
        catch { /* no history yet, or unreadable */ }

        List<PastStages> stages = new();
        try
        {
            JsonNode? root = JsonNode.Parse(
                File.ReadAllText(Path.Combine(work, StagesFile)));
            if (root is not null && root["format"]?.GetValue<int>() == 1 &&
                root["builds"] is JsonArray array)
            {
                foreach (JsonObject entry in array.OfType<JsonObject>())
                {
                    // Entries whose seconds is not an object are skipped.
                    if (entry["seconds"] is not JsonObject times) continue;
                    _ = DateTime.TryParse(entry["when"]?.GetValue<string>(), out DateTime when);
                    // Null stage values are dropped, and non-numeric ones become 0 through Dbl.
                    stages.Add(new PastStages(when,
                        entry["kind"]?.GetValue<string>() ?? "build",
                        times.Where(kv => kv.Value is JsonValue)
                             .ToDictionary(kv => kv.Key, kv => Dbl(kv.Value))));
                }
            }
        }
        catch { }
        // File order is kept, so the estimator's LastOrDefault finds the most recently appended
        // entry.
        return new BuildHistory { Builds = builds, Stages = stages };
    }

    // GetValue<int> throws on a number written as a double, and GetValue<double>
    // on one written as an integer. One odd number in this file must not cost us
    // the whole history, so try the other reading before giving up.
    private static int Int(JsonNode? n)
    {
        // A double such as 12.7 is truncated to 12, and a missing node gives 0.
        try { return n?.GetValue<int>() ?? 0; } catch (Exception) { }
        try { return (int)(n?.GetValue<double>() ?? 0); } catch (Exception) { return 0; }
    }

    private static double Dbl(JsonNode? n)
    {
        try { return n?.GetValue<double>() ?? 0; } catch (Exception) { }
        try { return n?.GetValue<int>() ?? 0; } catch (Exception) { return 0; }
    }

    /// <summary>Add one build's measured stages to launcher_stages.json and keep
    /// the last <see cref="Keep"/>.</summary>
    public static void RecordStages(string work, string kind,
        IReadOnlyDictionary<string, double> seconds)
    {
        try
        {
            string path = Path.Combine(work, StagesFile);
            JsonArray builds = new();
            try
            {
                JsonNode? root = JsonNode.Parse(File.ReadAllText(path));
                // If the old file does not parse as format 1, a fresh array replaces it on write.
                if (root?["format"]?.GetValue<int>() == 1
                    && root["builds"] is JsonArray kept)
                    builds = (JsonArray)kept.DeepClone();
            }
            catch { }

            JsonObject times = new();
            foreach ((string stage, double secs) in seconds)
                times[stage] = Math.Round(secs, 1);
            // Local time in a form DateTime.TryParse in Load reads back.
            builds.Add(new JsonObject
            {
                ["when"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["kind"] = kind,
                ["seconds"] = times,
            });
            while (builds.Count > Keep) builds.RemoveAt(0);

            // Entries go on the end and come off the front, so with 21 entries the oldest one is
            // dropped.
            Directory.CreateDirectory(work);
            // Writing to a side file and then moving it over the old one means a failed write
            // leaves the previous history intact.
            File.WriteAllText(path + ".new",
                new JsonObject { ["format"] = 1, ["builds"] = builds }
                    .ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
            File.Move(path + ".new", path, true);
        }
        catch { }
    }
}

/// <summary>One build as build_times.json remembers it.</summary>
public sealed record PastBuild(DateTime When, string Kind, int Modules, int Compiled, double CompileSeconds, double TotalSeconds);

/// <summary>The seconds each stage of one build took, as launcher_stages.json remembers them.</summary>
public sealed record PastStages(DateTime When, string Kind, IReadOnlyDictionary<string, double> Seconds);
