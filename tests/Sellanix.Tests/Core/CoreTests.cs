using Sellanix.Core.GameFiles;

namespace Sellanix.Tests.Core;

public class GameSourceTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("sellanix-core-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static readonly Dictionary<string, byte[]> Files = new()
    {
        ["Pack/ZsDic.pack.zs"] = "dictionaries"u8.ToArray(),
        ["Sound/Resource/Stream/BGM_A.bwav"] = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray(),
        ["UI/Layout2Archive/Deep/logo.bin"] = [1, 2, 3],
    };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_package_reads_its_files_and_folders(bool pack)
    {
        var nup = Path.Combine(dir, "game.nup");
        NupWriter.Write(nup, Files, pack);
        using var s = GameSource.Open(nup);
        foreach (var (name, bytes) in Files) Assert.Equal(bytes, s.Read(name));
        Assert.Equal(["Pack/", "Sound/", "UI/"], s.List(""));
        Assert.Equal(["UI/Layout2Archive/Deep/logo.bin"], s.List("\\UI\\Layout2Archive\\Deep\\"));
        Assert.False(s.Exists("Pack/missing"));
        Assert.Throws<FileNotFoundException>(() => s.Read("UI"));
    }

    [Fact]
    public void A_cut_short_package_is_refused()
    {
        var nup = Path.Combine(dir, "game.nup");
        NupWriter.Write(nup, Files);
        using (var f = File.OpenWrite(nup)) f.SetLength(f.Length - 100);
        var e = Assert.Throws<InvalidDataException>(() => GameSource.Open(nup));
        Assert.Contains("incomplete", e.Message);
    }

    [Fact]
    public void A_folder_is_read_through_its_romfs()
    {
        foreach (var (name, bytes) in Files)
        {
            var p = Path.Combine(dir, "romfs", name);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllBytes(p, bytes);
        }
        using var s = GameSource.Open(dir);
        Assert.Equal(Files["UI/Layout2Archive/Deep/logo.bin"], s.Read("UI/Layout2Archive/Deep/logo.bin"));
        Assert.Contains("UI/Layout2Archive/Deep/", s.List("UI/Layout2Archive"));
        Assert.Throws<DirectoryNotFoundException>(() => GameSource.Open(Path.Combine(dir, "romfs", "UI")));
    }
}

public class PictureTests
{
    static byte[] Pixel(byte[] rgba, int width, int x, int y) => rgba.AsSpan((y * width + x) * 4, 4).ToArray();

    [Fact]
    public void Bc1_blocks_decode_in_both_colour_modes()
    {
        // Red (0xF800) over blue (0x001F): four colours. Selectors per texel: 0, 1, 2, 3, then 0s.
        byte[] four = [0x00, 0xF8, 0x1F, 0x00, 0b11_10_01_00, 0, 0, 0];
        // Blue below red: three colours and transparent black.
        byte[] three = [0x1F, 0x00, 0x00, 0xF8, 0b11_10_01_00, 0, 0, 0];
        // A 6x2 texture: two blocks across, one down; the right block's last two columns drop.
        var rgba = BlockCompression.Decode([.. four, .. three], 6, 2, BlockCompression.Kind.BC1);
        Assert.Equal(6 * 2 * 4, rgba.Length);
        Assert.Equal([255, 0, 0, 255], Pixel(rgba, 6, 0, 0));
        Assert.Equal([0, 0, 255, 255], Pixel(rgba, 6, 1, 0));
        Assert.Equal([170, 0, 85, 255], Pixel(rgba, 6, 2, 0));
        Assert.Equal([85, 0, 170, 255], Pixel(rgba, 6, 3, 0));
        Assert.Equal([0, 0, 255, 255], Pixel(rgba, 6, 4, 0));
        Assert.Equal([255, 0, 0, 255], Pixel(rgba, 6, 5, 0));
        Assert.Equal([0, 0, 255, 255], Pixel(rgba, 6, 4, 1));
        var rest = BlockCompression.Decode(three, 4, 1, BlockCompression.Kind.BC1);
        Assert.Equal([128, 0, 128, 255], Pixel(rest, 4, 2, 0));
        Assert.Equal([0, 0, 0, 0], Pixel(rest, 4, 3, 0));
    }

    [Fact]
    public void Bc3_alpha_and_bc5_channels_decode()
    {
        // Alpha 255 to 0 in eight steps, selector 2 (the first in-between value) for the first texel;
        // colour: white in four-colour mode even though its endpoints are equal.
        byte[] alpha = [255, 0, 2, 0, 0, 0, 0, 0];
        byte[] white = [0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0];
        var bc3 = BlockCompression.Decode([.. alpha, .. white], 4, 4, BlockCompression.Kind.BC3);
        Assert.Equal([255, 255, 255, 219], Pixel(bc3, 4, 0, 0));
        Assert.Equal([255, 255, 255, 255], Pixel(bc3, 4, 1, 0));
        // BC5: red from the first channel block, green from the second; blue 0, opaque.
        byte[] green = [10, 20, 0, 0, 0, 0, 0, 0];
        var bc5 = BlockCompression.Decode([.. alpha, .. green], 4, 4, BlockCompression.Kind.BC5);
        Assert.Equal([219, 10, 0, 255], Pixel(bc5, 4, 0, 0));
        Assert.Throws<InvalidDataException>(() => BlockCompression.Decode(alpha, 8, 4, BlockCompression.Kind.BC5));
    }

    [Fact]
    public void A_block_linear_gob_comes_out_in_rows()
    {
        // One gob of 16-byte elements, 4 across and 8 rows down, numbered in the order they lie in it:
        // each 32-byte half of a row lies beside the same half of the next row.
        var gob = new byte[512];
        for (int i = 0; i < 32; i++) gob[i * 16] = (byte)i;
        var rows = BlockLinear.Deswizzle(gob, 4, 8, 16, 0);
        Assert.Equal([0, 2, 16, 18, 1, 3, 17, 19, 4, 6, 20, 22], Enumerable.Range(0, 12).Select(e => (int)rows[e * 16]));
    }

    [Fact]
    public void A_caption_file_gives_the_jpeg_after_its_header()
    {
        // A JPEG's skeleton: SOI, an APP0 whose payload holds FF D9, a scan with stuffed and
        // restart bytes, then EOI; padding after it.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x06, 0xFF, 0xD9, 0x00, 0x00,
                       0xFF, 0xDA, 0x00, 0x02, 0x12, 0xFF, 0x00, 0x34, 0xFF, 0xD0, 0x56, 0xFF, 0xD9];
        byte[] file = [.. new byte[0x474], .. jpeg, .. new byte[64]];
        Assert.Equal(jpeg, Caption.Jpeg(file));
        Assert.Throws<InvalidDataException>(() => Caption.Jpeg(new byte[100]));
    }
}
