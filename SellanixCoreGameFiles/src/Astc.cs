namespace Sellanix.Core.GameFiles;

/// <summary>
/// Decodes LDR ASTC textures (2D footprints, 16-byte blocks) to RGBA8, as the ASTC specification
/// describes them. HDR endpoint modes and illegal blocks give the error colour, magenta.
/// </summary>
public static class Astc
{
    static readonly byte[] Error = [255, 0, 255, 255];

    // Quantisation ranges, in the specification's order: trits, quints and plain bits of each.
    static readonly (int Trits, int Quints, int Bits)[] Ranges =
    [
        (0, 0, 1), (1, 0, 0), (0, 0, 2), (0, 1, 0), (1, 0, 1), (0, 0, 3), (0, 1, 1), (1, 0, 2),
        (0, 0, 4), (0, 1, 2), (1, 0, 3), (0, 0, 5), (0, 1, 3), (1, 0, 4), (0, 0, 6), (0, 1, 4),
        (1, 0, 5), (0, 0, 7), (0, 1, 5), (1, 0, 6), (0, 0, 8),
    ];

    /// <summary>Blocks in row-major order as width x height RGBA8 pixels, top row first; the parts
    /// of edge blocks past the texture are dropped.</summary>
    public static byte[] Decompress(byte[] blocks, int width, int height, int blockWidth, int blockHeight)
    {
        ImageLimits.Check(width, height);
        // Block counts round up, so partial blocks cover the right and bottom edges: a width of 10
        // in 4-wide blocks gives 3 across.
        int across = (width + blockWidth - 1) / blockWidth, down = (height + blockHeight - 1) / blockHeight;
        // Checking the whole length once keeps every 16-byte slice below in range.
        if (blocks.Length < across * down * 16)
            throw new InvalidDataException($"ASTC data for {width} x {height} is {blocks.Length} bytes, too short");
        var rgba = new byte[width * height * 4];
        // One buffer serves every block, and each block writes all of its texels before they are
        // copied out.
        var texels = new byte[blockWidth * blockHeight * 4];
        for (int by = 0; by < down; by++)
        {
            for (int bx = 0; bx < across; bx++)
            {
                var block = new Block(blocks.AsSpan((by * across + bx) * 16, 16));
                if (!DecodeBlock(block, blockWidth, blockHeight, texels))
                {
                    // The fill is needed because a failed block would otherwise leave the previous
                    // block's texels in the shared buffer.
                    for (int i = 0; i < texels.Length; i += 4) Error.CopyTo(texels, i);
                }
                // Only columns inside the texture are copied: a width of 10 in 4-wide blocks
                // leaves 2 in the last column of blocks.
                int columns = Math.Min(blockWidth, width - bx * blockWidth);
                for (int row = 0; row < blockHeight && by * blockHeight + row < height; row++)
                {
                    texels.AsSpan(row * blockWidth * 4, columns * 4)
                        .CopyTo(rgba.AsSpan(((by * blockHeight + row) * width + bx * blockWidth) * 4));
                }
            }
        }
        return rgba;
    }

    /// <summary>The 128 bits of a block, bit 0 the lowest bit of its first byte.</summary>
    readonly struct Block(ReadOnlySpan<byte> b)
    {
        readonly ulong lo = BitConverter.ToUInt64(b), hi = BitConverter.ToUInt64(b[8..]);

        public int Bits(int start, int count)
        {
            if (count == 0) return 0;
            // With start 0 the hi term is skipped, because C# masks a 64-bit shift count to six
            // bits, so hi << 64 would be hi itself. From 1 to 63 the hi bits fill in above the lo
            // bits, so a field may straddle bit 64.
            ulong v = start >= 64 ? hi >> (start - 64)
                : start == 0 ? lo : (lo >> start) | (hi << (64 - start));
            // count must stay under 32 for the int result; callers read at most 16 bits.
            return (int)(v & ((1UL << count) - 1));
        }

        /// <summary>The block with its bits in reverse order, as the weights are read.</summary>
        public Block Reversed()
        {
            Span<byte> r = stackalloc byte[16];
            for (int i = 0; i < 128; i++)
            {
                // Bit i of the copy is bit 127 - i of this block, so the weights, which run down
                // from the top bit, can be read upward from bit 0.
                if (Bits(127 - i, 1) != 0) r[i >> 3] |= (byte)(1 << (i & 7));
            }
            return new Block(r);
        }
    }

    static bool DecodeBlock(Block block, int bw, int bh, byte[] texels)
    {
        int mode = block.Bits(0, 11);
        // Low nine bits of 0x1FC mark a void-extent block, whose mode field is not a grid layout.
        if ((mode & 0x1FF) == 0x1FC) return VoidExtent(block, texels);
        if (!BlockMode(mode, out int gridW, out int gridH, out bool dual, out int weightRange)) return false;
        // A weight grid larger than the block's footprint is illegal.
        if (gridW > bw || gridH > bh) return false;
        int weightCount = gridW * gridH * (dual ? 2 : 1);
        int weightBits = IseBits(weightCount, weightRange);
        // A block with more than 64 weights, or with weight data outside 24 to 96 bits, is
        // illegal.
        if (weightCount > 64 || weightBits < 24 || weightBits > 96) return false;

        // Bits 11-12 hold the partition count less one, so the count is 1 to 4.
        int partitions = block.Bits(11, 2) + 1;
        // Two weight planes with four partitions is illegal.
        if (dual && partitions == 4) return false;
        Span<int> cem = stackalloc int[4];
        // below marks where the weights begin, counted from bit 0. Anything stored under the
        // weights lowers it, and the colour data must end at or before it.
        int below = 128 - weightBits, colourStart, seed = 0;
        if (partitions == 1)
        {
            // With one partition its endpoint mode is in bits 13-16, and colours start at bit 17.
            cem[0] = block.Bits(13, 4);
            colourStart = 17;
        }
        else
        {
            // With several partitions a ten-bit seed fills bits 13-22, and the mode field fills
            // bits 23-28.
            seed = block.Bits(13, 10);
            colourStart = 29;
            int field = block.Bits(23, 6);
            // When the low two bits are zero, every partition shares the mode in the field's upper
            // four bits.
            if ((field & 3) == 0)
            {
                for (int p = 0; p < partitions; p++) cem[p] = field >> 2;
            }
            else
            {
                // The classes and modes that do not fit in six bits lie just below the weights.
                int extra = 3 * partitions - 4;
                // The field needs two bits plus three per partition. Six are here, so the rest is
                // 3p - 4: two bits for two partitions, eight for four.
                below -= extra;
                field |= block.Bits(below, extra) << 6;
                // The low two bits, 1 to 3, give a base class of 0 to 2. Each partition then adds
                // a one-bit class step and a two-bit mode, so mode = class * 4 + those bits. For
                // example, base 1, step 1 and bits 2 give mode 10.
                int baseClass = (field & 3) - 1, at = 2;
                for (int p = 0; p < partitions; p++) cem[p] = (((field >> at++) & 1) + baseClass) << 2;
                for (int p = 0; p < partitions; p++, at += 2) cem[p] |= (field >> at) & 3;
            }
        }
        int plane2 = -1;
        if (dual)
        {
            // The second plane's channel index sits just below the weights and any extra mode
            // bits.
            below -= 2;
            plane2 = block.Bits(below, 2);
        }

        int values = 0;
        // A mode in class n (mode >> 2) takes 2n + 2 values: two for class 0, up to eight for
        // class 3.
        for (int p = 0; p < partitions; p++) values += 2 * (cem[p] >> 2) + 2;
        // More than 18 colour values is illegal.
        if (values > 18) return false;
        int colourRange = -1;
        // The widest range whose encoding fits between colourStart and below is used. Indexes
        // under 4 are never tried, and a block where none fits is illegal.
        for (int r = Ranges.Length - 1; r >= 4 && colourRange < 0; r--)
        {
            if (IseBits(values, r) <= below - colourStart) colourRange = r;
        }
        if (colourRange < 0) return false;
        var colours = Ise(block, colourStart, values, colourRange);
        for (int i = 0; i < values; i++) colours[i] = UnquantiseColour(colours[i], colourRange);

        // A partition in an HDR mode gives the error colour; the others decode as usual.
        Span<int> endpoints = stackalloc int[32];
        Span<bool> hdr = stackalloc bool[4];
        for (int p = 0, at = 0; p < partitions; p++)
        {
            // at advances by the same count the values total used, so each partition reads only
            // its own values.
            hdr[p] = !Endpoints(cem[p], colours.AsSpan(at), endpoints.Slice(p * 8, 8));
            at += 2 * (cem[p] >> 2) + 2;
        }

        var grid = Ise(block.Reversed(), 0, weightCount, weightRange);
        for (int i = 0; i < weightCount; i++) grid[i] = UnquantiseWeight(grid[i], weightRange);

        // Footprints of under 31 texels double their coordinates in Partition.
        bool small = bw * bh < 31;
        // ds and dt are 1024 / (size - 1), rounded: 146 for a width of 8. bw and bh must be at
        // least 2.
        int ds = (1024 + bw / 2) / (bw - 1), dt = (1024 + bh / 2) / (bh - 1);
        int planes = dual ? 2 : 1;
        Span<int> weight = stackalloc int[2];
        for (int y = 0; y < bh; y++)
        {
            for (int x = 0; x < bw; x++)
            {
                int part = partitions == 1 ? 0 : Partition(seed, x, y, partitions, small);
                // The weight grid is stretched over the block and sampled bilinearly.
                int gs = (ds * x * (gridW - 1) + 32) >> 6, gt = (dt * y * (gridH - 1) + 32) >> 6;
                // gs and gt are grid positions in 1/16ths. With bw 8 and gridW 5, x = 7 gives 146
                // * 7 * 4 = 4088 and (4088 + 32) >> 6 = 64, so js is 4 and fs is 0: exactly the
                // last grid column.
                int js = gs >> 4, fs = gs & 0xF, jt = gt >> 4, ft = gt & 0xF;
                // The four bilinear factors always sum to 16, because w00 takes whatever the other
                // three leave.
                int w11 = (fs * ft + 8) >> 4, w10 = ft - w11, w01 = fs - w11, w00 = 16 - fs - ft + w11;
                int v0 = js + jt * gridW;
                for (int plane = 0; plane < planes; plane++)
                {
                    // Weights are stored with their planes interleaved. An index past the grid
                    // only comes with a zero factor, on the last row or column, so 0 is returned
                    // for it.
                    int W(int v) => v < gridW * gridH ? grid[v * planes + plane] : 0;
                    // Adding 8 and shifting by 4 rounds the 16ths back to a weight of 0-64.
                    weight[plane] = (W(v0) * w00 + W(v0 + 1) * w01 + W(v0 + gridW) * w10 + W(v0 + gridW + 1) * w11 + 8) >> 4;
                }
                if (hdr[part])
                {
                    Error.CopyTo(texels, (y * bw + x) * 4);
                    continue;
                }
                for (int c = 0; c < 4; c++)
                {
                    // plane2 is -1 without a second plane, so every channel then takes plane 0.
                    int w = c == plane2 ? weight[1] : weight[0];
                    // Endpoints are widened by 257 (255 becomes 65535), blended with a 0-64
                    // weight, and cut to the top byte. For example, 0 and 255 at weight 32 give
                    // (65535 * 32 + 32) >> 6 = 32768, then 128.
                    int e0 = endpoints[part * 8 + c] * 257, e1 = endpoints[part * 8 + 4 + c] * 257;
                    texels[(y * bw + x) * 4 + c] = (byte)(((e0 * (64 - w) + e1 * w + 32) >> 6) >> 8);
                }
            }
        }
        return true;
    }

    /// <summary>A block of one colour: four 16-bit channels in its top half. HDR ones, ones whose
    /// two reserved bits are not set and ones whose extent is given but empty are errors.</summary>
    static bool VoidExtent(Block block, byte[] texels)
    {
        // Bits 9-11 must read 6: the HDR bit clear and both reserved bits set.
        if (block.Bits(9, 3) != 6) return false;
        int s0 = block.Bits(12, 13), s1 = block.Bits(25, 13), t0 = block.Bits(38, 13), t1 = block.Bits(51, 13);
        // Extents that are all 0x1FFF mean no extent is given.
        bool all = s0 == 0x1FFF && s1 == 0x1FFF && t0 == 0x1FFF && t1 == 0x1FFF;
        if (!all && (s0 >= s1 || t0 >= t1)) return false;
        for (int i = 0; i < texels.Length; i += 4)
        {
            // Each channel is the top byte of its 16-bit value.
            for (int c = 0; c < 4; c++) texels[i + c] = (byte)(block.Bits(64 + 16 * c, 16) >> 8);
        }
        return true;
    }

    /// <summary>The eleven block-mode bits: the weight grid, the second plane and the weights'
    /// range. False for the reserved modes.</summary>
    static bool BlockMode(int mode, out int w, out int h, out bool dual, out int range)
    {
        int r = (mode >> 4) & 1, a = (mode >> 5) & 3;
        bool high = ((mode >> 9) & 1) != 0;
        dual = ((mode >> 10) & 1) != 0;
        w = h = range = 0;
        // When the low two bits are non-zero they are range bits 1-2, and bits 2-3 pick one of
        // four grid layouts. Otherwise range bits 1-2 come from bits 2-3.
        if ((mode & 3) != 0)
        {
            r |= (mode & 3) << 1;
            int b = (mode >> 7) & 3;
            switch ((mode >> 2) & 3)
            {
                case 0: w = b + 4; h = a + 2; break;
                case 1: w = b + 8; h = a + 2; break;
                case 2: w = a + 2; h = b + 8; break;
                default:
                    b &= 1;
                    if ((mode & 0x100) != 0) { w = b + 2; h = a + 2; }
                    else { w = a + 2; h = b + 6; }
                    break;
            }
        }
        else
        {
            r |= ((mode >> 2) & 3) << 1;
            // With the low four bits all zero the mode is reserved.
            if (((mode >> 2) & 3) == 0) return false;
            int b = (mode >> 9) & 3;
            switch ((mode >> 7) & 3)
            {
                case 0: w = 12; h = a + 2; break;
                case 1: w = a + 2; h = 12; break;
                // This layout uses bits 9-10 for the height, so it has neither a second plane nor
                // the high-range bit.
                case 2: w = a + 6; h = b + 6; dual = false; high = false; break;
                default:
                    // Layouts with a of 2 or 3 are reserved.
                    if (a == 0) { w = 6; h = 10; }
                    else if (a == 1) { w = 10; h = 6; }
                    else return false;
                    break;
            }
        }
        // r is always 2 to 7 here, so range is 0-5, or 6-11 with the high bit. For example, r of 2
        // without it gives index 0, a one-bit weight.
        range = r - 2 + (high ? 6 : 0);
        return true;
    }

    static int IseBits(int count, int range)
    {
        var (trits, quints, bits) = Ranges[range];
        // Trits take 8 bits per 5 values and quints 7 bits per 3, both rounded up. For example, 16
        // values at index 1 take (128 + 4) / 5 = 26 bits.
        return count * bits + (trits * (8 * count + 4) / 5) + (quints * (7 * count + 2) / 3);
    }

    /// <summary>An integer sequence: each value its trit or quint (if the range has one) above
    /// its plain bits, five trits packed in eight bits and three quints in seven, interleaved.</summary>
    static int[] Ise(Block block, int start, int count, int range)
    {
        var (trits, quints, bits) = Ranges[range];
        int end = start + IseBits(count, range), at = start;
        int Read(int n)
        {
            int v = 0;
            for (int i = 0; i < n; i++, at++)
                if (at < end) v |= block.Bits(at, 1) << i;
            return v;
        }
        var values = new int[count];
        // Trit ranges decode five values per group, quint ranges three, and plain ranges one.
        int group = trits == 1 ? 5 : quints == 1 ? 3 : 1;
        // After each value's plain bits come this many bits of the group's packed trits or quints.
        int[] packedBits = trits == 1 ? [2, 2, 1, 2, 1] : quints == 1 ? [3, 2, 2] : [0];
        Span<int> low = stackalloc int[5];
        Span<int> high = stackalloc int[5];
        for (int first = 0; first < count; first += group)
        {
            int packed = 0, shift = 0;
            for (int i = 0; i < group; i++)
            {
                low[i] = Read(bits);
                packed |= Read(packedBits[i]) << shift;
                shift += packedBits[i];
            }
            if (trits == 1) Trits(packed, high);
            else if (quints == 1) Quints(packed, high);
            // A partial last group stores only the values still needed.
            for (int i = 0; i < group && first + i < count; i++) values[first + i] = high[i] << bits | low[i];
        }
        return values;
    }

    static int Bit(int v, int i) => (v >> i) & 1;

    /// <summary>
    /// Unpacks eight bits into five trits, each 0 to 2, in m[0] to m[4].
    /// </summary>
    static void Trits(int t, Span<int> m)
    {
        int c;
        if (((t >> 2) & 7) == 7)
        {
            c = ((t >> 5) & 7) << 2 | (t & 3);
            m[4] = m[3] = 2;
        }
        else
        {
            c = t & 0x1F;
            if (((t >> 5) & 3) == 3) { m[4] = 2; m[3] = Bit(t, 7); }
            else { m[4] = Bit(t, 7); m[3] = (t >> 5) & 3; }
        }
        if ((c & 3) == 3) { m[2] = 2; m[1] = Bit(c, 4); m[0] = Bit(c, 3) << 1 | (Bit(c, 2) & ~Bit(c, 3) & 1); }
        else if (((c >> 2) & 3) == 3) { m[2] = 2; m[1] = 2; m[0] = c & 3; }
        else { m[2] = Bit(c, 4); m[1] = (c >> 2) & 3; m[0] = Bit(c, 1) << 1 | (Bit(c, 0) & ~Bit(c, 1) & 1); }
    }

    /// <summary>
    /// Unpacks seven bits into three quints, each 0 to 4, in m[0] to m[2].
    /// </summary>
    static void Quints(int q, Span<int> m)
    {
        if (((q >> 1) & 3) == 3 && ((q >> 5) & 3) == 0)
        {
            m[2] = Bit(q, 0) << 2 | (Bit(q, 4) & ~Bit(q, 0) & 1) << 1 | (Bit(q, 3) & ~Bit(q, 0) & 1);
            m[1] = m[0] = 4;
            return;
        }
        int c;
        if (((q >> 1) & 3) == 3)
        {
            m[2] = 4;
            c = ((q >> 3) & 3) << 3 | (~(q >> 5) & 3) << 1 | Bit(q, 0);
        }
        else
        {
            m[2] = (q >> 5) & 3;
            c = q & 0x1F;
        }
        if ((c & 7) == 5) { m[1] = 4; m[0] = (c >> 3) & 3; }
        else { m[1] = (c >> 3) & 3; m[0] = c & 7; }
    }

    /// <summary>
    /// Repeats the bits-wide v until to bits are filled, then keeps the top ones. For example, 5 in
    /// 3 bits widened to 8 gives 101101101 &gt;&gt; 1 = 182. bits must be at least 1, or the loop
    /// never ends.
    /// </summary>
    static int Replicate(int v, int bits, int to)
    {
        int r = 0, have = 0;
        while (have < to)
        {
            r = r << bits | v;
            have += bits;
        }
        return r >> (have - to);
    }

    static int UnquantiseColour(int v, int range)
    {
        var (trits, quints, bits) = Ranges[range];
        if (trits == 0 && quints == 0) return Replicate(v, bits, 8);
        // d is the trit or quint. A set low bit makes a all ones, which mirrors the result, so the
        // values pair up from both ends.
        int d = v >> bits, a = (v & 1) != 0 ? 0x1FF : 0;
        int b(int i) => Bit(v, i);
        int bb = 0, c;
        if (trits == 1)
        {
            (c, bb) = bits switch
            {
                1 => (204, 0),
                2 => (93, b(1) * 0x116),
                3 => (44, b(2) << 8 | b(1) << 7 | b(2) << 3 | b(1) << 2 | b(2) << 1 | b(1)),
                4 => (22, b(3) << 8 | b(2) << 7 | b(1) << 6 | b(3) << 2 | b(2) << 1 | b(1)),
                5 => (11, b(4) << 8 | b(3) << 7 | b(2) << 6 | b(1) << 5 | b(4) << 1 | b(3)),
                _ => (5, b(5) << 8 | b(4) << 7 | b(3) << 6 | b(2) << 5 | b(1) << 4 | b(5)),
            };
        }
        else
        {
            (c, bb) = bits switch
            {
                1 => (113, 0),
                2 => (54, b(1) << 8 | b(1) << 3 | b(1) << 2),
                3 => (26, b(2) << 8 | b(1) << 7 | b(2) << 2 | b(1) << 1 | b(2)),
                4 => (13, b(3) << 8 | b(2) << 7 | b(1) << 6 | b(3) << 1 | b(2)),
                _ => (6, b(4) << 8 | b(3) << 7 | b(2) << 6 | b(1) << 5 | b(4)),
            };
        }
        // For trits with one bit, inputs 0 to 5 give 0, 255, 51, 204, 102 and 153.
        int t = (d * c + bb) ^ a;
        return (a & 0x80) | (t >> 2);
    }

    static int UnquantiseWeight(int v, int range)
    {
        var (trits, quints, bits) = Ranges[range];
        int w;
        // Plain-bit weights replicate to six bits, so a one-bit 1 gives 63, which becomes 64
        // below.
        if (trits == 0 && quints == 0) w = Replicate(v, bits, 6);
        else if (bits == 0) w = trits == 1 ? new[] { 0, 32, 63 }[v] : new[] { 0, 16, 32, 47, 63 }[v];
        else
        {
            int d = v >> bits, a = (v & 1) != 0 ? 0x7F : 0;
            int b(int i) => Bit(v, i);
            var (c, bb) = (trits, bits) switch
            {
                (1, 1) => (50, 0),
                (1, 2) => (23, b(1) << 6 | b(1) << 2 | b(1)),
                (1, _) => (11, b(2) << 6 | b(1) << 5 | b(2) << 1 | b(1)),
                (_, 1) => (28, 0),
                _ => (13, b(1) << 6 | b(1) << 1),
            };
            int t = (d * c + bb) ^ a;
            w = (a & 0x20) | (t >> 2);
        }
        // Weights above 32 gain one, so 63 becomes 64 and the blend's 64 - w can reach 0.
        return w > 32 ? w + 1 : w;
    }

    /// <summary>A partition's two RGBA endpoints from its colour values, by its endpoint mode;
    /// false for the HDR modes.</summary>
    static bool Endpoints(int mode, ReadOnlySpan<int> v, Span<int> e)
    {
        void Set(Span<int> into, int r, int g, int b, int a)
        {
            // Every channel is clamped to 0-255, because offsets and sums can leave that range.
            into[0] = Math.Clamp(r, 0, 255); into[1] = Math.Clamp(g, 0, 255);
            into[2] = Math.Clamp(b, 0, 255); into[3] = Math.Clamp(a, 0, 255);
        }
        // Blue pulls red and green halfway toward blue.
        void Blue(Span<int> into, int r, int g, int b, int a) => Set(into, (r + b) >> 1, (g + b) >> 1, b, a);
        // Moves the top bit of the offset to the base, and makes the offset a signed six-bit value.
        static (int Offset, int Base) Transfer(int offset, int baseValue)
        {
            // For example, offset 0x85 with base 0x40 gives base 0xA0 and offset 2, and offset
            // 0x7E gives an offset of -1.
            baseValue = (baseValue >> 1) | (offset & 0x80);
            offset = (offset >> 1) & 0x3F;
            return ((offset & 0x20) != 0 ? offset - 0x40 : offset, baseValue);
        }
        Span<int> e0 = e[..4], e1 = e[4..];
        switch (mode)
        {
            case 0:
                Set(e0, v[0], v[0], v[0], 255); Set(e1, v[1], v[1], v[1], 255);
                return true;
            case 1:
            {
                // l0 takes six bits from v0 and its top two bits from v1. The low six bits of v1
                // are added to it, capped at 255.
                int l0 = (v[0] >> 2) | (v[1] & 0xC0), l1 = Math.Min(l0 + (v[1] & 0x3F), 255);
                Set(e0, l0, l0, l0, 255); Set(e1, l1, l1, l1, 255);
                return true;
            }
            case 4:
                Set(e0, v[0], v[0], v[0], v[2]); Set(e1, v[1], v[1], v[1], v[3]);
                return true;
            case 5:
            {
                var (l1, l0) = Transfer(v[1], v[0]);
                var (a1, a0) = Transfer(v[3], v[2]);
                Set(e0, l0, l0, l0, a0); Set(e1, l0 + l1, l0 + l1, l0 + l1, a0 + a1);
                return true;
            }
            case 6:
            case 10:
            {
                bool alpha = mode == 10;
                // The first endpoint is the second scaled by v[3] / 256.
                Set(e0, v[0] * v[3] >> 8, v[1] * v[3] >> 8, v[2] * v[3] >> 8, alpha ? v[4] : 255);
                Set(e1, v[0], v[1], v[2], alpha ? v[5] : 255);
                return true;
            }
            case 8:
            case 12:
            {
                bool alpha = mode == 12;
                int a0 = alpha ? v[6] : 255, a1 = alpha ? v[7] : 255;
                // When the second endpoint's sum is not the lower, the values are used as they
                // stand. Otherwise the endpoints are swapped and blue-contracted.
                if (v[1] + v[3] + v[5] >= v[0] + v[2] + v[4])
                {
                    Set(e0, v[0], v[2], v[4], a0); Set(e1, v[1], v[3], v[5], a1);
                }
                else
                {
                    Blue(e0, v[1], v[3], v[5], a1); Blue(e1, v[0], v[2], v[4], a0);
                }
                return true;
            }
            case 9:
            case 13:
            {
                var (r1, r0) = Transfer(v[1], v[0]);
                var (g1, g0) = Transfer(v[3], v[2]);
                var (b1, b0) = Transfer(v[5], v[4]);
                // Without alpha, the base is opaque and the offset is zero.
                int a0 = 255, a1 = 0;
                if (mode == 13) (a1, a0) = Transfer(v[7], v[6]);
                // A non-negative sum of colour offsets keeps the order. A negative sum swaps the
                // endpoints and blue-contracts them.
                if (r1 + g1 + b1 >= 0)
                {
                    Set(e0, r0, g0, b0, a0); Set(e1, r0 + r1, g0 + g1, b0 + b1, a0 + a1);
                }
                else
                {
                    Blue(e0, r0 + r1, g0 + g1, b0 + b1, a0 + a1); Blue(e1, r0, g0, b0, a0);
                }
                return true;
            }
            // The remaining modes, 2, 3, 7, 11, 14 and 15, are the HDR ones.
            default:
                return false;
        }
    }

    /// <summary>Which of a block's partitions a texel is in, by the specification's hash of the
    /// partition seed.</summary>
    static int Partition(int seed, int x, int y, int count, bool small)
    {
        if (small) { x <<= 1; y <<= 1; }
        // Each partition count gets its own 1024 seeds, so the same seed splits a block
        // differently for each count.
        seed += (count - 1) * 1024;
        uint r = (uint)seed;
        r ^= r >> 15; r *= 0xEEDE0891; r ^= r >> 5; r += r << 16;
        r ^= r >> 7; r ^= r >> 3; r ^= r << 6; r ^= r >> 17;
        // With no depth, the hash's third coordinate and its four seeds drop out.
        Span<int> s = stackalloc int[8];
        // Eight four-bit seeds are squared to 0-225, then shifted down by 4 or 5, or by 6 for
        // three partitions.
        for (int i = 0; i < 8; i++) s[i] = (int)((r >> (4 * i)) & 0xF);
        for (int i = 0; i < 8; i++) s[i] *= s[i];
        int sh1, sh2;
        if ((seed & 1) != 0) { sh1 = (seed & 2) != 0 ? 4 : 5; sh2 = count == 3 ? 6 : 5; }
        else { sh1 = count == 3 ? 6 : 5; sh2 = (seed & 2) != 0 ? 4 : 5; }
        for (int i = 0; i < 8; i++) s[i] >>= (i & 1) == 0 ? sh1 : sh2;
        // Each partition's line gives a six-bit score, and unused partitions score 0.
        int a = (int)((s[0] * x + s[1] * y + (r >> 14)) & 0x3F);
        int b = (int)((s[2] * x + s[3] * y + (r >> 10)) & 0x3F);
        int c = count < 3 ? 0 : (int)((s[4] * x + s[5] * y + (r >> 6)) & 0x3F);
        int d = count < 4 ? 0 : (int)((s[6] * x + s[7] * y + (r >> 2)) & 0x3F);
        // The highest score wins, with ties going to the lower partition.
        if (a >= b && a >= c && a >= d) return 0;
        if (b >= c && b >= d) return 1;
        return c >= d ? 2 : 3;
    }
}
