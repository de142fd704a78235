using System.Runtime.InteropServices;
using Sellanix.Launcher.Host;
using Sellanix.Logic;

namespace Sellanix.Launcher;

internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        string data = DataDir();
        Directory.CreateDirectory(data);
        // Set first, so everything from startup on goes to the file, not standard error.
        Log.FilePath = Path.Combine(data, "launcher.log");
        Log.Write("start " + string.Join(' ', args));
        bool devTools = args.Contains("--devtools") || Environment.GetEnvironmentVariable("SELLANIX_DEVTOOLS") == "1";

        SellanixContext ctx = SellanixContext.Create(null, null);
        StartupResult start = Startup.Run(ctx, args);
        Log.Write("startup: " + start.Screen + (start.Message != null ? " (" + start.Message + ")" : ""));
        // The Exit screen ends the launcher with the exit code startup chose.
        if (start.Screen == StartScreen.Exit) return start.ExitCode;

        Content content = new();
        foreach (string lib in new[] { "libgtk-3.so.0", "libwebkit2gtk-4.1.so.0", "libnotify.so.4" }) {
            // Without GTK, WebKitGTK and libnotify the window cannot open; exit code 4 reports
            // this.
            if (!NativeLibrary.TryLoad(lib, out _)) {
                Log.Write("missing " + lib + ": the classic builder window opens instead");
                return 4;
            }
        }
        LinuxHost host = new(content, Path.Combine(data, "webview"), devTools);
        Backend backend = new(host, content, ctx, start, data);
        ((IHost)host).Message += backend.OnMessage;
        ((IHost)host).Run();
        // Run returns only when the window closes, so shutdown follows it.
        backend.Shutdown();
        Log.Write("end");
        return 0;
    }

    /// <summary>
    /// Where the launcher keeps its own state across runs: under the test root when one is set,
    /// in local application data on Windows, and in the XDG cache folder elsewhere.
    /// </summary>
    private static string DataDir() {
        string? test = Environment.GetEnvironmentVariable("SELLANIX_TEST_ROOT");
        // The test root is made absolute, so a relative value does not depend on the working
        // folder.
        if (!string.IsNullOrEmpty(test)) return Path.Combine(Path.GetFullPath(test), "launcher");
        if (OperatingSystem.IsWindows()) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SellanixOnline", "launcher");
        string xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ?? "";
        // An empty XDG_CACHE_HOME counts as unset and falls back to ~/.cache.
        return Path.Combine(string.IsNullOrEmpty(xdg) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache") : xdg, "sellanix-online-launcher");
    }
}
