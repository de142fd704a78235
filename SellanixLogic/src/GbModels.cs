namespace Sellanix.Logic;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>one entry of a GameBanana listing</summary>
public sealed record GbMod(
    int Id,
    bool Wip,
    string Name,
    string Author,
    string Category,
    string Page,
    int Likes,
    int Views,
    long Updated,
    string ThumbUrl)
{
    /// <returns>true when it is a kit, a program of its own that is installed beside the game</returns>
    public bool IsKit => Kits.Find(Wip, Id) != null;
}

/// <summary>one downloadable file of a mod -- real GameBanana names, so
/// Sellanix picks by the name, not by where it happens to be in the list</summary>
public sealed record GbFile(int Id, string Name, string Description, string Url, long Bytes, long Added);

/// <summary>A mod's files and how it explains itself, in GameBanana's own words.</summary>
public sealed record GbDetails(
    int Id,
    bool Wip,
    string Text,
    int Downloads,
    IReadOnlyList<GbFile> Files)
{
    /// <returns>the file to install when none is picked -- for a kit, the one for this system</returns>
    public int DefaultFile(bool isKit)
    {
        // For a kit, the first file whose name holds "windows" or "linux", matching the running
        // system, is chosen; when none matches, or for any other mod, the first file is. An empty
        // list still returns 0, which is not a valid index.
        if (isKit)
        {
            for (var i = 0; i < Files.Count; i++)
            {
                if (Files[i].Name.Contains(OperatingSystem.IsWindows() ? "windows" : "linux",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        return 0;
    }
}

/// <summary>One page of GameBanana's mods for the game.</summary>
/// <param name="Complete">GameBanana has no pages after this one.</param>
/// <param name="NameFilter">The page is the game's list filtered by name, not GameBanana's search.</param>
public sealed record GbPage(IReadOnlyList<GbMod> Mods, bool Complete, bool NameFilter);
