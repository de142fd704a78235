namespace Sellanix.Logic;

using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>Linux.</summary>
public sealed class LinuxPlatform : PlatformBase {
	// SIGTERM for the tree, SIGKILL if it doesn't let go.
	private const int SIGTERM = 15;
	private const int SIGKILL = 9;

	[DllImport("libc", SetLastError = true)]
	private static extern int kill(int pid, int sig);

	// statvfs(3). The struct is the x86-64 one.
	[StructLayout(LayoutKind.Sequential)]
	private struct StatVfs {
		public ulong bsize, frsize, blocks, bfree, bavail, files, ffree, favail, fsid, flag, namemax;
		public int s0, s1, s2, s3, s4, s5;
	}

	[DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
	private static extern int statvfs(string path, out StatVfs buf);

	// lstat(2), into a raw struct stat buffer.
	[DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
	private static extern int lstat(string path, byte[] buf);

	/// <summary>
	/// Settings come from a file under the test root when SELLANIX_TEST_ROOT is set, otherwise from
	/// an ini under the XDG config home; the choice is fixed for the life of the object.
	/// </summary>
	public LinuxPlatform(IReadOnlyDictionary<string, string>? env = null) : base(env) {
		this.Settings = this.TestRoot is not null
			? new TestRootSettingsStore(this.TestRoot)
			: new IniSettingsStore(Path.Combine(this.ConfigHome, "sellanix-online", "builder.ini"));
	}

	public override bool IsWindows => false;

	public override ISettingsStore Settings { get; }

	/// <summary>
	/// Test root first, then HOME, then the runtime's user profile, so every derived path stays
	/// inside the test root when one is set.
	/// </summary>
	private string HomeDir => this.TestRoot ?? this.Env("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

	private string Xdg(string name, string fallback, string testSub) {
		if (this.TestRoot is not null) return Path.Combine(this.TestRoot, testSub);
		var v = this.Env(name);
		// An XDG variable that is empty or relative is ignored, as the XDG rules require; e.g.
		// XDG_DATA_HOME=data falls back to HOME/.local/share.
		return (v?.Length > 0 && v.StartsWith('/')) ? v : Path.Combine(this.HomeDir, fallback);
	}

	/// <summary>XDG_CONFIG_HOME. Where the settings go.</summary>
	public string ConfigHome => this.Xdg("XDG_CONFIG_HOME", ".config", "config");

	/// <summary>XDG_DATA_HOME. Where the client itself (and a default game folder) lives.</summary>
	public string DataHome => this.Xdg("XDG_DATA_HOME", Path.Combine(".local", "share"), "data");

	private string CacheHome => this.Xdg("XDG_CACHE_HOME", ".cache", "cache");

	private string StateHome => this.Xdg("XDG_STATE_HOME", Path.Combine(".local", "state"), "state");

	/// <summary>
	/// HOOKSHOT_BUILDER_HOME overrides the data home only outside a test root and only when
	/// non-empty.
	/// </summary>
	public override string DefaultInstallDir => Path.Combine(this.TestRoot is null && this.Env("HOOKSHOT_BUILDER_HOME") is { Length: > 0 } home ? home : this.DataHome, "sellanix-online", "builder");

	public override string WorkFolder => Path.Combine(this.CacheHome, "sellanix-online-build");

	/// <summary>xdg-open, spelled out. The full path when it exists, the plain name when it doesn't.</summary>
	public static string XdgOpen => File.Exists("/usr/bin/xdg-open") ? "/usr/bin/xdg-open" : "xdg-open";

	public override string DefaultGameFolder => Path.Combine(this.HomeDir, "Games", "Sellanix Online");

	public override string LogFolder(string home) => Path.Combine(this.StateHome, "sellanix-online");

	public override string NgxSdkFolder(string home) => Path.Combine(this.DefaultInstallDir, "ngx-sdk");

	public override string SaveFolder(string game, string uid) => Path.Combine(this.UserFolder(game), "save", uid);

	public override string UserFolder(string game) {
		// The first `user` folder that already holds saves — the data home's, then the game folder's —
		// otherwise the one under the XDG data home.
		var home = Path.Combine(this.DataHome, "sellanix-online", "user");
		var gameUser = Path.Combine(game, "user");
		// Order matters: a data-home user folder with saves beats the game folder's, and with no
		// saves anywhere the data home's folder is returned even if it doesn't exist yet.
		foreach (var candidate in new[] { home, gameUser }) if (Directory.Exists(Path.Combine(candidate, "save"))) return candidate;
		return home;
	}

	public override (string Data, string Config) EmulatorDataRoots => (this.DataHome, this.ConfigHome);

	public override IReadOnlyList<string> SteamRoots() {
		if (this.TestRoot is not null) return [Path.Combine(this.TestRoot, "Steam")];
		var home = this.HomeDir;
		return [
			Path.Combine(home, ".steam", "steam"),
			Path.Combine(home, ".local", "share", "Steam"),
			Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"),
		];
	}
	public override string ShortcutPath(ShortcutPlace place) => place switch {
		ShortcutPlace.Desktop => Path.Combine(this.HomeDir, "Desktop", "sellanix-online-launcher.desktop"),
		_ => Path.Combine(this.DataHome, "applications", "sellanix-online-launcher.desktop"),
	};

	public override void CreateShortcut(ShortcutPlace place, Shortcut s) {
		var path = this.ShortcutPath(place);
		// No Desktop folder: don't invent one.
		if (place is ShortcutPlace.Desktop && !Directory.Exists(Path.GetDirectoryName(path)!)) return;
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, DesktopEntry(s.Name, s.Description, s.Target, s.Arguments, s.WorkingDirectory, s.Icon), new System.Text.UTF8Encoding(false));
		if (!OperatingSystem.IsWindows()) {
			try {
				// The executable bit lets desktop environments launch the entry without a trust
				// prompt; failing to set it is not fatal.
				File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
			} catch (Exception) { }
		}
	}

	/// <summary>A freedesktop entry. `target` is an executable; `Exec` runs it with the rest of the arguments after it.</summary>
	public static string DesktopEntry(string name, string comment, string target, string arguments, string workDir, string icon, string? wmClass = null) {
		// A line break would end the key early and a NUL would cut the file, so both are refused
		// before anything is written.
		foreach (var v in new[] { name, comment, target, arguments, workDir, icon, wmClass ?? "" })
			if (v.IndexOfAny(['\r', '\n', '\0']) >= 0) throw new ArgumentException("A path or name with a line break cannot go into a menu entry.");
		var exec = DesktopExec(target) + (arguments.Length > 0 ? " " + arguments : "");
		return "[Desktop Entry]\n" +
			"Type=Application\n" +
			"Name=" + name + "\n" +
			"Comment=" + comment + "\n" +
			"Exec=" + exec + "\n" +
			"Path=" + workDir + "\n" +
			"Icon=" + icon + "\n" +
			"Categories=Game;\n" +
			"Terminal=false\n" +
			(wmClass is not null ? "StartupWMClass=" + wmClass + "\n" : "");
	}

	/// <summary>One argv word, quoted for the Exec key.</summary>
	public static string DesktopExec(string path) {
		// Two levels of escaping: the Exec value is first unescaped as a string (\\ to \), then as
		// a quoted argument (\\ to \), so one backslash needs four.
		var s = path.Replace("\\", "\\\\\\\\");   // \ → \\\\
		foreach (var c in new[] { "\"", "`", "$" }) s = s.Replace(c, "\\\\" + c);
		// Field codes start with %, so a literal percent is doubled.
		return "\"" + s.Replace("%", "%%") + "\"";
	}

	public override void RemoveShortcuts() {
		foreach (var p in new[] { ShortcutPlace.Desktop, ShortcutPlace.StartMenu }) {
			try {
				var f = this.ShortcutPath(p);
				if (File.Exists(f)) File.Delete(f);
			} catch (Exception) { }
		}
	}

	protected override void OpenFolderNow(string folder) {
		var psi = new ProcessStartInfo(XdgOpen);
		psi.ArgumentList.Add(folder);
		psi.UseShellExecute = false;
		Process.Start(psi)?.Dispose();
	}

	/// <summary>Absolute path of an executable on PATH, or null.</summary>
	private static string? Which(string name) {
		// Empty PATH entries are skipped rather than read as the current directory.
		foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin").Split(':'))
			if (d.Length > 0 && File.Exists(Path.Combine(d, name))) return Path.Combine(d, name);
		return null;
	}

	public override Process StartTree(ProcessStartInfo info) {
		// Take our own session and process group, so KillTree can take them all down with a negative pid.
		var setsid = Which("setsid");
		// Without setsid the child shares our group, so KillTree's group signal fails and falls
		// back to the single pid.
		if (setsid is null) return Process.Start(info) ?? throw new InvalidOperationException($"{info.FileName} did not start.");
		var w = new ProcessStartInfo(setsid) {
			UseShellExecute = false,
			WorkingDirectory = info.WorkingDirectory,
			CreateNoWindow = info.CreateNoWindow,
			RedirectStandardOutput = info.RedirectStandardOutput,
			RedirectStandardError = info.RedirectStandardError,
			RedirectStandardInput = info.RedirectStandardInput,
			StandardOutputEncoding = info.StandardOutputEncoding,
			StandardErrorEncoding = info.StandardErrorEncoding,
		};
		// -w makes setsid wait for the child, so the returned Process lives as long as the real
		// program and its exit is seen.
		w.ArgumentList.Add("-w");
		w.ArgumentList.Add(info.FileName);
		foreach (var a in info.ArgumentList) w.ArgumentList.Add(a);
		// The child env: clear and re-add.
		w.Environment.Clear();
		// Copies the caller's environment exactly, including removals, instead of inheriting ours
		// on top.
		foreach (var kv in info.Environment) w.Environment[kv.Key] = kv.Value;
		return Process.Start(w) ?? throw new InvalidOperationException("setsid did not start.");
	}

	public override void KillTree(Process process) {
		try {
			if (process.HasExited) return;
			// Negative pid = the whole process group. Fall back to the one pid if the group already went.
			if (kill(-process.Id, SIGTERM) != 0) kill(process.Id, SIGTERM);
			if (!process.WaitForExit(5000)) {
				// The group kill reaches grandchildren; Kill(true) covers a child started without
				// setsid.
				kill(-process.Id, SIGKILL);
				try { process.Kill(true); } catch (Exception) { }
			}
		} catch (Exception) { try { process.Kill(true); } catch (Exception) { } }
	}

	public override IReadOnlyList<RunningProcess> FindProcesses(params string[] names) {
		var found = new List<RunningProcess>();
		string[] procDirs;
		try { procDirs = Directory.GetDirectories("/proc"); } catch (Exception) { return found; }
		// /proc/[pid]/comm is the short name, truncated to 15 characters.
		foreach (var procDir in procDirs) {
			if (!int.TryParse(Path.GetFileName(procDir), out var pid)) continue;
			string comm;
			try { comm = File.ReadAllText(Path.Combine(procDir, "comm")).Trim(); } catch (Exception) { continue; }
			string? exe = null;
			// Reading another user's exe link throws; the process is still matched by comm.
			try { exe = new FileInfo(Path.Combine(procDir, "exe")).LinkTarget; } catch (Exception) { }
			var exeName = exe is not null ? Path.GetFileName(exe) : null;
			foreach (var name in names) {
				// comm holds at most 15 characters, so a longer name is cut to match; the exe link
				// name is compared in full and can match where comm was renamed.
				if (string.Equals(comm, name.Length > 15 ? name[..15] : name, StringComparison.OrdinalIgnoreCase)
					|| (exeName is not null && string.Equals(exeName, name, StringComparison.OrdinalIgnoreCase))) {
					found.Add(new RunningProcess(pid, name, exe));
					break;
				}
			}
		}
		return found;
	}

	public override long? FreeBytes(string folder) {
		try {
			var path = Path.GetFullPath(folder);
			// statvfs on something that doesn't exist is an error, so ask the nearest directory that does.
			while (!string.IsNullOrEmpty(path) && !Directory.Exists(path)) { var parent = Path.GetDirectoryName(path); if (parent == path) break; path = parent!; }
			if (string.IsNullOrEmpty(path)) return null;
			if (statvfs(path, out var v) != 0) return null;
			// bavail is what this user can actually use; frsize, not bsize.
			return (long)Math.Min(v.bavail * v.frsize, long.MaxValue);
		} catch (Exception) { return null; }
	}

	public override string Disk(string folder) {
		// The filesystem that holds the folder — for the install error message. The longest DriveInfo root that folder sits under.
		try {
			var full = Path.GetFullPath(folder);
			var mount = "/";
			foreach (var d in DriveInfo.GetDrives()) {
				var root = d.RootDirectory.FullName.TrimEnd('/') + "/";
				// Appending "/" to both sides keeps /mnt/data from matching a drive at /mnt/d; the
				// longest root wins, e.g. /home over /.
				if ((full + "/").StartsWith(root, StringComparison.Ordinal) && root.Length > mount.Length) mount = d.RootDirectory.FullName;
			}
			return mount;
		} catch (Exception) { return folder; }
	}

	public override bool IsDiskFull(Exception e) {
		for (var x = e; x is not null; x = x.InnerException) {
			if (x is IOException io) {
				// The low 16 bits carry the errno on Unix or the Win32 code on Windows.
				var code = io.HResult & 0xFFFF;
				// ENOSPC, EDQUOT, and the Windows disk-full codes
				if (code is 28 or 122 or 112 or 39) return true;
				// In case the errno is lost and the hresult is unhelpful.
				if (x.Message.Contains("No space left", StringComparison.OrdinalIgnoreCase)
					|| x.Message.Contains("quota", StringComparison.OrdinalIgnoreCase)) return true;
			}
		}
		return false;
	}

	/// <summary>rename(2).</summary>
	public override void ReplaceFile(string from, string to) => File.Move(from, to, overwrite: true);

	/// <summary>See <see cref="PlatformBase.HasOtherName"/>. nlink sits at byte 16 of struct stat on x86-64;
	/// off x86-64 answer false.</summary>
	public override bool HasOtherName(string file) {
		if (RuntimeInformation.ProcessArchitecture is not Architecture.X64) return false;
		try {
			var buffer = new byte[256];
			// A count above 1 means another hard link shares the file; the 256-byte buffer is
			// larger than struct stat on x86-64.
			return lstat(file, buffer) == 0 && BitConverter.ToUInt64(buffer, 16) > 1;
		} catch (Exception) { return false; }
	}
}
