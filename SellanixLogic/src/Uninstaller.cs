using System.Diagnostics;

namespace Sellanix.Logic;

/// What an uninstall removes and what it keeps, for the page shown before it runs.
public sealed record UninstallPlan(IReadOnlyList<string> Removes,
                                   IReadOnlyList<string> Keeps);

/// <summary>
/// Takes Sellanix out of the computer. It removes the shortcuts, the build's
/// work folder, the uninstall entry and the launcher's settings. It keeps the
/// player's game folders and saves.
///
/// On Windows the Setup program's own files are deleted by a windowless
/// command line that waits for the Setup program to exit first, because its
/// own file is in use while it runs. Its folders go too when the folder is
/// Sellanix's alone, and the folder itself goes only when it is left empty.
/// Elsewhere the default install folder is deleted whole.
/// </summary>
public sealed class Uninstaller
{
    readonly SellanixContext ctx;

    public Uninstaller(SellanixContext ctx) { this.ctx = ctx; }

    /// The files the Setup program writes in its folder. They are named
    /// rather than "everything", so nothing else in that folder is touched.
    public static readonly string[] OwnFiles =
        { "SellanixSetup*.exe", "SellanixSetup*.exe.*", "setup.log", "setup.log.*" };

    /// The folders the Setup program makes for its own use. They are only
    /// removed when the folder is Sellanix's alone.
    public static readonly string[] OwnFolders =
        { "tools", "downloads", "ngx-sdk", "randomizer" };

    /// <summary>
    /// Lists what an uninstall would remove and keep, without touching anything, so the page can
    /// show it before Run.
    /// </summary>
    public UninstallPlan Describe()
    {
        var ins = ctx.InstalledDir;
        // Removes, in order: the install, the shortcuts, the work folder
        // and the launcher's settings.
        var removes = new List<string> {
            ins != null ? $"Sellanix and its tools ({ins})"
                        : "Sellanix's settings and Apps-list entry",
            "the shortcuts",
            $"the build's work folder and compile cache ({ctx.WorkFolder}, made again by a build)",
            "the launcher's settings",
        };
        // Off Windows the first entry is replaced, since Run there deletes the default install
        // folder instead of the Setup files.
        if (!ctx.IsWindows) removes[0] = $"the launcher's updates and NVIDIA's SDK ({ctx.Platform.DefaultInstallDir})";
        // Keeps, in order: the game folders and the saves. On Windows it
        // also keeps what is beside the Setup file when nothing is
        // installed, or what is not Sellanix's in a shared folder.
        var keeps = new List<string> {
            $"your game folders{(ctx.Settings.GameFolder is null ? "" : $" ({ctx.Settings.GameFolder})")}",
            "your saves",
        };
        if (ctx.IsWindows && ins == null)
            keeps.Add($"this Setup file and everything beside it ({ctx.SelfDir}): delete the file yourself");
        else if (ctx.IsWindows && ins != null && !Dedicated(ins, ctx.Platform.DefaultInstallDir, KnownFolders()))
            keeps.Add($"everything in {ins} that is not Sellanix's own files");
        return new UninstallPlan(removes, keeps);
    }

    public void Run()
    {
        // Off Windows the home folder is only logged; what is deleted is the default install
        // folder below.
        var install = ctx.IsWindows ? ctx.InstalledDir : ctx.Home;
        ctx.Log.Write("uninstall: " + (install ?? $"(not installed: nothing removed from {ctx.SelfDir})"));
        ctx.Platform.RemoveShortcuts();
        // The build's work folder: made again by a build.
        var work = ctx.WorkFolder;
        // A failure here is swallowed so the uninstall entry and settings are still removed.
        try { if (Directory.Exists(work) && ctx.Allowed(work)) Directory.Delete(work, true); }
        catch (Exception) {}
        // The uninstall entry.
        ctx.Platform.Settings.RemoveUninstall();
        // The launcher's settings.
        ctx.Platform.Settings.RemoveAll();
        // Windows: the Setup program's own files are in use while it runs,
        // so a windowless command line, started from the temporary folder,
        // waits for this process to exit and then deletes them, its folders
        // when the folder is Sellanix's alone, and the folder when empty.
        if (ctx.IsWindows)
        {
            // Only a folder holding SellanixSetup.exe is treated as an install, so a wrong or
            // stale InstalledDir removes nothing.
            if (install != null && File.Exists(Path.Combine(install, "SellanixSetup.exe")) && ctx.Allowed(install))
            {
                bool dedicated = Dedicated(install, ctx.Platform.DefaultInstallDir,
                    ctx.TestRoot == null ? KnownFolders() : Array.Empty<string>());
                ctx.Log.Write($"uninstall: {(dedicated ? "its files and folders" : "its files alone (the folder is not Sellanix's alone)")}");
                var psi = new ProcessStartInfo("cmd.exe", RemoveCommand(install, dedicated))
                { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
                // The process is not waited on: it must outlive this one, and returning at once
                // lets this process exit and free its file.
                Process.Start(psi)?.Dispose();
                return;
            }
        }
        // Elsewhere: the default install folder is deleted whole.
        else
        {
            var dir = ctx.Platform.DefaultInstallDir;
            try { if (Directory.Exists(dir) && ctx.Allowed(dir)) Directory.Delete(dir, true); }
            catch (Exception) { }
        }
    }

    /// Whether the folder is Sellanix's alone: the default install folder
    /// is; a drive root, a known folder or a folder inside one is not;
    /// otherwise only a folder named SellanixOnline is.
    public static bool Dedicated(string dir, string defaultDir,
                                 IEnumerable<string> known)
    {
        try
        {
            // Trailing separators are trimmed so "C:\Games\" and "C:\Games" compare as the same
            // path.
            string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
            if (SellanixContext.SamePath(full, defaultDir)) return true;   // the default install folder
            string root = Path.GetPathRoot(full);
            // A bare drive such as "C:" is never Sellanix's alone, whatever its name.
            if (root is not null && SellanixContext.SamePath(full, root)) return false;   // a drive
            foreach (var k in known)
            {
                if (string.IsNullOrEmpty(k)) continue;
                if (SellanixContext.SamePath(full, k)) return false;                // the folder itself
                if (SellanixContext.Inside(full, k)) return false;                    // a folder in it
            }
            // Any error, such as a malformed path, counts as not Sellanix's alone, which keeps the
            // folder's other files.
            return string.Equals(Path.GetFileName(full), "SellanixOnline", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    public static IEnumerable<string> KnownFolders()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var sf in new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory,
                                   Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyMusic,
                                   Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyVideos,
                                   Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
                                   Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                                   Environment.SpecialFolder.Windows })
            yield return Environment.GetFolderPath(sf);
        // With no profile folder, Path.Combine would give relative paths such as "Downloads", so
        // these two are skipped.
        if (!string.IsNullOrEmpty(profile))
        {
            yield return Path.Combine(profile, "Downloads");
            yield return Path.Combine(profile, "OneDrive");
        }
    }

    /// The command line that waits two seconds for this process to exit,
    /// deletes Sellanix's own files, its own folders when the folder is
    /// Sellanix's alone, and then the folder itself if it is left empty.
    public static string RemoveCommand(string dir, bool dedicated)
    {
        string d = Path.GetFullPath(dir).TrimEnd('\\', '/');
        // The two-second wait gives this process time to exit and free its own file before the
        // deletes.
        string c = "/c timeout /t 2 /nobreak >nul";
        // Each step is joined with "&", not "&&", so one failed delete does not stop the rest.
        foreach (var f in OwnFiles) c += $" & del /f /q \"{Path.Combine(d, f)}\" 2>nul";
        if (dedicated)
            foreach (var f in OwnFolders) c += $" & rmdir /s /q \"{Path.Combine(d, f)}\" 2>nul";
        // Plain rmdir without /s fails on a folder that still holds anything, so the folder goes
        // only when empty.
        return c + $" & rmdir \"{d}\" 2>nul";   // empty only: the player's own files stay.
    }
}
