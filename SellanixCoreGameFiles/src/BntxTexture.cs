using System.Buffers.Binary;

namespace Sellanix.Core.GameFiles;

/// <summary>One texture in a BNTX archive.</summary>
public sealed record BntxTexture(string Name, int Width, int Height, uint Format, int MipCount,
    int TileMode, int BlockHeightLog2, long DataOffset, long ImageSize, byte[] ChannelSources)
{
    /// <summary>The format's kind, in the bits of <see cref="Format"/> above its low byte.</summary>
    public int Kind => (int)Format >>> 8;

    /// <summary>The format's name — a kind, and how it's read.</summary>
    public string FormatName => Bntx.FormatName(Format);
}
