using System.Runtime.CompilerServices;

namespace Sellanix.Core.GameFiles;

/// <summary>A RomFS folder, or one with the romfs next to exefs.</summary>
public sealed class FolderSource : IGameSource, IDisposable
{
    /// <exception cref="System.IO.DirectoryNotFoundException"><paramref name="path"/> is neither a RomFS folder nor one holding a romfs folder.</exception>
    public FolderSource(string path)
    {
        string full = System.IO.Path.GetFullPath(path);
        // A folder with romfs inside is taken first; else it must itself hold Pack or Sound.
        if (System.IO.Directory.Exists(System.IO.Path.Combine(full, "romfs")))
            Romfs = System.IO.Path.Combine(full, "romfs");
        else if (System.IO.Directory.Exists(System.IO.Path.Combine(full, "Pack"))
                || System.IO.Directory.Exists(System.IO.Path.Combine(full, "Sound")))
            Romfs = full;
        else
            throw new System.IO.DirectoryNotFoundException(
                $"No romfs folder in {full} (choose the game folder that holds romfs and exefs)");
    }

    /// <summary>The folder holding the game's Pack and Sound files.</summary>
    public string Romfs { get; }
    public string Describe => "folder " + Romfs;
    /// <summary>
    /// Paths use forward slashes; they are turned into the platform's separator here.
    /// </summary>
    private string Full(string romfsPath) => System.IO.Path.Combine(Romfs, GameSource.Clean(romfsPath).Replace('/', System.IO.Path.DirectorySeparatorChar));
    public bool Exists(string romfsPath) => System.IO.File.Exists(Full(romfsPath));
    public byte[] Read(string romfsPath)
    {
        using var f = new System.IO.FileStream(Full(romfsPath), System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete, 1, System.IO.FileOptions.SequentialScan);
        var b = new byte[f.Length];
        f.ReadExactly(b);
        return b;
    }
    public System.Collections.Generic.IEnumerable<string> List(string dir)
    {
        string d = GameSource.Clean(dir);
        // An empty path lists the romfs root.
        string folder = d.Length == 0 ? Romfs : Full(d);
        if (!System.IO.Directory.Exists(folder)) yield break;
        string prefix = d.Length == 0 ? "" : d + "/";
        // Folders end in "/", telling them from files.
        foreach (string dd in System.IO.Directory.EnumerateDirectories(folder))
            yield return prefix + System.IO.Path.GetFileName(dd) + "/";
        foreach (string ff in System.IO.Directory.EnumerateFiles(folder))
            yield return prefix + System.IO.Path.GetFileName(ff);
    }
    public string? Stamp(string romfsPath)
    {
        var f = new System.IO.FileInfo(Full(romfsPath));
        // Size and write time together; a change to either changes the cache key.
        return f.Exists ? f.Length + "-" + f.LastWriteTimeUtc.Ticks : null;
    }

    public void Dispose() { }
}
