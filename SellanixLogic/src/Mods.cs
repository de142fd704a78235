using System.Text.RegularExpressions;

namespace Sellanix.Logic;

/// <summary>What a mod's sellanix_mod.json says of it.</summary>
public sealed record ModInfo(string? Name, string? Author, string? Page, long GameBananaId, bool Wip, string? File, long FileDate);

/// <summary>A GameBanana mod or kit in the game's folders, by its GameBanana id and its file's date.</summary>
public sealed record InstalledMod(int Id, bool Wip, long FileDate, string Folder);

/// <summary>A GameBanana entry that is a program of its own: unpacked into the game's kits folder and started.</summary>
public sealed record Kit(int Id, bool Wip, string Folder, string Start);

/// <summary>The kits the launcher knows.</summary>
public static class Kits
{
    /// <summary>Every kit the launcher installs as a program; it names none.</summary>
    public static IReadOnlyList<Kit> All { get; } = [];

    public static Kit? Find(bool wip, int id) => All.FirstOrDefault(k => k.Wip == wip && k.Id == id);
}

/// <summary>One mod folder in the mods folder, as the manager lists it.</summary>
public sealed class Mod
{
    public string Path { get; set; } = "";
    /// <summary>The folder relative to the mods folder, with forward slashes.</summary>
    public string Rel { get; set; } = "";
    /// <summary>The top folder in the mods folder that it is in, or is.</summary>
    public string Top { get; set; } = "";
    /// <summary>Its own folder's name, switch marks and all.</summary>
    public string Folder { get; set; } = "";
    public string Name { get; set; } = "";
    public int? Number { get; set; }
    public bool On { get; set; }
    /// <summary>The switched-off folder above it that switches it off, if any.</summary>
    public string? OffAbove { get; set; }
    public ModInfo? Info { get; set; }
    /// <summary>The romfs files it carries, by their keys.</summary>
    public List<string> Files { get; } = [];
    public long Bytes { get; set; }
    public bool RomfsIsLink { get; set; }
    /// <summary>The files in its exefs and cheats folders.</summary>
    public int Patches { get; set; }
    public int Cheats { get; set; }
    /// <summary>It changes the game's code, so the game is built again for it.</summary>
    public bool Built => Patches > 0;
}

/// <summary>The mods folder's names: where it is, what a mod's folder name says, and what is safe to unpack.</summary>
public static class Mods
{
    public static string FolderOf(string game) => System.IO.Path.Combine(game, "mods");

    /// <summary>The folders a mod has: a folder holding one of them is a mod.</summary>
    public static IEnumerable<string> Parts { get; } = ["romfs", "exefs", "cheats"];

    static readonly Regex Numbered = new(@"^(\d{1,9})-(.*)$");

    /// <summary>A folder's name read: switched off by a leading - or _, then its number and name.</summary>
    public static (bool Off, int? Number, string Name) Parse(string folder)
    {
        var rest = folder.TrimStart('-', '_');
        var m = Numbered.Match(rest);
        return (rest.Length < folder.Length, m.Success ? int.Parse(m.Groups[1].Value) : null, m.Success ? m.Groups[2].Value : rest);
    }

    /// <summary>The numbers of each folder in a relative path, where it has one.</summary>
    public static int?[] Place(string rel) => rel.Split('/').Select(f => Parse(f).Number).ToArray();

    /// <summary>Load order: level by level, numbered before unnumbered and by number, a folder before what is in it.</summary>
    public static int Compare(int?[] a, int?[] b)
    {
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            int c = (a[i] is null).CompareTo(b[i] is null);
            if (c == 0) c = (a[i] ?? 0).CompareTo(b[i] ?? 0);
            if (c != 0) return c;
        }
        return a.Length.CompareTo(b.Length);
    }

    /// <summary>The top folders of the mods, in load order.</summary>
    public static List<string> Tops(List<Mod> mods) => mods.Select(m => m.Top).Distinct().ToList();

    /// <summary>A carried file's key: forward slashes, no case, as the game matches names.</summary>
    public static string Key(string rel) => rel.Replace('\\', '/').ToLowerInvariant();

    public static bool IsLink(string path)
    {
        try
        {
            var d = new DirectoryInfo(path);
            return (d.Attributes & FileAttributes.ReparsePoint) != 0 || d.LinkTarget is not null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The code patches of the switched-on mods, as one text that changes when they do.</summary>
    public static string CodeState(List<Mod> mods) =>
        string.Join(";", mods.Where(m => m.On && m.Built).Select(m => m.Rel + ":" + m.Patches));

    /// <summary>True when the code patches differ from those the game was marked as built with.</summary>
    public static bool NeedsBuild(string codeState, string? builtMark) => builtMark is not null && builtMark != codeState;

    /// <summary>A folder name made from an archive's name.</summary>
    public static string Clean(string name) => GameBananaInstaller.SafeName(name);

    static readonly Regex Version = new(@"^v?\d+(\.\d+)*$", RegexOptions.IgnoreCase);

    /// <summary>A folder name that says nothing of the mod, so the archive's name is taken instead.</summary>
    public static bool Generic(string folder) =>
        Version.IsMatch(folder) || new[] { "mod", "mods", "files", "atmosphere", "contents", "0400486024dec000" }
            .Contains(folder.ToLowerInvariant());

    /// <summary>A name for a message: one line, at most 80 characters.</summary>
    public static string Short(string s)
    {
        var one = new string(s.Where(c => !char.IsControl(c)).ToArray());
        return one.Length <= 80 ? one : one[..79] + "…";
    }

    /// <summary>What is wrong with an archive entry's name, or null when it may be unpacked.</summary>
    /// <param name="zip">A zip's names may use backslashes as separators too.</param>
    public static string? Unsafe(string entry, bool zip)
    {
        var name = zip ? entry.Replace('\\', '/') : entry;
        if (name.StartsWith('/') || name.StartsWith('\\')) return "an absolute path";
        var parts = name.Split('/');
        if (parts.Any(p => p == "..")) return "a path that climbs out of its folder";
        if (parts.Any(p => p.Contains(':'))) return "a drive name";
        if (parts.Any(IsDevice)) return "a name Windows keeps for a device";
        if (parts.Any(p => p.IndexOfAny(['<', '>', '"', '|', '?', '*', '\\']) >= 0 || p.Any(c => c < 0x20))) return "a name with a character Windows does not allow";
        return null;
    }

    static readonly Regex Device = new(@"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9]|CONIN\$|CONOUT\$)(\..*)?$", RegexOptions.IgnoreCase);

    /// <summary>A name Windows keeps for a device, with or without an extension.</summary>
    public static bool IsDevice(string name) => Device.IsMatch(name.TrimEnd('.', ' '));

    /// <summary>What a mod carries, in one line for its card.</summary>
    public static string Carries(Mod m)
    {
        var said = new List<string>();
        if (m.RomfsIsLink) said.Add("its romfs is a link, not read");
        else if (m.Files.Count > 0) said.Add(m.Files.Count + (m.Files.Count == 1 ? " file" : " files") + $" ({m.Bytes / 1048576.0:0.#} MB)");
        if (m.Patches > 0) said.Add(m.Patches + (m.Patches == 1 ? " code patch" : " code patches"));
        if (m.Cheats > 0) said.Add(m.Cheats + (m.Cheats == 1 ? " cheat" : " cheats"));
        return said.Count > 0 ? string.Join(", ", said) : "nothing the game loads";
    }
}
