namespace Sellanix.Logic;

/// <summary>
/// One downloaded piece of the Linux build: its hash, size, destination,
/// address and the files it holds.
/// </summary>
public sealed record LinuxPart(string Sha, long Size, string Dest, string Url,
                               IReadOnlyList<string> Files);

/// <summary>
/// The Linux build's release tag and its pieces.
/// </summary>
public sealed record LinuxManifest(string Tag, IReadOnlyList<LinuxPart> Parts);
