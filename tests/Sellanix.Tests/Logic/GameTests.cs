using Sellanix.Logic;

namespace Sellanix.Tests.Logic;

[Collection("stand-ins")]
public class GameTests : IDisposable
{
    /// <summary>
    /// Created as a field initializer, so the test root and tools are in place before the
    /// constructor builds the game.
    /// </summary>
    readonly StandIns s = new();
    readonly string game;
    /// <summary>
    /// Path of the options ini inside the built game folder; each test writes its own contents
    /// before loading it.
    /// </summary>
    string Ini => Path.Combine(game, "sellanix_options.ini");

    /// <summary>
    /// Build runs synchronously and returns a result whose Folder is asserted non-null with the
    /// null-forgiving operator.
    /// </summary>
    public GameTests() => game = s.Build().Folder!;
    public void Dispose() => s.Dispose();

    [Fact]
    public void Game_options_keep_the_players_lines_clamp_and_move_the_upscaler_with_the_resolution()
    {
        // Every line here belongs to the player. After Save, the expected text keeps them in their
        // order and adds the two new keys just above options_version.
        File.WriteAllText(Ini, "# the player's own note\nvsync=0\nmy_own_key=kept\noptions_version=9\n");
        var file = GameOptionsFile.Load(game);
        // Only my_own_key is reported, so vsync and options_version count as known keys.
        Assert.Equal(["my_own_key"], file.UnknownKeys);
        file.Set("frame_rate_cap", 3);
        // 130 is written back as 125, so rumble_strength is clamped to at most 125.
        file.Set("rumble_strength", 130);
        file.Save();
        Assert.Equal("# the player's own note\nvsync=0\nmy_own_key=kept\nframe_rate_cap=3\nrumble_strength=125\noptions_version=9\n", File.ReadAllText(Ini));

        // DLAA draws at full size; picking a render resolution moves the upscaler to plain DLSS.
        file.Set("dlss", 2);
        // With dlss at 2, resolution reads -1, the full-size value.
        Assert.Equal(-1, file.Get("resolution"));
        file.Set("resolution", 5);
        // Setting resolution to 5 moves dlss from 2 to 1 in the same call.
        Assert.Equal((1, 5), (file.Get("dlss"), file.Get("resolution")));
        Assert.Equal("Balanced (58%)", file.Label("resolution"));
    }

    [Fact]
    public async Task A_benchmark_puts_the_options_back_an_upscaler_that_holds_wins_and_a_stopped_one_changes_nothing()
    {
        // Plays the game until it has saved once, then closes it, before the benchmark starts.
        s.PlayOnce(game);
        File.WriteAllText(Ini, "frame_rate_cap=0\nsteady_frame_rate=0\noptions_version=9\n");
        var before = File.ReadAllText(Ini);
        // STANDIN_BENCH_MS is handed to the game the benchmark starts. At 20 the run stays short;
        // the 3000 used further down outlasts the 1.5 s stop.
        var ctx = s.Root.Context(("SELLANIX_BENCH_GAME_ENV", "STANDIN_BENCH_MS=20"));
        var bench = new Benchmark(ctx);
        var result = await bench.RunBenchmarkAsync(new BenchmarkRequest(game), null, default);
        // The ini must be byte-for-byte what it was before the run.
        Assert.Equal(before, File.ReadAllText(Ini));
        // The slowest place's low stays under 60 fps, so the cap stays.
        Assert.Contains(result.Recommended, c => c.Key == "frame_rate_cap" && c.From == 0 && c.To == 0);

        // With an upscaler and the helper threads the figures change, and the upscaler wins.
        var second = await bench.RunOnceAsync(game, (Benchmark.UpFsr3, "AMD FSR 3.1"), null, default, helperTest: true);
        // The worst 1% low of the second run must beat the first pass's worst by more than 15%; a
        // first low of 40 fps needs more than 46.
        Assert.True(second.Scenes.Min(p => p.OnePercentLow) > result.Pass1.Min(p => p.OnePercentLow) * 1.15);
        // Recommend compares the current ini, both scene lists and the upscaler tried.
        var changes = Benchmark.Recommend(BenchIni.Read(Ini), result.Pass1, second.Scenes, (Benchmark.UpFsr3, "AMD FSR 3.1"), 0);
        Assert.Contains(changes, c => c.Key == "dlss" && c.To == Benchmark.UpFsr3);
        // RecommendHelpers can return null; the null-forgiving operator asserts that a change to
        // automatic helpers is made.
        Assert.Equal(Benchmark.HelpersAutomatic, Benchmark.RecommendHelpers(BenchIni.Read(Ini), second.Scenes)!.To);
        bench.Apply(game, changes);
        var after = BenchIni.Read(Ini);
        // Apply writes both the upscaler and the resolution chosen by the change list.
        Assert.Equal((Benchmark.UpFsr3, changes.Single(c => c.Key == "resolution").To), (after["dlss"], after["resolution"]));

        // Stopped midway: the game is closed and the options are what they were.
        var applied = File.ReadAllText(Ini);
        var slow = new Benchmark(s.Root.Context(("SELLANIX_BENCH_GAME_ENV", "STANDIN_BENCH_MS=3000")));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => slow.RunBenchmarkAsync(new BenchmarkRequest(game), null, stop.Token));
        Assert.Equal(applied, File.ReadAllText(Ini));
        Assert.False(new Game(s.Ctx).IsRunning(game));
    }

    [Fact]
    public async Task Saves_come_in_from_a_folder_and_go_out_to_an_emulator_with_backups()
    {
        s.PlayOnce(game);
        var saves = new Saves(s.Ctx);
        var emulator = s.Root["data/yuzu/nand/user/save/0000000000000000/0123456789abcdef0123456789abcdef/0400486024DEC000"];
        Directory.CreateDirectory(Path.Combine(emulator, "slot_00"));
        File.WriteAllText(Path.Combine(emulator, "slot_00", "progress.sav"), "plays=40\n");
        File.WriteAllText(Path.Combine(emulator, "option.sav"), "yuzu");
        // Exactly one emulator save is found: the one just created.
        var found = Assert.Single(saves.FindEmulatorSaves());

        var chosen = s.Root["elsewhere/save"];
        Directory.CreateDirectory(Path.Combine(chosen, "slot_02"));
        File.WriteAllText(Path.Combine(chosen, "slot_02", "progress.sav"), "plays=7\n");
        File.WriteAllText(Path.Combine(chosen, "option.sav"), "mine");
        // ImportAsync returns the backup of the game's saves it replaced; its slot_00 holds
        // plays=1 from PlayOnce.
        var backup = await saves.ImportAsync(Saves.Describe("My folder", chosen), game);
        Assert.Equal("plays=1\n", File.ReadAllText(Path.Combine(backup!, "slot_00", "progress.sav")));
        // Only slot 2 is in use after the import, so the imported folder replaces the game's slots
        // rather than merging with them.
        Assert.Equal([2], saves.Slots(game).Where(x => x.Used).Select(x => x.Index));

        // Export replaces the emulator's slots: slot_02 arrives, slot_00 goes, and the returned
        // backup keeps the emulator's old plays=40.
        var outBackup = await saves.ExportAsync(game, found);
        Assert.True(File.Exists(Path.Combine(emulator, "slot_02", "progress.sav")));
        Assert.False(File.Exists(Path.Combine(emulator, "slot_00", "progress.sav")));
        Assert.Equal("plays=40\n", File.ReadAllText(Path.Combine(outBackup!, "slot_00", "progress.sav")));
    }
}
