using System.Buffers.Binary;

namespace Sellanix.Core.GameFiles;

/// <summary>
/// The Tegra block-linear swizzle. A texture's bytes are not laid out row by row: the picture
/// is broken into 512-byte "gobs" (64 bytes across, 8 rows down), which are stacked
/// 2<sup>n</sup> gobs high into blocks, and each row of blocks is padded to whole gobs.
/// Reading co-ordinate by co-ordinate turns that into a single lookup per element.
/// </summary>
public static class BlockLinear
{
    /// <summary>
    /// A gob is 64 bytes across (2^6) and 8 rows down (2^3), so 512 bytes (2^9).
    /// </summary>
    private const int GobSizeXShift = 6, GobSizeYShift = 3, GobSizeShift = GobSizeXShift + GobSizeYShift;

    // X bits 0-3 stay where they are; bit 4 moves to bit 5, bit 5 to bit 8.
    private static int SwizzleX(int x) => (x & 15) | ((x & 16) << 1) | ((x & 32) << 3);

    // Y bit 0 moves to bit 4, bits 1 and 2 to bits 6 and 7.
    private static int SwizzleY(int y) => ((y & 1) << 4) | ((y & 6) << 5);

    /// <summary>The size, in bytes, of a block-linear texture's data.</summary>
    public static long Size(int width, int height, int bytesPerElement, int blockHeightLog2)
    {
        // Each row is rounded up to whole 64-byte gob widths. For example, 10 elements of 4 bytes
        // give 40 bytes, which rounds up to 64.
        int rowBytes = (width * bytesPerElement + 63) & ~63;                // rows flow into gobs of 64 bytes
        // Here the block height is in rows, not gobs: 8 << blockHeightLog2. A log2 of 4 gives 128
        // rows.
        int blockHeight = 1 << (GobSizeYShift + blockHeightLog2);
        // The height is rounded up to whole blocks. For example, 100 rows in 128-row blocks count
        // as 128.
        long blockedHeight = (height + blockHeight - 1) / blockHeight * blockHeight;
        return rowBytes * blockedHeight;
    }

    /// <summary>
    /// Rearranges a texture's data from the game's block-linear layout to plain rows, top to bottom.
    /// </summary>
    public static byte[] Deswizzle(ReadOnlySpan<byte> input, int width, int height, int bytesPerElement,
        int blockHeightLog2)
    {
        // Only sizes that divide 64 are allowed, so an element never straddles a gob. SwizzleX
        // keeps bits 0-3 in place, so up to 16 bytes stay contiguous.
        switch (bytesPerElement)
        {
            case 1 or 2 or 4 or 8 or 16:
                break;
            default:
                throw new NotSupportedException(bytesPerElement + " bytes per element");
        }
        ImageLimits.Check(width, height);
        // This keeps rowBytes * height within an int, so the output array and every offset fit.
        if ((long)width * bytesPerElement * height > int.MaxValue || blockHeightLog2 is < 0 or > 5)
            throw new InvalidDataException("a texture larger than the game has");
        // The whole input is checked here so that the per-element slices below can never run past
        // it.
        if (Size(width, height, bytesPerElement, blockHeightLog2) > input.Length)
            throw new InvalidDataException("the texture's data is shorter than its size calls for");

        int rowBytes = width * bytesPerElement;
        byte[] output = new byte[rowBytes * height];

        // Unlike in Size, this block height counts gobs, not rows.
        int blockHeight = 1 << blockHeightLog2;
        int gobsPerBlockRow = (rowBytes + 63) >> GobSizeXShift;          // a texture's rows of blocks are gob aligned
        // This is the byte size of one row of blocks: gobs across times gobs per block times 512.
        // For example, 40-byte rows with log2 4 give 1 << 13 = 8192.
        int blockSize = gobsPerBlockRow << (GobSizeShift + blockHeightLog2);
        int gobInBlockMask = blockHeight - 1;
        int gobShift = GobSizeShift + blockHeightLog2;

        for (int y = 0; y < height; y++)
        {
            int ySwizzle = SwizzleY(y);
            int gobY = y >> GobSizeYShift;
            // This combines which row of blocks y falls in with which gob inside that block.
            int blockOffset = (gobY >> blockHeightLog2) * blockSize + ((gobY & gobInBlockMask) << GobSizeShift);

            Span<byte> row = output.AsSpan(y * rowBytes, rowBytes);
            for (int x = 0; x < rowBytes; x += bytesPerElement)
            {
                // Each 64-byte column of x moves one whole block of gobs (512 << blockHeightLog2
                // bytes). The swizzled x and y then give the offset within the gob.
                int offset = blockOffset + ((x >> GobSizeXShift) << gobShift) + (SwizzleX(x & 63) | ySwizzle);
                input.Slice(offset, bytesPerElement).CopyTo(row.Slice(x, bytesPerElement));
            }
        }
        return output;
    }
}
