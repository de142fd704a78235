/*
 * Runs one build request through a BuildRunner while keeping the work screen's headline, time-left
 * text, progress bar and step list up to date, then shows whether the build stopped, failed or
 * finished. Screen updates come from runner events, stage changes and a one-second timer. All of
 * them go through one lock and are limited to one every 250 ms unless forced. After the run, the
 * timer is shut off before a last forced update and the log is flushed. A finished build saves its
 * folder as the game folder, then opens the done screen, or for an update goes home with a notice.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Photino.NET;
using Sellanix.Core;
using Sellanix.Launcher.Host;
using Sellanix.Logic;

namespace Sellanix.Launcher;

/// <summary>
/// The launcher's half of the page-to-host bridge: the tools and the game build on one side, JSON
/// messages to and from the page on the other. The window itself is <c>Host.IHost</c>.
/// </summary>
public sealed partial class Backend {
    private sealed record KitFile(string Name, string Page);

    /// <summary>Runs one build on the work screen, then shows how it ended.</summary>
    private async Task RunBuild(BuildRequest req, CancellationToken token) {
        BuildRunner r = runner = new BuildRunner(ctx);
        BuildEstimate est = Estimate(req.IsUpdate);
        StartLog();
        r.Line += l => { lock (logOut) logOut.AppendLine(l); };
        DateTime last = DateTime.MinValue;
        // An update says "Updating to" plus the release tag only when a release is known and the
        // work kind is "update", and otherwise "Building your game again". A new build says
        // "Building your game".
        string eb = req.IsUpdate ? release != null && workKind == "update" ? "Updating to " + release.Tag : "Building your game again" : "Building your game";
        object pushGate = new();
        bool ticking = true;

        void Push(bool force = false) {
            lock (pushGate) {
                // If the last update was 100 ms ago, an unforced update is dropped. Stage changes
                // and the opening and closing updates pass force so they always show.
                if (!force && (DateTime.UtcNow - last).TotalMilliseconds < 250) return;
                last = DateTime.UtcNow;
                BuildEstimate now = r.Estimate ?? est;
                TimeSpan left = BuildClock.Remaining(now, r.Tracker);
                // The bar runs from 0.08 to 1, so a build halfway through shows 0.08 + 0.92 × 0.5
                // = 0.54. Only new builds get the three-step trail.
                WorkScreen(eb, BuildClock.LeftText(left), 0.08 + 0.92 * Fraction(now, r.Tracker), Steps(null, (now, r.Tracker)),
                    "Keep this window open; you can minimize it. You get a notice when the game is ready.", true,
                    req.IsUpdate ? null : new[] { ("Your game", "done"), ("Build", "now"), ("Play", "") });
            }
        }

        r.Event += _ => Push();
        r.StageChanged += (_, _) => Push(true);
        Push(true);
        Go("work");
        using CancellationTokenRegistration stop = token.Register(() => r.Stop());
        lastFailure = null;
        // The first tick comes one second after start. Each tick checks ticking under the same
        // lock, so it cannot update the screen once the run is over.
        Timer tick = new(_ => { lock (pushGate) { if (ticking) Push(); } }, null, 1000, 1000);
        BuildResult result;
        try {
            result = lastResult = await r.RunAsync(req, token);
        } finally {
            // A tick that is waiting for the lock sees ticking as false and skips its update.
            lock (pushGate) ticking = false;
            tick.Dispose();
        }
        Push(true);
        FlushLog();
        logTimer?.Dispose();
        logTimer = null;
        // Cancellation is checked before success, so a stopped build shows the stopped screen and
        // not a failure.
        if (result.Cancelled) {
            WorkStopped();
            return;
        }
        if (!result.Success) {
            WorkFailed("The build stopped", result.Failure ?? "It ended without saying why.", null);
            return;
        }
        if (result.Folder != null) {
            ctx.Settings.GameFolder = result.Folder;
            UseMedia(result.Folder);
        }
        string took = BuildClock.Span(result.Elapsed);
        string ready = result.ShadersNotPrepared != null ? "The shaders get prepared the first time you play." : "Shaders ready for your graphics card · your controller works out of the box";
        SendState(new JsonObject {
            ["done"] = new JsonObject {
                ["eb"] = (req.IsUpdate ? "Built again in " : "Built in ") + took,
                ["lead"] = "In " + ShortPath(result.Folder) + " · " + ready,
            },
        });
        RefreshHome();
        if (req.IsUpdate) {
            Go("home");
            Toast("<b>&#9670;</b> " + (release != null && workKind == "update" ? "Updated to " + H(release.Tag) : "Built again") + " · your saves, mods and shaders stayed", "success");
        } else {
            Go("done");
        }
    }
}
