namespace Sellanix.Logic;

/// <summary>What we expect a build to take, read off <see cref="BuildHistory"/>.</summary>
public static class BuildEstimator
{
    /// <summary>How long a whole build takes on a machine with no history, in
    /// core count buckets.</summary>
    public static (TimeSpan Low, TimeSpan High) FullBuildRange(int threads) => threads switch
    {
        >= 16 => (TimeSpan.FromMinutes(25), TimeSpan.FromMinutes(45)),
        >= 12 => (TimeSpan.FromMinutes(35), TimeSpan.FromMinutes(60)),
        >= 8 => (TimeSpan.FromMinutes(45), TimeSpan.FromMinutes(75)),
        >= 6 => (TimeSpan.FromMinutes(60), TimeSpan.FromMinutes(100)),
        _ => (TimeSpan.FromMinutes(80), TimeSpan.FromMinutes(150)),
    };

    /// <summary>
    /// A null or unknown vendor falls to the middle guess of 10 to 40 minutes.
    /// </summary>
    public static (TimeSpan Low, TimeSpan High) ShaderRange(GpuVendor? gpu) => gpu switch
    {
        GpuVendor.Nvidia => (TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(20)),
        GpuVendor.Amd => (TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(120)),
        GpuVendor.Intel => (TimeSpan.FromMinutes(60), TimeSpan.FromMinutes(240)),
        _ => (TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(40)),
    };

    public static BuildEstimate Estimate(BuildHistory history, bool update, int threads,
        GpuVendor? gpu, bool shaders = true)
    {
        string kind = update ? "update" : "build";
        var list = new List<StageEstimate>();

        // The last build of the same kind; a full build falls back to the last
        // build of any kind.
        PastStages? times = history.Stages.LastOrDefault(s => s.Kind == kind)
            ?? (update ? null : history.Stages.LastOrDefault());
        PastBuild? whole = history.Builds.LastOrDefault(b => b.Kind == kind)
            ?? (update ? null : history.Builds.LastOrDefault());

        (TimeSpan min, TimeSpan max) = FullBuildRange(threads);
        // An update keeps the full build's upper bound but assumes it can be as short as 5
        // minutes.
        if (update) min = TimeSpan.FromMinutes(5);
        // True if any history was found at all, even when some stages are still guessed.
        bool measured = times is not null || whole is not null;

        foreach (BuildStage stage in BuildStages.All)
        {
            // Shader times come from any earlier build that has one, even when the chosen record
            // lacks it.
            if (stage.Id == "shaders")
            {
                if (!shaders) continue;
                // These are a fixed cost of the game, not of the build, so a
                // shaders run is comparable to the last one regardless of kind.
                if (times is not null && times.Seconds.TryGetValue("shaders", out double last)
                    && last > 0)
                    list.Add(Exact(stage.Id, last));
                else if (history.Stages.LastOrDefault(r =>
                             r.Seconds.TryGetValue("shaders", out double s) && s > 0)
                         is { } ever)
                    list.Add(Exact(stage.Id, ever.Seconds["shaders"]));
                else
                {
                    (TimeSpan lo, TimeSpan hi) = ShaderRange(gpu);
                    list.Add(new StageEstimate(stage.Id, lo, hi, false));
                }
                continue;
            }
            if (times is not null && times.Seconds.TryGetValue(stage.Id, out double now))
                list.Add(Exact(stage.Id, now));
            else if (whole is not null)
            {
                // Only a whole's number, not the machine's speed in every stage:
                // what's left of it goes by our weights of the remaining work.
                double rest = Math.Max(0, whole.TotalSeconds - whole.CompileSeconds);
                // Example: total 3000 s with compile 1800 s leaves 1200 s. With compile weighted
                // 0.6, a 0.1 stage gets 1200 * 0.1 / 0.4 = 300 s.
                double part = stage.Id == "compile"
                    ? whole.CompileSeconds
                    : rest * stage.Weight / (1 - BuildStages.Find("compile").Weight);
                list.Add(Exact(stage.Id, part));
            }
            else
            {
                // Example: 8 threads give 45 to 75 minutes, so a 0.2 stage gets 540 to 900 s.
                list.Add(new StageEstimate(stage.Id,
                    TimeSpan.FromSeconds(Math.Round(min.TotalSeconds * stage.Weight)),
                    TimeSpan.FromSeconds(Math.Round(max.TotalSeconds * stage.Weight)),
                    false));
            }
        }
        return new BuildEstimate(list, measured);
    }

    private static StageEstimate Exact(string id, double seconds) => new(id,
        TimeSpan.FromSeconds(Math.Round(seconds)),
        TimeSpan.FromSeconds(Math.Round(seconds)), true);
}
