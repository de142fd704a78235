using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Sellanix.Logic;

// The benchmark: the game itself measures the frame rate in a fixed list of places, and the
// results are turned into a recommendation. 'average' is frames per second over the whole run,
// '1% low' its average over the slowest 1 % of the frames; the recommendation goes by the 1% low.
public sealed class Benchmark : IBenchmarkRunner
{
    private readonly SellanixContext ctx;
    public Benchmark(SellanixContext ctx) => this.ctx = ctx;

    // Where the game writes results and, while a run is under way, the options file being replaced.
    public string WorkFolder => Path.Combine(ctx.WorkFolder, "benchmark");
    private string Marker => Path.Combine(WorkFolder, "restore.txt");

    private static string OptionsOf(string game) => Path.Combine(game, "sellanix_options.ini");

    public static readonly IReadOnlyList<BenchPlace> Places = new BenchPlace[]
    {
        new ("Hyrule Field", 1001), new ("Castle Town Market", 1003),
        new ("Kokiri Forest", 1000), new ("Lake Hylia", 1007),
    };

    public const string KCap = "frame_rate_cap", KVsync = "vsync", KSteady = "steady_frame_rate",
                        KUpscaler = "dlss", KResolution = "resolution",
                        KFrameGen = "frame_generation";
    public const int UpGame = 0, UpDlss = 1, UpFsr3 = 3,
                     ResQuality = 3, ResBalanced = 5,
                     CapUncapped = 5, SteadyRefreshSteps = 2;
    public const string KHelpers = "replay_helper_threads";
    public const int HelpersOff = 0, HelpersAutomatic = 8;
    public const double HelperMargin = 1.03;

    // The lowest first, so the highest cap the run holds wins.
    private static readonly (int value, int fps)[] Caps = { (0, 60), (2, 120), (3, 144), (5, 240) };

    // Whether the built game knows the benchmark: its executable carries the variable's name.
    // Cached per file, size and write time.
    private static readonly Dictionary<string, bool> supportCache = new();
    /// <summary>
    /// The executable is read in 4 MiB chunks; the last 12 bytes of each chunk (the name's 13 bytes
    /// less one) are carried to the front of the buffer so a name split across two reads is still
    /// found. The cache key holds length and write time, so a rebuilt executable is scanned again.
    /// Any failure, a missing file included, counts as no support.
    /// </summary>
    public static bool Supports(string exe)
    {
        try
        {
            var fi = new FileInfo(exe);
            string cacheKey = exe + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            lock (supportCache)
                if (supportCache.TryGetValue(cacheKey, out bool cached))
                    return cached;
            byte[] name = "HOS_BENCHMARK"u8.ToArray();
            bool supports = false;
            using (var s = File.OpenRead(exe))
            {
                var buf = new byte[4 * 1024 * 1024];
                // 'have' is the count of bytes carried over; the next read fills the buffer after
                // them.
                int keep = name.Length - 1, n, have = 0;
                while (!supports && (n = s.Read(buf, have, buf.Length - have)) > 0)
                {
                    int avail = have + n;
                    supports = buf.AsSpan(0, avail).IndexOf(name) >= 0;
                    // Never more than keep bytes are carried, so a match already checked can't be
                    // found twice, and the buffer always has room to read into.
                    have = Math.Min(keep, avail);
                    Array.Copy(buf, avail - have, buf, 0, have);
                }
            }
            lock (supportCache) supportCache[cacheKey] = supports;
            return supports;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The test environment variable is honoured only when a test root is set.
    /// </summary>
    public bool Ready(string exe) => Supports(exe) || ctx.TestRoot != null
        && ctx.Env("SELLANIX_BENCH_ASSUME") == "1";               // the harness's worker has no marker

    /// <summary>Puts back the options file of a run that never reached its end, if one crashed out
    /// or the program was closed. A file that was not there before the run is removed again.</summary>
    public void RestoreIfLeft()
    {
        try
        {
            // The marker holds two lines: the options path, then the backup path or "none" when no
            // options file existed before the run.
            if (!File.Exists(Marker)) return;
            var m = File.ReadAllLines(Marker);
            string? options = m.ElementAtOrDefault(0), kept = m.ElementAtOrDefault(1);
            // The path comes from a file on disk, so it is checked against the game before
            // anything there is deleted or overwritten.
            if (options != null && ctx.AllowedForGame(options))
            {
                if (kept == "none") File.Delete(options);
                else if (kept != null && File.Exists(kept)) BenchIni.Restore(kept, options);
                ctx.Log.Write("benchmark: the options file put back after a cut-off run: " + options);
            }
            // The marker goes even when its lines were unusable, so a broken marker is not read
            // again on every start.
            File.Delete(Marker);
        }
        catch (Exception ex) { ctx.Log.Write("benchmark: putting the options back: " + ex.Message); }
    }

    // The upscaler a second pass would try: DLSS on an NVIDIA card whose game has it, FSR 3.1 on
    // every other. None when an upscaler is already on.
    public (int upscaler, string name)? SecondPass(string game, IReadOnlyDictionary<string, int> now)
    {
        // A run that already had an upscaler on measured it; there is nothing left for a second
        // pass to try.
        if (now.TryGetValue(KUpscaler, out int u) && u != UpGame) return null;   // already measured
        if (Gpus.HasNvidia() && new Game(ctx).HasDlss(game))
            return (UpDlss, "NVIDIA DLSS");
        return (UpFsr3, "AMD FSR 3.1");
    }

    /// <summary>One run of the game in benchmark mode, from a copy of the player's folder and with
    /// the options the measurement needs; the player's options file is put back afterwards.
    /// `upscaler` is set for a run with an upscaler on, `helperTest` for the helper-thread test.</summary>
    public async Task<BenchRun> RunOnceAsync(string game, (int upscaler, string name)? upscaler,
        IProgress<BenchmarkProgress>? progress, CancellationToken token, bool helperTest = false)
    {
        Game built = new (ctx);
        string exe = built.FindExe(game) ?? throw new BenchmarkException("There is no built game in " + game + ".");
        if (!Ready(exe))
            throw new BenchmarkException("Your game was built before the benchmark existed: it comes with the next update.");
        if (built.IsRunning(game))
            throw new BenchmarkException("Close the game first: the benchmark starts it by itself.");
        if (new Saves(ctx).Newest(game) == null)
            throw new BenchmarkException("Play until your first save, then run it: the benchmark starts from your newest save.");
        string ini = OptionsOf(game);
        if (!ctx.AllowedForGame(ini)) throw new BenchmarkException(ctx.TestOnly);
        Directory.CreateDirectory(WorkFolder);
        // This must come before the backup below: otherwise a leftover, already changed options
        // file would be backed up as the player's.
        RestoreIfLeft();     // a run cut off earlier may have left its options in the game folder

        // Its own copy of the player's folder, so the run leaves what the player has untouched.
        string userCopy = Path.Combine(WorkFolder, "user");
        // A copy left by an earlier run is removed so no stale save reaches this one.
        if (Directory.Exists(userCopy)) Directory.Delete(userCopy, true);
        CopyUser(ctx.Platform.UserFolder(game), userCopy);

        // Options are put back whatever happens. What was there is written to disk first, so a run
        // cut off by a crash can still be put back.
        string backup = Path.Combine(WorkFolder, "options.backup.ini");
        bool hadOptions = File.Exists(ini);
        if (hadOptions) File.Copy(ini, backup, true);
        // The marker is written before the options are touched, so a crash at any later point
        // leaves enough on disk for RestoreIfLeft.
        File.WriteAllLines(Marker, new[] { ini, hadOptions ? backup : "none" });

        string results = Path.Combine(WorkFolder, "results.json");
        // An old result file would otherwise be read as this run's.
        if (File.Exists(results)) File.Delete(results);
        DateTime t0 = DateTime.UtcNow;
        try
        {
            // The measurement runs uncapped, without vsync, steady frame rate or frame generation.
            var changes = new Dictionary<string, int>
            {
                [KCap] = CapUncapped, [KVsync] = 0, [KSteady] = 0,
                [KFrameGen] = 0,
            };
            // With an upscaler, at quality resolution.
            if (upscaler is { } u) { changes[KUpscaler] = u.upscaler; changes[KResolution] = ResQuality; }
            // The helper-thread test needs the threads on: a setting outside 1..7 becomes Automatic.
            if (helperTest && (!BenchIni.Read(ini).TryGetValue(KHelpers, out int helpersWanted)
                               || helpersWanted is < 1 or > 7))
                changes[KHelpers] = HelpersAutomatic;
            BenchIni.Set(ini, changes);

            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = game,
                RedirectStandardError = true, RedirectStandardOutput = true };    // the hooks' log lines
            foreach (string a in new[] { Path.Combine(game, "image.bin"), "--romfs", Path.Combine(game, "romfs"),
                "--user", userCopy }) psi.ArgumentList.Add(a);
            psi.Environment["HOS_BENCHMARK"] = results;
            psi.Environment["HOS_OOT_CHEATS"] = "1";
            psi.Environment["HOS_OOT_PROTECT_HEARTS"] = "1";
            psi.Environment["HOS_INPUT_SCRIPT_BACKGROUND"] = "1";
            psi.Environment["HOOKSHOT_NO_UPDATE_CHECK"] = "1";
            if (helperTest) psi.Environment["HOS_BENCH_HELPERS"] = "1";
            string? gameEnv = ctx.Env("SELLANIX_BENCH_GAME_ENV");
            if (!string.IsNullOrEmpty(gameEnv))
                foreach (string kv in gameEnv.Split(';'))
                {
                    // Only the first '=' splits, so a value may itself hold '='; an entry with no
                    // name before '=' is skipped.
                    int e = kv.IndexOf('=');
                    if (e > 0) psi.Environment[kv[..e]] = kv[(e + 1)..];
                }

            string logPath = Path.Combine(WorkFolder, upscaler == null ? "run.log" : "run-upscaler.log");
            using var log = new StreamWriter(logPath, false, new System.Text.UTF8Encoding(false))
                { AutoFlush = true };
            object logLock = new();
            string? state = null;
            // Every line goes to the log; a "bench: " line says what the game is doing.
            void OnLine(string? line)
            {
                if (line == null) return;
                // Output and error lines arrive on separate threads, so writes to the log are
                // serialised; 'state' keeps whichever "bench: " line came last.
                lock (logLock) log.WriteLine(line);
                int at = line.IndexOf("bench: ", StringComparison.Ordinal);
                if (at >= 0) state = line[(at + 7)..].Trim();
            }
            using Process p = Process.Start(psi) ?? throw new BenchmarkException("The game would not start.");
            GameJob.Tie(p);   // closing the program closes the game
            p.ErrorDataReceived += (_, e) => OnLine(e.Data);
            p.OutputDataReceived += (_, e) => OnLine(e.Data);
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            ctx.Log.Write("benchmark: started the game in benchmark mode (pid " + p.Id + ")"
                + (upscaler is { } ? " with " + upscaler.Value.name : "")
                + (helperTest ? ", with the helper-thread test" : ""));
            // On cancel the game is first asked to close, and given 15 seconds, before it and its
            // child processes are killed.
            using var reg = token.Register(() => { try { if (!p.HasExited)
            { if (!p.CloseMainWindow() || !p.WaitForExit(15_000)) p.Kill(entireProcessTree: true); } } catch { } });
            while (!p.HasExited)
            {
                progress?.Report(new BenchmarkProgress("run", state ?? "", 1, 1, null, 0, state ?? "Starting the game"));
                // A cancel breaks out of polling rather than throwing here, so the wait below
                // still lets the game close and the log drain.
                try { await Task.Delay(500, token); } catch (OperationCanceledException) { break; }
            }
            // Bounded to 20 seconds so a game that hangs on exit can't hold the run; a timeout is
            // ignored and the cancel check follows.
            try { await p.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20)); } catch { }
            token.ThrowIfCancellationRequested();
            if (!File.Exists(results))
                throw new BenchmarkException("The game closed without results"
                    + (p.HasExited ? " (exit code " + p.ExitCode + ")" : "") + ". Its log is in " + logPath + ".");
            var run = ReadResults(results, DateTime.UtcNow - t0);
            // The game reports a stop asked for in-game as cancellation, the same as a cancel from
            // the program.
            if (run.Stopped) throw new OperationCanceledException();
            // Callers take the minimum over the places, which needs at least one.
            if (run.Scenes.Count == 0) throw new BenchmarkException(run.Error ?? "The benchmark measured nothing.");
            return run;
        }
        finally
        {
            try
            {
                // Runs whether the run succeeded, failed or was cancelled; a file the run created
                // where none existed is deleted.
                if (hadOptions) BenchIni.Restore(backup, ini);
                else if (File.Exists(ini)) File.Delete(ini);
                File.Delete(Marker);
            }
            catch (Exception ex) { ctx.Log.Write("benchmark: putting the options back: " + ex.Message); }
            try { Directory.Delete(userCopy, true); } catch { }
        }
    }

    /// <summary>The game's result file.</summary>
    public static BenchRun ReadResults(string path, TimeSpan took)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        var scenes = new List<PlaceResult>();
        if (root.TryGetProperty("scenes", out var arr))
            foreach (var s in arr.EnumerateArray())
            {
                // Helper figures are kept only when the object has both an "off" and an "on" half;
                // "first" records which half was measured first.
                HelperHalves? helpers = null;
                if (s.TryGetProperty("helpers", out var h) && h.ValueKind == JsonValueKind.Object
                    && h.TryGetProperty("off", out var off) && h.TryGetProperty("on", out var on))
                    helpers = new HelperHalves(Num(off, "avg"), Num(off, "low1"), Num(on, "avg"), Num(on, "low1"),
                        h.TryGetProperty("first", out var first) && first.GetString() == "on")
                        { OffTimes = Times(off), OnTimes = Times(on) };
                string name = s.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                scenes.Add(new PlaceResult(name, Num(s, "avg"), Num(s, "low1"), false)
                    {
                        Low01 = Num(s, "low01"),
                        FrameTimes = Times(s), Helpers = helpers,
                    });
            }
        var skipped = new List<string>();
        if (root.TryGetProperty("skipped", out var skippedSeen) && skippedSeen.ValueKind == JsonValueKind.Array)
            foreach (var p in skippedSeen.EnumerateArray())
            { var s = p.GetString(); if (!string.IsNullOrEmpty(s)) skipped.Add(s); }
        int? threads = root.TryGetProperty("helper_test", out var ht) && ht.TryGetProperty("threads", out var th)
            && th.TryGetInt32(out int t) ? t : null;
        return new BenchRun(scenes,
                            root.TryGetProperty("gpu", out var g) ? g.GetString() : null,
                            root.TryGetProperty("stopped", out var stopped) && stopped.ValueKind == JsonValueKind.True,
                            root.TryGetProperty("error", out var err) ? err.GetString() : null, took)
               { Skipped = skipped, HelperThreads = threads };
    }

    /// <summary>
    /// A missing or non-numeric figure reads as 0.
    /// </summary>
    private static double Num(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.TryGetDouble(out double d) ? d : 0;
    private static List<double> Times(JsonElement e)
    {
        var list = new List<double>();
        if (e.TryGetProperty("frametimes_ms", out var ts))
            foreach (var t in ts.EnumerateArray())
                if (t.TryGetDouble(out double d)) list.Add(d);
        return list;
    }

    /// <summary>One combined benchmark turn. The first run measures the game as it stands; the
    /// result says what to change.</summary>
    public async Task<BenchmarkResult> RunBenchmarkAsync(
        BenchmarkRequest request,
        IProgress<BenchmarkProgress>? progress,
        CancellationToken token)
    {
        // A cut-off run's options are put back before they are read as the player's.
        RestoreIfLeft();
        var now = BenchIni.Read(OptionsOf(request.GameFolder));
        var first = await RunOnceAsync(request.GameFolder, null, progress, token);
        var changes = Recommend(now, first.Scenes, null, null, DisplayHz());
        return new(first.Scenes, null, null, changes,
            Summary(first.Scenes, null, null) + SkippedNote(first.Skipped), first.Took);
    }

    private static void CopyUser(string from, string to)
    {
        Directory.CreateDirectory(to);
        // A player with no folder yet gets an empty copy.
        if (!Directory.Exists(from)) return;                 // a new player's folder
        foreach (string f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(from, f);
            // Temp files and the save lock stay behind.
            if (!rel.StartsWith("temp", StringComparison.OrdinalIgnoreCase)
                && !Path.GetFileName(f).Equals("save.lock", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, rel))!);
                File.Copy(f, Path.Combine(to, rel), true);
            }
        }
    }

    /// <summary>The recommendation's changes, every one against the setting that is already there:
    /// a change that would leave the setting as it stands is not a change, and the edit leaves that
    /// key alone.</summary>
    public static List<SettingChange> Recommend(IReadOnlyDictionary<string, int> now,
        IReadOnlyList<PlaceResult> p1, IReadOnlyList<PlaceResult>? p2, (int upscaler, string name)? second,
        int displayHz)
    {
        // The setting as it stands, or the game's default where the file does not hold it.
        int Now(string k, int initial) => now.TryGetValue(k, out int v) ? v : initial;

        var changes = new List<SettingChange>();
        // Min throws on an empty list; RunOnceAsync never returns a run without places.
        double low1 = p1.Min(r => r.OnePercentLow);
        // The upscaler only counts when it lifts the slowest place's 1% low by at least 15 %: from
        // 50 fps it must reach 57.5.
        bool betterUpscaler = p2 != null && second != null
            && p2.Min(r => r.OnePercentLow) >= low1 * 1.15;
        var judged = betterUpscaler ? p2! : p1;
        double hold = judged.Min(r => r.OnePercentLow);

        int cap = 0;
        // Caps run from the lowest, so the last one that passes wins. With a hold of 130 fps on a
        // 144 Hz display, 60 and 120 pass and the value is 2. The +1 lets a 59 Hz display still
        // take the 60 cap; an unknown display (0) limits nothing, and a hold under 60 leaves 0.
        foreach (var (value, fps) in Caps)
            if (hold >= fps && (displayHz <= 0 || fps <= displayHz + 1)) cap = value;

        // A place whose 1% low falls under 80 % of its average counts as dropping: at an average
        // of 100, a low of 79 does.
        bool drops = judged.Any(r => r.OnePercentLow < r.AverageFps * 0.8);

        // When the upscaler did not win, from and to are equal, so the change is a no-op and Apply
        // skips it.
        changes.Add(new SettingChange(KUpscaler, "Upscaler", Now(KUpscaler, UpGame),
            betterUpscaler ? second!.Value.upscaler : Now(KUpscaler, UpGame)));
        if (betterUpscaler) changes.Add(new SettingChange(KResolution, "Render resolution",
            Now(KResolution, 1), hold < 60 ? ResBalanced : ResQuality));
        changes.Add(new SettingChange(KCap, "Game frame rate cap", Now(KCap, 0), cap));
        changes.Add(new SettingChange(KSteady, "Steady frame rate", Now(KSteady, 0),
            drops ? SteadyRefreshSteps : Now(KSteady, 0)));
        // Frame generation is listed but always left as it stands.
        changes.Add(new SettingChange(KFrameGen, "Frame generation", Now(KFrameGen, 0), Now(KFrameGen, 0)));
        return changes;
    }

    /// <summary>The replay helper thread setting the places speak for: off when none was faster with
    /// them, the player's setting when all were (Automatic where that was off), Automatic otherwise.
    /// None when the run did not test them.</summary>
    public static SettingChange? RecommendHelpers(IReadOnlyDictionary<string, int> now, IReadOnlyList<PlaceResult> places)
    {
        var verdicts = places.Where(p => p.Helpers is not null).Select(p => p.Helpers!.Verdict).ToList();
        if (verdicts.Count == 0) return null;
        // A stored value outside 0..8 is treated as Automatic.
        int from = now.TryGetValue(KHelpers, out int v) && v is >= 0 and <= HelpersAutomatic ? v : HelpersAutomatic;
        // A verdict of 1 means the place was faster with the helpers. None faster gives off; all
        // faster keeps the player's count, with off raised to Automatic; a mix gives Automatic.
        int to = !verdicts.Contains(1) ? HelpersOff
            : verdicts.All(x => x == 1) ? (from == HelpersOff ? HelpersAutomatic : from)
            : HelpersAutomatic;
        return new SettingChange(KHelpers, "Replay helper threads", from, to);
    }

    /// <summary>The places as the helper-thread row would play them: the figures with the threads on
    /// where `row` is not 0 and they were faster, else those with them off.</summary>
    public static IReadOnlyList<PlaceResult> AsRecommended(IReadOnlyList<PlaceResult> places, int row)
        => places.Select(p =>
        {
            var h = p.Helpers;
            if (h is null) return p;
            // Row 0 means the threads off. A place takes the "on" figures only when its average
            // was higher with them.
            return row != 0 && h.OffFps < h.OnFps
                ? p with { AverageFps = h.OnFps, OnePercentLow = h.OnLow, FrameTimes = h.OnTimes }
                : p with { AverageFps = h.OffFps, OnePercentLow = h.OffLow, FrameTimes = h.OffTimes };
        }).ToList();

    public static string HelperNote(BenchRun run)
    {
        if (run.HelperThreads is not { } threads) return "";
        // A count below 2 means the game could not compare the helpers on this PC.
        if (threads < 2) return " The helper-thread test could not run: the game has no replay helper threads on this PC.";
        var tested = run.Scenes.Where(p => p.Helpers is not null).ToList();
        if (tested.Count == 0) return "";
        var ahead = tested.Where(p => p.Helpers!.Verdict == 1).Select(p => Html(p.Place) + " " + Gain(p.Helpers!)).ToList();
        var behind = tested.Where(p => p.Helpers!.Verdict == -1).Select(p => Html(p.Place) + " " + Gain(p.Helpers!)).ToList();
        string what = $" With the {threads} replay helper threads on: ";
        if (ahead.Count == tested.Count) return what + "faster everywhere (" + string.Join(", ", ahead) + ").";
        // With no faster place and none slower, every place stayed within 3 %.
        if (ahead.Count == 0) return what + (behind.Count > 0 ? "faster nowhere, slower in " + string.Join(", ", behind) : "no place more than 3 % apart") + ", so they are better off.";
        return what + "faster in " + string.Join(", ", ahead) + ", not elsewhere, so Automatic decides as you play.";
    }

    /// <summary>
    /// The ratio shown as a signed whole percent: 103 on against 100 off gives "+3%". The invariant
    /// culture keeps the sign and percent the same in every locale.
    /// </summary>
    internal static string Gain(HelperHalves h) => (h.OnFps / h.OffFps - 1).ToString("+0%;-0%;0%", System.Globalization.CultureInfo.InvariantCulture);

    public static string SkippedNote(IReadOnlyList<string> skipped)
        => skipped.Count == 0 ? "" : " " + string.Join(" and ", skipped.Select(Html))
            + (skipped.Count == 1 ? " was" : " were") + " left out: the game would not take Link there from your save.";

    // Every string from a result file is encoded before it goes on screen.
    private static string Html(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    public static string Summary(IReadOnlyList<PlaceResult> p1, IReadOnlyList<PlaceResult>? p2, string? second)
    {
        double low1 = p1.Min(r => r.OnePercentLow);
        string text = low1 >= 60
            ? $"Your PC holds <b>above 60 fps everywhere</b> at your settings (the slowest place's low: {low1:0})."
            : $"At your settings the slowest place dips to {low1:0} fps.";
        if (p2 != null && second != null)
        {
            double on = p2.Min(r => r.OnePercentLow);
            // The same 15 % threshold as Recommend, so the text and the recommendation agree.
            text += on >= low1 * 1.15
                ? $" With {Html(second)} the slowest place holds {on:0}, so it is worth turning on."
                : $" {Html(second)} changed little here ({on:0}), so it stays as it is.";
        }
        return text;
    }

    // The display's refresh rate; Windows only, 0 where it is unknown.
    public static int DisplayHz()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        try
        {
            // dmSize has to be set before the call. Mode -1 asks Windows for the current settings.
            var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
            return EnumDisplaySettings(null!, -1, ref dm) ? dm.dmDisplayFrequency : 0;
        }
        catch { return 0; }
    }

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels; public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    }

    // Writes the changes that change something into the game's options file.
    public void Apply(string gameFolder, IReadOnlyList<SettingChange> changes)
    {
        string ini = OptionsOf(gameFolder);
        if (!ctx.AllowedForGame(ini)) throw new BenchmarkException(ctx.TestOnly);
        // Only entries whose setting would really change are written; keys left alone stay as the
        // player had them.
        BenchIni.Set(ini, changes.Where(c => c.Changes).ToDictionary(c => c.Key, c => c.To));
    }
}
