using Sellanix.Logic;

namespace Sellanix.Tests.Logic;

[Collection("stand-ins")]
public class ModTests : IDisposable
{
    readonly StandIns s = new();
    readonly StubServer server;
    readonly HttpClient http = GameBanana.Create();
    readonly string game;

    public ModTests()
    {
        // The catalogue is the test's own copy, so a file in it can be made newer.
        CopyTree(Stubs.Path("gamebanana"), s.Root["catalogue"]);
        server = new StubServer("gamebanana", "--catalogue", s.Root["catalogue"]);
        Environment.SetEnvironmentVariable("SELLANIX_GAMEBANANA_API", server.Base);
        game = s.Build().Folder!;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SELLANIX_GAMEBANANA_API", null);
        http.Dispose();
        server.Dispose();
        s.Dispose();
    }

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
    public async Task Browse_search_and_the_next_page()
    {
        var gb = new GameBanana(http);
        var first = await gb.ListAsync(1, default);
        Assert.False(first.Complete);
        var second = await gb.ListAsync(2, default);
        Assert.True(second.Complete);
        // Five mods in two pages, and the feed's other records left out.
        var all = first.Mods.Concat(second.Mods).ToList();
        Assert.Equal(5, all.Count);
        Assert.Contains(all, m => m.Wip && m.Name == "Faster Ferry" && m.Author == "Ruto" && m.Category == "Gameplay");

        var hud = await gb.SearchAsync("hud", 1, false, default);
        Assert.Equal(["HUD Pack"], hud.Mods.Select(m => m.Name));
        Assert.False(hud.NameFilter);
        // Words the search refuses are looked for in the names of the game's list instead.
        var short_ = await gb.SearchAsync("Gr", 1, false, default);
        Assert.True(short_.NameFilter);
        Assert.Equal(["Green Tunic HD"], short_.Mods.Select(m => m.Name));

        var details = await gb.DetailsAsync(all.Single(m => m.Name == "Green Tunic HD").Id, false);
        Assert.Equal("A greener tunic for Link.\n\nWorks with every save.", details.Text);
        Assert.Single(details.Files);
    }

    async Task<(GbMod Mod, GbDetails Details)> Card(string name)
    {
        var gb = new GameBanana(http);
        var mods = (await gb.ListAsync(1, default)).Mods.Concat((await gb.ListAsync(2, default)).Mods);
        var m = mods.Single(x => x.Name == name);
        return (m, await gb.DetailsAsync(m.Id, m.Wip));
    }

    [Fact]
    public async Task Mods_are_installed_switched_removed_and_updated_and_the_running_game_keeps_them()
    {
        var installer = new GameBananaInstaller(s.Ctx);
        var manager = new ModManager(s.Ctx);
        var (tunic, tunicFiles) = await Card("Green Tunic HD");
        var said = await installer.InstallAsync(http, tunic, tunicFiles.Files[0], game, null);
        Assert.StartsWith("Installed into mods", said);
        // A choice of files: the one chosen is installed, as its own folder.
        var (hud, hudFiles) = await Card("HUD Pack");
        await installer.InstallAsync(http, hud, hudFiles.Files.Single(f => f.Name.StartsWith("Classic")), game, null);
        // The game's own folders without a romfs folder are wrapped in one.
        var (sharp, sharpFiles) = await Card("Sharp Textures");
        await installer.InstallAsync(http, sharp, sharpFiles.Files[0], game, null);

        var mine = manager.ListGame(game);
        Assert.Equal(["01-Green Tunic HD", "02-HUD Pack", "03-Sharp Textures"], mine.Select(m => m.Rel));
        Assert.All(mine, m => Assert.True(m.On));
        Assert.Equal("2 files (0 MB)", Mods.Carries(mine[1]));
        Assert.Equal("HUD Pack", mine[1].Info!.Name);
        Assert.True(File.Exists(Path.Combine(game, "mods", "03-Sharp Textures", "romfs", "Tex", "Field.bntx")));
        Assert.Equal(game + "/mods/02-HUD Pack/romfs/UI/Hearts.bflyt", manager.RomfsFile(game, "UI/Hearts.bflyt"));
        Assert.False(installer.State(game, tunic, tunicFiles).Newer);

        var mods = Mods.FolderOf(game);
        var off = manager.SetOn(mods, mine[0], false);
        Assert.Equal("-01-Green Tunic HD", Path.GetFileName(off));
        Assert.False(manager.ListGame(game)[0].On);
        manager.SetOn(mods, manager.ListGame(game)[0], true);
        Assert.True(manager.ListGame(game)[0].On);
        Assert.True(manager.Move(mods, manager.ListGame(game)[2], later: false));
        Assert.Equal(["01-Green Tunic HD", "02-Sharp Textures", "03-HUD Pack"], manager.ListGame(game).Select(m => m.Rel));

        // A newer file on GameBanana is an update for the mod installed from it.
        File.SetLastWriteTimeUtc(s.Root["catalogue/green-tunic/files/Green Tunic/romfs/Model/Link_Tunic.bfres"], DateTime.UtcNow.AddDays(2));
        (_, tunicFiles) = await Card("Green Tunic HD");
        Assert.True(installer.State(game, tunic, tunicFiles).Newer);
        Assert.Contains("The version before is kept", await installer.InstallAsync(http, tunic, tunicFiles.Files[0], game, null));
        Assert.False(installer.State(game, tunic, tunicFiles).Newer);

        var removed = manager.Remove(mods, manager.ListGame(game).Single(m => m.Name == "HUD Pack"));
        Assert.Equal(Path.Combine(mods, ".removed", "03-HUD Pack"), removed);
        Assert.DoesNotContain(manager.ListGame(game), m => m.Name == "HUD Pack");

        using var play = new Game(s.Ctx).Play(game)!;
        try
        {
            Assert.True(SpinWait.SpinUntil(() => new Game(s.Ctx).IsRunning(game), 5000));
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
        var manager = new ModManager(s.Ctx);
        Assert.True(manager.ListGame(game).Single().Built);
        Assert.True(manager.NeedsRebuild(game));
        manager.MarkBuilt(game);
        Assert.False(manager.NeedsRebuild(game));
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
        foreach (var f in Directory.GetFiles(Stubs.Path("texpack"), "*.png")) File.Copy(f, Path.Combine(root["textures"], Path.GetFileName(f)));
        server = new StubServer("texpack", "--textures", root["textures"]);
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
    public async Task The_pack_is_downloaded_checked_unpacked_and_removed()
    {
        var ctx = root.Context();
        var game = root["games/one"];
        var pack = new TexturePack(ctx);
        var m = await pack.ManifestAsync(http, default);
        Assert.Equal(2, m.Parts.Count);
        Assert.Equal(TexturePackHave.None, pack.Have(game, m));

        // A texture changed on the server after the manifest: its part no longer has the listed SHA-256.
        var changed = Directory.GetFiles(root["textures"]).Order().Last();
        var bytes = File.ReadAllBytes(changed);
        bytes[^5] ^= 0xFF;
        File.WriteAllBytes(changed, bytes);
        var failed = await Assert.ThrowsAsync<InvalidDataException>(() => pack.InstallAsync(http, game, m, null, default));
        Assert.Contains("did not download whole", failed.Message);
        Assert.Equal(TexturePackHave.Partial, pack.Have(game, m));

        bytes[^5] ^= 0xFF;
        File.WriteAllBytes(changed, bytes);
        var seen = new List<TexturePackProgress>();
        await pack.InstallAsync(http, game, m, seen.Add, default);
        Assert.Equal(TexturePackHave.Installed, pack.Have(game, m));
        Assert.Equal(6, Directory.GetFiles(TexturePack.Folder(game), "*.png").Length);
        Assert.Equal(1, seen[^1].Fraction);

        pack.Remove(game);
        Assert.False(Directory.Exists(TexturePack.Folder(game)));
        Assert.Equal(TexturePackHave.None, pack.Have(game, m));
    }
}
