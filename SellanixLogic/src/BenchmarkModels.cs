namespace Sellanix.Logic;

/// <summary>One game folder to bench.</summary>
public sealed record BenchmarkRequest(string GameFolder, bool TryUpscaler = true, TimeSpan? PerPlace = null);

/// <summary>Progress report for one place of a benchmark run.</summary>
public sealed record BenchmarkProgress(string Phase, string Place, int Pass, int Passes, double? Fps, double Fraction, string Text);

/// <summary>Averaged results for one bench place. LowIsWindow marks the low number as a window minimum
/// rather than a 1% figure. FrameTimes are the averaged run's per-frame times.</summary>
public sealed record PlaceResult(
    string Place,
    double AverageFps,
    double OnePercentLow,
    bool LowIsWindow = false) // the "low" number is a window minimum, not a 1% figure
{
    /// <summary>
    /// Left unset, this reads 0, which looks the same as a measured zero.
    /// </summary>
    public double Low01 { get; init; } // the 0.1% figure
    public IReadOnlyList<double> FrameTimes { get; init; } = []; // ms per frame
    /// <summary>
    /// Null means no A/B was run for this place, so check it before reading a Verdict.
    /// </summary>
    public HelperHalves? Helpers { get; init; } // the helper-thread A/B halves (helper games only)
}

/// <summary>One helper-thread A/B, kept whole: the averaged run's mean and 1% low with helpers OFF and
/// ON, and which half ran first.</summary>
public sealed record HelperHalves(double OffFps, double OffLow, double OnFps, double OnLow, bool OnFirst)
{
    /// <summary>
    /// Each half keeps its own frame times, in the same form as PlaceResult.FrameTimes. The lists
    /// default to empty rather than null, so a half without times still enumerates.
    /// </summary>
    public IReadOnlyList<double> OffTimes { get; init; } = [];
    public IReadOnlyList<double> OnTimes { get; init; } = [];

    /// <summary>1 = helpers at least 3% faster on the average, -1 = at least 3% slower, 0 = within noise.</summary>
    public int Verdict => OnFps >= OffFps * Benchmark.HelperMargin ? 1 : OffFps >= OnFps * Benchmark.HelperMargin ? -1 : 0;
}

/// <summary>Result of a whole benchmark run — one averaged place per row.</summary>
public sealed record BenchRun(
    IReadOnlyList<PlaceResult> Scenes,
    string Gpu,
    bool Stopped,
    string Error,
    TimeSpan Took)
{
    /// <summary>
    /// This defaults to empty, so a run that skipped nothing needs no null check.
    /// </summary>
    public IReadOnlyList<string> Skipped { get; init; } = []; // places that were not run

    /// <summary>
    /// Null is kept apart from 0, so an unknown count is never shown as zero helpers.
    /// </summary>
    public int? HelperThreads { get; init; } // the run's helper-thread count; null when not known
}
