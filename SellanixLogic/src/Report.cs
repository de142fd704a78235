using System.Text.RegularExpressions;

namespace Sellanix.Logic;

/// <summary>
/// What gets copied when a build fails: the versions, the folders and the
/// room on their disks, the machine, which switches are set (names only,
/// because a value belongs with its player), and the last lines of the
/// build and of setup.log, with the profile folder left out.
/// </summary>
public static class Report
{
    public const int Lines = 200;

    public static string Tail(string text, int lines)
    {
        // Carriage returns are removed and trailing blank lines dropped, so the count covers real
        // lines.
        var all = text.Replace("\r", "").TrimEnd('\n', ' ').Split('\n');
        // Keeps the last lines; with fewer lines than asked for, all of them are kept.
        return string.Join(Environment.NewLine, all.Skip(Math.Max(0, all.Length - lines)));
    }

    /// <summary>
    /// Each folder, with either kind of slash between its parts and only
    /// where it ends on a whole name, replaced by %USERPROFILE%. Longer
    /// folders go first; a folder of fewer than two parts is skipped.
    /// </summary>
    public static string NoName(string text, params string?[] folders)
    {
        foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f)).OrderByDescending(f => f!.Length))
        {
            var parts = folder!.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            // A one-part folder such as "/home" would blank out too much of the text, so it is
            // skipped.
            if (parts.Length < 2) continue;
            // A leading slash is kept in the pattern only when the folder has one, so a rooted
            // path matches as a rooted path.
            var pattern = (folder.StartsWith("\\") || folder.StartsWith("/") ? @"[\\/]+" : "")
                + string.Join(@"[\\/]+", parts.Select(Regex.Escape)) + @"(?![\p{L}\p{N}])";
            text = Regex.Replace(text, pattern, "%USERPROFILE%",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        return text;
    }

    public static string Compose(IEnumerable<string> known, string build, string log, params string?[] folders)
    {
        var text = new System.Text.StringBuilder();
        foreach (var line in known) text.AppendLine(line);
        text.AppendLine()
            .AppendLine("---- the build's last lines ----")
            .AppendLine(Tail(build, Lines));
        text.AppendLine()
            .AppendLine("---- setup.log's last lines ----")
            .AppendLine(Tail(log, Lines));
        // The folders are taken out after the tails are added, so the build's and the log's lines
        // are covered too.
        return NoName(text.ToString(), folders);
    }

    /// <summary>Threads and memory, the memory rounded to whole gigabytes.</summary>
    public static string Pc()
    {
        long ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return "PC: " + Environment.ProcessorCount + " threads"
            + (ram > 0 ? ", " + ((ram + (512L << 20)) >> 30) + " GB of RAM" : "");
    }

    /// <summary>
    /// Which of the build's own switches are set in the environment, by
    /// name only: a value belongs with its player.
    /// </summary>
    public static string Switches(IEnumerable<string> names)
    {
        var switches = names
            .Where(n => new[] { "RX_", "HOS_", "HOOKSHOT_", "SELLANIX_" }.Any(p => n.Length > p.Length && n.StartsWith(p, StringComparison.Ordinal)))
            .Distinct()
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
        return "Switches set: " + (switches.Count == 0 ? "none" : string.Join(", ", switches) + " (their values are left out)");
    }

    /// <summary>
    /// A report for a build that stopped: what is known of the launcher and
    /// the machine, and what the build stopped at. <paramref name="result"/>
    /// is null when the launcher stopped before the build could report.
    /// </summary>
    public static string ForBuild(SellanixContext ctx, BuildResult? result, string buildLines, string? toolsVersion, string? failure = null)
    {
        // The room on a folder's disk, when it can be told.
        string Room(string? folder)
            => ctx.FreeBytes(folder!) is { } free
                ? " (" + ctx.Platform.Disk(folder!) + " has " + (free >> 30) + " GB free)"
                : "";

        // Names the stage the build stopped at when it is known, and "its start" otherwise.
        var where = result?.StoppedAt is { } last && BuildStages.Find(last) is { } here ? "\"" + here.Text + "\"" : "its start";
        var lines = new[]
        {
            "Sellanix " + BuildInfo.Version + ", tools " + (toolsVersion ?? "none") + ", " + Environment.OSVersion.VersionString,
            result != null || failure == null
                ? "The build stopped at " + where + " after " + BuildClock.Span(result?.Elapsed ?? TimeSpan.Zero) + ": " + (result?.Failure ?? failure ?? "no reason given")
                : "It stopped before the build itself: " + failure,
            result?.CommandLine ?? "",
            "Game folder: " + result?.OutFolder + (result?.OutFolder is { } o ? Room(o) : ""),
            "Launcher: " + ctx.Home + Room(ctx.Home),
            Pc(),
            Switches(Environment.GetEnvironmentVariables().Keys.Cast<object>().Select(k => k.ToString() ?? "")),
        };
        // The profile folder is left out, under its long name and, on
        // Windows, its short one.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string? shortHome = null;
        // The short 8.3 form can turn up in logs as well, so it is taken out too.
        if (OperatingSystem.IsWindows()) shortHome = WindowsPlatform.ShortName(home);
        return Compose(lines, buildLines, ctx.Log.ReadAll(), home, shortHome);
    }
}
