/*
 * Converts between top-down RGBA8 pixel buffers and PNG bytes, limited to 8-bit RGB or RGBA
 * without interlacing. Encode writes the signature and then IHDR, one IDAT and IEND chunks, each
 * framed by Chunk with a CRC-32 from the precomputed table. Decode walks the chunks, joins the
 * IDAT payloads, inflates them, and undoes each row's filter against the row above it. RGB input
 * is then widened to four bytes a pixel.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Sellanix.Core.GameFiles;

/// <summary>
/// PNG, read and written by hand. Eight bits a channel, RGB or RGBA, no interlacing.
/// </summary>
public static class Png
{
    static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Reflected CRC-32 table with polynomial 0xEDB88320: entry n is the CRC remainder of byte n
    /// after eight one-bit shifts.
    /// </summary>
    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static void Chunk(Stream s, string type, ReadOnlySpan<byte> payload)
    {
        Span<byte> n = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(n, payload.Length);
        s.Write(n);
        Span<byte> t = stackalloc byte[4];
        // Each char is cast straight to a byte, so the type must be four ASCII characters.
        for (int i = 0; i < 4; i++) t[i] = (byte)type[i];
        s.Write(t);
        s.Write(payload);
        // The CRC covers the type and the payload but not the length, starting from all ones and
        // inverted at the end.
        var crc = Crc(Crc(uint.MaxValue, t), payload) ^ uint.MaxValue;
        BinaryPrimitives.WriteUInt32BigEndian(n, crc);
        s.Write(n);
    }

    static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        // One lookup per byte: the low byte of the running CRC xor the input byte picks the entry,
        // which is xored with the CRC shifted right by eight.
        foreach (var b in bytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>RGBA8 pixels, top row first, as a PNG file: 8-bit RGBA, no interlacing, every
    /// row stored with filter 0 in one zlib stream.</summary>
    public static byte[] Encode(byte[] rgba, int width, int height, CompressionLevel level)
    {
        ImageLimits.Check(width, height);
        // For example, width 3 gives 12 bytes a row, so rgba must hold at least stride * height
        // bytes.
        int stride = width * 4;
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        // Colour type 6 is RGBA; bytes 10 to 12 stay zero for the default compression, filter
        // method and no interlacing.
        header[9] = 6;
        using var packed = new MemoryStream();
        // The zlib stream is disposed before packed is read so its last block and checksum are
        // written; leaveOpen keeps packed usable.
        using (var z = new ZLibStream(packed, level, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                z.WriteByte(0);
                z.Write(rgba, y * stride, stride);
            }
        }
        using var png = new MemoryStream();
        png.Write(Signature);
        Chunk(png, "IHDR", header);
        // GetBuffer can be longer than what was written, so the span stops at Length.
        Chunk(png, "IDAT", packed.GetBuffer().AsSpan(0, (int)packed.Length));
        Chunk(png, "IEND", ReadOnlySpan<byte>.Empty);
        return png.ToArray();
    }

    /// <summary>A PNG's width, height and pixels, four bytes each in the file's channel order
    /// (alpha 255 for RGB files), in top-down row order.</summary>
    public static (int Width, int Height, byte[] Rgba) Decode(byte[] png)
    {
        // 33 is the 8-byte signature plus a 25-byte IHDR chunk: 12 bytes of framing and 13 of
        // data.
        if (png.Length < 33 || !png.AsSpan(0, 8).SequenceEqual(Signature))
            throw new InvalidDataException("not a PNG file");
        int w = 0, h = 0, bpp = 4;
        using var idat = new MemoryStream();
        for (int at = 8; at + 8 <= png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            var type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            var data = png.AsSpan(at + 8, length);
            if (type == "IHDR")
            {
                w = BinaryPrimitives.ReadInt32BigEndian(data);
                h = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                if (data[8] != 8 || (data[9] != 6 && data[9] != 2) || data[12] != 0)
                    throw new NotSupportedException("only 8-bit RGB/RGBA PNGs without interlacing are read");
                bpp = data[9] == 6 ? 4 : 3;
            }
            else if (type == "IDAT") idat.Write(data);
            else if (type == "IEND") break;
            // Skips the length, type, data and 4-byte CRC, which is not checked.
            at += 12 + length;
        }
        idat.Position = 0;
        int stride = w * bpp;
        // Each inflated row is one filter byte plus stride bytes; for example, 2 RGB pixels give 7
        // bytes.
        var raw = new byte[(stride + 1) * h];
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.ReadExactly(raw);
        var rows = new byte[stride * h];
        for (int y = 0; y < h; y++)
        {
            byte filter = raw[y * (stride + 1)];
            var line = raw.AsSpan(y * (stride + 1) + 1, stride);
            var row = rows.AsSpan(y * stride, stride);
            // The first row filters against a row of zeros.
            var up = y > 0 ? rows.AsSpan((y - 1) * stride, stride) : new byte[stride];
            for (int x = 0; x < stride; x++)
            {
                int left = x >= bpp ? row[x - bpp] : 0, above = up[x], upLeft = x >= bpp ? up[x - bpp] : 0;
                int v = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => above,
                    3 => (left + above) / 2,
                    4 => Paeth(left, above, upLeft),
                    _ => throw new InvalidDataException($"PNG filter {filter}"),
                };
                // The byte cast wraps modulo 256: 200 + 100 stores 44.
                row[x] = (byte)(line[x] + v);
            }
        }
        if (bpp == 4) return (w, h, rows);
        var out32 = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            rows.AsSpan(i * 3, 3).CopyTo(out32.AsSpan(i * 4));
            out32[i * 4 + 3] = 255;
        }
        return (w, h, out32);
    }

    static int Paeth(int a, int b, int c)
    {
        // Picks the neighbour nearest a + b - c, with ties going to a and then b; for a=10, b=20,
        // c=15, p=15 gives distances 5, 5 and 0, so c.
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
