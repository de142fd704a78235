using Sellanix.Core.GameFiles;
using Sellanix.Logic;

namespace Sellanix.Tests.Logic;

[Collection("stand-ins")]
public class GameTests : IDisposable
{
    readonly StandIns s = new();
    readonly string game;
    string Ini => Path.Combine(game, "sellanix_options.ini");

    public GameTests() => game = s.Build().Folder!;
    public void Dispose() => s.Dispose();

    [Fact]
    public void Game_options_read_their_defaults_and_save_in_place()
    {
        var file = GameOptionsFile.Load(game);
        Assert.False(file.Exists);
        Assert.Equal((1, 0, "Native"), (file.Get("vsync"), file.Get("dlss"), file.Label("resolution")));

        File.WriteAllText(Ini, "# the player's own note\nvsync=0\nmy_own_key=kept\noptions_version=9\n");
        file = GameOptionsFile.Load(game);
        Assert.Equal(0, file.Get("vsync"));
        Assert.Equal(["my_own_key"], file.UnknownKeys);
        file.Set("frame_rate_cap", 3);
        file.Set("rumble_strength", 130);
        file.Save();
        Assert.Equal("# the player's own note\nvsync=0\nmy_own_key=kept\nframe_rate_cap=3\nrumble_strength=125\noptions_version=9\n", File.ReadAllText(Ini));

        // DLAA draws at full size; picking a render resolution moves the upscaler to plain DLSS.
        file.Set("dlss", 2);
        Assert.Equal(-1, file.Get("resolution"));
        file.Set("resolution", 5);
        Assert.Equal((1, 5), (file.Get("dlss"), file.Get("resolution")));
        Assert.Equal("Balanced (58%)", file.Label("resolution"));
        file.Save();
        Assert.Equal((1, 5), (BenchIni.Read(Ini)["dlss"], BenchIni.Read(Ini)["resolution"]));
    }

    [Fact]
    public async Task A_benchmark_run_recommends_and_applies_and_a_stopped_one_changes_nothing()
    {
        s.PlayOnce(game);
        File.WriteAllText(Ini, "frame_rate_cap=0\nsteady_frame_rate=0\noptions_version=9\n");
        var before = File.ReadAllText(Ini);
        var ctx = s.Root.Context(("SELLANIX_BENCH_GAME_ENV", "STANDIN_BENCH_MS=20"));
        var bench = new Benchmark(ctx);
        var result = await bench.RunBenchmarkAsync(new BenchmarkRequest(game), null, default);
        Assert.Equal(Benchmark.Places.Select(p => p.Name), result.Pass1.Select(p => p.Place));
        Assert.All(result.Pass1, p => Assert.Equal(200, p.FrameTimes.Count));
        Assert.Equal(before, File.ReadAllText(Ini));
        // The slowest place's low stays under 60 fps, so the cap stays; the lows drop far under
        // the averages, so the frame rate is held steady.
        Assert.Contains(result.Recommended, c => c.Key == "frame_rate_cap" && c.From == 0 && c.To == 0);
        Assert.Contains(result.Recommended, c => c.Key == "steady_frame_rate" && c.To == Benchmark.SteadyRefreshSteps);

        // With an upscaler and the helper threads the figures change, and the upscaler wins.
        var second = await bench.RunOnceAsync(game, (Benchmark.UpFsr3, "AMD FSR 3.1"), null, default, helperTest: true);
        Assert.True(second.Scenes.Min(p => p.OnePercentLow) > result.Pass1.Min(p => p.OnePercentLow) * 1.15);
        var changes = Benchmark.Recommend(BenchIni.Read(Ini), result.Pass1, second.Scenes, (Benchmark.UpFsr3, "AMD FSR 3.1"), 0);
        Assert.Contains(changes, c => c.Key == "dlss" && c.To == Benchmark.UpFsr3);
        Assert.Equal(Benchmark.HelpersAutomatic, Benchmark.RecommendHelpers(BenchIni.Read(Ini), second.Scenes)!.To);
        bench.Apply(game, changes);
        var after = BenchIni.Read(Ini);
        Assert.Equal((Benchmark.UpFsr3, changes.Single(c => c.Key == "resolution").To), (after["dlss"], after["resolution"]));

        // Stopped midway: the game is closed and the options are what they were.
        var applied = File.ReadAllText(Ini);
        var slow = new Benchmark(s.Root.Context(("SELLANIX_BENCH_GAME_ENV", "STANDIN_BENCH_MS=3000")));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => slow.RunBenchmarkAsync(new BenchmarkRequest(game), null, stop.Token));
        Assert.Equal(applied, File.ReadAllText(Ini));
        Assert.False(new Game(s.Ctx).IsRunning(game));
    }

    [Fact]
    public async Task Saves_come_in_from_an_emulator_and_a_folder_and_go_out_with_backups()
    {
        s.PlayOnce(game);
        var saves = new Saves(s.Ctx);
        var emulator = s.Root["data/yuzu/nand/user/save/0000000000000000/0123456789abcdef0123456789abcdef/0400486024DEC000"];
        Directory.CreateDirectory(Path.Combine(emulator, "slot_00"));
        File.WriteAllText(Path.Combine(emulator, "slot_00", "progress.sav"), "plays=40\n");
        File.WriteAllText(Path.Combine(emulator, "option.sav"), "yuzu");

        var found = Assert.Single(saves.FindEmulatorSaves());
        Assert.Equal(Path.GetFullPath(emulator), found.Folder);
        var backup = await saves.ImportAsync(found, game);
        Assert.NotNull(backup);
        Assert.Equal("plays=1\n", File.ReadAllText(Path.Combine(backup!, "slot_00", "progress.sav")));
        var mine = saves.SellanixNewest(game);
        Assert.Equal("plays=40\n", File.ReadAllText(Path.Combine(mine, "slot_00", "progress.sav")));

        var chosen = s.Root["elsewhere/save"];
        Directory.CreateDirectory(Path.Combine(chosen, "slot_02"));
        File.WriteAllText(Path.Combine(chosen, "slot_02", "progress.sav"), "plays=7\n");
        File.WriteAllText(Path.Combine(chosen, "option.sav"), "mine");
        await saves.ImportAsync(Saves.Describe("My folder", chosen), game);
        Assert.Equal([2], saves.Slots(game).Where(x => x.Used).Select(x => x.Index));

        var outBackup = await saves.ExportAsync(game, found);
        Assert.True(File.Exists(Path.Combine(emulator, "slot_02", "progress.sav")));
        Assert.False(File.Exists(Path.Combine(emulator, "slot_00", "progress.sav")));
        Assert.Equal("plays=40\n", File.ReadAllText(Path.Combine(outBackup!, "slot_00", "progress.sav")));
    }

    [Fact]
    public void The_game_goes_into_a_steam_library_and_out_again()
    {
        Directory.CreateDirectory(s.Root["Steam/userdata/12345678/config"]);
        var steam = new SteamLibrary(s.Ctx);
        Assert.Equal(s.Root["Steam"], steam.Root());
        var user = steam.User()!;
        var target = steam.ShortcutTarget(game);
        using var source = Sellanix.Core.GameFiles.GameSource.Open(game);
        var logo = new GameMedia(source, s.Root["media"]).Png("Logo_USEU_00");
        var pictures = SteamVdf.Pictures.ToDictionary(p => p.Kind, _ => logo);

        Assert.True(steam.Add(user, target, pictures));
        Assert.True(steam.Added(user, target));
        var id = SteamVdf.Id("\"" + target + "\"", SteamVdf.Name);
        Assert.All(SteamVdf.Pictures, p => Assert.Equal(logo, File.ReadAllBytes(Path.Combine(user.Grid, id + p.Suffix))));
        Assert.True(File.ReadAllBytes(user.Shortcuts).AsSpan().IndexOf("Sellanix Online"u8) >= 0);

        Assert.True(steam.Remove(user, target));
        Assert.False(steam.Added(user, target));
        Assert.Empty(Directory.GetFiles(user.Grid));
    }
}
