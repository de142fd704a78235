namespace Sellanix.Logic;

/// <summary>
/// Room checked before something is written, with a message that says how
/// much is needed.
/// </summary>
public static class Space
{
    /// <summary>Room for the file system's own overhead, on top of what is written.</summary>
    public const long Margin = 32L << 20;

    /// <summary>Why there is not enough room for <paramref name="need"/> bytes, or null when there is or the free space is unknown.</summary>
    public static string? Problem(string what, long need, long? free, string disk)
    {
        // Negative needs count as zero, and the margin is always added: a need of 0 still asks for
        // 32 MB.
        need = Math.Max(0, need) + Margin;
        // Unknown free space never blocks a write.
        if (free is not { } f || f >= need) return null;
        return "There is no room for " + what + " on " + disk
            + ": it takes " + ((need + (1 << 20) - 1) >> 20) + " MB there, and "
            + (Math.Max(0, f) >> 20) + " MB are free. Make room and try again.";
    }
}

/// <summary>Thrown when there is no room for a write.</summary>
public sealed class NoRoomException(string message) : IOException(message);
