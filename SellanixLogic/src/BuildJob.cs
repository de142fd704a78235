using System.Collections.Generic;

namespace Sellanix.Logic;

/// <summary>What to build, and where to put it.</summary>
public sealed record BuildRequest
{
    /// <summary>The game to build from.</summary>
    public GameSource Source { get; init; } = null!;
    /// <summary>Where the runnable game goes, or null for the default folder.</summary>
    public string? OutFolder { get; init; }
    /// <summary>The language to build for.</summary>
    public string Language { get; init; } = "en-US";
    /// <summary>The folder of the build to update. Null for a new build.</summary>
    public string? UpdateFolder { get; init; }
    /// <summary>On/off for DLSS; null leaves what the build has.</summary>
    public bool? Dlss { get; init; }
    /// <summary>Whether to prepare the shaders.</summary>
    public bool PrepareShaders { get; init; } = true;
    /// <summary>Extra options for building; none needed for a normal build.</summary>
    public IReadOnlyList<string> ExtraArgs { get; init; } = [];
    /// <summary>Whether the build may go over a game already in its folder.</summary>
    public bool ReplaceExisting { get; init; }
    /// <summary>A new build from <paramref name="source"/>'s game into <paramref name="outFolder"/> in the language.</summary>
    public static BuildRequest New(GameSource source, string? outFolder, string language, bool replaceExisting = false)
        => new() { Source = source, OutFolder = outFolder, Language = language, ReplaceExisting = replaceExisting };
    /// <summary>Updates the build in <paramref name="folder"/>.</summary>
    public static BuildRequest Update(string folder) => new() { UpdateFolder = folder };

    /// <summary>True for an update of an existing build rather than a new build.</summary>
    public bool IsUpdate => UpdateFolder is not null;
}

/// <summary>What a build came to.</summary>
public sealed class BuildResult
{
    /// <summary>True when the build finished and its game is in place.</summary>
    public bool Success { get; init; }
    /// <summary>True when stopped by cancel (as opposed to failing).</summary>
    public bool Cancelled { get; init; }
    /// <summary>Where the runnable game is, when <see cref="Success"/>; null otherwise.</summary>
    public string? Folder { get; init; }
    /// <summary>Why the build failed, when it did; null otherwise.</summary>
    public string? Failure { get; init; }
    /// <summary>The process's exit code; null when there is none.</summary>
    public int? ExitCode { get; init; }
    /// <summary>How long the build ran.</summary>
    public TimeSpan Elapsed { get; init; }
    /// <summary>The step the build was on when it stopped, if any, for the report.</summary>
    public string? StoppedAt { get; init; }
    /// <summary>The exact command that was run, for the report.</summary>
    public string? CommandLine { get; init; }
    /// <summary>The folder the build went to.</summary>
    public string? OutFolder { get; init; }
    /// <summary>The three timings for the report; null when they weren't reported.</summary>
    public BuildEvent.Times? Times { get; init; }
    /// <summary>The build's line saying the shaders were not prepared, when that's the case; null otherwise.</summary>
    public string? ShadersNotPrepared { get; init; }
    /// <summary>Where the log file for the run lives; null when there is none.</summary>
    public string? LogFile { get; init; }
}
