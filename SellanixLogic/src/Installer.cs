/*
 * Installs the launcher and returns the path later launches should use. On Windows, Run copies the
 * running executable into the chosen folder and records an uninstall entry. Elsewhere nothing is
 * copied, and the AppImage or the running file itself is used. Run then saves the shortcut choices
 * and makes the shortcuts. Start launches a returned path, with the launcher's own folder as its
 * working directory. SpaceLine builds the disk message for the folder choice.
 */
using System.Diagnostics;
using System.IO;

namespace Sellanix.Logic;

/// <summary>Puts the launcher in its folder, registers it for uninstalling on Windows and makes its shortcuts.</summary>
public sealed class Installer
{
    private readonly SellanixContext ctx;
    public Installer(SellanixContext ctx) => this.ctx = ctx;

    public string DefaultDir => ctx.Platform.DefaultInstallDir;

    /// <summary>What the install takes and what the disk has, and true when the disk has 3 GB or less.</summary>
    public (string, bool) SpaceLine(string dir)
    {
        const string takes = "Sellanix and its tools take about 2 GB.";
        try
        {
            var disk = ctx.Platform.Disk(dir);
            // With no free-space figure, or on any exception, only the size line is returned and
            // the disk is not flagged.
            if (ctx.FreeBytes(dir) is not { } free) return (takes, false);
            // Whole gigabytes are floored, so 3.9 GB free shows as "3 GB" but is above the 3 ×
            // 2^30 byte threshold and is not flagged.
            return (takes + " " + disk + " has " + (free >> 30) + " GB free.", free <= 3L << 30);
        }
        catch (Exception) { return (takes, false); }
    }

    /// <summary>Installs into <paramref name="dir"/> and returns the launcher to start from now on.</summary>
    public string Run(string dir, bool desktop, bool startMenu)
    {
        // The folder is made absolute first, so InstallLocation and the uninstall commands hold
        // full paths whatever the working directory.
        dir = Path.GetFullPath(dir);
        ctx.Require(dir);
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "SellanixSetup.exe");
        if (ctx.IsWindows)
        {
            // The copy is skipped when the launcher already runs from the target.
            if (!SellanixContext.SamePath(exe, ctx.SelfPath))
                new Partial(ctx.Platform).CopyFile(ctx.SelfPath, exe);
            var store = ctx.Platform.Settings;
            // NoWrites skips only the uninstall entry; the copy above has already happened.
            if (!ctx.NoWrites)
            {
                store.SetUninstall("DisplayName", Identity.ProductName);
                store.SetUninstall("DisplayIcon", exe + ",0");
                store.SetUninstall("DisplayVersion", BuildInfo.Version);
                store.SetUninstall("Publisher", Identity.Publisher);
                store.SetUninstall("InstallLocation", dir);
                // The path is quoted so that a folder with spaces stays one argument.
                store.SetUninstall("UninstallString", "\"" + exe + "\" --uninstall");
                store.SetUninstall("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
                store.SetUninstall("URLInfoAbout", Identity.UpdateBase);
                store.SetUninstallNumber("NoModify", 1);
                store.SetUninstallNumber("NoRepair", 1);
            }
        }
        else
        {
            // APPIMAGE, when set, names the AppImage file, which is what shortcuts should start.
            exe = ctx.Env("APPIMAGE") ?? ctx.SelfPath;
        }
        // The choices are saved before the shortcuts, so a failed shortcut still leaves them
        // recorded.
        ctx.Settings.Desktop = desktop;
        ctx.Settings.StartMenu = startMenu;
        try
        {
            var shortcut = new Shortcut(exe, "", ctx.IsWindows ? dir : Path.GetDirectoryName(exe), exe, "Play Sellanix Online", Identity.ProductName);
            if (startMenu) ctx.Platform.CreateShortcut(ShortcutPlace.StartMenu, shortcut);
            if (desktop) ctx.Platform.CreateShortcut(ShortcutPlace.Desktop, shortcut);
        }
        catch (Exception e)
        {
            ctx.Log.Write("shortcuts: " + e.Message);
        }
        ctx.Log.Write("installed " + BuildInfo.Version + " to " + dir);
        return exe;
    }

    public static Process? Start(string exe, IEnumerable<string> args)
    {
        // Each argument goes through ArgumentList separately, so the caller does not quote or
        // escape arguments.
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info);
    }
}
