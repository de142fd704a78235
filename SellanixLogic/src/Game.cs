using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Sellanix.Logic;

/// <summary>
/// Everything about the game folder itself.
/// </summary>
public sealed class Game(SellanixContext ctx)
{
    /// <summary>
    /// Removed from the game's environment before a Linux start, matched by prefix with an ordinal
    /// comparison, so HOOKSHOT_ here also drops any inherited HOOKSHOT_NO_UPDATE_CHECK before it is
    /// set again.
    /// </summary>
    private static readonly string[] DropPrefixes = ["HOOKSHOT_", "PYTHON", "APPDIR", "APPIMAGE", "ARGV0", "OWD", "DOTNET_", "WEBKIT_", "COREHOST_"];
    /// <summary>
    /// Removed only on an exact, case-sensitive name match.
    /// </summary>
    private static readonly string[] DropNames = ["LD_LIBRARY_PATH", "GDK_BACKEND"];

    public static readonly string[] WindowsExes = ["Sellanix.exe", "hookshot.exe"];
    public static readonly string[] LinuxNames = ["sellanix", "hookshot"];

    public const string LinuxAppId = "io.github.LorriLor.Hookshot";

    /// <summary>
    /// Windows process names drop the .exe that WindowsExes carries, while Linux matches by the
    /// bare file names.
    /// </summary>
    public string[] ProcessNames => ctx.IsWindows ? ["Sellanix", "hookshot"] : LinuxNames;

    /// <summary>The emulator in a folder, or nothing if there is none.</summary>
    public string? FindExe(string? folder)
    {
        // Null and empty both mean no folder, so neither ever yields a path.
        if (string.IsNullOrEmpty(folder)) return null;
        if (ctx.IsWindows)
        {
            // The order decides which exe wins when a folder holds both.
            foreach (var n in WindowsExes)
            {
                var p = Path.Combine(folder, n);
                if (File.Exists(p)) return p;
            }
            return null;
        }
        // Linux ships a pile of shared libraries next to the exe as executable files; a bare
        // first-file-that-is-executable guess found one of those.
        if (!File.Exists(Path.Combine(folder, "image.bin"))) return null;
        // bin/ is searched for both names before the root, so a bin copy always beats one in the
        // root.
        foreach (var n in LinuxNames)
        {
            if (File.Exists(Path.Combine(folder, "bin", n))) return Path.Combine(folder, "bin", n);
        }
        foreach (var n in LinuxNames)
        {
            // Some ports keep the exe in the folder root.
            if (File.Exists(Path.Combine(folder, n))) return Path.Combine(folder, n);
        }
        return null;
    }

    public static string? ReadValue(string file, string name)
    {
        try
        {
            foreach (var line in File.ReadAllLines(file))
            {
                // Only the first line that starts with "name=" counts; the key is matched
                // case-sensitively at the line start and the value is trimmed. An unreadable or
                // missing file gives null, the same as an absent key.
                if (line.StartsWith(name + "=", StringComparison.Ordinal)) return line[(name.Length + 1)..].Trim();
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// The sellanix file wins; the hookshot file is read only when the first gives no value for
    /// that key.
    /// </summary>
    private static string? VersionValue(string folder, string name) =>
        ReadValue(Path.Combine(folder, "sellanix_version.txt"), name)
        ?? ReadValue(Path.Combine(folder, "hookshot_version.txt"), name);

    public static string? BuiltVersion(string folder) => VersionValue(folder, "version");

    /// <summary>A folder's own language pick, if it has one left.</summary>
    public static string? FolderLanguage(string folder)
    {
        try
        {
            // The first line that is not blank, not a # comment and names a known language wins;
            // lines naming an unknown language are skipped rather than ending the search.
            foreach (var line in File.ReadLines(Path.Combine(folder, "language.txt")))
            {
                var s = line.Trim();
                if (s.Length > 0 && !s.StartsWith('#') && Languages.Find(s) is not null) return s;
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>Whether a folder still holds a full pass's leftovers. A half-built working folder isn't one.</summary>
    public static bool KeptFiles(string folder) =>
        (Directory.Exists(Path.Combine(folder, ".sellanix_exefs")) || Directory.Exists(Path.Combine(folder, ".hookshot_exefs")))
        && Directory.Exists(Path.Combine(folder, "romfs"));

    /// <summary>Whether the folder still has its own DLSS copy (Nvidia graphics only).</summary>
    public bool HasDlss(string folder)
    {
        if (ctx.IsWindows) return File.Exists(Path.Combine(folder, "ngx", "nvngx_dlss.dll"));
        // Linux: a DLSS folder can hold several copies (hookshot and sellanix builds).
        try
        {
            return Directory.EnumerateFiles(Path.Combine(folder, "ngx"), "libnvidia-ngx-dlss.so*").Any()
                // There is no bundled runtime any more, so the SDK folder is the only source: without its license one would vanish on the next pass, and the indicator must not overstate what a folder can actually be topped up with.
                && File.Exists(Path.Combine(ctx.NgxSdkFolder, "LICENSE.txt"));
        }
        catch (Exception) { return false; }
    }

    public GameInfo Describe(string folder) => new(
        folder,
        FindExe(folder),
        BuiltVersion(folder),
        VersionValue(folder, "builder"),
        FolderLanguage(folder),
        KeptFiles(folder),
        HasDlss(folder),
        Directory.Exists(folder));

    /// <summary>The folder set for the visit back, if it still holds an emulator.</summary>
    public string? Current
    {
        get
        {
            var g = ctx.Settings.GameFolder;
            return g is not null && FindExe(g) is not null ? g : null;
        }
    }

    public bool IsRunning(string folder)
    {
        foreach (var p in ctx.Platform.FindProcesses(ProcessNames))
        {
            // Outside a test run an unlocatable process counts as running here, erring toward
            // "running"; a test run ignores it.
            if (p.Exe is null)
            {
                // Without its path it could be the game from anywhere.
                if (ctx.TestRoot is null) return true;
                continue;
            }
            // A test run counts only its own games.
            if (SellanixContext.Inside(folder, p.Exe) && (ctx.TestRoot == null || SellanixContext.Inside(ctx.TestRoot, p.Exe))) return true;
        }
        return false;
    }

    /// <summary>True if any emulator process is running on this computer, whatever folder it was started from; a test run counts only its own.</summary>
    public bool AnyRunning() => ctx.Platform.FindProcesses(ProcessNames).Any(p => ctx.TestRoot is null || (p.Exe is not null && SellanixContext.Inside(ctx.TestRoot, p.Exe)));

    /// <summary>Start the game out of this folder. A test run starts only what is in its own folder.</summary>
    public Process? Play(string folder)
    {
        var exe = FindExe(folder);
        if (exe is null) return null;
        // Checked before anything starts, so a refused exe only logs and returns null.
        if (!ctx.AllowedForGame(exe))
        {
            ctx.Log.Write("not started (a test run starts only what is in its own folder): " + exe);
            return null;
        }
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = folder };
        if (!ctx.IsWindows)
        {
            // ToList copies the keys first, because removing entries while enumerating the live
            // collection would throw.
            foreach (var key in psi.Environment.Keys.ToList())
            {
                if (DropPrefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal)) || DropNames.Contains(key)) psi.Environment.Remove(key);
            }
            // Output is redirected so it can be drained below; an unread pipe that fills up would
            // block the game.
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;
            psi.Environment["HOS_LOG_FILE"] = "1";
        }
        // Set on both platforms and after the prefix drop, so it always reaches the game.
        psi.Environment["HOOKSHOT_NO_UPDATE_CHECK"] = "1";
        var proc = ctx.IsWindows ? Process.Start(psi) : ctx.Platform.StartTree(psi);
        if (proc is not null && !ctx.IsWindows)
        {
            // The old configuration popup could prompt on the closed input; the window needs no input, and no pipe left unread.
            proc.OutputDataReceived += (_, _) => { };
            proc.ErrorDataReceived += (_, _) => { };
            // The handlers throw lines away; reading still has to start so the pipes keep
            // emptying.
            proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
            // Closing stdin makes any prompt read end-of-input instead of waiting; a failure here
            // does not stop the start.
            try { proc.StandardInput.Close(); } catch (Exception) { }
        }
        ctx.Log.Write("started the game: " + exe);
        return proc;
    }

    /// <summary>Add the menu entry and icon for a folder. No-op on Windows.</summary>
    public void AddToMenu(string folder, string? iconSource)
    {
        if (ctx.IsWindows) return;
        // A line break in the folder name would forge other fields of the entry.
        if (folder.IndexOfAny(['\r', '\n', '\0']) >= 0) throw new ArgumentException("the game folder's name has a line break");
        var icon = Path.Combine(folder, "hookshot.png");
        // Overwrites any icon already in the folder; a missing source keeps whatever icon is
        // there.
        if (iconSource is not null && File.Exists(iconSource)) File.Copy(iconSource, icon, true);
        var dir = Path.Combine(((LinuxPlatform)ctx.Platform).DataHome, "applications");
        // Directory creation follows the Require check on the same path.
        ctx.Require(dir);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "sellanix-online.desktop"),
            LinuxPlatform.DesktopEntry("Sellanix Online", "The Legend of Zelda: Ocarina of Time, built from your copy",
                FindExe(folder) ?? Path.Combine(folder, "sellanix"), "", folder, icon, wmClass: LinuxAppId));
    }
}
