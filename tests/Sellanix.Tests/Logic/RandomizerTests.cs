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
        // File.Copy does not overwrite, so the tool folder must be empty of an exe here.
        File.Copy(Stubs.Path("ootrr", "ootrr"), rando.Tool.Exe);
        game = s.Build().Folder!;
    }

    public void Dispose() => s.Dispose();

    [Fact]
    public async Task The_tool_judges_and_decodes_settings()
    {
        var schema = await rando.SchemaAsync(default);
        var values = schema.WithPreset("standard");
        // Under the standard preset, song_hints is in the Held state.
        Assert.Equal(RandoState.Held, schema.StateOf(schema.Find("song_hints")!, values));
        // A null answer means the tool accepted the settings.
        Assert.Null(await rando.CheckAsync(schema, values, default));

        // A refusal comes back as the tool's sentence, not as a failure.
        values = schema.WithPreset("hard");
        values["hearts"] = 2;
        // The refusal is a non-empty sentence, not an exception.
        Assert.False(string.IsNullOrEmpty(await rando.CheckAsync(schema, values, default)));

        // A string with a value this schema no longer offers: the rest is taken, that one named.
        var text = "OOTRR1-" + Convert.ToBase64String("""{"hearts":5,"logic":"none"}"""u8).TrimEnd('=');
        var (read, fixedOnes) = await rando.DecodeAsync(schema, text, default);
        // hearts keeps 5, while logic "none" is replaced by glitchless and named in the list of
        // fixed values.
        Assert.Equal((5L, "glitchless"), ((long)read["hearts"]!, (string)read["logic"]!));
        Assert.Equal(["Logic is Glitchless (No logic needs a newer OOTRR)"], fixedOnes);
        // Text without the expected form throws OotrrException instead of returning partial
        // settings.
        await Assert.ThrowsAsync<OotrrException>(() => rando.DecodeAsync(schema, "not a string", default));
    }

    [Fact]
    public async Task A_seed_keeps_its_settings_a_second_switches_the_first_off_and_a_stopped_one_leaves_nothing()
    {
        var schema = await rando.SchemaAsync(default);
        var values = schema.WithPreset("hard");
        values["starting_items"] = new JsonArray("bow");
        var lines = new List<string>();
        // lines.Add collects the progress lines. The tool's JSON lines, which start with '{', must
        // not reach them.
        var made = await rando.MakeAsync(game, schema, values, "SEED1", new RandoCosmetics("shuffle"), lines.Add, default, "Hard");
        Assert.Contains("Reading the game", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith('{'));
        var seed = made.Seed;
        Assert.Equal(("SEED1", "Hard", "0.8.2", "shuffle", true), (seed.Seed, seed.Preset, seed.Version, seed.Cosmetics.Music, seed.Mod.On));
        var (again, _) = await rando.DecodeAsync(schema, seed.Settings, default);
        // The seed's stored settings decode back to the same JSON the tool was given.
        Assert.Equal(schema.ForOotrr(values).ToJsonString(), schema.ForOotrr(again).ToJsonString());

        // A second seed switches the first off.
        await rando.MakeAsync(game, schema, schema.WithPreset("standard"), "SEED2", new(), _ => { }, default, "Standard");
        Assert.Equal(["SEED2"], rando.Seeds(game).Where(x => x.Mod.On).Select(x => x.Seed));

        // With 500 ms per step and a stop after 800 ms, the third seed is cancelled; finally
        // clears the variable even if the assertion fails.
        Environment.SetEnvironmentVariable("STANDIN_RANDO_MS", "500");
        try
        {
            using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(800));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                rando.MakeAsync(game, schema, schema.WithPreset("standard"), "SEED3", new(), _ => { }, stop.Token, "Standard"));
        }
        finally { Environment.SetEnvironmentVariable("STANDIN_RANDO_MS", null); }
        // SEED1 is switched off by its '-' prefix, SEED2 is on as 02, and the stopped SEED3 leaves
        // no folder behind.
        Assert.Equal(["-01-Randomizer SEED1", "02-Randomizer SEED2"], Directory.GetDirectories(Mods.FolderOf(game)).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task The_download_is_refused_without_the_releases_fingerprint()
    {
        // The release's fingerprint is not in this build: nothing is downloaded.
        File.Delete(rando.Tool.Exe);
        using var http = new HttpClient();
        // With the exe deleted, InstallAsync must fail on the fingerprint and leave no tool
        // behind.
        var e = await Assert.ThrowsAsync<OotrrException>(() => rando.Tool.InstallAsync(http, _ => { }, default));
        Assert.Contains("fingerprint", e.Message);
        Assert.False(rando.Tool.Have);
    }
}
