namespace Sellanix.Logic;

/// <summary>What a check found now that the release is trusted.</summary>
/// <remarks>The three checks are independent, so the launcher can be the only thing out of
/// date or the game can be behind while both tools are current.</remarks>
/// <param name="LauncherNewer">The release's launcher pointer is not this one.</param>
/// <param name="ToolsNewer">The release's Build-Requirements pointer is not the one in tools\.</param>
/// <param name="GameBehind">The release's game pointer is not the one the game folder holds.</param>
/// <param name="GameFolder">The game folder the last check looked at.</param>
/// <param name="GameVersion">What that game folder is playing now, empty when none.</param>
/// <param name="ToolsVersion">What tools\ was built from now, empty when none.</param>
/// <param name="Release">The release the fields above were taken from.</param>
public sealed record UpdateState(
    bool LauncherNewer,
    bool ToolsNewer,
    bool GameBehind,
    string GameFolder,
    string GameVersion,
    string ToolsVersion,
    Release Release)
{
    /// <summary>
    /// True when any one of the three checks is out of date, as they are independent.
    /// </summary>
    public bool Any => LauncherNewer || ToolsNewer || GameBehind;
}
