using System.Text.Json.Nodes;
using Sellanix.Logic;

namespace Sellanix.Tests.Logic;

[Collection("stand-ins")]
public class RandomizerTests : IDisposable
{
    readonly StandIns s = new();
    readonly Randomizer rando;
    readonly string game;

    public RandomizerTests()
    {
        rando = new Randomizer(s.Ctx);
        Directory.CreateDirectory(rando.Tool.Folder);
        File.Copy(Stubs.Path("ootrr", "ootrr"), rando.Tool.Exe);
        game = s.Build().Folder!;
    }

    public void Dispose() => s.Dispose();

    [Fact]
    public async Task The_schema_reads_and_the_tool_judges_and_decodes_settings()
    {
        Assert.True(rando.Tool.Have);
        var schema = await rando.SchemaAsync(default);
        Assert.Equal(["choice", "toggle", "toggle", "number", "number", "multi", "list", "toggle"], schema.Settings.Select(x => x.Kind));
        Assert.Equal(["standard", "hard"], schema.Presets.Select(p => p.Id));
        Assert.False(schema.Find("logic")!.IsLive("none"));
        Assert.Equal("hearts", schema.Find("start_hearts")!.MaxBy);
        var values = schema.WithPreset("standard");
        Assert.Equal(RandoState.Held, schema.StateOf(schema.Find("song_hints")!, values));
        Assert.Null(await rando.CheckAsync(schema, values, default));

        values = schema.WithPreset("hard");
        values["hearts"] = 2;
        Assert.Equal("Glitched logic with fewer than 3 hearts needs the Bomb Bag as a starting item.", await rando.CheckAsync(schema, values, default));

        // A string with a value this schema no longer offers: the rest is taken, that one named.
        var text = "OOTRR1-" + Convert.ToBase64String("""{"hearts":5,"logic":"none"}"""u8).TrimEnd('=');
        var (read, fixedOnes) = await rando.DecodeAsync(schema, text, default);
        Assert.Equal((5L, "glitchless"), ((long)read["hearts"]!, (string)read["logic"]!));
        Assert.Equal(["Logic is Glitchless (No logic needs a newer OOTRR)"], fixedOnes);
        await Assert.ThrowsAsync<OotrrException>(() => rando.DecodeAsync(schema, "not a string", default));
    }

    [Fact]
    public async Task A_seed_is_made_listed_switched_and_removed_and_a_stopped_one_leaves_nothing()
    {
        var schema = await rando.SchemaAsync(default);
        var values = schema.WithPreset("hard");
        values["starting_items"] = new JsonArray("bow");
        var lines = new List<string>();
        var made = await rando.MakeAsync(game, schema, values, "SEED1", new RandoCosmetics("shuffle"), lines.Add, default, "Hard");
        Assert.Contains("Reading the game", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith('{'));
        var seed = made.Seed;
        Assert.Equal(("SEED1", "Hard", "0.8.2", "shuffle", true), (seed.Seed, seed.Preset, seed.Version, seed.Cosmetics.Music, seed.Mod.On));
        Assert.True(File.Exists(seed.Spoiler));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(seed.Mod.Path, "romfs"), "*", SearchOption.AllDirectories));
        var (again, _) = await rando.DecodeAsync(schema, seed.Settings, default);
        Assert.Equal(schema.ForOotrr(values).ToJsonString(), schema.ForOotrr(again).ToJsonString());

        // A second seed switches the first off; Use switches it back; Off leaves none on.
        var second = await rando.MakeAsync(game, schema, schema.WithPreset("standard"), "SEED2", new(), _ => { }, default, "Standard");
        Assert.Equal(["SEED2"], rando.Seeds(game).Where(x => x.Mod.On).Select(x => x.Seed));
        rando.Use(game, rando.Seeds(game).Single(x => x.Seed == "SEED1"));
        Assert.Equal(["SEED1"], rando.Seeds(game).Where(x => x.Mod.On).Select(x => x.Seed));
        rando.Off(game);
        Assert.DoesNotContain(rando.Seeds(game), x => x.Mod.On);
        rando.Remove(game, rando.Seeds(game).Single(x => x.Seed == "SEED2"));
        Assert.Equal(["SEED1"], rando.Seeds(game).Select(x => x.Seed));
        Assert.True(Directory.Exists(Path.Combine(Mods.FolderOf(game), ".removed")));

        Environment.SetEnvironmentVariable("STANDIN_RANDO_MS", "500");
        try
        {
            using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(800));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                rando.MakeAsync(game, schema, schema.WithPreset("standard"), "SEED3", new(), _ => { }, stop.Token, "Standard"));
        }
        finally { Environment.SetEnvironmentVariable("STANDIN_RANDO_MS", null); }
        Assert.Equal(["-01-Randomizer SEED1", ".removed"], Directory.GetDirectories(Mods.FolderOf(game)).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Choices_keep_never_saved_apart_from_all_defaults_and_the_download_is_refused()
    {
        Assert.Null(rando.LoadChoices().Values);
        rando.SaveChoices(new RandoChoices { Seed = "ABC", Values = [], Cosmetics = new RandoCosmetics("loud", Colors: "random", Title: true).Clean() });
        var back = new Randomizer(s.Ctx).LoadChoices();
        Assert.Equal("ABC", back.Seed);
        Assert.Equal("{}", back.Values!.ToJsonString());
        Assert.Equal(new RandoCosmetics("off", "off", "random", true), back.Cosmetics);

        // The release's fingerprint is not in this build: nothing is downloaded.
        File.Delete(rando.Tool.Exe);
        using var http = new HttpClient();
        var e = await Assert.ThrowsAsync<OotrrException>(() => rando.Tool.InstallAsync(http, _ => { }, default));
        Assert.Contains("fingerprint", e.Message);
        Assert.False(rando.Tool.Have);
    }
}
