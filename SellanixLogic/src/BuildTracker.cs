using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellanix.Logic;

/// <summary>
/// Keeps what the build window shows: which step it's on, the running speed, and the times.
/// Feed it every line the process writes, and it updates its numbers.
/// Time spent in a step adds up each time the build is in that step.
/// </summary>
public sealed class BuildTracker
{
    /// <summary>
    /// Fires for every line that comes in, after the numbers for it are updated.
    /// </summary>
    public event Action<BuildEvent>? Event;
    /// <summary>The previous step and the new current one, once a new step has begun.</summary>
    public event Action<string, string>? StageChanged;

    /// <summary>What we've shown so far: the number, and when it showed.</summary>
    internal (double Frac, DateTime At)? Shown;

    /// <summary>How many seconds each step has taken in this run.</summary>
    public Dictionary<string, double> StageSeconds { get; } = new();
    /// <summary>The last stretch of it, time and done-fraction pairs, for working out how fast it's going.</summary>
    private readonly List<(DateTime T, double Frac)> recent = new();

    /// <summary>
    /// Set by End; after that, a step change no longer adds time, so time after the end isn't
    /// charged to any step.
    /// </summary>
    private bool ended;

    private readonly Func<DateTime> now;
    public BuildTracker(Func<DateTime>? clock = null)
    {
        // The clock can be injected so tests can control time; UTC by default.
        now = clock ?? (() => DateTime.UtcNow);
        Started = now();
    }

    public DateTime Started { get; private set; }
    /// <summary>Which step this is on; null at the start, before the build says anything.</summary>
    public string? Stage { get; private set; }
    /// <summary>How far through the current step the build says it is; 0 until it says.</summary>
    public double StageProgress { get; private set; }
    public DateTime StageStarted { get; private set; }
    /// <summary>Files to change and how many there are; null until the build says.</summary>
    public (int Changed, int Total)? Plan { get; private set; }
    public int FilesBuilt { get; private set; }
    /// <summary>The build's read on how long it has left, in seconds; null until it offers one.</summary>
    public int? EtaSeconds { get; private set; }
    /// <summary>The three timings; null until the build reports them.</summary>
    public BuildEvent.Times? Times { get; private set; }
    /// <summary>The folder of a finished build; null otherwise.</summary>
    public string? DoneFolder { get; private set; }
    public string? Error { get; private set; }
    /// <summary>The line the build printed when it didn't prepare the shaders.</summary>
    public string? NotPrepared { get; private set; }
    /// <summary>The build's own per-step times; null until it offers them.</summary>
    public IReadOnlyDictionary<string, double>? ReportedSteps { get; private set; }

    /// <summary>
    /// The recent progress samples in the current step, as clock time and the amount done -
    /// what the pace the build is going gets worked out from.
    /// </summary>
    public IReadOnlyList<(DateTime T, double Fraction)> Recent
    {
        get
        {
            lock (Gate)
            {
                return recent.ToArray();
            }
        }
    }

    /// <summary>Feeds a line in, moves what the numbers say, and tells <see cref="Event"/> about it.</summary>
    public BuildEvent Feed(string line)
    {
        var e = BuildProtocol.Parse(line);
        switch (e)
        {
            case BuildEvent.Stage s:
            {
                var t = now();
                // The finished step's time is added to what it already had, so a step entered
                // twice sums both stretches.
                if (Stage is not null && !ended) StageSeconds[Stage] = StageSeconds.GetValueOrDefault(Stage) + (t - StageStarted).TotalSeconds;
                var prev = Stage;
                Stage = s.Id;
                StageStarted = t;
                StageProgress = 0;
                lock (Gate)
                {
                    recent.Clear();
                    // A zero sample at the step's start gives the first progress reading a
                    // starting point for the pace.
                    recent.Add((t, 0));
                }
                // An estimate only carries into the compile step.
                if (s.Id != "compile") EtaSeconds = null;
                // prev is null for the first step, despite the null-forgiving operator.
                StageChanged?.Invoke(prev!, s.Id);
                break;
            }
            case BuildEvent.Progress p:
            {
                StageProgress = p.Fraction;
                lock (Gate)
                {
                    // Guards against a progress reading before any stage line, starting from
                    // StageStarted at 0.
                    if (recent.Count == 0) recent.Add((StageStarted, 0.0));
                    // Progress going backwards starts the samples over, so a restart can't show a
                    // negative pace; the same value is never stored twice.
                    if (p.Fraction < recent[^1].Frac) { recent.Clear(); recent.Add((now(), p.Fraction)); }
                    else if (p.Fraction > recent[^1].Frac) recent.Add((now(), p.Fraction));
                    // Once past 2000 samples, the oldest are dropped down to 1000, so trimming
                    // happens rarely rather than on every sample.
                    if (recent.Count > KeepSamples) recent.RemoveRange(0, recent.Count - KeepSamples + KeepSamples / 2);
                }
                break;
            }
            case BuildEvent.Plan p: Plan = (p.Changed, p.Total); break;
            // Only files built "new" or "again" count; any other kind is reported but not counted.
            case BuildEvent.FileBuilt f: if (f.How is "new" or "again") FilesBuilt++; break;
            case BuildEvent.Eta eta: EtaSeconds = eta.Seconds; break;
            case BuildEvent.Times t: Times = t; break;
            case BuildEvent.Done d: DoneFolder = d.Folder; break;
            case BuildEvent.Error err: Error = err.Text; break;
            case BuildEvent.NotPrepared np: NotPrepared = np.Line; break;
            case BuildEvent.StageTimes st: ReportedSteps = st.Seconds; break;
        }
        // Handlers run after the state changes, on the caller's thread.
        Event?.Invoke(e);
        return e;
    }

    /// <summary>
    /// Stops the clock on the current step, so later steps' times don't count against it.
    /// </summary>
    public void End()
    {
        // Counts the open step once; calling End again adds nothing.
        if (Stage is not null && !ended) StageSeconds[Stage] = StageSeconds.GetValueOrDefault(Stage) + (now() - StageStarted).TotalSeconds;
        ended = true;
    }
    /// <summary>Total time so far.</summary>
    public TimeSpan Elapsed => now() - Started;
    /// <summary>Time in the current step.</summary>
    public TimeSpan InStage => Stage is null ? TimeSpan.Zero : now() - StageStarted;
    /// <summary>Same clock as <see cref="Elapsed"/> etc., so callers compute against the same origin.</summary>
    public DateTime Now => now();

    /// <summary>Caps <see cref="recent"/> so a long stretch of readings can't grow it without end.</summary>
    private const int KeepSamples = 2000;
    /// <summary>Taken while moving <see cref="recent"/>, so the window can copy it from somewhere else.</summary>
    internal readonly object Gate = new();
}
