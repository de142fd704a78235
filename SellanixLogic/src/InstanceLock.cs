using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Sellanix.Logic;

/// <summary>
/// One canonical instance per game folder. Two launches sharing one game
/// folder corrupt each other, so the first takes this lock and a second one
/// calls the first forward instead. On Windows the lock is a named mutex and
/// the call a named event; elsewhere it is an exclusively opened file and a
/// domain socket beside it.
/// </summary>
public sealed class InstanceLock : IDisposable
{
    private readonly string folder;
    private readonly string? testRoot;
    // One thread owns the mutex, because a Mutex belongs to the thread
    // that took it.
    private BlockingCollection<Action>? asks;
    private Thread? owner;
    private Mutex? held;
    private EventWaitHandle? call;
    private ManualResetEvent? quit;
    private Thread? waiting;
    private Action? come;
    // Linux and macOS have no named event to wait on, so the branches
    // there hold the lock on a file and, once there is somewhere to
    // listen, a domain socket for a second launch to dial.
    private FileStream? lockFile;
    private Socket? listener;

    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int process);

    private static string Same(string path)
    {
        try { path = Path.GetFullPath(path); } catch (Exception) { }
        // Trailing slashes are dropped and case is folded, so "C:\Game\" and "c:\game" come to one
        // lock; a path GetFullPath rejects is used as given.
        return path.TrimEnd('\\', '/').ToUpperInvariant();
    }

    /// <summary>FNV-1a 64 over the text's UTF-16 code units.</summary>
    public static ulong Fnv1a64(string text)
    {
        // The FNV-1a 64 offset basis; each step XORs in one UTF-16 code unit and then multiplies
        // by the FNV prime, wrapping modulo 2^64.
        ulong hash = 14695981039346656037;
        foreach (char c in text) { hash ^= c; hash *= 1099511628211; }
        return hash;
    }

    public static string Name(string folder, string? testRoot)
    {
        // The test root joins the hash only when set, so a test run and a normal run on one folder
        // take different locks.
        ulong hash = Fnv1a64(Same(folder) + (testRoot == null ? "" : "|" + Same(testRoot)));
        // Any character that is not a letter or digit becomes '-', so the tail is readable and
        // holds no backslash, which a kernel object name cannot contain past "Local\".
        string tail = new(Same(folder).Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        // Only the last 60 characters are kept, the part of a long path most likely to tell
        // folders apart; the hash keeps the name unique.
        if (tail.Length > 60) tail = tail[^60..];
        // "Local\" keeps the mutex to the current session, and x16 pads the hash to 16 hex digits,
        // so the name has a fixed shape.
        return "Local\\" + Identity.WindowsLockPrefix + hash.ToString("x16") + "-" + tail;
    }

    // Separate objects, one for a new build to say it is up and one to
    // call the window forward, so a wait on either can never satisfy the
    // other.
    public static string UpName(string folder, string? testRoot) => Name(folder, testRoot) + "-up";
    /// <summary>
    /// This is the same name TakeMutex gives the event it listens on, so CallForward reaches it.
    /// </summary>
    public static string ShowName(string folder, string? testRoot) => Name(folder, testRoot) + "-show";

    private InstanceLock(string folder, string? testRoot) { this.folder = folder; this.testRoot = testRoot; }

    /// <summary>True when this process is the canonical one.</summary>
    public bool Held => held != null || lockFile != null;

    /// <summary>Null when another instance is already canonical.</summary>
    public static InstanceLock? TryTake(string folder, string? testRoot)
    {
        var il = new InstanceLock(folder, testRoot);
        return il.Take() ? il : null;
    }

    private bool Take()
    {
        if (Held) return true;
        if (!OperatingSystem.IsWindows()) return TakeFile();
        // The owner thread is made on the first take and reused, so a later release runs on the
        // same thread that took the mutex.
        asks ??= StartOwner();
        var done = new TaskCompletionSource<bool>();
        asks.Add(() => done.SetResult(TakeMutex()));
        // Blocks until the owner thread has tried the mutex.
        return done.Task.GetAwaiter().GetResult();
    }

    private BlockingCollection<Action> StartOwner()
    {
        var queue = new BlockingCollection<Action>();
        owner = new Thread(() => { foreach (var act in queue.GetConsumingEnumerable()) act(); })
        {
            IsBackground = true, Name = "Sellanix instance lock",
        };
        owner.Start();
        return queue;
    }

    private bool TakeMutex()
    {
        var name = Name(folder, testRoot);
        Mutex mutex;
        // Access denied means a mutex by this name exists under other rights, so another instance
        // counts as holding it.
        try { mutex = new Mutex(false, name); }
        catch (UnauthorizedAccessException) { return false; }
        catch (Exception) { return true; }
        try
        {
            // A zero timeout only tests the mutex; a false result means another live process holds
            // it.
            if (!mutex.WaitOne(0)) { mutex.Dispose(); return false; }
        }
        catch (AbandonedMutexException) { }
        catch (Exception) { mutex.Dispose(); return true; }
        held = mutex;
        // The event starts unset and is reset at once, so a call left over from a dead instance
        // does not fire straight after the take.
        try { call = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-show"); call.Reset(); } catch (Exception) { call = null; }
        // Starts listening at once if Listen was called before the lock was held.
        if (come != null) Wait();
        return true;
    }

    // Takes the lock again, through the same owner thread.
    public bool TakeAgain() => Take();

    public void Listen(Action onCall)
    {
        come = onCall;
        // When the lock is not held yet, the listener starts later, from TakeMutex or TakeFile.
        if (held != null || lockFile != null) Wait();
    }

    private void Wait()
    {
        // At most one waiting thread; a second Listen only swaps the callback for a later start.
        if (come == null || waiting != null) return;
        var act = come;
        if (OperatingSystem.IsWindows())
        {
            if (call == null) return;
            var wait = call;
            var quit = this.quit = new ManualResetEvent(false);
            waiting = new Thread(() =>
            {
                // Index 0 is quit, so Release ends the loop; index 1 is a call, and the auto-reset
                // event rearms for the next one.
                try { while (WaitHandle.WaitAny(new WaitHandle[] { quit, wait }) == 1) act(); }
                catch (Exception) { }
            })
            {
                IsBackground = true, Name = "Sellanix come forward",
            };
            waiting.Start();
        }
        else
        {
            var l = listener;
            if (l == null) return;
            waiting = new Thread(() =>
            {
                // Each connection counts as one call; the connection itself carries nothing.
                // Disposing the listener throws out of Accept and ends the loop.
                try { while (true) { using (l.Accept()) act(); } }
                catch (Exception) { }
            })
            {
                IsBackground = true, Name = "Sellanix come forward",
            };
            waiting.Start();
        }
    }

    public void Release()
    {
        // The listener goes first: disposing it throws the waiting thread out of Accept.
        try { listener?.Dispose(); } catch (Exception) { }
        listener = null;
        try
        {
            quit?.Set();
            // Waits at most two seconds, so a callback that hangs cannot hold up shutdown.
            waiting?.Join(2000);
        }
        catch (Exception) { }
        waiting = null; quit = null;
        try { call?.Dispose(); } catch (Exception) { }
        call = null;
        if (lockFile != null)
        {
            // The socket file is removed only by the process that holds the lock file, and before it
            // lets go of it, so a launch that takes the lock next never loses its own socket.
            try { File.Delete(SocketPath(folder, testRoot)); } catch (Exception) { }
            try { lockFile.Dispose(); } catch (Exception) { }
            lockFile = null;
        }
        // Only the owner thread may release the mutex, so the release is queued there.
        if (held == null || asks == null) return;
        var done = new TaskCompletionSource();
        asks.Add(() =>
        {
            try { held?.ReleaseMutex(); } catch (Exception) { }
            held?.Dispose();
            held = null;
            done.SetResult();
        });
        // Gives up after five seconds rather than hang when the owner thread is stuck.
        done.Task.Wait(5000);
    }

    /// <summary>
    /// Ending the queue lets the owner thread's loop finish.
    /// </summary>
    public void Dispose() { Release(); asks?.CompleteAdding(); }

    /// <summary>A second instance calling this one forward. False when nobody is listening.</summary>
    public static bool CallForward(string folder, string? testRoot)
    {
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                using var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                // Connecting alone is the call; a missing socket file or nobody listening ends in
                // false.
                s.Connect(new UnixDomainSocketEndPoint(SocketPath(folder, testRoot)));
                return true;
            }
            catch (Exception) { return false; }
        }
        try
        {
            // Only opens the event, never makes one, so with no instance running this returns
            // false and does not leave an event behind.
            if (!EventWaitHandle.TryOpenExisting(ShowName(folder, testRoot), out var wait)) return false;
            using (wait)
            {
                // The window belongs to another process, so the right
                // to take the foreground has to be given up to it.
                try { AllowSetForegroundWindow(-1); } catch (Exception) { }
                // -1 is ASFW_ANY, which gives the right to come forward to any process.
                return wait.Set();
            }
        }
        catch (Exception) { return false; }
    }

    private static string RuntimeDir
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // Falls back to the temp folder when XDG_RUNTIME_DIR is unset, empty or missing, as it
            // often is on macOS.
            return dir is { Length: > 0 } && Directory.Exists(dir) ? dir : Path.GetTempPath();
        }
    }

    // FNV-1a again, over the same folder and test root as the mutex name.
    private static string FileStem(string folder, string? testRoot)
        => Identity.LinuxLockPrefix + Fnv1a64(Same(folder) + (testRoot == null ? "" : "|" + Same(testRoot))).ToString("x16");

    private static string LockPath(string folder, string? testRoot) => Path.Combine(RuntimeDir, FileStem(folder, testRoot) + ".lock");
    private static string SocketPath(string folder, string? testRoot) => Path.Combine(RuntimeDir, FileStem(folder, testRoot) + ".sock");

    private bool TakeFile()
    {
        // Exclusive, and held for the life of the process, so the
        // operating system lets go the moment it dies however that
        // happens.
        try
        {
            // FileShare.None makes a second open fail with an IOException while this stream lives.
            lockFile = new FileStream(LockPath(folder, testRoot), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Another process holds this file.
            return false;
        }
        catch (Exception) { return true; }
        try
        {
            var path = SocketPath(folder, testRoot);
            // A socket file left by a dead holder would make Bind fail, and holding the lock
            // proves nobody else is using it.
            try { File.Delete(path); } catch (Exception) { }
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(4);
        }
        catch (Exception) { listener = null; }
        if (come != null) Wait();
        return true;
    }
}
