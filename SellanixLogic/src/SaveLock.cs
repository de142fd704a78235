using System.IO;

namespace Sellanix.Logic;

/// <summary>
/// The lock the game holds beside its saves while it runs. Taking it before
/// a save is copied or replaced tells whether the game is running, because a
/// running game would write over the copy.
/// </summary>
public static class SaveLock
{
    public const string Running = "The game is running: quit it first. It keeps its save open while it runs, and would write over the copy.";

    /// <summary>
    /// The lock's path for a folder in the save folder, or in the save-tx
    /// snapshot of it, which shares the save folder's lock. Null for any
    /// other folder. The lock is instance.lock beside the save folder in a
    /// folder named profile, and save.lock otherwise.
    /// </summary>
    public static string? PathOf(string save)
    {
        string full;
        // Trailing slashes are removed so GetFileName gives the last folder rather than an empty
        // name.
        try { full = Path.GetFullPath(save).TrimEnd('\\', '/'); }
        catch (Exception) { return null; }
        var parent = Path.GetDirectoryName(full);
        // A folder under the snapshot comes to the same lock as the save
        // folder it was taken from.
        if (parent != null)
        {
            var grandparent = Path.GetDirectoryName(parent);
            if (grandparent != null && string.Equals(Path.GetFileName(grandparent), "save-tx", StringComparison.OrdinalIgnoreCase))
                parent = Path.Combine(Path.GetDirectoryName(grandparent) ?? grandparent, "save");
        }
        if (parent == null || !string.Equals(Path.GetFileName(parent), "save", StringComparison.OrdinalIgnoreCase)) return null;
        var profile = Path.GetDirectoryName(parent);
        // A save folder at the root of a drive has no folder for the lock to sit in.
        if (string.IsNullOrEmpty(profile)) return null;
        return Path.Combine(profile, string.Equals(Path.GetFileName(profile), "profile", StringComparison.OrdinalIgnoreCase) ? "instance.lock" : "save.lock");
    }

    /// <summary>
    /// The held lock, or null when the folder has none or it cannot be
    /// taken; throws with <see cref="Running"/> when the game holds it. The
    /// stream keeps the lock for as long as it is open.
    /// </summary>
    public static FileStream? Take(string save)
    {
        // Sharing and lock violations on Windows, EAGAIN elsewhere.
        const int sharingViolation = 32;
        const int lockViolation = 33;
        const int eagain = 11;
        string? path = PathOf(save);
        if (path == null) return null;
        try
        {
            // The profile folder may not exist yet, and FileMode.OpenOrCreate does not make
            // folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException e) when ((e.HResult & 0xFFFF) == sharingViolation
            || (e.HResult & 0xFFFF) == lockViolation
            || !OperatingSystem.IsWindows() && (e.HResult & 0xFFFF) == eagain)
        {
            throw new InvalidOperationException(Running);
        }
        // Anything else fails open: a lock this program cannot take is no
        // proof that the game is running.
        catch (Exception)
        {
            return null;
        }
    }
}
