namespace Sellanix.Logic;

/// <summary>The outcome of an update check, as a value reported after the check returns.</summary>
/// <param name="Outcome">Whether a newer (or just-failed) release was found.</param>
/// <param name="Release">The trusted release's pointers.</param>
/// <param name="Failure">The failure the check reported, when <c>Outcome</c> is <c>Failed</c>.</param>
public sealed record CheckDecision(
    CheckOutcome Outcome,
    Release? Release,
    Failure? Failure);
