using System.Collections.Generic;

namespace Sellanix.Logic;

/// <summary>
/// One part of a parted download pack - one zip with its size, checksum and file counts.
/// </summary>
public sealed record TexturePackPart(string Name, long Size, string Sha256, int Files, long Unpacked);

/// <summary>
/// The pack manifest - the pack totals plus the list of its parts.
/// </summary>
public sealed record TexturePackManifest(
    string Id,
    int Textures,
    int Files,
    long Unpacked,
    long Download,
    IReadOnlyList<TexturePackPart> Parts);

/// <summary>
/// How far a download has got. Part is the zip being fetched; PartFraction is through
/// that zip, Fraction is through the whole pack; Text is what the label says.
/// </summary>
public readonly record struct TexturePackProgress(int Part, int Parts, double PartFraction, double Fraction, string Text);
