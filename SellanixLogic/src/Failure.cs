/*
 * Turns an exception from a run into a failure kind plus the heading and note the progress screen
 * shows. Of tests cancellation first, then network trouble, then each known exception type in
 * turn, and falls back to Other with the exception's own message.
 */
namespace Sellanix.Logic;

public sealed record Failure(FailureKind Kind, /* The bold heading on the progress screen. */ string Title, /* One or two grey lines beneath it. */ string Note)
{
    /// <summary>What the exception means, as words a person can read back.</summary>
    public static Failure Of(Exception e, bool cancelled)
    {
        // A TaskCanceledException counts as offline only when the caller did not cancel, so a
        // request that timed out reads as an unreachable site.
        var offline = e is HttpRequestException
            || (e is TaskCanceledException && !cancelled);
        // Cancelled wins over every exception type. Untrusted and missing releases share the
        // NoRelease kind but keep different titles.
        return cancelled ? new Failure(FailureKind.Cancelled, "Stopped", "Nothing was changed.")
            : offline ? new Failure(FailureKind.Offline, "The Sellanix Online site could not be reached", "Check your internet connection, then try again.")
            : e is NoRoomException
                ? new Failure(FailureKind.NoRoom, "Not enough room on the disk", e.Message)
                : e is CutOffException
                    ? new Failure(FailureKind.CutOff, "The download stopped", e.Message)
                    : e is NotStartedException
                        ? new Failure(FailureKind.NotStarted, "The new launcher could not start", e.Message)
                        : e is UntrustedReleaseException
                            ? new Failure(FailureKind.NoRelease, "The update could not be verified", e.Message)
                            : e is NoReleaseException
                                ? new Failure(FailureKind.NoRelease, "There is no Sellanix Online release yet", e.Message)
                                : new Failure(FailureKind.Other, "Something went wrong", e.Message);
    }
}
