/*
 * Exercises the settings page and the screens opened from it, each test starting with a freshly
 * built game set as the game folder. Commands go out as cmd messages, and the tests wait in order
 * on the state, choice, ask, toast and go messages that come back. A choice or ask is answered
 * with a command named by its reply field, carrying the chosen id and, where given, its ctx. Tests
 * that need a local server or a set timing put an environment variable in place and clear it in
 * finally.
 */
using System.Text.Json.Nodes;
using Sellanix.Logic;

namespace Sellanix.Tests.Launcher;

/// <summary>The settings page's screens, the saves, the mods and the randomizer, driven as the page drives them.</summary>
[Collection("stand-ins")]
public class OtherScreenTests : IDisposable
{
    readonly StandIns s = new();
    readonly string game;
    /// <summary>
    /// The options file that the game options and benchmark tests read back with BenchIni.
    /// </summary>
    string Ini => Path.Combine(game, "sellanix_options.ini");

    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own built game folder from this
    /// constructor.
    /// </summary>
    public OtherScreenTests()
    {
        game = s.Build().Folder!;
        s.Ctx.Settings.GameFolder = game;
    }

    public void Dispose() => s.Dispose();

    /// <summary>
    /// Picks a row by id from a settings array; First throws when no row has that id, which fails
    /// the test.
    /// </summary>
    static JsonObject Row(JsonNode settings, string id) => settings.AsArray().Select(r => r!.AsObject()).First(r => (string?)r["id"] == id);

    [Fact]
    public void Settings_rows_do_what_their_buttons_say()
    {
        using var page = new Page(s.Ctx);
        page.Cmd("settings.list");
        Assert.Equal("Off", (string?)Row(page.State("settings"), "desktop")["value"]);
        // With no desktop folder no shortcut is made, and none is recorded as wanted.
        page.Cmd("setting", new { id = "desktop" });
        page.Toast("The shortcut could not be made.");
        Assert.False(s.Ctx.Settings.Desktop);
        // Once a Desktop folder exists under the test root, the same toggle succeeds and the
        // shortcut file appears.
        Directory.CreateDirectory(s.Root["Desktop"]);
        page.Cmd("setting", new { id = "desktop" });
        // Earlier settings states may still read Off, so the wait is for one whose desktop row
        // reads On.
        Assert.Equal("On", (string?)Row(page.State("settings", r => (string?)Row(r, "desktop")["value"] == "On"), "desktop")["value"]);
        Assert.True(File.Exists(s.Ctx.Platform.ShortcutPath(ShortcutPlace.Desktop)));

        page.Cmd("setting", new { id = "lang" });
        var choice = page.Next("choice");
        // The choice names the command to answer with; the answer carries the chosen language id
        // and the choice's ctx back.
        page.Cmd((string)choice["reply"]!, new { id = "de", ctx = (string?)choice["ctx"] });
        page.State("settings", r => ((string?)Row(r, "lang")["value"] ?? "").Contains("Deutsch"));

        // A numbered user folder with a config folder is made first so the library toggle finds a
        // user; its grid then holds one file per SteamVdf.Pictures entry, and none after the
        // second toggle.
        Directory.CreateDirectory(s.Root["Steam/userdata/12345678/config"]);
        page.Cmd("setting", new { id = "steam" });
        page.Toast("Sellanix is in your Steam library");
        var user = new SteamLibrary(s.Ctx).User()!;
        Assert.Equal(SteamVdf.Pictures.Length, Directory.GetFiles(user.Grid).Length);
        page.Cmd("setting", new { id = "steam" });
        page.Toast("Sellanix is out of your Steam library");
        Assert.Empty(Directory.GetFiles(user.Grid));

        page.Cmd("setting", new { id = "versions" });
        // The versions row posts a copy message whose text includes the tools tag.
        Assert.Contains("tools " + s.Tag, (string?)page.Next("copy")["text"]);

        page.Cmd("setting", new { id = "uninstall" });
        var ask = page.Next("ask");
        // Confirming the uninstall calls Close, which sets Closed on Page, and it also takes the
        // desktop shortcut away.
        page.Cmd((string)ask["reply"]!, new { id = "yes", ctx = (string?)ask["ctx"] });
        Assert.True(SpinWait.SpinUntil(() => page.Closed, 10000));
        Assert.False(File.Exists(s.Ctx.Platform.ShortcutPath(ShortcutPlace.Desktop)));
    }

    [Fact]
    public void Game_options_are_chosen_and_slid()
    {
        using var page = new Page(s.Ctx);
        page.Cmd("settings.list");
        var opts = page.State("gameopts");
        // The five tabs must come in this order.
        Assert.Equal(["display", "graphics", "audio", "controls", "system"], opts["tabs"]!.AsArray().Select(t => (string?)t!["id"]));
        page.Cmd("gopt.choose", new { key = "vsync" });
        var choice = page.Next("choice");
        Assert.Equal("vsync", (string?)choice["ctx"]);
        page.Cmd((string)choice["reply"]!, new { id = "0", ctx = "vsync" });
        page.State("gameopts", g => g["data"]!["display"]!.AsArray().SelectMany(sec => sec!["rows"]!.AsArray()).Any(r => (string?)r!["key"] == "vsync" && (int)r["v"]! == 0));
        // The slider is sent 60, but both the posted row and the ini then hold 50, so the kept
        // value is not always the sent one.
        page.Cmd("gopt.value", new { key = "rumble_strength", value = 60 });
        page.State("gameopts", g => g["data"]!["controls"]!.AsArray().SelectMany(sec => sec!["rows"]!.AsArray()).Any(r => (string?)r!["key"] == "rumble_strength" && (int)r["v"]! == 50));
        // Both values are also read back from the ini file itself, not only from the posted state.
        var ini = BenchIni.Read(Ini);
        Assert.Equal((0, 50), (ini["vsync"], ini["rumble_strength"]));
    }

    [Fact]
    public void The_benchmark_runs_shows_its_results_and_applies_them()
    {
        s.PlayOnce(game);
        // The page is created and disposed inside the try, so the variable is cleared only after
        // the backend has shut down.
        Environment.SetEnvironmentVariable("STANDIN_BENCH_MS", "20");
        try
        {
            using var page = new Page(s.Ctx);
            page.Cmd("bench");
            var ask = page.Next("ask");
            // The ask is answered with "helpers", and the finished run then names its two sides
            // Helpers off and Helpers on.
            page.Cmd((string)ask["reply"]!, new { id = "helpers" });
            page.Next("bench", m => (string?)m["phase"] == "running");
            // The done phase gets 60 seconds and must list four places, give the first a non-empty
            // graph and offer to apply.
            var done = page.Next("bench", m => (string?)m["phase"] == "done", 60);
            Assert.Equal(4, done["places"]!.AsArray().Count);
            Assert.NotEmpty(done["places"]![0]!["graph"]!.AsArray());
            Assert.Equal(("Helpers off", "Helpers on"), ((string?)done["first"], (string?)done["second"]));
            Assert.True((bool)done["apply"]!);
            page.Cmd("benchapply");
            page.Go("settings");
            // Applying returns to the settings screen and writes Benchmark.SteadyRefreshSteps as
            // steady_frame_rate in the options file.
            Assert.Equal(Benchmark.SteadyRefreshSteps, BenchIni.Read(Ini)["steady_frame_rate"]);
        }
        finally { Environment.SetEnvironmentVariable("STANDIN_BENCH_MS", null); }
    }

    [Fact]
    public void The_texture_pack_is_fetched_and_removed()
    {
        using var server = new StubServer("texpack");
        // The texture pack download address points at the local server for this test only.
        Environment.SetEnvironmentVariable("SELLANIX_TEXPACK_URL", server.Base);
        try
        {
            using var page = new Page(s.Ctx);
            page.Cmd("texpack");
            var ask = page.Next("ask");
            // The first ask must offer a "go" button; once the pack is installed, the second ask
            // is answered with "rm".
            Assert.Contains(ask["buttons"]!.AsArray(), b => (string?)b!["id"] == "go");
            page.Cmd((string)ask["reply"]!, new { id = "go" });
            page.State("texpack", p => (string?)p["have"] == "installed");
            page.Cmd("texpack");
            ask = page.Next("ask");
            page.Cmd((string)ask["reply"]!, new { id = "rm" });
            page.State("texpack", p => (string?)p["have"] == "none");
            // After removal, the pack's folder must be gone, not merely emptied.
            Assert.False(Directory.Exists(TexturePack.Folder(game)));
        }
        finally { Environment.SetEnvironmentVariable("SELLANIX_TEXPACK_URL", null); }
    }

    [Fact]
    public void Saves_are_listed_and_brought_in_after_the_ask()
    {
        s.PlayOnce(game);
        // A save slot folder is made under the data folder in the test root, with option.sav
        // placed one level up beside it.
        var emulator = s.Root["data/eden/nand/user/save/0000000000000000/0123456789abcdef0123456789abcdef/0400486024DEC000/slot_03"];
        Directory.CreateDirectory(emulator);
        File.WriteAllText(Path.Combine(emulator, "progress.sav"), "plays=9\n");
        File.WriteAllText(Path.Combine(emulator, "..", "option.sav"), "eden");
        using var page = new Page(s.Ctx);
        page.Cmd("saves.list");
        var items = page.State("saves")["items"]!.AsArray();
        // Six slots are listed whether filled or not, and slot 1 is filled after the earlier play.
        Assert.Equal(6, items.Count);
        Assert.False((bool)items.First(i => (int)i!["slot"]! == 1)!["empty"]!);

        page.Cmd("saves.import");
        var choice = page.Next("choice");
        // The first offered source is chosen, and the confirming ask is answered with go and its
        // ctx.
        page.Cmd((string)choice["reply"]!, new { id = (string?)choice["options"]![0]!["id"] });
        var ask = page.Next("ask");
        page.Cmd((string)ask["reply"]!, new { id = "go", ctx = (string?)ask["ctx"] });
        page.Toast("Your saves are in. The ones they replaced are backed up");
        // After the import slot 4 is filled and slot 1 is empty, so the imported saves take the
        // place of the existing ones.
        var after = page.State("saves", x => x["items"]!.AsArray().Any(i => (int)i!["slot"]! == 4 && (bool?)i["empty"] == false))["items"]!.AsArray();
        Assert.True((bool)after.First(i => (int)i!["slot"]! == 1)!["empty"]!);
    }

    [Fact]
    public void Mods_are_browsed_got_with_a_file_choice_switched_and_removed()
    {
        using var server = new StubServer("gamebanana");
        // The mods API address points at the local server and is cleared in finally.
        Environment.SetEnvironmentVariable("SELLANIX_GAMEBANANA_API", server.Base);
        try
        {
            using var page = new Page(s.Ctx);
            page.Cmd("mods.list", new { tab = "browse", q = "" });
            // The browse list is awaited until loaded is true; "HUD Pack" must be in it, with a
            // page link ending in a mod number.
            var hud = page.State("mods", m => (bool)m["loaded"]!)["items"]!.AsArray().Select(i => i!.AsObject()).First(i => (string?)i["name"] == "HUD Pack");
            Assert.Matches("^https://gamebanana.com/mods/[0-9]+$", (string?)hud["page"]);
            page.Cmd("mods.main", new { id = (string?)hud["id"] });
            var choice = page.Next("choice");
            // Getting this mod asks which of its two files to take, and the answer carries id "1"
            // with the choice's ctx.
            Assert.Equal(2, choice["options"]!.AsArray().Count);
            page.Cmd((string)choice["reply"]!, new { id = "1", ctx = (string?)choice["ctx"] });
            page.Toast("Installed into mods");

            page.Cmd("mods.list", new { tab = "mine" });
            // Single fails the test unless the mine tab lists exactly one mod.
            var mine = page.State("mods", m => (string?)m["tab"] == "mine")["items"]!.AsArray().Select(i => i!.AsObject()).Single();
            Assert.Equal("on", (string?)mine["state"]);
            // mods.main on an installed mod switches it; the state is awaited until an item reads
            // off, and ModManager must agree.
            page.Cmd("mods.main", new { id = (string?)mine["id"] });
            page.State("mods", m => (string?)m["tab"] == "mine" && m["items"]!.AsArray().Any(i => (string?)i!["state"] == "off"));
            var off = new ModManager(s.Ctx).ListGame(game).Single();
            Assert.False(off.On);
            // Removal uses the id "m:" followed by the mod's Rel path.
            page.Cmd("mods.remove", new { id = "m:" + off.Rel });
            page.State("mods", m => (string?)m["tab"] == "mine" && m["items"]!.AsArray().Count == 0);
        }
        finally { Environment.SetEnvironmentVariable("SELLANIX_GAMEBANANA_API", null); }
    }

    [Fact]
    public void A_rebuild_after_a_code_mod_ends_done_with_the_mods_note_gone_and_drops_taken_again()
    {
        // A code patch is copied into an exefs folder under the game's mods folder, and the mine
        // tab then notes that the game must be built again.
        var patch = Path.Combine(Mods.FolderOf(game), "Faster Ferry", "exefs", "boat.ips");
        Directory.CreateDirectory(Path.GetDirectoryName(patch)!);
        File.Copy(Stubs.Path("gamebanana", "faster-boat", "files", "Faster Ferry", "exefs", "boat.ips"), patch);
        using var page = new Page(s.Ctx);
        page.Cmd("mods.list", new { tab = "mine" });
        Assert.Contains("built again", (string?)page.State("mods", m => (string?)m["tab"] == "mine")["note"]);

        page.Cmd("setting", new { id = "rebuild" });
        // The rebuild gets 60 seconds to reach done; afterwards the note may be absent entirely,
        // hence the empty-string fallback.
        page.Go("done", 60);
        page.Cmd("mods.list", new { tab = "mine" });
        Assert.DoesNotContain("built again", (string?)page.State("mods", m => (string?)m["tab"] == "mine")["note"] ?? "");
        // Page.Drop records the backend's switch in Drops, which must be back on within five
        // seconds.
        Assert.True(SpinWait.SpinUntil(() => page.Drops, 5000));
        // The rebuild gave its work slot back: another one runs to its end.
        page.Cmd("setting", new { id = "rebuild" });
        page.Go("done", 60);
    }

    [Fact]
    public void The_randomizer_makes_a_seed_that_is_used_switched_off_and_removed()
    {
        var rando = new Randomizer(s.Ctx);
        // The tool is put in place before the page opens, so the randomizer screen is opened with
        // it already there.
        Directory.CreateDirectory(rando.Tool.Folder);
        File.Copy(Stubs.Path("ootrr", "ootrr"), rando.Tool.Exe);
        using var page = new Page(s.Ctx);
        page.Cmd("rando.open");
        var state = page.State("rando", r => r["schema"] is not null);
        Assert.Equal("standard", (string?)state["preset"]);
        page.Cmd("rando.set", new { id = "hearts", value = 12 });
        // The change counts as applied only once a rando state shows hearts at 12.
        page.State("rando", r => (int?)r["rows"]?["hearts"]?["v"] == 12);
        page.Cmd("rando.make");
        page.Toast("is on");
        Assert.StartsWith("01-Randomizer", (string)page.State("randoMade")!);
        // Switched off, the seed's folder, and so its id, takes the switch mark.
        page.Cmd("rando.off");
        // The first seed is read once any seed reads off, and its settings string must start with
        // OOTRR1-.
        var off = page.State("rando", r => r["seeds"]!.AsArray().Any(x => (bool?)x!["on"] == false))["seeds"]![0]!;
        Assert.StartsWith("OOTRR1-", (string?)off["settings"]);
        page.Cmd("rando.use", new { id = (string?)off["id"] });
        // The id is read again after use, since switching the seed changes its folder name and so
        // its id.
        var id = (string)page.State("rando", r => r["seeds"]!.AsArray().Any(x => (bool?)x!["on"] == true))["seeds"]![0]!["id"]!;
        page.Cmd("rando.remove", new { id });
        // Removing that id must leave the seed list empty.
        page.State("rando", r => r["seeds"]!.AsArray().Count == 0);
    }
}
