namespace Sellanix.Logic;

using System.Text;

/// <summary>
/// A file of "name=value" lines with no section headers. Always holds the whole map, so writing one setting never
/// loses another.
/// </summary>
internal sealed class IniSettingsStore : ISettingsStore {
	private readonly string file;

	public IniSettingsStore(string file) => this.file = file;

	public string FilePath => this.file;

	private readonly object gate = new();

	/// <summary>The key a setting is stored under in the file. An unknown name keeps its name.</summary>
	private static string KeyOf(string name) => name switch { SettingNames.GameFolder => "out", SettingNames.Language => "language", SettingNames.Dlss => "dlss", _ => name };

	/// <summary>
	/// A missing file reads as no settings. Other read errors read as none too, except for Set, which must not
	/// write the one key over settings it could not read.
	/// </summary>
	private List<(string Key, string Value)> Load(bool forSet = false) {
		var all = new List<(string, string)>();
		try {
			foreach (var line in File.ReadAllLines(this.file, Encoding.UTF8)) {
				var eq = line.IndexOf('=');
				if (eq < 0) continue;
				var k = line[..eq];
				// A repeated key keeps only its last value, so Set's FindIndex always sees a
				// single entry.
				all.RemoveAll(kv => kv.Item1 == k); // last one wins if there are two of a key
				all.Add((k, line[(eq + 1)..]));
			}
		} catch (Exception e) when (!forSet || e is FileNotFoundException or DirectoryNotFoundException) { }
		return all;
	}

	private void Save(List<(string Key, string Value)> all) {
		Directory.CreateDirectory(Path.GetDirectoryName(this.file)!);
		var tmp = this.file + ".new";
		// Written to a side file and moved over, so a crash mid-write leaves the old file whole.
		File.WriteAllText(tmp, string.Concat(all.Select(kv => kv.Key + "=" + kv.Value + "\n")), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
		File.Move(tmp, this.file, overwrite: true);
	}
	/// <summary>
	/// A default tuple has a null Key, which is how "not found" is told apart from an empty value.
	/// </summary>
	public string? Get(string name) { lock (this.gate) { var k = KeyOf(name); var found = this.Load().LastOrDefault(kv => kv.Key == k); return found.Key is null ? null : found.Value; } }

	public void Set(string name, string value) {
		// A line break would split the value into a new, separate setting.
		if (value.IndexOfAny(['\n', '\r']) >= 0) throw new ArgumentException("A setting cannot hold a line break.");
		lock (this.gate) {
		var k = KeyOf(name);
		var all = this.Load(forSet: true);
		var i = all.FindIndex(kv => kv.Key == k);
		if (i >= 0) all[i] = (k, value); else all.Add((k, value));
		this.Save(all);
	    }
	}

	public void RemoveAll() { lock (this.gate) { try { if (File.Exists(this.file)) File.Delete(this.file); } catch (Exception) { } } }
	/// <summary>
	/// The uninstall entries are a registry matter; on this store they read null and writes are
	/// dropped.
	/// </summary>
	public string? GetUninstall(string name) => null;
	public void SetUninstall(string name, string value) { }
	public void SetUninstallNumber(string name, int value) { }
	public void RemoveUninstall() { }
}
