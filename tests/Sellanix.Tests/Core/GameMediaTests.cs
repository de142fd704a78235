/*
 * Checks that game media comes out the same whether it is read from a .nup package or from a game
 * folder. Every logo in LogoSet must decode as a 40x24 PNG that is mostly red, and "saria" must
 * decode as a 16 kHz WAV with a loop. A texture name shared by two archives must also get two
 * cache files.
 */
using Sellanix.Core.GameFiles;

namespace Sellanix.Tests.Core;

public class GameMediaTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, deleted recursively in Dispose, so a
    /// cache from one run never feeds another.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("sellanix-media-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void The_logo_and_music_come_from_a_package_and_from_its_folders()
    {
        var nup = Stubs.GamePackage(Path.Combine(dir, "game"), "--size", "40x24", "--colours", "ff0000,ff2000");
        // The same checks run twice into one cache folder: first against the package, then against
        // the game folder path handed to the package maker.
        foreach (var from in new[] { nup, Path.Combine(dir, "game") })
        {
            using var source = GameSource.Open(from);
            var media = new GameMedia(source, Path.Combine(dir, "cache"));
            foreach (var logo in GameMedia.LogoSet)
            {
                var (w, h, rgba) = Png.Decode(File.ReadAllBytes(media.PngFile(logo)));
                Assert.Equal((40, 24), (w, h));
                // Red, but for the ring in the other colour, whatever the texture's compression.
                var red = Enumerable.Range(0, w * h).Count(i => rgba[i * 4] > rgba[i * 4 + 2] + 60);
                // A pixel counts as red when its R byte beats its B byte by more than 60; at 40x24
                // that is 960 pixels, of which more than 576 must pass.
                Assert.True(red > w * h * 6 / 10, $"{logo}: {red} of {w * h} pixels are red");
            }
            var wav = Bwav.FromWav(File.ReadAllBytes(media.WavFile("saria")));
            Assert.Equal(16000, wav.Rate);
            Assert.NotNull(wav.Loop);
        }
        // short.MinValue is used so that the magnitude 32768, one past short.MaxValue, is what
        // Peak must report.
        Assert.Equal(32768, new Pcm { Samples = [short.MinValue, 7] }.Peak);

        // A texture of the same name in another archive is cached as a file of its own: neither
        // removes the other's.
        var archives = Path.Combine(dir, "game", "romfs", "UI", "Layout2Archive");
        // The title archive is copied under a new name into the same folder, so two archives hold
        // textures of the same names.
        File.Copy(Path.Combine(archives, Path.GetFileName(GameMedia.TitleArchive)), Path.Combine(archives, "Other.bntx.zs"));
        using var folder = GameSource.Open(Path.Combine(dir, "game"));
        var both = new GameMedia(folder, Path.Combine(dir, "cache"));
        var title = both.PngFile(GameMedia.LogoSet[0]);
        Assert.True(File.Exists(both.PngFile("UI/Layout2Archive/Other.bntx.zs", GameMedia.LogoSet[0])) && File.Exists(title));
    }
}
