using System.Globalization;

namespace Sellanix.Logic;

/// <summary>How long a build has left, stated and held. The measurement comes
/// in bursts, and a clock that followed every reading would shake with it.</summary>
public static class BuildClock
{
    /// <summary>
    /// At 15 s a drop is about 63% taken after 15 s; a rise takes twice as long and climbs at most
    /// half a second per second.
    /// </summary>
    private const double FallSeconds = 15.0, RiseSeconds = 30.0, MaxRise = 0.5;

    /// <summary>
    /// The rate counts for nothing at 0% done and fully from 30%.
    /// </summary>
    private const double WindowSeconds = 180.0, TrustFrom = 0.3;

    public static string Span(TimeSpan t) =>
        t.TotalHours >= 1 ? ((int)t.TotalHours) + " h " + t.Minutes + " min"
            : t.TotalMinutes >= 1 ? t.Minutes + " min" : t.Seconds + " s";

    /// <summary>"About 45 minutes"; minutes for anything under an hour and a half,
    /// because "About 60 to 112 minutes" is harder to use than "About 1.7 hours".</summary>
    public static string About(TimeSpan low, TimeSpan high)
    {
        // Under 90 minutes this rounds to whole minutes and never shows 0. Above that it uses
        // hours to one decimal with a dot in every locale.
        static string M(TimeSpan t) => t.TotalMinutes < 90
            ? Math.Max(1, (int)Math.Round(t.TotalMinutes)) + ""
            : Math.Round(t.TotalHours, 1).ToString(CultureInfo.InvariantCulture);
        static string Unit(TimeSpan t) => t.TotalMinutes < 90 ? "minutes" : "hours";
        // Ends within 2 minutes of each other read as one figure rather than "44 to 45".
        if (Math.Abs((high - low).TotalMinutes) < 2)
            return "About " + M(high) + " " + Unit(high);
        return Unit(low) == Unit(high)
            ? M(low) + " to " + M(high) + " " + Unit(high)
            : M(low) + " " + Unit(low) + " to " + M(high) + " " + Unit(high);
    }

    /// <summary>
    /// The one estimate: what <see cref="Estimated"/> says is left, held still.
    /// The shown value eases toward a lower reading, and toward a higher one more
    /// slowly and by no more than <see cref="MaxRise"/> seconds per second.
    /// </summary>
    public static TimeSpan Remaining(BuildEstimate estimate, BuildTracker tracker)
    {
        double soft = Estimated(estimate, tracker).TotalSeconds;
        lock (tracker.Gate)
        {
            DateTime now = tracker.Now;
            double value = soft;
            // The first call has no shown value, so it takes the raw reading as is.
            if (tracker.Shown is var (before, at))
            {
                double gone = Math.Max(0, (now - at).TotalSeconds);
                // Count the shown value down by the time gone, then ease toward
                // the new reading: quickly when it is lower, slowly and capped
                // when it is higher.
                double down = Math.Max(0, before - gone);
                // Example: shown 600 s, 10 s gone, so down is 590. A reading of 500 moves to about
                // 590 - 90 * 0.49 = 546.
                value = soft < down
                    ? down + (soft - down) * (1 - Math.Exp(-gone / FallSeconds))
                    : Math.Min(down + (soft - down) * (1 - Math.Exp(-gone / RiseSeconds)),
                        before + MaxRise * gone);
            }
            // Stored while holding the lock, so two callers cannot each ease from the same earlier
            // value.
            tracker.Shown = (value, now);
            return TimeSpan.FromSeconds(Math.Max(0, value));
        }
    }

    /// <summary>The unsteadied version: the middle of every stage still to come,
    /// plus what the current stage has left.</summary>
    public static TimeSpan Estimated(BuildEstimate estimate, BuildTracker tracker)
    {
        string? stage = tracker.Stage;
        // -1 while no stage has started, so every stage still counts as to come.
        int at = stage is null ? -1 : BuildStages.IndexOf(stage);
        var left = TimeSpan.Zero;
        foreach (StageEstimate e in estimate.Stages)
            if (BuildStages.IndexOf(e.Stage) > at)
                left += e.Mid;
        if (at >= 0 && estimate.Of(tracker.Stage!) is { } current)
        {
            // Compile uses the tracker's own ETA when it has one, in place of the sampled rate.
            TimeSpan part = tracker.Stage == "compile" && tracker.EtaSeconds is { } eta
                ? TimeSpan.FromSeconds(eta)
                : StageLeft(current.Mid, tracker.Recent, tracker.StageStarted, tracker.Now);
            left += part < TimeSpan.Zero ? TimeSpan.Zero : part;
        }
        return left;
    }

    /// <summary>How long a stage has left, weighing its expected time against the
    /// rate its samples show, the rate counting for more the further the stage
    /// has come. Exposed without the tracker and the clock.</summary>
    public static TimeSpan StageLeft(TimeSpan expected,
        IReadOnlyList<(DateTime At, double Fraction)> samples, DateTime began, DateTime now)
    {
        // Past its expected time, a stage shows 10% of it, plus a quarter of the overrun, never
        // zero.
        double Prior(double m, double run) =>
            Math.Max(m - run, 0.1 * m + 0.25 * Math.Max(0, run - m));

        double expectedSecs = expected.TotalSeconds;
        // With fewer than two samples or no progress, there is no rate, only the expected time.
        if (samples.Count < 2 || samples[^1].Fraction <= 0)
            return TimeSpan.FromSeconds(Prior(expectedSecs,
                Math.Max(0, (now - began).TotalSeconds)));
        (DateTime last, double fraction) = samples[^1];
        if (fraction >= 1) return TimeSpan.Zero;
        double elapsed = Math.Max(0, (last - began).TotalSeconds);
        // The expected pace as progress per second, with the time left floored at 1 s so it cannot
        // divide by zero.
        double prior = (1 - fraction) / Math.Max(1, Prior(expectedSecs, elapsed));
        (double at, double width)? recent = RecentRate(samples);
        double flow = recent is null ? 0 : Math.Clamp(fraction / TrustFrom, 0.0, 1.0);
        double pace = flow * (recent is null ? 0.0 : recent.Value.at)
            + (1 - flow) * prior;
        double seconds = (1 - fraction) / pace;
        // Count down through the time gone since the last sample, for at most one
        // usual sample interval; a gap far longer than that adds time back.
        double width = recent is null ? 0.0 : recent.Value.width;
        double gone = Math.Max(0, (now - last).TotalSeconds);
        // Example: width 20 s, gone 200 s. Subtract 20, then add 0.25 * (200 - 120) = 20.
        double left = seconds - Math.Min(gone, width)
            + 0.25 * Math.Max(0, gone - Math.Max(120.0, 4.0 * width));
        return TimeSpan.FromSeconds(Math.Max(0, left));
    }

    /// <summary>The recent rate of progress per second over up to
    /// <see cref="WindowSeconds"/> of samples, each interval capped at four times
    /// the median one, together with that median interval.</summary>
    private static (double at, double width)? RecentRate(
        IReadOnlyList<(DateTime At, double Fraction)> s)
    {
        if (s.Count < 2) return null;
        var gaps = new List<double>();
        // At most the last 64 gaps, so the median costs little on long stages.
        for (int i = s.Count - 1; i >= 1 && gaps.Count < 64; i--)
            gaps.Add((s[i].At - s[i - 1].At).TotalSeconds);
        gaps.Sort();
        // A single stalled gap cannot swamp the window; it counts for at most max(30 s, 4
        // medians).
        double half = gaps[gaps.Count / 2], cap = Math.Max(RiseSeconds, 4 * half);
        // Two stretches added together, not an average of readings that each
        // cover different amounts of time.
        double span = 0, gained = 0;
        for (int i = s.Count - 1; i >= 1 && span < WindowSeconds; i--)
        {
            span += Math.Min(cap, (s[i].At - s[i - 1].At).TotalSeconds);
            gained += s[i].Fraction - s[i - 1].Fraction;
        }
        // Null when no progress or no time passed, so callers fall back to the expected pace.
        return span <= 0 || gained <= 0 ? null : (gained / span, half);
    }

    /// <summary>"Almost done", "About 45 minutes left", "About 2 h 5 min left":
    /// a ballpark to be glanced at, not a counted-down clock.</summary>
    public static string LeftText(TimeSpan left)
    {
        // Under a minute there is no figure at all.
        if (left.TotalSeconds < 60) return "Almost done";
        if (left.TotalMinutes < 90)
            return "About " + Math.Round(left.TotalMinutes).ToString("0") + " minutes left";
        return "About " + ((int)left.TotalHours) + " h " + left.Minutes + " min left";
    }
}
