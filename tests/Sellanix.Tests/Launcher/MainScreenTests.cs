/*
 * Drives the launcher's main screens through Page, sending what the window would send and waiting
 * on what the backend posts. The flows covered are a dropped package through to a finished build,
 * a stopped and retried build, play and return with a save, an update from a signed release,
 * --play at start, and the start script opening the window. xUnit makes a new instance per test,
 * so each test gets and disposes its own fields. Several tests set process-wide environment
 * variables, which the shared collection keeps from running alongside the others in it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Sellanix.Logic;

namespace Sellanix.Tests.Launcher;

[Collection("stand-ins")]
public class MainScreenTests : IDisposable
{
    readonly StandIns s = new();
    public void Dispose() => s.Dispose();

    [Fact]
    public void A_dropped_package_is_revealed_and_built_to_the_done_screen()
    {
        using var page = new Page(s.Ctx);
        page.Go("welcome");
        page.Send(new { t = "drop", files = new[] { "file://" + s.Nup } }, s.Nup);
        // Next consumes messages in order, so the reveal state is only looked for among messages
        // posted after the checking status.
        page.Next("check", m => (string?)m["st"] == "checking");
        var reveal = page.State("reveal");
        Assert.True((bool)reveal["canBuild"]!);
        Assert.Contains("Where it goes", reveal["rows"]!.AsArray().Select(r => (string?)r!["label"]));
        page.Go("reveal");

        page.Cmd("build");
        page.Go("work");
        Assert.Contains("Built in", (string?)page.State("done")["eb"]);
        page.Go("done");
        Assert.NotNull(new Game(s.Ctx).Current);
    }

    [Fact]
    public void A_stopped_build_goes_back_to_the_reveal_and_tries_again()
    {
        using var page = new Page(s.Ctx, "--launch", s.Root["nowhere"]);
        page.Send(new { t = "drop", files = new[] { "file://" + s.Nup } }, s.Nup);
        page.Go("reveal");
        // The variable is set only around the stop and cleared in finally even if a wait times
        // out; left set, it would reach every later test in the process.
        Environment.SetEnvironmentVariable("STANDIN_FILE_MS", "1500");
        try
        {
            page.Cmd("build");
            // Stop is sent only once some step has st "n" and a non-empty name and canStop is
            // true, so it lands while work is under way.
            page.Next("work", m => m["steps"]?.AsArray().Any(x => (string?)x!["st"] == "n" && (string?)x["name"] is { } n && n.Length > 0) == true && (bool?)m["canStop"] == true);
            page.Cmd("stop");
            page.Go("reveal");
        }
        finally { Environment.SetEnvironmentVariable("STANDIN_FILE_MS", null); }
        // Retry is sent after the variable is cleared, and the second build gets 60 seconds to
        // reach done.
        page.Cmd("retry");
        page.Go("done", 60);
    }

    [Fact]
    public void Play_shows_playing_and_home_comes_back_with_the_save_when_the_game_ends()
    {
        s.Ctx.Settings.GameFolder = s.Build().Folder;
        using var page = new Page(s.Ctx);
        page.Go("home");
        page.Cmd("play");
        page.Go("playing");
        var game = new Game(s.Ctx);
        // Waits up to five seconds for a save to appear for the game folder before the game's
        // processes are killed.
        Assert.True(SpinWait.SpinUntil(() => new Saves(s.Ctx).Newest(s.Ctx.Settings.GameFolder!) is not null, 5000));
        // Only processes whose executable lies under the test root are killed, so a process of the
        // same name elsewhere is left alone.
        foreach (var p in s.Ctx.Platform.FindProcesses(game.ProcessNames).Where(p => p.Exe?.StartsWith(s.Root.Path) == true)) Process.GetProcessById(p.Id).Kill();
        // The awaited home state must no longer be off and must list at least one file, and its
        // file list is what the assertions read.
        var files = page.Next("state", m => m["home"] is { } h && (bool?)h["off"] != true && m["files"]!.AsArray().Count > 0)["files"]!.AsArray();
        page.Go("home");
        Assert.Equal("File 1", (string?)files[0]!["label"]);
        Assert.StartsWith("img/save1.jpg?v=", (string?)files[0]!["pic"]);
    }

    [Fact]
    public void Update_brings_the_tools_and_the_game_to_the_new_release()
    {
        // A new P-256 key per test lets the local release server sign with the private half; the
        // public half, as base64 SubjectPublicKeyInfo, becomes UpdateKey for checking that
        // signature.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(s.Root["key.pem"], key.ExportPkcs8PrivateKeyPem());
        var list = s.Root["linux/sellanix-linux.txt"];
        using var server = new StubServer("release", "--key", s.Root["key.pem"], "--linux-list", list);
        var ctx = s.Root.Context(("SELLANIX_RELEASE_API", server.Base + "/releases.json"), ("HOOKSHOT_LINUX_LIST", list));
        ctx.UpdateKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // The tools folder reads as version v0.8.0 before the page opens, and the home state is
        // then awaited in update mode.
        File.WriteAllText(Path.Combine(ctx.ToolsFolder, "VERSION"), "v0.8.0\n");
        var folder = s.Build().Folder!;
        ctx.Settings.GameFolder = folder;

        using var page = new Page(ctx);
        page.State("home", h => (string?)h["mode"] == "update");
        page.Cmd("update");
        page.Go("home", 60);
        page.Toast("Updated to " + s.Tag);
        // After the update, both the installed tools and the game built in the folder must report
        // the release tag.
        Assert.Equal((s.Tag, s.Tag), (new Tools(ctx).InstalledVersion, Game.BuiltVersion(folder)));
    }

    [Fact]
    public void Started_with_play_the_launcher_plays_that_folders_game_and_nothing_for_a_folder_without_one()
    {
        var folder = s.Build("games/two").Folder!;
        s.Ctx.Settings.GameFolder = folder;
        // A --play folder without a game is tried first: the page stays on home, and a
        // three-second wait for playing must time out.
        using (var none = new Page(s.Ctx, "--play", s.Root["games/none"]))
        {
            none.Go("home");
            Assert.Throws<TimeoutException>(() => none.Go("playing", 3));
            Assert.False(new Game(s.Ctx).IsRunning(folder));
        }
        // GameFolder is cleared, so the second page can only learn the folder from --play, which
        // the test then sees written back into the settings.
        s.Ctx.Settings.GameFolder = null;
        using var page = new Page(s.Ctx, "--play", folder);
        page.Go("playing");
        Assert.Equal(folder, s.Ctx.Settings.GameFolder);
        Assert.True(SpinWait.SpinUntil(() => new Game(s.Ctx).IsRunning(folder), 5000));
        foreach (var p in s.Ctx.Platform.FindProcesses(new Game(s.Ctx).ProcessNames).Where(p => p.Exe?.StartsWith(s.Root.Path) == true)) Process.GetProcessById(p.Id).Kill();
    }

    [Fact]
    public void The_start_script_opens_the_window_on_the_welcome_screen()
    {
        var root = s.Root["window"];
        var psi = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Stubs.Path("start.sh"));
        psi.Environment["SELLANIX_TEST_ROOT"] = root;
        // DISPLAY is removed from the child's environment, so the script cannot use a display
        // inherited from the test process.
        psi.Environment.Remove("DISPLAY");
        var p = s.Ctx.Platform.StartTree(psi);
        // Both redirected streams are drained through empty handlers so that a full pipe cannot
        // stall the script.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var log = Path.Combine(root, "launcher", "launcher.log");
        try
        {
            // The launcher log under the given root is polled for up to three minutes, and on
            // failure the assertion message carries the log text.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("page: shows welcome"), TimeSpan.FromMinutes(3)),
                File.Exists(log) ? File.ReadAllText(log) : "no launcher log");
        }
        finally { s.Ctx.Platform.KillTree(p); }
    }
}
