namespace Sellanix.Logic;

using System.Diagnostics;

/// <summary>
/// What the installer and the launcher used to scatter through ifs on OperatingSystem.IsWindows(). One implementation
/// per OS, picked once at startup. Nothing here touches a widget — the window owns those.
///
/// Setting SELLANIX_TEST_ROOT in the environment relocates paths under that root, keeps the settings store in a file
/// there, and stops folders from being opened.
/// </summary>
public abstract class PlatformBase : IPlatform {
	private readonly IReadOnlyDictionary<string, string>? env;

	protected PlatformBase(IReadOnlyDictionary<string, string>? env) {
		this.env = env;
		var root = this.Env("SELLANIX_TEST_ROOT");
		// An empty variable means no test root; a relative one is made absolute once, at
		// construction.
		this.TestRoot = root is { Length: > 0 } ? Path.GetFullPath(root) : null;
	}

	public string? TestRoot { get; }

	/// <summary>
	/// A value in the injected map wins, even empty; names missing there fall back to the process
	/// environment.
	/// </summary>
	public string? Env(string name) => this.env is not null && this.env.TryGetValue(name, out var v) ? v : Environment.GetEnvironmentVariable(name);

	public abstract bool IsWindows { get; }
	public abstract ISettingsStore Settings { get; }
	public abstract string DefaultInstallDir { get; }
	public abstract string WorkFolder { get; }
	public abstract string DefaultGameFolder { get; }
	public abstract string LogFolder(string home);
	public abstract string NgxSdkFolder(string home);
	public abstract string SaveFolder(string game, string uid);
	public abstract string UserFolder(string game);
	public abstract (string Data, string Config) EmulatorDataRoots { get; }
	public abstract IReadOnlyList<string> SteamRoots();
	public abstract string ShortcutPath(ShortcutPlace place);
	public abstract void CreateShortcut(ShortcutPlace place, Shortcut shortcut);
	public abstract void RemoveShortcuts();
	protected abstract void OpenFolderNow(string folder);
	/// <summary>
	/// Never opens a folder under a test root, and an opener that fails to start is ignored.
	/// </summary>
	public void OpenFolder(string folder) {
		if (this.TestRoot is not null) return;
		try { this.OpenFolderNow(folder); } catch (Exception) { }
	}

	// ---- processes ----

	public abstract Process StartTree(ProcessStartInfo info);
	public abstract void KillTree(Process process);
	public abstract IReadOnlyList<RunningProcess> FindProcesses(params string[] names);

	// ---- disk ----

	public abstract long? FreeBytes(string folder);
	public abstract string Disk(string folder);
	public abstract bool IsDiskFull(Exception e);

	/// <summary>Move into place, replacing `to`.</summary>
	public abstract void ReplaceFile(string from, string to);

	/// <summary>Whether <paramref name="file"/> is known by more than one name.</summary>
	public abstract bool HasOtherName(string file);

	public event EventHandler<LauncherNotification>? NotificationRequested;
	public void Notify(string title, string text) => this.NotificationRequested?.Invoke(this, new(title, text));

	/// <summary>
	/// Chooses by the running OS, not by IsWindows.
	/// </summary>
	public static IPlatform Create(IReadOnlyDictionary<string, string>? env = null) => OperatingSystem.IsWindows() ? new WindowsPlatform(env) : new LinuxPlatform(env);
}
