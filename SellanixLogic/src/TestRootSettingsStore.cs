/*
 * Copies the registry store's two keys into one text file, registry.txt under the test root. Each
 * value is one `Key\Name=value` line. Every read and write holds one lock, and each write reads
 * and rewrites the whole file.
 */
namespace Sellanix.Logic;

/// <summary>
/// Stands in for the registry under a test root, in the same shape — one `Key\Name=value` line per setting.
/// </summary>
internal sealed class TestRootSettingsStore : ISettingsStore {
	private const string Key = @"Software\SellanixOnline";
	private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SellanixOnline";

	private readonly string root;
	private readonly string file;
	private readonly object gate = new();

	public TestRootSettingsStore(string root) {
		this.root = root;
		this.file = Path.Combine(root, "registry.txt");
	}

	private string? Read(string key, string name) {
		var prefix = key + @"\" + name + @"=";
		lock (this.gate) {
			// The prefix ends in '=', so a name does not match a longer name that starts with it.
			// If the file is missing or no line matches, the result is null.
			return File.Exists(this.file) ? File.ReadAllLines(this.file).LastOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..] : null;
		}
	}

	private void Write(string key, string name, string value) {
		lock (this.gate) {
			Directory.CreateDirectory(this.root);
			var prefix = key + @"\" + name + @"=";
			// Old lines for this name are dropped and the new line goes at the end. All other
			// lines keep their order.
			var lines = File.Exists(this.file) ? File.ReadAllLines(this.file).Where(l => !l.StartsWith(prefix, StringComparison.Ordinal)).ToList() : [];
			lines.Add(prefix + value);
			File.WriteAllLines(this.file, lines);
		}
	}

	private void Remove(string key) {
		lock (this.gate) {
			if (!File.Exists(this.file)) return;
			// The trailing backslash keeps the SellanixOnline key from removing anything but its
			// own values.
			File.WriteAllLines(this.file, File.ReadAllLines(this.file).Where(l => !l.StartsWith(key + @"\", StringComparison.Ordinal)));
		}
	}
	public string? Get(string name) => Read(Key, name);
	public void Set(string name, string value) => Write(Key, name, value);
	public void RemoveAll() => Remove(Key);

	public string? GetUninstall(string name) => Read(UninstallKey, name);
	public void SetUninstall(string name, string value) => Write(UninstallKey, name, value);
	/// <summary>
	/// The number is stored as its decimal text, so GetUninstall returns it as a string.
	/// </summary>
	public void SetUninstallNumber(string name, int value) => Write(UninstallKey, name, value.ToString());
	public void RemoveUninstall() => Remove(UninstallKey);
}
