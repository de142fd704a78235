using System.Runtime.CompilerServices;
using ZstdSharp;

namespace Sellanix.Core.GameFiles;

/// <summary>A title of a game archive and its version.</summary>
public readonly record struct NupTitle(int Index, ulong Id, uint Version)
{
    /// <summary>The id as sixteen hex digits.</summary>
    public string IdHex => Id.ToString("x16");

    public override string ToString() => $"{IdHex} v{Version}";
}

public static class GameSource
{
    /// <summary>Opens a game archive file, or a game folder.</summary>
    /// <exception cref="FileNotFoundException">Neither one there.</exception>
    public static IGameSource Open(string path)
    {
        // A file is read as an archive, a folder as a game folder.
        if (File.Exists(path))
            return new NupSource(path);
        if (Directory.Exists(path))
            return new FolderSource(path);
        throw new FileNotFoundException("No game file or folder at " + path, path);
    }

    /// <summary>
    /// Backslashes become slashes and outer slashes go, so "\\Sound\\" and "Sound" name the same
    /// path.
    /// </summary>
    internal static string Clean(string romfsPath) => romfsPath.Replace('\\', '/').Trim('/');
}
