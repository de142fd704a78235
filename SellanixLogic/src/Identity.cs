/*
 * Holds the product's fixed names, registry key paths, file suffixes and update addresses as
 * constants, in one static class with no state. The release manifest, releases page and both Linux
 * list addresses are built by joining strings onto UpdateBase, so they follow it.
 */
namespace Sellanix.Logic;

/// <summary>Every name the product goes by, in one place.</summary>
public static class Identity
{
    public const string ProductName = "Sellanix Online";
    public const string MachineId = "sellanix-online";
    public const string CompactName = "SellanixOnline";
    public const string Publisher = "Sellanix Online";
    public const string WindowsFolderName = "SellanixOnline";
    /// <summary>
    /// The doubled backslashes are C# escapes, so each registry path has single separators at run
    /// time.
    /// </summary>
    public const string SettingsKey = "Software\\SellanixOnline";
    public const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SellanixOnline";
    public const string ShortcutFile = "Sellanix Online.lnk";
    public const string StartMenuFolder = "Sellanix Online";
    public const string WindowClass = "SellanixOnlineLauncher";
    /// <summary>
    /// InstanceLock.Name puts this prefix after "Local\\" and before the 16-digit hash, and the -up
    /// and -show event names extend that same name.
    /// </summary>
    public const string WindowsLockPrefix = "SellanixOnlineSetup-";
    public const string GameFolderName = "Sellanix Online";
    public const string SavesExportFolderName = "Sellanix Online saves";
    public const string SteamShortcutName = "Sellanix Online";
    public const string SteamBackupSuffix = ".sellanix-online-backup";
    public const string SteamFirstBackupSuffix = ".before-sellanix-online";
    public const string SteamTempSuffix = ".sellanix-online-tmp";
    public const string LinuxLauncherDesktopFile = "sellanix-online-launcher.desktop";
    public const string LinuxGameDesktopFile = "sellanix-online.desktop";
    public const string LinuxWorkFolderName = "sellanix-online-build";
    public const string LinuxLauncherCacheName = "sellanix-online-launcher";
    /// <summary>
    /// InstanceLock.FileStem starts the .lock and .sock file names in the runtime folder with this
    /// prefix.
    /// </summary>
    public const string LinuxLockPrefix = "sellanix-online-";
    public const string UserAgentProduct = "SellanixOnlineSetup";
    public const string UpdateBase = "https://sellanix-online.example";
    public const string ReleaseManifestUrl = UpdateBase + "/releases.json";
    public const string ReleasesPage = UpdateBase + "/";
    public const string SignatureSuffix = ".sig";
    public const string LinuxListName = "sellanix-linux.txt";
    public const string TexturePackBase = "";
    public const string UpdatePublicKeyPlaceholder = "REPLACE-WITH-BASE64-SPKI-DER-P256-PUBLIC-KEY";
    public const string UpdatePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFFqeSpp6B0RGhlIj1ylZ/tFpPwQ72MCgP0451Er5KSFcox5wVsYp9Zm5Wl9E7AHy6gX78RRw/FdFulq2quBkAw==";
    /// <summary>
    /// The environment variable named here is also caught by the SELLANIX_ prefix in
    /// Report.Switches, so a report shows that it is set.
    /// </summary>
    public const string AllowUnsignedEnv = "SELLANIX_ONLINE_ALLOW_UNSIGNED";
    /// <summary>
    /// This follows whichever release is latest, while LinuxListUrl pins one: the tag "v1" gives a
    /// path ending in /releases/download/v1/sellanix-linux.txt.
    /// </summary>
    public const string LatestLinuxListUrl = UpdateBase + "/releases/latest/download/" + LinuxListName;

    public static string LinuxListUrl(string tag) => UpdateBase + "/releases/download/" + tag + "/" + LinuxListName;
}
