namespace Sellanix.Core.GameFiles;

/// <summary>
/// Decodes the Tegra GPU's block-compressed texture formats (BC1-5) to RGBA8.
/// </summary>
public static class BlockCompression
{
    /// <summary>Which block compression.</summary>
    public enum Kind { BC1, BC2, BC3, BC4, BC5 }

    /// <summary>A stream of 4x4 blocks, row-major, as width x height RGBA8 pixels, top row first;
    /// the parts of edge blocks past the texture are dropped.</summary>
    public static byte[] Decode(byte[] blocks, int width, int height, Kind kind)
    {
        ImageLimits.Check(width, height);
        int across = (width + 3) / 4, down = (height + 3) / 4;
        int size = kind is Kind.BC1 or Kind.BC4 ? 8 : 16;
        if (blocks.Length < across * down * size)
            throw new InvalidDataException($"{kind} data for {width} x {height} is {blocks.Length} bytes, too short");
        var rgba = new byte[width * height * 4];
        Span<byte> texels = stackalloc byte[64];
        Span<byte> red = stackalloc byte[16];
        Span<byte> green = stackalloc byte[16];
        for (int by = 0; by < down; by++)
        {
            for (int bx = 0; bx < across; bx++)
            {
                var block = blocks.AsSpan((by * across + bx) * size, size);
                switch (kind)
                {
                    case Kind.BC1:
                        Colour(block, texels, fourColours: false);
                        break;
                    case Kind.BC2:
                        Colour(block[8..], texels, fourColours: true);
                        // Sixteen four-bit alphas, lowest bits first; 15 becomes 255.
                        for (int i = 0; i < 16; i++)
                            texels[i * 4 + 3] = (byte)(((block[i / 2] >> (4 * (i & 1))) & 0xF) * 17);
                        break;
                    case Kind.BC3:
                        Colour(block[8..], texels, fourColours: true);
                        Channel(block, red);
                        for (int i = 0; i < 16; i++) texels[i * 4 + 3] = red[i];
                        break;
                    case Kind.BC4:
                        Channel(block, red);
                        for (int i = 0; i < 16; i++)
                        {
                            texels[i * 4] = texels[i * 4 + 1] = texels[i * 4 + 2] = red[i];
                            texels[i * 4 + 3] = 255;
                        }
                        break;
                    default:
                        Channel(block, red);
                        Channel(block[8..], green);
                        for (int i = 0; i < 16; i++)
                        {
                            texels[i * 4] = red[i];
                            texels[i * 4 + 1] = green[i];
                            texels[i * 4 + 2] = 0;
                            texels[i * 4 + 3] = 255;
                        }
                        break;
                }
                for (int row = 0; row < 4 && by * 4 + row < height; row++)
                {
                    int columns = Math.Min(4, width - bx * 4);
                    texels.Slice(row * 16, columns * 4)
                        .CopyTo(rgba.AsSpan(((by * 4 + row) * width + bx * 4) * 4));
                }
            }
        }
        return rgba;
    }

    /// <summary>A BC1 colour block: two 565 endpoints and sixteen two-bit selectors. When the
    /// first endpoint is not the larger, and four colours are not forced, the third colour is
    /// their middle and the fourth is transparent black.</summary>
    private static void Colour(ReadOnlySpan<byte> b, Span<byte> texels, bool fourColours)
    {
        ushort c0 = (ushort)(b[0] | b[1] << 8), c1 = (ushort)(b[2] | b[3] << 8);
        Span<int> colours = stackalloc int[16];
        Rgb565(c0, colours[..4]);
        Rgb565(c1, colours[4..8]);
        for (int k = 0; k < 4; k++)
        {
            int e0 = colours[k], e1 = colours[4 + k];
            if (fourColours || c0 > c1)
            {
                // Adding 1 before dividing by 3 rounds to nearest.
                colours[8 + k] = (2 * e0 + e1 + 1) / 3;
                colours[12 + k] = (e0 + 2 * e1 + 1) / 3;
            }
            else
            {
                colours[8 + k] = (e0 + e1 + 1) / 2;
                colours[12 + k] = 0;
            }
        }
        uint selectors = (uint)(b[4] | b[5] << 8 | b[6] << 16 | b[7] << 24);
        for (int i = 0; i < 16; i++)
        {
            int pick = (int)(selectors >> (2 * i)) & 3;
            for (int k = 0; k < 4; k++) texels[i * 4 + k] = (byte)colours[pick * 4 + k];
        }
    }

    private static void Rgb565(ushort c, Span<int> into)
    {
        int r = (c >> 11) & 0x1F, g = (c >> 5) & 0x3F, b = c & 0x1F;
        // Five bits are widened by repeating their top bits: 31 becomes 255 and 16 becomes 132.
        into[0] = (r << 3) | (r >> 2);
        // Six bits are widened the same way: 63 becomes 255.
        into[1] = (g << 2) | (g >> 4);
        into[2] = (b << 3) | (b >> 2);
        into[3] = 255;
    }

    /// <summary>One BC4 channel block: two endpoint bytes (with six values between them when the
    /// first is larger, otherwise four between them plus 0 and 255), then sixteen three-bit
    /// selectors. <paramref name="values"/> receives the block's sixteen values, in its own order.</summary>
    private static void Channel(ReadOnlySpan<byte> b, Span<byte> values)
    {
        int a = b[0], c = b[1];
        Span<int> values8 = stackalloc int[8];
        values8[0] = a;
        values8[1] = c;
        if (a > c)
        {
            for (int i = 1; i <= 6; i++)
            {
                // Adding 3 before dividing by 7 rounds to nearest. For example, with a=255 and
                // c=0, i=1 gives (1530+3)/7 = 219.
                values8[i + 1] = ((7 - i) * a + i * c + 3) / 7;
            }
        }
        else
        {
            for (int i = 1; i <= 4; i++)
            {
                // Adding 2 before dividing by 5 rounds the four in-between values.
                values8[i + 1] = ((5 - i) * a + i * c + 2) / 5;
            }
            values8[6] = 0;
            values8[7] = 255;
        }
        // The six selector bytes form 48 bits, least significant first.
        ulong selectors = 0;
        for (int i = 0; i < 6; i++)
        {
            selectors |= (ulong)b[2 + i] << (8 * i);
        }
        for (int i = 0; i < 16; i++)
        {
            // Each value takes three selector bits, lowest first, to pick one of the eight values.
            values[i] = (byte)values8[(int)(selectors >> (3 * i)) & 7];
        }
    }
}
