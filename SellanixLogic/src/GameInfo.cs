/*
 * A snapshot of one game folder, filled in by Game.Describe from files on disk.
 */
namespace Sellanix.Logic;

/// <summary>
/// For a missing folder Exists is false, and Describe's other checks come back null or false too.
/// </summary>
public sealed record GameInfo(string Folder, string? Exe, string? Version, string? Builder, string? Language, bool Kept, bool Dlss, bool Exists);
