using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace Sellanix.Logic;

/// <summary>
/// Handing the game folder over to a newly started build: the new build
/// says it is up through a named event, and the running file is swapped
/// for the new one with the old one kept for a rollback.
/// </summary>
public static class Handover
{
    /// <summary>
    /// Unclear means neither success nor failure could be told, so the caller has to decide on its
    /// own.
    /// </summary>
    public enum Outcome { Up, Failed, Unclear }

    /// <summary>Created before there is any news to send, so a fast build cannot say it before anyone is listening for it.</summary>
    public static EventWaitHandle? Expect(string folder, string? testRoot)
        => OperatingSystem.IsWindows() ? new EventWaitHandle(false, EventResetMode.ManualReset, InstanceLock.UpName(folder, testRoot)) : null;

    public static void Up(string folder, string? testRoot)
    {
        // Only Windows has a named up event; elsewhere Expect returns null and Watch goes by the
        // process alone.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // Opens only an event that already exists, so a build started without a watcher says
            // nothing.
            if (EventWaitHandle.TryOpenExisting(InstanceLock.UpName(folder, testRoot), out var up))
                using (up) up.Set();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// What became of the started build: Up once it says so, Failed when it
    /// exits with an error first, and Unclear when it exits cleanly without
    /// saying so or <paramref name="limit"/> passes.
    /// </summary>
    public static Outcome Watch(Process started, WaitHandle? up, TimeSpan limit)
    {
        try
        {
            var deadline = DateTime.UtcNow + limit;
            do
            {
                // With an event, 100 ms slices on it; without one, 100 ms slices on the process
                // exit.
                if (up != null) { if (up.WaitOne(100)) return Outcome.Up; }
                else started.WaitForExit(100);
                if (started.HasExited)
                    return up != null && up.WaitOne(0) ? Outcome.Up : started.ExitCode != 0 ? Outcome.Failed : Outcome.Unclear;
            } while (DateTime.UtcNow <= deadline);
            return Outcome.Unclear;
        }
        catch (Exception) { return Outcome.Unclear; }
    }

    /// <summary>Keep the rollback before the new file takes its place.</summary>
    public static void Swap(string fresh, string self, string previous)
    {
        // The previous rollback is dropped first, since File.Move does not overwrite its target.
        if (File.Exists(previous)) File.Delete(previous);
        File.Move(self, previous);
        try { File.Move(fresh, self); }
        catch (Exception) { try { File.Move(previous, self); } catch (Exception) { } throw; }
    }

    /// <summary>
    /// Puts the rollback back in place. Try briskly, because the caller
    /// may already be the window going down.
    /// </summary>
    public static bool Restore(IPlatform platform, string previous, string self, int tries = 20)
    {
        for (int i = 0; i < tries; i++)
        {
            // The first try is at once; the rest wait 250 ms, so the 20 default tries last about
            // five seconds.
            if (i > 0) Thread.Sleep(250);
            // Counts as done only when the rollback file exists and was put in place; a missing
            // rollback uses up every try.
            try { if (File.Exists(previous)) { platform.ReplaceFile(previous, self); return true; } }
            catch (Exception) { }
        }
        return false;
    }
}
