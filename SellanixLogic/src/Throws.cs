namespace Sellanix.Logic;

/// <summary>A write or download that stopped before all of it had arrived.</summary>
public sealed class CutOffException(string message, Exception? inner = null) : IOException(message, inner);

/// <summary>Something that was to be started did not start.</summary>
public sealed class NotStartedException(string message) : Exception(message);

/// <summary>There is no release to update to.</summary>
public class NoReleaseException : InvalidOperationException
{
    public NoReleaseException() : base("There is no Sellanix Online release yet.") { }
    public NoReleaseException(string message) : base(message) { }
}

/// <summary>A change to the mods folder that cannot be made, in words the page shows as they are.</summary>
public sealed class ModsException(string message) : Exception(message);

/// <summary>The benchmark cannot run, in words for the player.</summary>
public sealed class BenchmarkException(string message) : Exception(message);
