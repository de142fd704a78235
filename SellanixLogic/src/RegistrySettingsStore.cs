/*
 * Keeps the builder's settings and its uninstall entry as values under two HKCU keys. Read returns
 * null when the key or value is missing, is not a string, or the registry throws. Write creates
 * the key as needed. Remove deletes a whole key tree and ignores errors.
 */
namespace Sellanix.Logic;

using Microsoft.Win32;

/// <summary>The builder's settings and its uninstall entry, under HKCU.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class RegistrySettingsStore : ISettingsStore {
	private const string Key = @"Software\SellanixOnline";
	private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SellanixOnline";

	private static string? Read(string key, string name) {
		try {
			using var k = Registry.CurrentUser.OpenSubKey(key);
			return k?.GetValue(name) as string;
		} catch (Exception) { return null; }
	}

	private static void Write(string key, string name, object value) {
		using var k = Registry.CurrentUser.CreateSubKey(key)!;
		// An int is stored as a DWORD, so Read's string cast returns null for it. Other values
		// take SetValue's default kind.
		if (value is int i) k.SetValue(name, i, RegistryValueKind.DWord); else k.SetValue(name, value);
	}

	private static void Remove(string key) {
		try { Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false); } catch (Exception) { }
	}
	public string? Get(string name) => Read(Key, name);
	public void Set(string name, string value) => Write(Key, name, value);
	public void RemoveAll() => Remove(Key);

	public string? GetUninstall(string name) => Read(UninstallKey, name);
	public void SetUninstall(string name, string value) => Write(UninstallKey, name, value);
	public void SetUninstallNumber(string name, int value) => Write(UninstallKey, name, value);
	public void RemoveUninstall() => Remove(UninstallKey);
}
