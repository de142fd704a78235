using System.Buffers.Binary;

namespace Sellanix.Core.GameFiles;

/// <summary>
/// A BNTX archive — a container of Tegra GPU textures. Reading one takes its texture table
/// and each texture's header. Decoding a texture hands it to <see cref="BlockLinear"/> (the
/// layout's own bit arrangement) and, for the compressed formats, <see cref="BlockCompression"/>
/// or the ASTC decoder.
/// </summary>
public sealed class Bntx
{
    private readonly byte[] data;

    /// <summary>The archive's textures, in the order the game keeps them.</summary>
    public IReadOnlyList<BntxTexture> Textures { get; }

    private readonly Dictionary<string, BntxTexture> byName = new(StringComparer.Ordinal);

    /// <summary>Reads <paramref name="data"/> as a BNTX archive.</summary>
    public Bntx(byte[] data)
    {
        this.data = data;
        // These 0x30 bytes cover the header fields read up to 0x2F.
        if (data.Length < 0x30 || data[0] != 'B' || data[1] != 'N' || data[2] != 'T' || data[3] != 'X')
            throw new InvalidDataException("not a BNTX archive");

        uint count = U32(0x24);
        long table = (long)U64(0x28);
        // The texture count is capped, and the table of 8-byte offsets must lie wholly within the
        // file.
        if (count > 4096 || table < 0 || table > data.Length || table + 8L * count > data.Length)
            throw new InvalidDataException("BNTX texture table out of the file");

        List<BntxTexture> textures = new();
        HashSet<long> seen = new();                 // an offset named twice is a malformed archive
        for (int i = 0; i < (int)count; i++)
        {
            long at = (long)U64(table + 8L * i);
            // These 0x80 bytes cover every BRTI field read below, up to the pointer at 0x70.
            if (at < 0 || at + 0x80 > data.Length || !seen.Add(at))
                throw new InvalidDataException($"BNTX texture {i} is out of the file, or named twice");
            if (data[at] != 'B' || data[at + 1] != 'R' || data[at + 2] != 'T' || data[at + 3] != 'I')
                throw new InvalidDataException($"BNTX texture {i} has no BRTI header");

            long nameAt = (long)U64(at + 0x60);
            if (nameAt < 0 || nameAt + 2 > data.Length)
                throw new InvalidDataException($"BNTX texture {i}'s name is out of the file");
            ushort nameLength = U16(nameAt);
            if (nameLength > 1024 || nameAt + 2 + nameLength > data.Length)
                throw new InvalidDataException($"BNTX texture {i}'s name is too long");

            // The int casts are sound here because the bounds were checked against the array
            // length just above.
            string name = System.Text.Encoding.UTF8.GetString(data, (int)nameAt + 2, nameLength);
            long dataPointer = (long)U64(at + 0x70);
            if (dataPointer < 0 || dataPointer + 8 > data.Length)
                throw new InvalidDataException($"BNTX texture {i}'s data pointer is out of the file");
            BntxTexture texture = new(
                Name: name,
                Width: (int)U32(at + 0x24),
                Height: (int)U32(at + 0x28),
                Format: U32(at + 0x1C),
                MipCount: U16(at + 0x16),
                TileMode: U16(at + 0x12),
                BlockHeightLog2: (int)U32(at + 0x34) & 7,
                DataOffset: (long)U64(dataPointer),
                ImageSize: U32(at + 0x50),
                ChannelSources: data[(int)(at + 0x58) .. (int)(at + 0x5C)]);
            textures.Add(texture);
            byName.TryAdd(name, texture);                // the first texture with a name wins
        }
        Textures = textures;
    }

    private ushort U16(long at) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan((int)at));
    private uint U32(long at) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)at));
    private ulong U64(long at) => BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan((int)at));

    /// <summary>The texture with <paramref name="name"/>, or null.</summary>
    public BntxTexture? Find(string name) => byName.GetValueOrDefault(name);

    /// <summary>
    /// Decodes a texture, deswizzled and decompressed, as RGBA8 pixels — top-left first, four
    /// bytes a pixel.
    /// </summary>
    public byte[] DecodeRgba(BntxTexture texture, bool applyChannelSources = false)
    {
        (int blockWidth, int blockHeight, int bytesPerBlock) = BlockInfo(texture.Format);
        int blocksAcross = (texture.Width + blockWidth - 1) / blockWidth;
        int blocksDown = (texture.Height + blockHeight - 1) / blockHeight;

        if (texture.DataOffset < 0 || texture.DataOffset > data.Length)
            throw new InvalidDataException($"{texture.Name}: the texture's data is out of the file");
        // The image is clipped to the end of the file. Data that is too short then fails either in
        // Deswizzle or in the linear slice below.
        ReadOnlySpan<byte> image = data.AsSpan((int)texture.DataOffset, (int)Math.Min(texture.ImageSize, data.Length - texture.DataOffset));
        // Dimensions are counted in format blocks, so compressed data is deswizzled one 8- or
        // 16-byte block at a time.
        byte[] blocks = texture.TileMode != 1                       // 1 is linear: nothing to deswizzle
            ? BlockLinear.Deswizzle(image, blocksAcross, blocksDown, bytesPerBlock, texture.BlockHeightLog2)
            : image[..(blocksAcross * blocksDown * bytesPerBlock)].ToArray();

        // Dispatch is on the kind, that is, the format with its low byte (how it's read) dropped.
        byte[] rgba = (texture.Format >> 8) switch
        {
            0x0B => blocks,                                         // R8 G8 B8 A8
            0x0C => Swap(blocks, 2, 1, 0, 3),                       // B8 G8 R8 A8
            0x02 => Expand(blocks, 1),                              // R8
            0x09 => Expand(blocks, 2),                              // R8 G8
            0x1A => BlockCompression.Decode(blocks, texture.Width, texture.Height, BlockCompression.Kind.BC1),
            0x1B => BlockCompression.Decode(blocks, texture.Width, texture.Height, BlockCompression.Kind.BC2),
            0x1C => BlockCompression.Decode(blocks, texture.Width, texture.Height, BlockCompression.Kind.BC3),
            0x1D => BlockCompression.Decode(blocks, texture.Width, texture.Height, BlockCompression.Kind.BC4),
            0x1E => BlockCompression.Decode(blocks, texture.Width, texture.Height, BlockCompression.Kind.BC5),
            >= 0x2D and <= 0x3A => Astc.Decompress(blocks, texture.Width, texture.Height,
                                                   blockWidth,
                                                   blockHeight),
            _ => throw new NotSupportedException(
                $"{texture.Name}: texture format {FormatName(texture.Format)} is not supported"),
        };

        if (applyChannelSources)
            ApplySources(rgba, texture.ChannelSources);
        return rgba;
    }

    /// <summary>A format's block width, height and size in bytes.</summary>
    private static (int width, int height, int bytesPerBlock) BlockInfo(uint format) => (format >> 8) switch
    {
        0x02 => (1, 1, 1),
        0x09 => (1, 1, 2),
        0x0B or 0x0C => (1, 1, 4),
        0x1A or 0x1D => (4, 4, 8),
        0x1B or 0x1C or 0x1E => (4, 4, 16),
        >= 0x2D and <= 0x3A => (AstcBlocks[(int)(format >> 8) - 0x2D].width, AstcBlocks[(int)(format >> 8) - 0x2D].height, 16),
        _ => throw new NotSupportedException($"texture format {FormatName(format)} is not supported"),
    };

    // The ASTC block sizes, in the order 0x2D..0x3A take them.
    private static readonly (int width, int height)[] AstcBlocks = {
        (4, 4), (5, 4), (5, 5), (6, 5), (6, 6), (8, 5), (8, 6), (8, 8), (10, 5), (10, 6), (10, 8), (10, 10), (12, 10), (12, 12),
    };

    /// <summary>A texture format's name, in the way a converter writes one — for reporting.</summary>
    public static string FormatName(uint format)
    {
        // The unsigned shift after the cast keeps a format with its top bit set from producing a
        // negative kind.
        string kind = ((int)format >>> 8) switch
        {
            0x02 => "R8", 0x09 => "R8G8", 0x0B => "R8G8B8A8", 0x0C => "B8G8R8A8",
            >= 0x1A and <= 0x20 => "BC" + ((format >> 8) - 0x19),
            >= 0x2D and <= 0x3A => $"ASTC_{AstcBlocks[(int)(format >> 8) - 0x2D].width}x{AstcBlocks[(int)(format >> 8) - 0x2D].height}",
            int other => "0x" + other.ToString("x2"),
        };
        // The low byte gives how the texture is read, for example 0x0B01 is R8G8B8A8_unorm.
        return kind + "_" + ((format & 0xFF) switch { 1 => "unorm", 2 => "snorm", 5 => "float", 6 => "srgb", _ => "type" + (format & 0xFF) }) + " (0x" + format.ToString("x4") + ")";
    }

    private static byte[] Swap(byte[] p, int r, int g, int b, int a)
    {
        var output = new byte[p.Length];
        for (int i = 0; i < p.Length; i += 4)
        {
            // The arguments r, g, b and a are each source's byte position within the 4-byte pixel.
            output[i] = p[i + r]; output[i + 1] = p[i + g]; output[i + 2] = p[i + b]; output[i + 3] = p[i + a];
        }
        return output;
    }

    private static byte[] Expand(byte[] p, int channels)
    {
        // Any trailing bytes short of a whole texel are dropped.
        int texels = p.Length / channels;
        var output = new byte[texels * 4];
        for (int i = 0; i < texels; i++)
        {
            byte red = p[i * channels];
            output[4 * i] = red;
            output[4 * i + 1] = channels == 1 ? red : p[i * channels + 1];   // R8 spreads; R8G8's green is the second channel
            output[4 * i + 2] = channels == 1 ? red : (byte)0;
            // R8 becomes grey, R8G8 gets zero blue, and both are opaque.
            output[4 * i + 3] = 0xFF;                                        // opaque
        }
        return output;
    }

    /// <summary>
    /// Rewrites each channel per the texture's ChannelSources (R, G, B, A — 0 for zero, 1 for
    /// full, 2..5 for the red, green, blue or alpha read; any other value keeps the channel).
    /// Off by default.
    /// </summary>
    private static void ApplySources(byte[] rgba, byte[] sources)
    {
        // With fewer than four sources there is nothing to map.
        if (sources.Length < 4 || sources is [2, 3, 4, 5]) return;      // the identity changes nothing

        byte[] from = new byte[4];
        for (int i = 0; i < rgba.Length; i += 4)
        {
            // Each pixel is copied first, so a channel that reads another still gets the original
            // value, not one already rewritten.
            rgba.AsSpan(i, 4).CopyTo(from);
            for (int channel = 0; channel < 4; channel++)
            {
                // Values 2..5 index the copied pixel. Anything above 5 keeps the channel as it
                // was.
                rgba[i + channel] = sources[channel] switch { 0 => 0, 1 => 0xFF, <= 5 => from[sources[channel] - 2], _ => from[channel] };
            }
        }
    }
}
