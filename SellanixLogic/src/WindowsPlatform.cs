using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Sellanix.Logic;

/// <summary>
/// Windows platform implementation. It keeps the shortcut COM/Explorer behavior and registry reads
/// behind this provider boundary.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPlatform : PlatformBase
{
    public WindowsPlatform(IReadOnlyDictionary<string, string> env = null) : base(env)
    {
        // A test root swaps the registry for a store under that root, so test runs never touch the
        // real user's settings.
        Settings = TestRoot == null ? new RegistrySettingsStore() : new TestRootSettingsStore(TestRoot);
    }

    public override bool IsWindows => true;
    public override ISettingsStore Settings { get; }

    string LocalData => TestRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public override string DefaultInstallDir =>
        Path.Combine(LocalData, "Programs", "SellanixOnline");
    public override string WorkFolder =>
        TestRoot == null ? Path.Combine(LocalData, "SellanixOnline", "build")
                         : Path.Combine(TestRoot, "build");

    /// <summary>The default game folder, under a Games folder in the user's profile (or the test root).</summary>
    public override string DefaultGameFolder =>
        Path.Combine(TestRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Games", "Sellanix Online");
    public override string LogFolder(string home) => home;
    public override string NgxSdkFolder(string home) => Path.Combine(home, "ngx-sdk");
    public override string SaveFolder(string game, string uid) => Path.Combine(UserFolder(game), "save", uid);

    /// <summary>The user folder is inside the game folder.</summary>
    public override string UserFolder(string game) => Path.Combine(game, "user");

    /// <summary>The roaming and local AppData roots, or their stand-ins under a test root.</summary>
    public override (string Data, string Config) EmulatorDataRoots =>
        TestRoot == null
            ? (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
            : (Path.Combine(TestRoot, "Roaming"), Path.Combine(TestRoot, "Local"));

    // --- Steam -----------------------------------------------------------------

    public override IReadOnlyList<string> SteamRoots()
    {
        // A test install must never be steered by a real Steam registration, so under one Steam is exactly
        // the test root.
        if (TestRoot != null) return [Path.Combine(TestRoot, "Steam")];

        string reg = null;
        try
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // A non-string value (wrong registry type) yields null and is skipped like a missing
            // one.
            reg = key?.GetValue("SteamPath") as string;
        }
        catch (Exception) { /* ignore Steam path read failures */ }

        List<string> roots = [];
        if (!string.IsNullOrWhiteSpace(reg))
        {
            // The registry spells it with forward slashes ("C:/Program Files (x86)/Steam").
            try { roots.Add(Path.GetFullPath(reg.Replace('/', '\\'))); } catch (Exception) { /* ignore Steam path read failures */ }
        }
        // The default Steam folder under Program Files (x86).
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        return roots;
    }

    // --- Shortcuts (Windows.Shortcuts) -----------------------------------------

    /// <summary>Where a shortcut belongs - on the desktop, or in the product's folder under the user's Start-menu
    /// Programs folder.</summary>
    public override string ShortcutPath(ShortcutPlace place) => place switch
    {
        ShortcutPlace.Desktop => Path.Combine(TestRoot != null ? Path.Combine(TestRoot, "Desktop") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Sellanix Online.lnk"),
        _ => Path.Combine(StartFolder, "Sellanix Online.lnk"),
    };

    string StartFolder => Path.Combine(TestRoot != null ? Path.Combine(TestRoot, "Start Menu") : Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Sellanix Online");

    /// <summary>A .lnk written through WScript.Shell, driven through dynamic dispatch, with no extra NuGet package.
    /// The icon's index is pinned to 0 (the ico's first member) so a recreate never drifts onto a different image
    /// in a multi-icon file.</summary>
    public override void CreateShortcut(ShortcutPlace place, Shortcut s)
    {
        string link = ShortcutPath(place);
        Directory.CreateDirectory(Path.GetDirectoryName(link));

        // Resolved at run time through the ProgID, so a PC without Windows Script Host fails here
        // with a clear message rather than at load.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell is not on this PC.");
        object shell = Activator.CreateInstance(shellType);
        try
        {
            object shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                null, shell, [link]);
            Type t = shortcut.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, [s.Target]);
            t.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, [s.Arguments]);
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, [s.WorkingDirectory]);
            // ",0" picks the icon's first member; without an index the shell chooses and a
            // recreate can change image.
            t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, [s.Icon + ",0"]);
            t.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, [s.Description]);
            // Nothing reaches disk until Save; the properties above only fill the in-memory link.
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            // Released early so the link object is freed before the shell; if a setter throws,
            // only the shell is released in the finally.
            Marshal.FinalReleaseComObject(shortcut);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    public override void RemoveShortcuts()
    {
        try { string desk = ShortcutPath(ShortcutPlace.Desktop); if (File.Exists(desk)) File.Delete(desk); }
        catch (Exception) { /* ignore shortcut cleanup failures */ }
        // The whole Start-menu product folder goes, not just the .lnk, so anything else put in it
        // is deleted too.
        try { if (Directory.Exists(StartFolder)) Directory.Delete(StartFolder, recursive: true); }
        catch (Exception) { /* ignore shortcut cleanup failures */ }
    }

    // --- Process / opening -----------------------------------------------------

    protected override void OpenFolderNow(string folder)
    {
        // The path is quoted so a folder with spaces opens as one argument.
        ProcessStartInfo info = new("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true };
        Process.Start(info)?.Dispose();
    }

    public override Process StartTree(ProcessStartInfo info) =>
        Process.Start(info) ?? throw new InvalidOperationException(info.FileName + " did not start.");

    /// <summary>taskkill /T /F ends the whole process tree; Process.Kill is the fallback when it cannot run.</summary>
    public override void KillTree(Process process)
    {
        try
        {
            // A process that already exited is left alone; its Id could now belong to an unrelated
            // process.
            if (process.HasExited) return;
            string taskkill = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
            using Process k = Process.Start(new ProcessStartInfo(taskkill,
                $"/PID {process.Id} /T /F") { CreateNoWindow = true, UseShellExecute = false });
            // Waits at most five seconds; a taskkill that hangs leaves the tree running and the
            // method still returns.
            k?.WaitForExit(5000);
        }
        catch (Exception) { try { process.Kill(entireProcessTree: true); } catch (Exception) { /* ignore shutdown failures */ } }
    }

    public override IReadOnlyList<RunningProcess> FindProcesses(params string[] names)
    {
        List<RunningProcess> found = [];
        foreach (string name in names)
            foreach (Process p in Process.GetProcessesByName(name))
                using (p)
                {
                    string exe = null;
                    // MainModule throws for processes of other users, of other bitness, or that
                    // exit mid-read; those still appear with a null path.
                    try { exe = p.MainModule?.FileName; } catch (Exception) { /* ignore process shutdown failures */ }
                    found.Add(new RunningProcess(p.Id, name, exe));
                }

        return found;
    }

    public override long? FreeBytes(string folder)
    {
        // The folder itself may not exist yet, so ask for the nearest one that does.
        // GetDiskFreeSpaceEx also takes network and UNC paths.
        try
        {
            // Walks up parents until one exists: for "D:\Games\New\Sub" with only "D:\Games"
            // present, that folder is asked. The loop ends after the root, where GetDirectoryName
            // returns null.
            for (string here = Path.GetFullPath(folder); !string.IsNullOrEmpty(here); here = Path.GetDirectoryName(here))
                if (Directory.Exists(here))
                    return GetDiskFreeSpaceExW(here, out ulong caller, out _, out _) ? (long)Math.Min(caller, long.MaxValue) : null;
        }
        catch (Exception) { /* ignore disk probe failures */ }
        return null;
    }

    /// <summary>The volume a folder lives on - its path root, or the folder itself where there is none.</summary>
    public override string Disk(string folder)
    {
        // A relative or rootless path with an empty root returns the input unchanged rather than
        // an empty string.
        try { string root = Path.GetPathRoot(Path.GetFullPath(folder)); return root is { Length: > 0 } ? root : folder; }
        catch (Exception) { return folder; }
    }

    public override bool IsDiskFull(Exception e)
    {
        // ERROR_DISK_FULL or ERROR_HANDLE_DISK_FULL, wrapped in a Win32 HRESULT:
        // 0x80070070 - "There is not enough space on the disk".
        for (Exception cur = e; cur != null; cur = cur.InnerException)
            if (cur is IOException && (cur.HResult >>> 16) == 0x8007 && (cur.HResult & 0xFFFF) is 0x70 or 0x27)
                return true;
        return false;
    }

    public override void ReplaceFile(string from, string to)
    {
        // MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH.
        if (!MoveFileExW(from, to, 0x1 | 0x8))
            throw new IOException("Could not put " + to + " in place (Windows error " + Marshal.GetLastWin32Error() + ").");
    }

    public override bool HasOtherName(string file)
    {
        // A hard link is a second name for the same bytes. The probe shares read, write and delete, so it never
        // blocks anyone else using the file.
        try
        {
            using FileStream s = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Links counts the file's names; above one means writing in place would change the
            // other name's content too.
            return GetFileInformationByHandle(s.SafeFileHandle, out FileInformation info) && info.Links > 1;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The 8.3 equivalent of a folder's path, or null when there is none or it is the same as the
    /// path.</summary>
    public static string ShortName(string folder)
    {
        try
        {
            StringBuilder to = new(1024);
            // The return is the needed length when the buffer is too small, hence the check that
            // it fits below capacity.
            uint n = GetShortPathNameW(folder, to, (uint)to.Capacity);
            // Compared ignoring case because Windows paths are case-insensitive; a path already
            // 8.3 yields null.
            return n > 0 && n < to.Capacity && !string.Equals(to.ToString(), folder, StringComparison.OrdinalIgnoreCase)
                ? to.ToString() : null;
        }
        catch (Exception) { return null; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetDiskFreeSpaceExW(string folder, out ulong forCaller, out ulong total, out ulong free);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileExW(string from, string to, int flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern uint GetShortPathNameW(string path, StringBuilder into, uint size);

    /// <summary>
    /// Pack 4 matches BY_HANDLE_FILE_INFORMATION, whose FILETIME fields are only 4-byte aligned;
    /// default packing would shift every field after Attributes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct FileInformation
    {
        public uint Attributes;
        public long Created, Accessed, Written;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
}
