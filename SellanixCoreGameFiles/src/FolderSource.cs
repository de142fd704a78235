/*
 * Maps game paths onto files in a local folder, using either its "romfs" subfolder or the folder
 * itself when that holds Pack or Sound. Every lookup goes through Full, which cleans the path with
 * GameSource.Clean before joining it to Romfs.
 */
using System.Runtime.CompilerServices;

namespace Sellanix.Core.GameFiles;

/// <summary>A RomFS folder, or one with the romfs next to exefs.</summary>
public sealed class FolderSource : IGameSource, IDisposable
{
    /// <exception cref="DirectoryNotFoundException"><paramref name="path"/> is neither a RomFS folder nor one holding a romfs folder.</exception>
    public FolderSource(string path)
    {
        string full = Path.GetFullPath(path);
        // The romfs subfolder is checked first, so it wins over Pack or Sound folders beside it.
        if (Directory.Exists(Path.Combine(full, "romfs")))
            Romfs = Path.Combine(full, "romfs");
        else if (Directory.Exists(Path.Combine(full, "Pack"))
                || Directory.Exists(Path.Combine(full, "Sound")))
            Romfs = full;
        else
            throw new DirectoryNotFoundException(
                $"No romfs folder in {full} (choose the game folder that holds romfs and exefs)");
    }

    /// <summary>The folder holding the game's Pack and Sound files.</summary>
    public string Romfs { get; }
    public string Describe => "folder " + Romfs;
    /// <summary>
    /// Backslashes become slashes and outer slashes are trimmed, so "/Sound\a.bwav" and
    /// "Sound/a.bwav" name the same file.
    /// </summary>
    private string Full(string romfsPath) => Path.Combine(Romfs, GameSource.Clean(romfsPath).Replace('/', Path.DirectorySeparatorChar));
    public bool Exists(string romfsPath) => File.Exists(Full(romfsPath));
    public byte[] Read(string romfsPath)
    {
        using var f = new FileStream(Full(romfsPath), FileMode.Open,
            FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.SequentialScan);
        var b = new byte[f.Length];
        f.ReadExactly(b);
        return b;
    }
    public IEnumerable<string> List(string dir)
    {
        string d = GameSource.Clean(dir);
        // An empty path lists the root, and entries keep the cleaned path as prefix, with folders
        // ending in "/".
        string folder = d.Length == 0 ? Romfs : Full(d);
        if (!Directory.Exists(folder)) yield break;
        string prefix = d.Length == 0 ? "" : d + "/";
        foreach (string dd in Directory.EnumerateDirectories(folder))
            yield return prefix + Path.GetFileName(dd) + "/";
        foreach (string ff in Directory.EnumerateFiles(folder))
            yield return prefix + Path.GetFileName(ff);
    }
    public string? Stamp(string romfsPath)
    {
        var f = new FileInfo(Full(romfsPath));
        // Length and write time together form the stamp, so changing either changes GameMedia's
        // cache key.
        return f.Exists ? f.Length + "-" + f.LastWriteTimeUtc.Ticks : null;
    }

    /// <summary>
    /// Each read opens and closes its own stream, so nothing is held here.
    /// </summary>
    public void Dispose() { }
}
