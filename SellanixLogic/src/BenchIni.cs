using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Sellanix.Logic;

/// <summary>
/// The game's options file as the benchmark uses it: its raw values read, some keys set as they
/// are (the rest of the file kept line for line), and a copy put back.
/// </summary>
public static class BenchIni
{
    /// <summary>The file's keys with their values read as the game reads them; empty when there is no file.</summary>
    public static IReadOnlyDictionary<string, int> Read(string ini)
    {
        var values = new Dictionary<string, int>(StringComparer.Ordinal);
        if (!File.Exists(ini)) return values;
        foreach (var line in File.ReadAllLines(ini, Encoding.Latin1))
        {
            var eq = line.IndexOf('=');
            if (eq > 0) values[line[..eq]] = GameOptionsFile.Atoi(line[(eq + 1)..]);
        }
        return values;
    }

    /// <summary>Sets the keys: a key's line is replaced where the file has one, appended where it has not.</summary>
    public static void Set(string ini, IReadOnlyDictionary<string, int> changes)
    {
        var lines = File.Exists(ini) ? File.ReadAllLines(ini, Encoding.Latin1).ToList() : [];
        var left = new Dictionary<string, int>(changes, StringComparer.Ordinal);
        for (int i = 0; i < lines.Count; i++)
        {
            var eq = lines[i].IndexOf('=');
            if (eq > 0 && left.Remove(lines[i][..eq], out var v)) lines[i] = lines[i][..eq] + "=" + v;
        }
        lines.AddRange(left.Select(kv => kv.Key + "=" + kv.Value));
        GameOptionsFile.WriteWhole(ini, Encoding.Latin1.GetBytes(string.Concat(lines.Select(l => l + "\n"))));
    }

    /// <summary>Puts the saved copy back over the options file; the copy stays.</summary>
    public static void Restore(string backup, string ini) => File.Copy(backup, ini, true);
}

/// <summary>The game a program starts, tied to the program's life.</summary>
public static class GameJob
{
    /// <summary>
    /// Closing the program closes the game: on Windows the game joins a job object that ends its
    /// processes when the program's handle to it closes. Elsewhere nothing is needed: the game
    /// reads its end from the benchmark's own stop.
    /// </summary>
    public static void Tie(Process process)
    {
        if (!OperatingSystem.IsWindows()) return;
        var job = CreateJobObject(IntPtr.Zero, null);
        var info = new JobObjectExtendedLimitInformation { BasicLimitInformation = new() { LimitFlags = KillOnJobClose } };
        var size = Marshal.SizeOf<JobObjectExtendedLimitInformation>();
        var ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(info, ptr, false);
            // The job's handle is never closed here: it closes with the program, and takes the game with it.
            if (job != IntPtr.Zero && SetInformationJobObject(job, ExtendedLimitInformation, ptr, (uint)size))
                AssignProcessToJobObject(job, process.Handle);
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    const int ExtendedLimitInformation = 9;
    const uint KillOnJobClose = 0x2000;

    [StructLayout(LayoutKind.Sequential)]
    struct JobObjectBasicLimitInformation
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct JobObjectExtendedLimitInformation
    {
        public JobObjectBasicLimitInformation BasicLimitInformation;
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateJobObject(IntPtr attributes, string? name);

    [DllImport("kernel32")]
    static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length);

    [DllImport("kernel32")]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
}
