using Sellanix.Logic;

namespace Sellanix.Tests.Logic;

[Collection("stand-ins")]
public class ModTests : IDisposable
{
    readonly StandIns s = new();
    readonly StubServer server;
    /// <summary>
    /// One client is shared by every call in a test and is disposed in Dispose.
    /// </summary>
    readonly HttpClient http = GameBanana.Create();
    readonly string game;

    public ModTests()
    {
        // The catalogue is the test's own copy, so a file in it can be made newer.
        CopyTree(Stubs.Path("gamebanana"), s.Root["catalogue"]);
        // The server reads the copy in the test root, and Base is the address it printed when it
        // started.
        server = new StubServer("gamebanana", "--catalogue", s.Root["catalogue"]);
        Environment.SetEnvironmentVariable("SELLANIX_GAMEBANANA_API", server.Base);
        game = s.Build().Folder!;
    }

    public void Dispose()
    {
        // The variable is process-wide, so it is cleared before the server behind it stops.
        Environment.SetEnvironmentVariable("SELLANIX_GAMEBANANA_API", null);
        http.Dispose();
        server.Dispose();
        s.Dispose();
    }

    /// <summary>
    /// Recreates each file's relative path under the target. Empty folders are not copied, and
    /// File.Copy without overwrite throws if a file is already there, so the target must be fresh.
    /// </summary>
    static void CopyTree(string from, string to)
    {
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var t = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(t)!);
            File.Copy(f, t);
        }
    }

    [Fact]
    public async Task The_list_keeps_mods_only_a_refused_search_filters_names_and_a_description_reads_as_text()
    {
        var gb = new GameBanana(http);
        // Mods are gathered from pages 1 and 2; the named mods below are looked up across both.
        var all = (await gb.ListAsync(1, default)).Mods.Concat((await gb.ListAsync(2, default)).Mods).ToList();
        // The feed's records of other kinds (the catalogue's Tool) are left out.
        Assert.DoesNotContain(all, m => m.Name == "Save Editor");
        Assert.Contains(all, m => m.Wip && m.Name == "Faster Ferry");

        // Words the search refuses are looked for in the names of the game's list instead.
        var short_ = await gb.SearchAsync("Gr", 1, false, default);
        Assert.True(short_.NameFilter);
        Assert.Equal(["Green Tunic HD"], short_.Mods.Select(m => m.Name));

        var details = await gb.DetailsAsync(all.Single(m => m.Name == "Green Tunic HD").Id, false);
        // The description comes back as plain text, with its paragraphs separated by one blank
        // line.
        Assert.Equal("A greener tunic for Link.\n\nWorks with every save.", details.Text);
    }

    /// <summary>
    /// Single throws unless exactly one listed mod has the name. The mod's Wip flag is passed on to
    /// the details call.
    /// </summary>
    async Task<(GbMod Mod, GbDetails Details)> Card(string name)
    {
        var gb = new GameBanana(http);
        var mods = (await gb.ListAsync(1, default)).Mods.Concat((await gb.ListAsync(2, default)).Mods);
        var m = mods.Single(x => x.Name == name);
        return (m, await gb.DetailsAsync(m.Id, m.Wip));
    }

    [Fact]
    public async Task Mods_are_numbered_wrapped_moved_and_updated_and_the_running_game_keeps_them()
    {
        var installer = new GameBananaInstaller(s.Ctx);
        var manager = new ModManager(s.Ctx);
        var (tunic, tunicFiles) = await Card("Green Tunic HD");
        await installer.InstallAsync(http, tunic, tunicFiles.Files[0], game, null);
        var (hud, hudFiles) = await Card("HUD Pack");
        await installer.InstallAsync(http, hud, hudFiles.Files[0], game, null);
        // The game's own folders without a romfs folder are wrapped in one.
        var (sharp, sharpFiles) = await Card("Sharp Textures");
        await installer.InstallAsync(http, sharp, sharpFiles.Files[0], game, null);

        // Installs are numbered in the order they happened, with two-digit prefixes.
        Assert.Equal(["01-Green Tunic HD", "02-HUD Pack", "03-Sharp Textures"], manager.ListGame(game).Select(m => m.Rel));
        Assert.True(File.Exists(Path.Combine(game, "mods", "03-Sharp Textures", "romfs", "Tex", "Field.bntx")));
        // RomfsFile resolves a romfs path to the mod folder that provides it, here HUD Pack.
        Assert.Equal(game + "/mods/02-HUD Pack/romfs/UI/Hearts.bflyt", manager.RomfsFile(game, "UI/Hearts.bflyt"));
        // Right after installing, the installed mod is not behind the catalogue.
        Assert.False(installer.State(game, tunic, tunicFiles).Newer);

        var mods = Mods.FolderOf(game);
        // Moving the third mod earlier swaps it with the second, and both prefixes are renumbered.
        Assert.True(manager.Move(mods, manager.ListGame(game)[2], later: false));
        Assert.Equal(["01-Green Tunic HD", "02-Sharp Textures", "03-HUD Pack"], manager.ListGame(game).Select(m => m.Rel));

        // A newer file on GameBanana is an update for the mod installed from it.
        File.SetLastWriteTimeUtc(s.Root["catalogue/green-tunic/files/Green Tunic/romfs/Model/Link_Tunic.bfres"], DateTime.UtcNow.AddDays(2));
        (_, tunicFiles) = await Card("Green Tunic HD");
        Assert.True(installer.State(game, tunic, tunicFiles).Newer);
        Assert.Contains("The version before is kept", await installer.InstallAsync(http, tunic, tunicFiles.Files[0], game, null));
        Assert.False(installer.State(game, tunic, tunicFiles).Newer);

        // Play can return null; the null-forgiving operator asserts it does not. The process tree
        // is killed in finally even if an assertion fails.
        using var play = new Game(s.Ctx).Play(game)!;
        try
        {
            Assert.True(SpinWait.SpinUntil(() => new Game(s.Ctx).IsRunning(game), 5000));
            // Both switching a mod off and installing are refused with ModsException while the
            // game runs.
            var e = Assert.Throws<ModsException>(() => manager.SetOn(mods, manager.ListGame(game)[0], false));
            Assert.StartsWith("Close the game first", e.Message);
            await Assert.ThrowsAsync<ModsException>(() => installer.InstallAsync(http, hud, hudFiles.Files[0], game, null));
        }
        finally { s.Ctx.Platform.KillTree(play); }
    }

    [Fact]
    public async Task A_code_patch_asks_for_a_build_and_a_mod_without_files_has_nothing_to_get()
    {
        var (ferry, files) = await Card("Faster Ferry");
        Assert.Contains("build the game again", await new GameBananaInstaller(s.Ctx).InstallAsync(http, ferry, files.Files[0], game, null));
        // The one installed mod is flagged Built once its install asks for a new build.
        Assert.True(new ModManager(s.Ctx).ListGame(game).Single().Built);
        // Screenshot Gallery lists no files at all.
        Assert.Empty((await Card("Screenshot Gallery")).Details.Files);
    }
}

[Collection("stand-ins")]
public class TexturePackTests : IDisposable
{
    readonly TestRoot root = new();
    readonly StubServer server;
    readonly HttpClient http = Downloader.CreateHttp();

    public TexturePackTests()
    {
        Directory.CreateDirectory(root["textures"]);
        // Only the PNGs are copied, so the test can change a texture without touching the
        // repository's stubs.
        foreach (var f in Directory.GetFiles(Stubs.Path("texpack"), "*.png")) File.Copy(f, Path.Combine(root["textures"], Path.GetFileName(f)));
        server = new StubServer("texpack", "--textures", root["textures"]);
        // The URL ends in a slash, since part names are presumably appended to it.
        Environment.SetEnvironmentVariable("SELLANIX_TEXPACK_URL", server.Base + "/");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SELLANIX_TEXPACK_URL", null);
        http.Dispose();
        server.Dispose();
        root.Dispose();
    }

    [Fact]
    public async Task A_part_that_is_not_whole_is_refused_and_the_next_try_goes_on_from_there()
    {
        var ctx = root.Context();
        var game = root["games/one"];
        var pack = new TexturePack(ctx);
        var m = await pack.ManifestAsync(http, default);
        // The manifest lists two parts, and nothing is installed yet.
        Assert.Equal(2, m.Parts.Count);
        Assert.Equal(TexturePackHave.None, pack.Have(game, m));

        // A texture changed on the server after the manifest: its part no longer has the listed SHA-256.
        var changed = Directory.GetFiles(root["textures"]).Order().Last();
        var bytes = File.ReadAllBytes(changed);
        // XOR with 0xFF flips one byte near the end, and the same XOR undoes it below.
        bytes[^5] ^= 0xFF;
        File.WriteAllBytes(changed, bytes);
        var failed = await Assert.ThrowsAsync<InvalidDataException>(() => pack.InstallAsync(http, game, m, null, default));
        Assert.Contains("did not download whole", failed.Message);
        // Partial rather than None: the part that matched its hash stays installed.
        Assert.Equal(TexturePackHave.Partial, pack.Have(game, m));

        bytes[^5] ^= 0xFF;
        File.WriteAllBytes(changed, bytes);
        var seen = new List<TexturePackProgress>();
        // seen.Add is the progress callback, so every report is kept for the check that follows.
        await pack.InstallAsync(http, game, m, seen.Add, default);
        Assert.Equal(TexturePackHave.Installed, pack.Have(game, m));
        // The part that came in whole the first time is not fetched again.
        Assert.All(seen, p => Assert.Equal(2, p.Part));
    }
}
