namespace Sellanix.Logic;

/// <summary>The tools that build mod content.</summary>
/// <param name="Root">The folder that "nx2/make_game.py" is in.</param>
/// <param name="Python">The command that starts Python, if one is known.</param>
public sealed record ToolSet(string Root, string? Python)
{
    /// <summary>The script that builds the game.</summary>
    public string MakeGame => Path.Combine(Root, "nx2", "make_game.py");
}
