using System.Diagnostics;
using System.IO.Compression;
using Sellanix.Core.GameFiles;

namespace Sellanix.Tests.Core;

public class AstcTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("sellanix-astc-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>A picture with gradients, noise and a ragged alpha, so the encoder reaches for
    /// several partitions, dual planes and many endpoint modes.</summary>
    static byte[] Picture(int w, int h)
    {
        var random = new Random(3);
        var rgba = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                rgba[i] = (byte)(x * 7 + y * 3);
                rgba[i + 1] = (byte)((x / 4 + y / 4) % 2 == 0 ? y * 9 : 255 - x * 5);
                rgba[i + 2] = (byte)((x / 5 + y / 5) % 3 == 0 ? random.Next(256) : x * y);
                rgba[i + 3] = (byte)(x < 20 ? 255 : x * 11);
            }
        return rgba;
    }

    static void Astcenc(params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo("astcenc", args) { RedirectStandardOutput = true })!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>Blocks of 31 texels or more (their own partition pattern), cut at the picture's
    /// edges; the random blocks below take the small footprint.</summary>
    [Fact]
    public void Blocks_decode_as_astcenc_decodes_them()
    {
        const int w = 45, h = 37;
        File.WriteAllBytes(Path.Combine(dir, "in.png"), Png.Encode(Picture(w, h), w, h, CompressionLevel.Fastest));
        var astc = Path.Combine(dir, "out.astc");
        Astcenc("-cl", Path.Combine(dir, "in.png"), astc, "8x8", "-exhaustive", "-silent");
        SameAsAstcenc(astc, w, h, 8, 8);
    }

    /// <summary>The .astc file decoded here and by astcenc: within 1 a channel, pixel by pixel.</summary>
    void SameAsAstcenc(string astc, int w, int h, int bw, int bh)
    {
        Astcenc("-dl", astc, Path.Combine(dir, "ref.png"), "-silent");
        var (rw, rh, expected) = Png.Decode(File.ReadAllBytes(Path.Combine(dir, "ref.png")));
        Assert.Equal((w, h), (rw, rh));
        var got = Astc.Decompress(File.ReadAllBytes(astc)[16..], w, h, bw, bh);       // after the .astc header
        for (int i = 0; i < got.Length; i++)
            Assert.True(Math.Abs(got[i] - expected[i]) <= 1,
                $"pixel ({i / 4 % w}, {i / 4 / w}) channel {i % 4}: {got[i]}, astcenc {expected[i]}");
    }

    [Fact]
    public void Random_blocks_decode_or_fail_as_astcenc_decodes_them()
    {
        // Mostly illegal blocks, and among them every kind of legal one: modes, partitions,
        // endpoint modes (HDR ones too) and ranges that a picture's encoding may not reach.
        const int bw = 6, bh = 5, across = 64, down = 64, w = bw * across, h = bh * down;
        var blocks = new byte[across * down * 16];
        new Random(7).NextBytes(blocks);
        byte[] header = [0x13, 0xAB, 0xA1, 0x5C, bw, bh, 1, w & 0xFF, w >> 8, 0, h & 0xFF, h >> 8, 0, 1, 0, 0];
        var astc = Path.Combine(dir, "random.astc");
        File.WriteAllBytes(astc, [.. header, .. blocks]);
        SameAsAstcenc(astc, w, h, bw, bh);
    }

    [Fact]
    public void Void_extent_blocks_are_one_colour_and_illegal_ones_magenta()
    {
        // Mode 0x1FC, LDR, no extent (all ones), then RGBA as 16-bit values.
        byte[] constant = [0xFC, 0xFD, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
                           0x00, 0x12, 0x00, 0x80, 0xFF, 0xFF, 0x00, 0x40];
        byte[] reserved = new byte[16];               // block mode 0: reserved
        var rgba = Astc.Decompress([.. constant, .. reserved], 8, 4, 4, 4);
        Assert.Equal([0x12, 0x80, 0xFF, 0x40], rgba[..4]);
        Assert.Equal([0x12, 0x80, 0xFF, 0x40], rgba[((3 * 8 + 3) * 4)..((3 * 8 + 4) * 4)]);
        Assert.Equal([255, 0, 255, 255], rgba[((3 * 8 + 4) * 4)..((3 * 8 + 5) * 4)]);
    }
}
