/*
 * An error type for Steam, and a Steam user whose config, shortcuts file and grid folder paths are
 * built from Root and Id.
 */
namespace Sellanix.Logic;

public sealed class SteamException : Exception
{
    public SteamException(string message) : base(message) { }
}

public sealed class SteamUser
{
    public string Root { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Computed on each read, so setting Root or Id later moves all three paths.
    /// </summary>
    public string Config => Path.Combine(Root, "userdata", Id, "config");
    public string Shortcuts => Path.Combine(Config, "shortcuts.vdf");
    public string Grid => Path.Combine(Config, "grid");
    public bool Recent { get; set; }
    public long Seen;
}
