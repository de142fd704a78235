namespace Sellanix.Launcher;

/// <summary>A small append-only log; without a file it goes to standard error.</summary>
public static class Log {
    private static readonly object gate = new();
    public static string? FilePath;

    public static void Write(string line) {
        // Every failure is swallowed, so logging never throws into its caller.
        try {
            // The lock keeps lines from different threads whole and in order.
            lock (gate) {
                string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine;
                if (FilePath != null) File.AppendAllText(FilePath, text);
                else Console.Error.Write(text);
            }
        } catch { }
    }
}
