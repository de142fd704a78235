/*
 * Declares the platform services the logic calls through: environment and test root, install,
 * game, save and log folders, Steam roots, shortcuts, notifications, process trees, disk space and
 * file replacement. ISettingsStore keeps two separate sections, plain settings and uninstall
 * values, each with its own setters and its own bulk removal. Keys holds two Windows registry key
 * paths, one beside the program's settings and one for its uninstall entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Sellanix.Logic
{
    public interface IPlatform
    {
        bool IsWindows { get; }
        string TestRoot { get; }
        string Env(string name);
        ISettingsStore Settings { get; }
        string DefaultInstallDir { get; }
        string WorkFolder { get; }
        string DefaultGameFolder { get; }
        string LogFolder(string home);
        string NgxSdkFolder(string home);
        string SaveFolder(string game, string uid);
        string UserFolder(string game);
        (string Data, string Config) EmulatorDataRoots { get; }
        IReadOnlyList<string> SteamRoots();
        string ShortcutPath(ShortcutPlace place);
        void CreateShortcut(ShortcutPlace place, Shortcut shortcut);
        void RemoveShortcuts();
        void OpenFolder(string folder);
        event EventHandler<LauncherNotification> NotificationRequested;
        void Notify(string title, string text);
        Process StartTree(ProcessStartInfo info);
        void KillTree(Process process);
        IReadOnlyList<RunningProcess> FindProcesses(params string[] names);
        /// <summary>
        /// Nullable, so an implementation can return no figure instead of a count of bytes.
        /// </summary>
        long? FreeBytes(string folder);
        string Disk(string folder);
        bool IsDiskFull(Exception e);
        void ReplaceFile(string from, string to);
        bool HasOtherName(string file);
    }

    /// <summary>
    /// The uninstall section also takes whole numbers through SetUninstallNumber, while plain
    /// settings are strings only.
    /// </summary>
    public interface ISettingsStore
    {
        string Get(string name);
        void Set(string name, string value);
        void RemoveAll();
        string GetUninstall(string name);
        void SetUninstall(string name, string value);
        void SetUninstallNumber(string name, int value);
        void RemoveUninstall();
    }

    internal static class Keys
    {
        /// <summary>
        /// A path under the standard Windows Uninstall key, without a hive, so it names a key only
        /// once combined with one.
        /// </summary>
        public const string Uninstall = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SellanixOnline";
        public const string Settings = "Software\\SellanixOnline";
    }
}
