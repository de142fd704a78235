using System.Collections.Generic;
using System.Linq;

namespace Sellanix.Logic;

/// <summary>One pipeline step and its share of the build's running time.</summary>
public sealed record BuildStage(string Id, string Text, double Weight);

/// <summary>
/// The build's pipeline steps, in order. Each step carries the share of the total time it's expected to
/// take.
/// </summary>
public static class BuildStages
{
    /// <summary>
    /// Weights of the first four steps add up to 1.0 (0.05 + 0.20 + 0.70 + 0.05); "shaders" has
    /// weight 0, so it adds nothing to a weighted total.
    /// </summary>
    public static readonly IReadOnlyList<BuildStage> All =
    [
        new("read",    "Reading your game files",               0.05),
        new("lift",    "Translating the game to PC code",       0.20),
        new("compile", "Compiling",                             0.70),
        new("finish",  "Putting the game folder together",      0.05),
        new("shaders", "Preparing shaders for your graphics card", 0)
    ];

    /// <summary>
    /// Null when no step has this id; ids are matched exactly, case included.
    /// </summary>
    public static BuildStage? Find(string id) => All.FirstOrDefault(s => s.Id == id);
    /// <summary>This step's place in <see cref="All"/>; -1 when there isn't one.</summary>
    public static int IndexOf(string id) => All.ToList().FindIndex(s => s.Id == id);
}
