using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellanix.Logic;

/// <summary>One member a .ootrr carries, with its size and SHA-256 hash.</summary>
public sealed record OotrrFile(string Name, long Size, string Sha256);

/// <summary>An error from the .ootrr patch helper.</summary>
public sealed class OotrrException : Exception
{
    /// <summary>The helper's own exit code, or null where it was not reached.</summary>
    public int? Exit { get; }

    /// <summary>
    /// Exit stays null when the helper never ran, so callers can tell a launch failure from a
    /// helper error.
    /// </summary>
    public OotrrException(string message, int? exit = null) : base(message) => Exit = exit;
}

/// <summary>What one run of the helper said, whatever the exit.</summary>
public sealed record OotrrRun(int Exit, string Out, string Err);
