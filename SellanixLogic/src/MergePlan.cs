namespace Sellanix.Logic;

/// <summary>What a finished run now owes its next launch, kept apart from the work so
/// Install, Update and Build decide it in one place and nothing else decides anything.</summary>
/// <param name="SelfUpdate">A new Sellanix is ready to be merged in.</param>
/// <param name="Tools">Tools\ moved and needs its dependency hashes updated by Bootstrap.</param>
/// <param name="RebuildFolder">A playing folder that wants its client built from GameDependencies.txt.</param>
/// <param name="BuildForm">The build program should be open when this one is.</param>
public sealed record MergePlan(
    bool SelfUpdate,
    bool Tools,
    string? RebuildFolder,
    bool BuildForm);
