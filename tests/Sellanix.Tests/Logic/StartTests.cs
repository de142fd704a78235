/*
 * Tests what happens at start-up for each set of arguments: installing into a folder with the
 * chosen shortcuts, the lock that lets only one copy run, launching with a game folder, reading
 * settings back from the ini, what shortcut files contain, and uninstalling. Each class owns a
 * TestRoot that its Dispose removes. Startup.Run returns a screen and an exit code, and on some
 * screens a Lock that the test disposes so the next start can take it.
 */
using Sellanix.Logic;

namespace Sellanix.Tests.Logic;

public class StartTests : IDisposable
{
    readonly TestRoot root = new();
    public void Dispose() => root.Dispose();

    [Fact]
    public void Install_to_a_folder_makes_the_asked_shortcuts_and_ends()
    {
        // The Desktop folder exists, so a missing desktop entry later comes from --no-desktop and
        // not from a missing folder.
        Directory.CreateDirectory(root["Desktop"]);
        // This launcher's own file, which the install starts once it is done.
        Directory.CreateDirectory(root["self"]);
        // A shell script stands in for the launcher; running it touches the "started" file, which
        // shows it was started.
        File.WriteAllText(root["self/SellanixSetup.exe"], $"#!/bin/sh\ntouch '{root["started"]}'\n");
        File.SetUnixFileMode(root["self/SellanixSetup.exe"], UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var ctx = root.Context();
        var r = Startup.Run(ctx, ["--install-to", root["apps/sellanix"], "--no-desktop"]);
        // The install ends at the Exit screen with code 0.
        Assert.Equal((StartScreen.Exit, 0), (r.Screen, r.ExitCode));
        // The started copy may run after Run returns, so the test waits up to 5 s for its file.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(root["started"]), 5000));
        Assert.True(Directory.Exists(root["apps/sellanix"]));
        var menu = File.ReadAllText(root["data/applications/sellanix-online-launcher.desktop"]);
        Assert.Contains("Exec=", menu);
        Assert.False(File.Exists(root["Desktop/sellanix-online-launcher.desktop"]));
        // A fresh context reads Desktop as false, so the --no-desktop choice was saved.
        Assert.False(root.Context().Settings.Desktop);
    }

    [Fact]
    public void Uninstall_is_refused_while_another_copy_runs_and_a_second_start_calls_it_forward()
    {
        var first = new Sellanix.Tests.Launcher.Page(root.Context(("SELLANIX_RELEASE_API", "http://127.0.0.1:9/releases.json")));
        first.Go("welcome");

        // A second start with no arguments exits with 0 and makes the first copy raise its window,
        // counted in Raised.
        var second = Startup.Run(root.Context(), []);
        Assert.Equal((StartScreen.Exit, 0), (second.Screen, second.ExitCode));
        Assert.True(SpinWait.SpinUntil(() => first.Raised > 0, 5000));

        var uninstall = Startup.Run(root.Context(), ["--uninstall"]);
        // Uninstall is refused with exit code 1 while the first copy holds the lock.
        Assert.Equal((StartScreen.Exit, 1), (uninstall.Screen, uninstall.ExitCode));

        first.Dispose();
        var again = Startup.Run(root.Context(), ["--uninstall"]);
        Assert.Equal(StartScreen.Uninstall, again.Screen);
        // Once the first copy has gone, the uninstall screen is reached and holds the Lock, which
        // is disposed here.
        again.Lock!.Dispose();
    }

    [Fact]
    public void Launch_makes_a_folder_that_holds_a_game_the_game_folder()
    {
        // A game folder needs image.bin and an executable bin/sellanix; games/none has neither.
        var game = root["games/built"];
        Directory.CreateDirectory(System.IO.Path.Combine(game, "bin"));
        File.WriteAllText(System.IO.Path.Combine(game, "image.bin"), "");
        File.WriteAllText(System.IO.Path.Combine(game, "bin", "sellanix"), "");
        File.SetUnixFileMode(System.IO.Path.Combine(game, "bin", "sellanix"), UnixFileMode.UserRead | UnixFileMode.UserExecute);

        // A folder without a game still returns a Lock, but the game folder setting stays unset.
        var empty = Startup.Run(root.Context(), ["--launch", root["games/none"]]);
        empty.Lock!.Dispose();
        Assert.Null(root.Context().Settings.GameFolder);

        var r = Startup.Run(root.Context(), ["--launch", game]);
        r.Lock!.Dispose();
        Assert.Equal(StartScreen.Launch, r.Screen);
        Assert.Equal(game, root.Context().Settings.GameFolder);
        // Handed on to the installed copy, what was asked goes with it.
        Assert.Equal(["--launch", game, "--fetched", "--play"], StartArgs.Parse(["--launch", game, "--fetched", "--play"]).PassOn(false));
    }
}

public class SettingsAndShortcutTests : IDisposable
{
    readonly TestRoot root = new();
    public void Dispose() => root.Dispose();

    [Fact]
    public void Settings_of_a_run_without_a_test_root_are_read_back_from_the_ini_and_clamped()
    {
        (string, string?)[] plain = [("SELLANIX_TEST_ROOT", ""), ("HOME", root["home"]), ("XDG_CONFIG_HOME", root["config"])];
        // Each call builds a new context, so its settings are read back from the ini on disk.
        SellanixContext Make() => SellanixContext.Create(plain.ToDictionary(), root["self/SellanixSetup.exe"]);
        var ctx = Make();
        ctx.Settings.GameFolder = root["games/one"];
        ctx.Settings.MusicVolume = 150;
        ctx.Settings.Language = "fr=1;x";
        var back = Make().Settings;
        // The volume of 150 is clamped to 100, and a language holding '=' and ';' comes back
        // unchanged.
        Assert.Equal((root["games/one"], 100, "fr=1;x"), (back.GameFolder, back.MusicVolume, back.Language));
        Assert.Contains("MusicVolume=100", File.ReadAllText(root["config/sellanix-online/builder.ini"]));

        // A setting written while the file cannot be read fails, and loses none of the others.
        using (File.Open(root["config/sellanix-online/builder.ini"], FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.ThrowsAny<IOException>(() => ctx.Settings.MusicVolume = 50);
        Assert.Equal(root["games/one"], Make().Settings.GameFolder);
    }

    [Fact]
    public void A_menu_entry_says_what_it_starts_and_no_desktop_folder_is_invented()
    {
        var platform = root.Context().Platform;
        // The paths contain spaces, which the Exec line must still carry.
        var shortcut = new Shortcut("/opt/Sellanix Setup/SellanixSetup", "--launch x", "/opt/Sellanix Setup", "/opt/icon.png", "Play it", "Sellanix Online");
        platform.CreateShortcut(ShortcutPlace.Desktop, shortcut);
        // With no Desktop folder, asking for a desktop shortcut creates nothing, not even the
        // folder.
        Assert.False(Directory.Exists(root["Desktop"]));

        platform.CreateShortcut(ShortcutPlace.StartMenu, shortcut);
        var entry = File.ReadAllLines(platform.ShortcutPath(ShortcutPlace.StartMenu));
        Assert.Contains("Name=Sellanix Online", entry);
        Assert.Contains("Comment=Play it", entry);
        Assert.Contains("Path=/opt/Sellanix Setup", entry);
        Assert.Contains("Icon=/opt/icon.png", entry);
        // Exec names the program and ends with the arguments exactly as given.
        Assert.Contains(entry, l => l.StartsWith("Exec=") && l.Contains("SellanixSetup") && l.EndsWith(" --launch x"));
    }
}

public class UninstallTests : IDisposable
{
    readonly TestRoot root = new();
    public void Dispose() => root.Dispose();

    [Fact]
    public void Uninstall_removes_what_it_lists_and_keeps_games_and_saves()
    {
        var ctx = root.Context();
        // Installs into the platform's default folder, so there is something for the uninstall to
        // remove.
        new Installer(ctx).Run(ctx.Platform.DefaultInstallDir, false, false);
        var game = root["games/one"];
        ctx.Settings.GameFolder = game;
        var save = ctx.Platform.SaveFolder(game, "5a3c9e1f0b7d24680000000000000001");
        // One file each in the save folder, the game folder, the work folder and the tools folder,
        // so the test can see which survive.
        foreach (var f in new[] { System.IO.Path.Combine(save, "slot_00", "progress.sav"), System.IO.Path.Combine(game, "image.bin"),
                                  System.IO.Path.Combine(ctx.WorkFolder, "cache.bin"), System.IO.Path.Combine(ctx.ToolsFolder, "VERSION") })
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f)!);
            File.WriteAllText(f, "x");
        }

        // Describe lists what will be removed and what will be kept, without removing anything.
        var plan = new Uninstaller(ctx).Describe();
        Assert.Contains(plan.Removes, r => r.Contains(ctx.Platform.DefaultInstallDir));
        Assert.Contains(plan.Removes, r => r.Contains(ctx.WorkFolder));
        Assert.Contains(plan.Keeps, k => k.Contains(game));

        new Uninstaller(ctx).Run();
        Assert.False(Directory.Exists(ctx.Platform.DefaultInstallDir));
        Assert.False(Directory.Exists(ctx.WorkFolder));
        // A fresh context no longer has a game folder set, while the game and its save stay on
        // disk.
        Assert.Null(root.Context().Settings.GameFolder);
        Assert.True(File.Exists(System.IO.Path.Combine(game, "image.bin")));
        Assert.True(File.Exists(System.IO.Path.Combine(save, "slot_00", "progress.sav")));
    }
}
