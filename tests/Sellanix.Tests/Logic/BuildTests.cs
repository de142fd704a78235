/*
 * Runs builds, checks and the release update path. BuildTests build a game and check the stages,
 * files, history and notice, the refusal of a second build unless it replaces the first, a stop
 * during compile, a wrong package's message, the save lock while playing, and validation after a
 * folder is removed. ReleaseTests sign a release list with a fresh P-256 key served locally. The
 * list must be refused without the matching key and when signed earlier than one already accepted,
 * and a tools zip changed after signing must be refused.
 */
using System.Security.Cryptography;
using Sellanix.Logic;

namespace Sellanix.Tests.Logic;

[Collection("stand-ins")]
public class BuildTests : IDisposable
{
    readonly StandIns s = new();
    public void Dispose() => s.Dispose();

    [Fact]
    public async Task A_first_build_makes_a_game_records_its_stages_and_gives_a_notice()
    {
        var notices = new List<LauncherNotification>();
        // Handlers are attached before the build starts so that every notice and stage change is
        // seen.
        s.Ctx.Platform.NotificationRequested += (_, n) => notices.Add(n);
        var stages = new List<string>();
        var runner = new BuildRunner(s.Ctx);
        runner.StageChanged += (_, now) => stages.Add(now);

        var r = s.Build(runner: runner);
        Assert.True(r.Success, r.Failure);
        Assert.Equal(s.Root["games/one"], r.Folder);
        // The stages must arrive in exactly this order, each once.
        Assert.Equal(["read", "lift", "compile", "finish", "shaders"], stages);
        var game = new Game(s.Ctx);
        Assert.Equal(Path.Combine(r.Folder!, "bin", "sellanix"), game.FindExe(r.Folder));
        // The desktop entry's Exec line must point at the built executable.
        Assert.Contains(File.ReadAllLines(s.Root["data/applications/sellanix-online.desktop"]), l => l.StartsWith("Exec=") && l.Contains(game.FindExe(r.Folder)!));
        Assert.Equal(s.Tag, Game.BuiltVersion(r.Folder!));
        // The first build's folder language is fr; the replacing build below changes it to de.
        Assert.Equal("fr", Game.FolderLanguage(r.Folder!));
        Assert.Contains(BuildHistory.Load(s.Ctx.WorkFolder).Stages, p => p.Kind == "build" && p.Seconds.ContainsKey("compile"));
        Assert.Single(notices);
        Assert.Contains("@@done", runner.Details);
        // Every compiled file the script reported (as "how, seconds, name") counts.
        Assert.Equal(runner.Tracker.Plan!.Value.Changed, runner.Tracker.FilesBuilt);

        // A second build into the same folder is refused, unless it replaces the game there.
        var again = s.Build();
        Assert.False(again.Success);
        Assert.Contains("already holds a game", again.Failure);
        // replaceExisting lets a build go into a folder that already holds a game, here with that
        // same folder as the source.
        var replace = await new BuildRunner(s.Ctx).RunAsync(BuildRequest.New(GameSource.Folder(r.Folder!), r.Folder, "de", replaceExisting: true), default);
        Assert.True(replace.Success, replace.Failure);
        Assert.Equal("de", Game.FolderLanguage(r.Folder!));
    }

    [Fact]
    public void A_stopped_build_ends_its_script_where_it_stopped()
    {
        // The variable is cleared in finally so that later tests in the process do not inherit it.
        Environment.SetEnvironmentVariable("STANDIN_FILE_MS", "400");
        try
        {
            var runner = new BuildRunner(s.Ctx);
            // Stop is called 300 ms after compile begins, from a continuation off the stage
            // handler, so it reaches the runner while the script runs.
            runner.StageChanged += (_, now) => { if (now == "compile") Task.Delay(300).ContinueWith(_ => runner.Stop()); };
            var r = s.Build(runner: runner);
            Assert.Equal("compile", r.StoppedAt);
            // The script ended there: it never reached the end, and nothing of it runs on.
            Thread.Sleep(1000);
            Assert.DoesNotContain("@@stage finish", runner.Details);
            Assert.False(File.Exists(s.Root["games/one/sellanix_version.txt"]));
            // Every /proc entry's cmdline is searched for the work folder; entries that vanish
            // mid-scan raise IOException and are skipped.
            Assert.DoesNotContain(Directory.GetDirectories("/proc"), d =>
            {
                try { return File.ReadAllText(d + "/cmdline").Contains(s.Ctx.WorkFolder); }
                catch (IOException) { return false; }
            });
        }
        finally { Environment.SetEnvironmentVariable("STANDIN_FILE_MS", null); }
    }

    [Fact]
    public async Task A_wrong_package_fails_the_check_and_the_build_with_the_scripts_words()
    {
        var intake = new GameIntake(s.Ctx);
        var good = await intake.CheckAsync(GameIntake.Normalize(s.Nup)!);
        Assert.True(good.Ok, good.Text);
        // The good package's build id must be e0f3ccfa, the build named as supported in the
        // failure text below.
        Assert.Equal("e0f3ccfa", good.BuildId);

        var wrong = Stubs.GamePackage(s.Root["other"], "--build", "deadbeef00000000");
        // Quick works on the normalized folder the package was written for, and its text already
        // names the wrong build.
        var quick = GameIntake.Quick(GameIntake.Normalize(s.Root["other"])!);
        Assert.False(quick.Ok);
        Assert.StartsWith("This is build deadbeef", quick.Text);
        var check = await intake.CheckAsync(GameIntake.Normalize(wrong)!);
        Assert.False(check.Ok);
        // The full check's text must be recognised by IsWrongVersion as a version mismatch.
        Assert.True(GameIntake.IsWrongVersion(check.Text));

        var r = await new BuildRunner(s.Ctx).RunAsync(BuildRequest.New(GameIntake.Normalize(wrong)!, s.Root["games/two"], "en-US"), default);
        Assert.False(r.Success);
        // The build fails with this exact sentence, giving the package's build id as its first
        // eight hex digits.
        Assert.Equal("This is build deadbeef. Sellanix supports build e0f3ccfa.", r.Failure);
    }

    [Fact]
    public void The_running_game_holds_its_save()
    {
        var folder = s.Build().Folder!;
        var game = new Game(s.Ctx);
        // Play's process is disposed and its tree killed in finally, so nothing from the game
        // outlives the test.
        using var p = game.Play(folder)!;
        var saves = new Saves(s.Ctx);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => saves.Newest(folder) is not null, 5000));
            // While the game runs, taking the lock on its newest save must throw.
            Assert.Throws<InvalidOperationException>(() => SaveLock.Take(saves.SellanixNewest(folder)));
        }
        finally { s.Ctx.Platform.KillTree(p); }
    }

    [Fact]
    public async Task A_rebuild_checks_the_built_game_first()
    {
        var folder = s.Build().Folder!;
        Assert.True((await new GameIntake(s.Ctx).ValidateAsync(folder)).Ok);
        // Deleting .sellanix_exefs from a built folder is enough to make validation fail.
        Directory.Delete(Path.Combine(folder, ".sellanix_exefs"), true);
        Assert.False((await new GameIntake(s.Ctx).ValidateAsync(folder)).Ok);
    }
}

[Collection("stand-ins")]
public class ReleaseTests : IDisposable
{
    /// <summary>
    /// Each instance has its own root and key, and Dispose frees both.
    /// </summary>
    readonly TestRoot root = new();
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public void Dispose() { key.Dispose(); root.Dispose(); }

    StubServer Server()
    {
        // The server gets the private key as PKCS#8 PEM to sign with, and the path of the linux
        // list under the root.
        File.WriteAllText(root["key.pem"], key.ExportPkcs8PrivateKeyPem());
        return new StubServer("release", "--key", root["key.pem"], "--linux-list", root["linux/sellanix-linux.txt"]);
    }

    SellanixContext Context(StubServer server, bool ownKey = true)
    {
        var ctx = root.Context(("SELLANIX_RELEASE_API", server.Base + "/releases.json"), ("HOOKSHOT_LINUX_LIST", root["linux/sellanix-linux.txt"]));
        // With ownKey false, UpdateKey keeps whatever the context holds, and the test expects the
        // list to be refused.
        if (ownKey) ctx.UpdateKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        return ctx;
    }

    [Fact]
    public async Task The_release_list_is_trusted_only_under_its_own_key_and_never_older()
    {
        using var server = Server();
        using var http = Downloader.CreateHttp();
        await Assert.ThrowsAsync<UntrustedReleaseException>(() => new Updater(Context(server, ownKey: false)).CheckAsync(http, default));

        var ctx = Context(server);
        var release = await new Updater(ctx).CheckAsync(http, default);
        // The release tag must equal the first line of the tools VERSION file, trimmed.
        Assert.Equal(File.ReadLines(Stubs.Path("tools", "VERSION")).First().Trim(), release.Tag);
        Assert.NotNull(release.ToolsSha256);

        // A list signed earlier than one already accepted is refused.
        ctx.Settings.ManifestSignedAt = UpdateTrust.FormatTime(DateTimeOffset.UtcNow.AddHours(1));
        await Assert.ThrowsAsync<UntrustedReleaseException>(() => new Updater(ctx).CheckAsync(http, default));
    }

    [Fact]
    public async Task The_tools_come_from_the_release_and_a_changed_file_is_refused()
    {
        using var server = Server();
        using var http = Downloader.CreateHttp();
        var ctx = Context(server);
        var release = await new Updater(ctx).CheckAsync(http, default);
        var installer = new ToolsInstaller(ctx);
        var steps = new List<ToolsStep>();
        // Progress steps are collected so the test can show that unpacking took place.
        installer.Progress += p => steps.Add(p.Step);

        await installer.UpdateAsync(http, release, default);
        Assert.Equal(release.Tag, new Tools(ctx).InstalledVersion);
        Assert.NotNull(new Tools(ctx).Find());
        Assert.Contains(ToolsStep.Unpacking, steps);
        // Needed is false once the installed version matches the release.
        Assert.False(installer.Needed(release));

        // The same list over a zip that was changed since: refused, and the tools stay.
        var zip = root["linux/sellanix-linux-Sellanix-Tools.zip"];
        // One byte at offset 40 of the zip is overwritten, so the zip no longer matches the
        // SHA-256 in the list.
        using (var f = File.OpenWrite(zip)) { f.Position = 40; f.WriteByte(0x55); }
        // VERSION is deleted first, so a null InstalledVersion afterwards shows the refused update
        // wrote none.
        File.Delete(Path.Combine(ctx.ToolsFolder, "VERSION"));
        var e = await Assert.ThrowsAsync<IOException>(() => new ToolsInstaller(ctx).UpdateAsync(http, release, default));
        Assert.Contains("SHA-256", e.Message);
        Assert.Null(new Tools(ctx).InstalledVersion);
    }
}
