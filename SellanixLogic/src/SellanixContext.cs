namespace Sellanix.Logic;

/// <summary>The shared state every operation runs against, made once at startup.</summary>
public sealed class SellanixContext
{
    public IPlatform Platform { get; }
    public Settings Settings { get; }
    public Log Log { get; }
    public bool NoWrites { get; set; }
    public string SelfPath { get; }
    public string SelfDir => Path.GetDirectoryName(SelfPath)!;

    /// <summary>Free space for a path, injectable so a test can pretend there is none.</summary>
    public Func<string, long?> FreeBytes { get; set; }

    /// <summary>The public signing key, the Base64 of an X.509 SubjectPublicKeyInfo, used
    /// to verify a release before one is trusted.</summary>
    public string UpdateKey { get; internal set; } =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFFqeSpp6B0RGhlIj1ylZ/tFpPwQ72MCgP0451Er5KSFcox5wVsYp9Zm5Wl9E7AHy6gX78RRw/FdFulq2quBkAw==";

    /// <param name="selfPath">the path this process runs from</param>
    public SellanixContext(IPlatform platform, string? selfPath = null)
    {
        Platform = platform;
        // Resolved to a full path once, so SelfDir and SamePath always work from an absolute path.
        SelfPath = Path.GetFullPath(selfPath
          ?? Environment.ProcessPath
          ?? Path.Combine(AppContext.BaseDirectory, "SellanixSetup.exe"));
        // Settings read NoWrites through a delegate, so setting NoWrites later still takes effect.
        Settings = new Settings(platform.Settings, () => NoWrites);
        FreeBytes = platform.FreeBytes;
        // Log is made last because it is given this context, whose other members are set by then.
        Log = new Log(this);
    }

    /// <summary>A context on the platform made from the given variables.</summary>
    public static SellanixContext Create(IReadOnlyDictionary<string, string?>? env = null,
        string? selfPath = null) =>
        new(PlatformBase.Create(env), selfPath);

    public string? TestRoot => Platform.TestRoot;
    public string? Env(string name) => Platform.Env(name);
    public bool IsWindows => Platform.IsWindows;

    /// <summary>How a path is matched, case-blind on Windows.</summary>
    private static StringComparison PathCase =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Where Sellanix is installed: the folder the uninstall entry names, but only
    /// when the setup program is really there.</summary>
    /// <remarks>Null when it is not installed at all.</remarks>
    public string? InstalledDir
    {
        get
        {
            var where = Platform.Settings.GetUninstall("InstallLocation");
            // An uninstall entry left behind after the files were removed does not count as
            // installed.
            return where is not null && File.Exists(Path.Combine(where, "SellanixSetup.exe"))
                ? where : null;
        }
    }

    /// <summary>Where Sellanix lives: its own install folder, else on Windows this folder,
    /// else the platform's default install folder.</summary>
    public string Home =>
        InstalledDir
        ?? (Platform.IsWindows ? SelfDir : Platform.DefaultInstallDir);

    /// <summary>Whether this process runs from the installed Sellanix.</summary>
    public bool RunningInstalled => InstalledDir is { } installed && SamePath(installed, SelfDir);

    /// <summary>The same folder, spelled differently: trailing <c>\</c> or <c>/</c>, and
    /// case on Windows.</summary>
    public static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                PathCase);
        }
        catch (Exception)
        {
            // A path that cannot be resolved is treated as a different folder, not thrown.
            return false;
        }
    }

    /// <summary>That one folder, or inside it, spelt its own way, the same as <see cref="SamePath"/>.</summary>
    public static bool Inside(string folder, string path)
    {
        try
        {
            var home = Path.GetFullPath(folder).TrimEnd('\\', '/');
            var target = Path.GetFullPath(path).TrimEnd('\\', '/');
            // A path equal to the folder counts as inside, and the added separator stops "C:\Game"
            // from matching "C:\Games\x".
            return string.Equals(target, home, PathCase) ||
                target.StartsWith(home + Path.DirectorySeparatorChar, PathCase) ||
                (OperatingSystem.IsWindows() && target.StartsWith(home + "/", PathCase));
        }
        catch (Exception)
        {
            // A path that cannot be resolved counts as outside, so Allowed refuses it in a test
            // run.
            return false;
        }
    }

    /// <summary>Whether this operation may write to a path: always in a real run, and while
    /// a test only inside that test's own root.</summary>
    public bool Allowed(string path) => TestRoot is null || Inside(TestRoot, path);

    /// <summary>Whether this operation may write to a path, the test's games folder included.</summary>
    public bool AllowedForGame(string path) =>
        Allowed(path) || Env("SELLANIX_TEST_GAME") is { Length: > 0 } root && Inside(Path.GetFullPath(root), path);

    public string TestOnly =>
        "This is a test run of Sellanix: it only writes inside its own folder, " + TestRoot + ".";

    /// <summary>Throws when a test would write outside its own folder.</summary>
    /// <exception cref="InvalidOperationException"></exception>
    public void Require(string path)
    {
        // Thrown before any write, so a test run never changes anything outside its root.
        if (!Allowed(path)) throw new InvalidOperationException(TestOnly);
    }

    // The folders Sellanix has inside its own folder.
    public string ToolsFolder => Path.Combine(Home, "tools");
    public string DownloadsFolder => Path.Combine(Home, "downloads");
    public string SaveBackupsFolder => Path.Combine(Home, "save-backups");
    public string NgxSdkFolder => Platform.NgxSdkFolder(Home);

    /// <summary>The platform's work folder.</summary>
    public string WorkFolder => Platform.WorkFolder;

    /// <summary>The one place the game folder's default is spelled, every step uses this.</summary>
    public string DefaultGameFolder => Platform.DefaultGameFolder;

    /// <summary>The program to build and reinstall with.</summary>
    public string BuilderExe
    {
        get
        {
            // Off Windows the installed folder is never consulted for the builder.
            if (!Platform.IsWindows)
                // A builder named by the environment, else an AppImage, else itself.
                return Env("HOOKSHOT_BUILDER_EXE") ?? Env("APPIMAGE") ?? SelfPath;
            var installed = InstalledDir;
            // On Windows the installed setup program wins over this process, so an uninstalled
            // copy builds with itself.
            return installed is null ? SelfPath : Path.Combine(installed, "SellanixSetup.exe");
        }
    }

    /// <summary>The problem the platform found with a path, else null.</summary>
    /// <param name="what">what is about to be written there</param>
    /// <param name="need">bytes it will take there</param>
    public string? SpaceProblem(string what, long need, string folder) =>
        Space.Problem(what, need, FreeBytes(folder), Platform.Disk(folder));
}
