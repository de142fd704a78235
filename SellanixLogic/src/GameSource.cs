using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Sellanix.Logic;

public sealed record GameSource(SourceKind Kind, string Nup, string? Romfs, string? Exefs)
{
    /// <summary>
    /// A Nup source needs only its file; a folder source needs the romfs folder plus an exefs
    /// folder holding "main".
    /// </summary>
    public bool Complete => Kind == SourceKind.Nup ? File.Exists(Nup) : Directory.Exists(Romfs) && Exefs is not null && File.Exists(Path.Combine(Exefs, "main"));

    /// <summary>Which part is missing if it isn't complete.</summary>
    public string? Missing => Kind == SourceKind.Nup ? null : !Directory.Exists(Romfs) ? "romfs" : Exefs is null || !Directory.Exists(Exefs) ? "exefs" : null;

    /// <summary>The folder's own name, to show instead of a long path.</summary>
    public string DisplayName => Kind == SourceKind.Nup ? Path.GetFileName(Nup)! : Path.GetFileName(Path.GetDirectoryName((Romfs ?? Exefs ?? "").TrimEnd('\\', '/'))) is { Length: > 0 } parent ? parent : Romfs ?? Exefs ?? "";

    /// <summary>A built game's kept romfs and exefs, as the source to build it again from.</summary>
    public static GameSource Folder(string game) => new(SourceKind.Folders, null!, Path.Combine(game, "romfs"), GameIntake.ExefsBeside(game));

    /// <summary>
    /// Missing folder paths are passed as empty arguments, so the list is always two or four items
    /// long.
    /// </summary>
    public IReadOnlyList<string> Args => Kind == SourceKind.Nup ? ["--nup", Nup] : ["--romfs", Romfs ?? "", "--exefs", Exefs ?? ""];
}
