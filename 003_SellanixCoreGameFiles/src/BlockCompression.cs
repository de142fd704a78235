namespace Sellanix.Core.GameFiles;

/// <summary>
/// Decodes the Tegra GPU's block-compressed texture formats (BC1-5) to RGBA8.
/// </summary>
public static class BlockCompression
{
    /// <summary>Which block compression.</summary>
    public enum Kind { BC1, BC2, BC3, BC4, BC5 }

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
