/*
 * Immutable records for a benchmark outcome: two passes of place results, recommended setting
 * changes, a summary and the elapsed time.
 */
namespace Sellanix.Logic;

public sealed record BenchmarkResult(
    IReadOnlyList<PlaceResult> Pass1,
    IReadOnlyList<PlaceResult> Pass2,
    string Pass2Name,
    IReadOnlyList<SettingChange> Recommended,
    string Summary,
    TimeSpan Took);

/// <summary>A named test location.</summary>
public sealed record BenchPlace(string Name, int Teleport);
