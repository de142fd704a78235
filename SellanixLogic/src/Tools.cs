namespace Sellanix.Logic;

/// <summary>The tool set in Sellanix's own tools folder, and the release it came from.</summary>
public sealed class Tools(SellanixContext ctx)
{
    /// <summary>The tool set, when its build script is in place; null when the tools are not here.</summary>
    public ToolSet? Find()
    {
        var root = ctx.ToolsFolder;
        if (!File.Exists(Path.Combine(root, "nx2", "make_game.py"))) return null;
        // Windows carries its own Python in the tools; elsewhere the system's runs the script.
        return new ToolSet(root, ctx.IsWindows ? Path.Combine(root, "python", "python.exe") : "python3");
    }

    /// <summary>The tag of the tool set in place, from its version file; null when there is none.</summary>
    public string? InstalledVersion => LinuxUpdate.ToolsTag(ctx.ToolsFolder) is { Length: > 0 } tag ? tag : null;
}
