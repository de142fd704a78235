using System.IO;

namespace Sellanix.Logic;

/// <summary>
/// Files and folders are written under a partial name first and only then
/// put in place, so a write that is cut off never leaves a half file under
/// the real name. Whatever an earlier attempt left behind is removed when
/// the next attempt starts.
/// </summary>
public sealed class Partial
{
    public const string Suffix = ".sellanix-partial";
    public const string Aside = ".sellanix-old";

    private readonly IPlatform platform;
    public Partial(IPlatform platform) => this.platform = platform;

    /// <summary>Called with the partial path once it is written, so whoever is tracking it can forget it.</summary>
    public Action<string>? Copied { get; set; }

    /// <summary>Removes the file or folder at <paramref name="path"/>, ignoring failures.</summary>
    public static void Remove(string path)
    {
        try
        {
            // The attributes are cleared first, since a read-only file cannot be deleted on
            // Windows.
            if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
            else if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Copy to the side, and only then put it in place of
    /// <paramref name="to"/>. The partial copy is removed when anything
    /// fails.
    /// </summary>
    public void CopyFile(string from, string to)
    {
        var part = to + Suffix;
        try
        {
            // A partial left by a cut-off earlier attempt would make the copy below fail, since it
            // does not overwrite.
            Remove(part);
            File.Copy(from, part, false);
            // Called before the replace, so the tracker drops the partial path before it turns
            // into the real file.
            Copied?.Invoke(part);
            platform.ReplaceFile(part, to);
        }
        catch (Exception)
        {
            Remove(part);
            throw;
        }
    }

    /// <summary>
    /// Copy a whole folder to <paramref name="to"/> plus
    /// <see cref="Suffix"/>, for <see cref="SwapIn"/> to put in place
    /// afterwards.
    /// </summary>
    public string Stage(string from, string to)
    {
        var part = to + Suffix;
        try
        {
            Remove(part);
            Tree(from, part);
            return part;
        }
        catch (Exception)
        {
            Remove(part);
            throw;
        }
    }

    private static void Tree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), false);
        foreach (var folder in Directory.GetDirectories(from))
            Tree(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    /// <summary>
    /// <paramref name="partial"/> (from <see cref="Stage"/>) to
    /// <paramref name="to"/>. What was at <paramref name="to"/> is moved
    /// aside first rather than deleted, so it can be put back with another
    /// rename if the second move fails. A stray
    /// "<paramref name="to"/>.sellanix-old" left by an earlier attempt is
    /// taken out of the way first.
    /// </summary>
    public void SwapIn(string partial, string to)
    {
        var old = to + Aside;
        try
        {
            Copied?.Invoke(partial);
            // A leftover aside folder would make the move below fail, since Directory.Move needs a
            // free target.
            Remove(old);
            if (Directory.Exists(to)) Directory.Move(to, old);
            try { Directory.Move(partial, to); }
            catch (Exception)
            {
                // Puts the old folder back only when nothing took its place, so a half move never
                // removes both.
                try { if (!Directory.Exists(to) && Directory.Exists(old)) Directory.Move(old, to); } catch (Exception) { }
                throw;
            }
        }
        catch (Exception)
        {
            // The partial is removed on any failure, including when the old folder could not be
            // moved aside.
            Remove(partial);
            throw;
        }
        // The new folder is in place, so the old one is of no use.
        Remove(old);
    }

    /// <summary>
    /// Before an attempt tries again: a move cut between its two renames
    /// leaves the folder only under its aside name, so put it back at
    /// <paramref name="to"/>, then take whatever partial or
    /// "<paramref name="to"/>.sellanix-old" was left behind.
    /// </summary>
    public static void Recover(string to)
    {
        try
        {
            // A folder found only at the aside name was cut off between the two renames of SwapIn.
            if (!Directory.Exists(to) && Directory.Exists(to + Aside))
                Directory.Move(to + Aside, to);
        }
        catch (Exception) { }
        // With the folder in place, whatever is at the aside name is
        // safe to take out of the way.
        if (Directory.Exists(to)) Remove(to + Aside);
        // A partial is always left over from a cut-off attempt and is never put in place from
        // here.
        Remove(to + Suffix);
    }
}
