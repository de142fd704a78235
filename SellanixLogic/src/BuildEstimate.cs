namespace Sellanix.Logic;

/// <summary>One stage's estimate, either a remembered time or a plain guess from
/// the core count.</summary>
public sealed record StageEstimate(string Stage, TimeSpan Low, TimeSpan High,
    bool Measured)
{
    /// <summary>
    /// For a stage with a remembered time, Low equals High, so Mid is that time exactly.
    /// </summary>
    public TimeSpan Mid => (Low + High) / 2;
}

/// <summary>What we expect a build to take, stage by stage.</summary>
public sealed record BuildEstimate(IReadOnlyList<StageEstimate> Stages,
    bool Measured)
{
    /// <summary>
    /// Summed per stage, so an empty stage list gives zero for both ends.
    /// </summary>
    public TimeSpan Low => Stages.Aggregate(TimeSpan.Zero,
        (a, s) => a + s.Low);

    public TimeSpan High => Stages.Aggregate(TimeSpan.Zero,
        (a, s) => a + s.High);

    /// <summary>
    /// Null when the stage has no entry, as when shaders were left out of the estimate.
    /// </summary>
    public StageEstimate? Of(string stage) =>
        Stages.FirstOrDefault(s => s.Stage == stage);

    /// <summary>The whole estimate read aloud: "45 to 75 minutes", "About 2 hours".</summary>
    public string Text => BuildClock.About(Low, High);
}
