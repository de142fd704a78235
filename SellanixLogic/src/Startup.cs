namespace Sellanix.Logic;

// What the process was asked, read from its command line.
//
//   --update <folder> [--tag <tag>]   update that folder (a merge, too)
//   --merge                           a merge
//   --relaunched                      just took over from an earlier copy
//   --uninstall                       unregister this copy
//   --quiet                           show no message
//   --install-to <folder>             put a copy there and leave
//   --no-desktop --no-startmenu       what to skip when installing
//   --launch <folder>                 open this window onto that folder
//   --fetched                         added to --launch
//   --play <folder>                   play the game in that folder
public sealed record StartArgs
{
    public bool Relaunched { get; init; }
    public bool Merge { get; init; }
    public string? UpdateFolder { get; init; }
    public string? Tag { get; init; }
    public bool Uninstall { get; init; }
    public bool Quiet { get; init; }
    public string? InstallTo { get; init; }
    public bool NoDesktop { get; init; }
    public bool NoStartMenu { get; init; }
    // Use this folder as the game folder.
    public string? LaunchFolder { get; init; }
    public bool Fetched { get; init; }
    public bool Play { get; init; }
    public string? PlayFolder { get; init; }
    public IReadOnlyList<string> Unknown { get; init; } = [];

    /// <summary>
    /// Repairs the words first, then reads flags left to right; a later flag overwrites an earlier
    /// one, and any word not known, stray values included, goes to Unknown.
    /// </summary>
    public static StartArgs Parse(IReadOnlyList<string> raw)
    {
        var args = Repair(raw);
        var a = new StartArgs();
        var unknown = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                // With no value, --update is skipped whole, so it does not set Merge either; with
                // one, the update counts as a merge.
                case "--update": { var v = Value(ref i, args); if (v is null) continue; a = a with { UpdateFolder = v, Merge = true }; break; }
                case "--tag": a = a with { Tag = Value(ref i, args) }; break;
                case "--merge": a = a with { Merge = true }; break;
                case "--relaunched": a = a with { Relaunched = true }; break;
                case "--uninstall": a = a with { Uninstall = true }; break;
                case "--quiet": a = a with { Quiet = true }; break;
                case "--install-to": a = a with { InstallTo = Value(ref i, args) }; break;
                case "--no-desktop": a = a with { NoDesktop = true }; break;
                case "--no-startmenu": a = a with { NoStartMenu = true }; break;
                case "--launch": a = a with { LaunchFolder = Value(ref i, args) }; break;
                case "--fetched": a = a with { Fetched = true }; break;
                // --play sets Play even when no folder follows, leaving PlayFolder null.
                case "--play": a = a with { Play = true, PlayFolder = Value(ref i, args) }; break;
                default: unknown.Add(args[i]); break;
            }
        }
        return a with { Unknown = unknown };
    }

    // A quoted folder that ends in a backslash arrives with its closing quote
    // escaped: the quote and the rest of the line glued onto one word. Cut the
    // word at the quote - a path with a drive letter gets its backslash back -
    // and the rest are arguments again.
    private static List<string> Repair(IReadOnlyList<string> raw)
    {
        var args = new List<string>();
        foreach (var word in raw)
        {
            var quote = word.IndexOf('"');
            if (quote < 0) { args.Add(word); continue; }
            var head = word.Substring(0, quote);
            // A head such as C:\Games keeps its backslash; a head like "C:" gets one back, so it
            // names the drive root.
            if (head.Length >= 2 && head[1] == ':' && !head.EndsWith('\\') && !head.EndsWith('/')) head += "\\";
            if (head.Length > 0) args.Add(head);
            // Words after the quote are split on spaces; empty pieces go, and stray quotes are
            // trimmed off each piece.
            foreach (var rest in word.Substring(quote + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                args.Add(rest.Trim('"'));
        }
        return args;
    }

    /// <summary>
    /// Builds the arguments handed to another copy: the tag only travels with an update folder, and
    /// --merge only without one, since --update already means a merge there; the launch and play
    /// folders travel as asked.
    /// </summary>
    public IReadOnlyList<string> PassOn(bool afterSelfUpdate)
    {
        var a = new List<string>();
        if (UpdateFolder is not null) { a.Add("--update"); a.Add(UpdateFolder); }
        if (Tag is not null && UpdateFolder is not null) { a.Add("--tag"); a.Add(Tag); }
        if (afterSelfUpdate) a.Add("--relaunched");
        if (Merge && UpdateFolder is null) a.Add("--merge");
        if (LaunchFolder is not null) { a.Add("--launch"); a.Add(LaunchFolder); }
        if (Fetched) a.Add("--fetched");
        if (Play) { a.Add("--play"); if (PlayFolder is not null) a.Add(PlayFolder); }
        return a;
    }

    // A value that is missing, or that is the next --flag, is no value.
    private static string? Value(ref int i, List<string> args)
    {
        // Takes the next word and moves i past it only when it exists and is not a flag; otherwise
        // i stays put.
        return i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : null;
    }
}

public sealed class StartupResult
{
    public required StartArgs Args { get; init; }
    public StartScreen Screen { get; init; }
    public int ExitCode { get; init; }
    public string? Message { get; init; }
    public InstanceLock? Lock { get; init; }
    public string? GameFolder { get; init; }
    public bool SignalUpWhenShown { get; init; }
}

public static class Startup
{
    public static StartupResult Run(SellanixContext ctx, IReadOnlyList<string> args)
    {
        var a = StartArgs.Parse(args);
        // On Windows the lock and handover live in the installed folder when there is one, else
        // beside this file; elsewhere in the home folder.
        var self = ctx.IsWindows ? ctx.InstalledDir ?? ctx.SelfDir : ctx.Home;

        if (a.Unknown.Count > 0)
            ctx.Log.Write("start: arguments not known, ignored: " + string.Join(" ", a.Unknown));

        RemoveOld(ctx);
        // After a takeover the earlier copy may still hold its old file, so the delete is tried
        // again once it has had five seconds to quit.
        if (a.Relaunched)
            _ = Task.Delay(5000).ContinueWith(_ => RemoveOld(ctx));

        if (a.Uninstall)
        {
            // Uninstalling needs the lock, so a running copy blocks it; that copy is called
            // forward instead.
            var taken = InstanceLock.TryTake(self, ctx.TestRoot);
            if (taken is null)
            {
                ctx.Log.Write("not uninstalled: Sellanix is open for " + self);
                InstanceLock.CallForward(self, ctx.TestRoot);
                return new() { Args = a, Screen = StartScreen.Exit, ExitCode = 1,
                    Message = a.Quiet ? null : "Sellanix is open. Close it, then uninstall again." };
            }
            return new() { Args = a, Screen = StartScreen.Uninstall, Lock = taken };
        }

        if (a.InstallTo is not null)
        {
            var path = new Installer(ctx).Run(Path.GetFullPath(a.InstallTo), !a.NoDesktop, !a.NoStartMenu);
            ctx.Log.Write("installed " + BuildInfo.Version + " to " + Path.GetDirectoryName(path) + " (silent)");
            if (ctx.Allowed(path)) Installer.Start(path, [])?.Dispose();
            return new() { Args = a, Screen = StartScreen.Exit, ExitCode = 0 };
        }

        // Take the lock. If another copy holds it, ask its window to the front
        // and end; if it does not answer, try again for a while, then give up.
        InstanceLock? held = null;
        // About 31 tries 100 ms apart, some three seconds, before giving up with exit code 1.
        for (var tried = 0; ; tried++)
        {
            held = InstanceLock.TryTake(self, ctx.TestRoot);
            if (held is not null) break;
            if (InstanceLock.CallForward(self, ctx.TestRoot))
            {
                ctx.Log.Write("Sellanix is already open for " + self + ": its window was asked to the front, and this start ends");
                return new() { Args = a, Screen = StartScreen.Exit, ExitCode = 0 };
            }
            if (tried >= 30)
            {
                ctx.Log.Write("Sellanix is already running for " + self + " and does not answer: this start ends");
                return new() { Args = a, Screen = StartScreen.Exit, ExitCode = 1,
                    Message = "Sellanix is already running, but its window could not be brought to the front.\n\n" +
                        "Close it (in Task Manager: SellanixSetup.exe) and start Sellanix again." };
            }
            Thread.Sleep(100);
        }

        // The update folder wins over the launch folder as the game folder.
        var result = new StartupResult { Args = a, Screen = StartScreen.Check, Lock = held,
            GameFolder = a.UpdateFolder ?? a.LaunchFolder, SignalUpWhenShown = a.Relaunched };

        // Not Windows: no installed copy to hand over to. A --launch folder becomes
        // the game folder and opens the launch screen, unless an update was asked for.
        if (!ctx.IsWindows)
        {
            if (a.LaunchFolder is not null && a.UpdateFolder is null) UseLaunchFolder(ctx, a.LaunchFolder);
            // Launch screen only with a launch folder and no update; otherwise the check screen.
            return a.LaunchFolder is null || a.UpdateFolder is not null ? result : Same(result, StartScreen.Launch);
        }

        // Running the installed copy, or in development: this one carries on.
        if (ctx.RunningInstalled || ctx.Env("SELLANIX_DEV") == "1") return result;

        // Not the installed copy: refresh the installed one with the saved shortcut choices and
        // hand over to it.
        var installed = ctx.InstalledDir;
        if (installed is not null)
        {
            try
            {
                var path = new Installer(ctx).Run(installed, ctx.Settings.Desktop, ctx.Settings.StartMenu);
                // The lock is freed before the installed copy starts, so that copy can take it.
                held.Release();
                // When the path is not allowed, the throw lands in the catch below, which takes
                // the lock back and carries on.
                if (!ctx.Allowed(path)) throw new InvalidOperationException(ctx.TestOnly);
                Installer.Start(path, a.PassOn(false))?.Dispose();
                return new() { Args = a, Screen = StartScreen.Exit, ExitCode = 0 };
            }
            catch (Exception e)
            {
                // The installed copy could not be replaced: take the lock back and carry on.
                ctx.Log.Write("the installed copy could not be replaced (" + e.Message + "): this one carries on");
                held.TakeAgain();
                return result;
            }
        }
        // Nothing installed yet: this copy shows the install screen.
        return Same(result, StartScreen.Install);
    }

    // A --launch folder becomes the saved game folder, if it holds a game and the
    // environment does not ask to keep the saved one.
    private static void UseLaunchFolder(SellanixContext ctx, string folder)
    {
        if (ctx.Env("SELLANIX_LAUNCH_SAVED_FOLDER") == "1") return;
        string path;
        // A folder that cannot be made a full path leaves the saved folder as it is.
        try { path = Path.GetFullPath(folder); }
        catch (Exception) { return; }
        if (new Game(ctx).FindExe(path) is null)
        {
            ctx.Log.Write("start: --launch " + path + " holds no game: the saved game folder stays");
            return;
        }
        var saved = ctx.Settings.GameFolder;
        // No write or log line when the folder is already the saved one.
        if (saved is not null && SellanixContext.SamePath(saved, path)) return;
        ctx.Settings.GameFolder = path;
        ctx.Log.Write("start: --launch " + path + ": the game folder now (it was " + (saved ?? "none") + ")");
    }

    /// <summary>
    /// Copies the result with only the screen changed.
    /// </summary>
    private static StartupResult Same(StartupResult r, StartScreen screen) =>
        new() { Args = r.Args, Screen = screen, Lock = r.Lock, GameFolder = r.GameFolder, SignalUpWhenShown = r.SignalUpWhenShown };

    public static void RemoveOld(SellanixContext ctx)
    {
        var dir = ctx.IsWindows ? ctx.InstalledDir ?? ctx.SelfDir : ctx.Home;
        var old = Path.Combine(dir, "SellanixSetup.old.exe");
        // Any failure to delete is ignored; a later start tries again.
        try { if (File.Exists(old) && ctx.Allowed(old)) File.Delete(old); }
        catch (Exception) { }
    }

    /// <summary>
    /// Uses the same folder choice as the lock in Run, so the copy that waits is told.
    /// </summary>
    public static void SignalUp(SellanixContext ctx)
    {
        var home = ctx.IsWindows ? ctx.InstalledDir ?? ctx.SelfDir : ctx.Home;
        Handover.Up(home, ctx.TestRoot);
    }
}
