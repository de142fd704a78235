/*
 * Builds the launcher's settings panel, reacts to presses on its rows, and carries out the actions
 * behind them: shortcuts, the Steam library entry with its generated pictures, the help report and
 * the remastered texture pack. SettingsRows rebuilds every row from the current state on each
 * call. SettingPressed dispatches on the same row ids, and most handlers end by calling
 * SendSettings(false) so the panel is drawn again. The texture pack shares the fields
 * packManifest, packCts, packFrac, packLine and packBusy. PackAsk must fetch the manifest before
 * RunPack will start, and a non-null packCts marks a download in progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Photino.NET;
using Sellanix.Core;
using Sellanix.Core.GameFiles;
using Sellanix.Logic;

namespace Sellanix.Launcher;

public sealed partial class Backend
{
    /// <summary>
    /// Returns headings and rows in display order; each row id here has a matching case in
    /// SettingPressed. Where the last argument of Row is true (for example while there is no game
    /// folder), the row's action has nothing to act on yet.
    /// </summary>
    private JsonArray SettingsRows()
    {
        // GameDir is read once so that every row is built from the same folder value.
        var game = GameDir;
        var o = new JsonArray(
            Head("Launcher"),
            new JsonObject { ["id"] = "music", ["label"] = "Music", ["kind"] = "slider" },
            new JsonObject { ["id"] = "sfx", ["label"] = "Sounds", ["kind"] = "slider" },
            Head("Game"),
            Row("folder", "Game folder", game ?? "Not built yet", "Open", false, game is null)
        );
        // The language shown is the saved setting if it is known, else the language the built
        // folder reports, else the default; SettingPressed repeats the same fallback.
        var lang = Languages.Find(ctx.Settings.Language)
            ?? (game is not null ? Languages.Find(Game.FolderLanguage(game)) : null)
            ?? Languages.Default(null);
        // The rebuild note is added only when a folder exists, its language is known, and it
        // differs from the chosen code.
        var built = game is not null ? Game.FolderLanguage(game) : null;
        o.Add(Row("lang", "Game language",
            lang.NativeName + (game is not null && built != null && built != lang.Code
                ? " · needs a build again" : ""),
            "Change", false, false));
        var dlss = new Dlss(ctx);
        if (dlss.Available)
        {
            // wanted says whether the current build includes DLSS. Chosen and built gives
            // "Included", chosen but not built "Included · needs a build again", not chosen but
            // built "Left out · needs a build again", and neither "Left out". With no folder,
            // wanted is false and no note is added.
            var wanted = game is not null && new Game(ctx).HasDlss(game);
            o.Add(Row("dlss", "NVIDIA DLSS",
                dlss.Chosen ? (game is not null && !wanted ? "Included · needs a build again" : "Included")
                : (wanted ? "Left out · needs a build again" : "Left out"),
                dlss.Chosen ? "Leave out" : "Include", false, false));
        }
        o.Add(Row("rebuild", "Build the game again",
            game is null ? "Build the game first" : Capital(RebuildTime()), "Build", false, game is null));
        o.Add(Head("Shortcuts"));
        // The shortcut file is checked on each call, so the value and the button text always agree
        // with what is on disk.
        o.Add(Row("desktop", "Desktop shortcut", HasShortcut(ShortcutPlace.Desktop) ? "On" : "Off",
                  HasShortcut(ShortcutPlace.Desktop) ? "Remove" : "Make", false, false));
        var menu = ctx.IsWindows ? "Start menu" : "Applications menu";
        o.Add(Row("startmenu", menu, HasShortcut(ShortcutPlace.StartMenu) ? "On" : "Off",
                  HasShortcut(ShortcutPlace.StartMenu) ? "Remove" : "Make", false, false));
        o.Add(SteamRow(game));
        o.Add(Head("Help"));
        // Game logs are offered only once the game's executable is found; otherwise the row
        // explains why it cannot open yet.
        var gameLog = GameLogFolder(game);
        o.Add(Row("gamelog", "Game logs", gameLog ?? "Build the game first", "Open", false,
                  gameLog is null));
        o.Add(Row("log", "Launcher log", ctx.Platform.LogFolder(ctx.Home), "Open", false, false));
        o.Add(Row("report", "Report", "What to paste when you ask for help", "Copy", false, false));
        o.Add(Row("discord", "Discord", "discord.gg/sellanix", "Open", false, false));
        o.Add(Row("versions", "Versions", VersionsLine(game), "Copy", false, false));
        o.Add(Head("Remove"));
        o.Add(Row("uninstall", "Uninstall Sellanix", "Your game folders and saves stay", "Uninstall",
                  true, false));
        return o;
    }

    /// <summary>
    /// An empty string comes back unchanged; otherwise only the first character is upper-cased, so
    /// "about an hour" becomes "About an hour".
    /// </summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// The log folder is the game folder itself, and it is returned only when FindExe finds the
    /// executable there.
    /// </summary>
    private string? GameLogFolder(string? game) => game is not null && new Game(ctx).FindExe(game) is not null ? game : null;

    /// <summary>
    /// Gives, for example, "launcher X · tools none · game not built". The game part is "unknown"
    /// when a folder exists but reports no built version.
    /// </summary>
    private string VersionsLine(string? game)
    {
        var built = game is null ? "not built" : Game.BuiltVersion(game) ?? "unknown";
        return $"launcher {BuildInfo.Version} · tools {new Tools(ctx).InstalledVersion ?? "none"} · game {built}";
    }

    private bool HasShortcut(ShortcutPlace place)
    {
        // Any exception while finding or checking the path counts as no shortcut, so building the
        // rows cannot fail here.
        try { return File.Exists(ctx.Platform.ShortcutPath(place)); } catch { return false; }
    }

    /// <summary>
    /// Checks run in order (Steam root, game folder, signed-in user), and the first one missing
    /// yields a row with its reason. An exception from Root is treated the same as Steam being
    /// absent.
    /// </summary>
    private JsonObject SteamRow(string? game)
    {
        var steam = new SteamLibrary(ctx);
        string? root;
        try { root = steam.Root(); } catch { root = null; }
        if (root is null) return Row("steam", "Steam", "Steam is not on this PC", "Add", false, true);
        if (game is null) return Row("steam", "Steam", "Build the game first", "Add", false, true);
        var user = steam.User();
        if (user is null) return Row("steam", "Steam", "Sign in to Steam once first", "Add", false, true);
        // A running Steam only adds a note here; SteamPressed is the step that refuses to change
        // the library while Steam runs.
        var live = steam.Running(root) ? " · close Steam first" : "";
        var target = steam.ShortcutTarget(game);
        return steam.Added(user, target)
            ? Row("steam", "Steam", "In your library" + live, "Remove", false, false)
            : Row("steam", "Steam", "Not in your library" + live, "Add", false, false);
    }

    /// <summary>
    /// Ids that match no case are ignored.
    /// </summary>
    private void SettingPressed(string id)
    {
        var game = GameDir;
        switch (id)
        {
            case "folder":
                if (game is null) Toast("There is no game folder yet. Build the game first.", "error");
                else OpenPlace(game);
                break;
            case "lang":
            {
                var cur = Languages.Find(ctx.Settings.Language)
                    ?? (game is not null ? Languages.Find(Game.FolderLanguage(game)) : null)
                    ?? Languages.Default(null);
                // The last tuple item marks the current language as selected in the list.
                Choice("Game language",
                    "The game's text and voices. A change takes effect when the game is built again.",
                    "settings.lang",
                    Languages.All.Select(l => (l.Code, l.NativeName, l.EnglishName, l.Code == cur.Code)),
                    "Choose", null);
                break;
            }
            case "dlss":
            {
                var dlss = new Dlss(ctx);
                // Turning DLSS off needs no confirmation, but turning it on first shows the
                // licence to accept.
                if (dlss.Chosen) { dlss.TurnOff(); Toast("NVIDIA DLSS is left out from the next build.", "success"); SendSettings(false); break; }
                // The licence is split into paragraphs at blank lines, each one is escaped with H,
                // and single newlines become line breaks: "a\nb\n\nc" becomes
                // "<p>a<br>b</p><p>c</p>".
                var text = string.Join("", dlss.LicenseText.Split("\n\n").Select(p => $"<p>{H(p).Replace("\n", "<br>")}</p>"));
                Ask("NVIDIA DLSS", text, "settings.dlss",
                    new[] { ("no", "Cancel", false), ("yes", "I accept", true) }, AskKey(ref dlssKey));
                break;
            }
            case "rebuild":
                if (game is null) { Toast("Build the game first.", "error"); break; }
                StartRebuild();
                break;
            // Both shortcut rows share one handler, told apart only by the place they map to.
            case "desktop": case "startmenu":
                ToggleShortcut(id == "desktop" ? ShortcutPlace.Desktop : ShortcutPlace.StartMenu);
                break;
            case "steam":
                SteamPressed(game);
                break;
            case "log":
                OpenPlace(ctx.Platform.LogFolder(ctx.Home));
                break;
            case "gamelog":
                // With no executable found, gl is null and the press does nothing.
                var gl = GameLogFolder(game);
                if (gl is not null) OpenPlace(gl);
                break;
            case "report":
                Copy(SettingsReport(game));
                break;
            case "discord":
                OpenLink(DiscordUrl);
                break;
            case "versions":
                Copy("Sellanix " + VersionsLine(game));
                break;
            case "uninstall":
            {
                // The removal plan is shown as two HTML lists, and each entry is capitalised and
                // escaped before it is inserted.
                var plan = new Uninstaller(ctx).Describe();
                string List(IEnumerable<string> l) => "<ul style=\"margin:4px 0 0 20px\">" +
                    string.Join("", l.Select(x => $"<li>{H(Capital(x))}</li>")) + "</ul>";
                Ask("Uninstall Sellanix",
                    $"<p>This removes:</p>{List(plan.Removes)}<p>This keeps:</p>{List(plan.Keeps)}",
                    "settings.uninstall",
                    new[] { ("no", "Keep Sellanix", false), ("yes", "Uninstall", true) }, AskKey(ref uninstallKey));
                break;
            }
        }
    }

    /// <summary>
    /// An unknown code leaves the setting unchanged and shows nothing. Otherwise the code is saved,
    /// and the toast says whether a rebuild is needed, which is only when a built folder has a
    /// different language.
    /// </summary>
    private void LanguageChosen(string code)
    {
        var lang = Languages.Find(code);
        if (lang is null) return;
        ctx.Settings.Language = lang.Code;
        var game = GameDir;
        if (game is not null && Game.FolderLanguage(game) != lang.Code)
            Toast($"{H(lang.NativeName)} is used from the next build. Build the game again to play in it.", "success");
        else
            Toast($"The game's language is {H(lang.NativeName)}.", "success");
        SendSettings(false);
    }

    /// <summary>
    /// Whether the shortcut file exists decides between removing and making it. The matching
    /// Desktop or StartMenu setting follows the result, and any exception is logged and shown,
    /// while the panel is still refreshed afterwards.
    /// </summary>
    private void ToggleShortcut(ShortcutPlace place)
    {
        var path = ctx.Platform.ShortcutPath(place);
        try
        {
            ctx.Require(path);
            if (File.Exists(path))
            {
                File.Delete(path);
                if (place == ShortcutPlace.Desktop) ctx.Settings.Desktop = false;
                else ctx.Settings.StartMenu = false;
                Toast("The shortcut is removed.", "success");
            }
            else
            {
                // On Windows the shortcut points at SellanixSetup.exe in the install folder when
                // there is one, else at the running program. Elsewhere it points at the APPIMAGE
                // path when that variable is set, else at the running program.
                var setup = ctx.IsWindows
                    ? (ctx.InstalledDir is { } d ? Path.Combine(d, "SellanixSetup.exe") : ctx.SelfPath)
                    : (ctx.Env("APPIMAGE") ?? ctx.SelfPath);
                ctx.Platform.CreateShortcut(place, new Shortcut(setup, "", Path.GetDirectoryName(setup),
                    setup, "Play Sellanix Online", "Sellanix Online"));
                // The file is checked again after creating it, because a creation call that
                // doesn't throw is not taken as proof that the shortcut exists; the setting keeps
                // what is there.
                var made = File.Exists(path);
                if (place == ShortcutPlace.Desktop) ctx.Settings.Desktop = made;
                else ctx.Settings.StartMenu = made;
                Toast(made ? "The shortcut is made." : "The shortcut could not be made.",
                      made ? "success" : "error");
            }
        }
        catch (Exception e) { Log.Write("shortcut: " + e.Message); Toast($"The shortcut could not be changed: {H(e.Message)}", "error"); }
        SendSettings(false);
    }

    /// <summary>
    /// Repeats the checks of SteamRow, and also refuses while Steam is running. The result of Added
    /// picks between removing and adding the entry. Only Steam, invalid-operation and IO exceptions
    /// become toasts; any other exception leaves this method.
    /// </summary>
    private void SteamPressed(string? game)
    {
        var steam = new SteamLibrary(ctx);
        var root = steam.Root();
        if (root is null) { Toast("Steam is not on this PC.", "error"); return; }
        if (game is null) { Toast("Build the game first, then add it to Steam.", "error"); return; }
        var user = steam.User();
        if (user is null) { Toast("Start Steam, sign in once, close it, then try again.", "error"); return; }
        if (steam.Running(root))
        {
            Toast(H(SteamLibrary.CloseFirst), "error");
            return;
        }
        var target = steam.ShortcutTarget(game);
        try
        {
            if (steam.Added(user, target)) { steam.Remove(user, target); Toast("Sellanix is out of your Steam library.", "success"); }
            else { steam.Add(user, target, SteamPictures()); Toast("Sellanix is in your Steam library. Start Steam to see it.", "success"); }
        }
        catch (Exception e) when (e is SteamException or InvalidOperationException or IOException) { Toast(H(e.Message), "error"); }
        SendSettings(false);
    }

    /// <summary>
    /// Returns an empty dictionary when there is no logo. When an exception is thrown part-way, the
    /// pictures already made are kept and returned.
    /// </summary>
    private Dictionary<string, byte[]> SteamPictures()
    {
        var data = new Dictionary<string, byte[]>();
        try
        {
            var logo = MediaFor("png", "Logo_USEU_00");
            if (logo is null) return data;
            var (aw, ah, apx) = Png.Decode(logo);
            foreach (var (kind, _, w, h) in SteamVdf.Pictures)
            {
                // Icons fill 92% of their canvas, logos 96%, and every other kind 72%. Only the
                // logo kind gets a transparent background.
                var fill = kind == "icon" ? 0.92 : kind == "logo" ? 0.96 : 0.72;
                var canvas = Compose(apx, aw, ah, w, h, fill, kind == "logo");
                data[kind] = Png.Encode(canvas, w, h, CompressionLevel.Fastest);
            }
        }
        catch (Exception e) { Log.Write("steam art: " + e.Message); }
        return data;
    }

    // The logo is scaled to the given fill and centred, on a near-black canvas or on a clear one.
    private static byte[] Compose(byte[] src, int sw, int sh, int w, int h, double fill, bool clear)
    {
        // The new array starts as all zeros, which is the fully transparent canvas used when clear
        // is true.
        var dst = new byte[w * h * 4];
        if (!clear)
            for (var i = 0; i < w * h; i++)
            {
                // Each pixel is four bytes with alpha as the fourth, which is the layout Tap reads
                // from the source.
                dst[i * 4] = 10; dst[i * 4 + 1] = 9; dst[i * 4 + 2] = 8; dst[i * 4 + 3] = 255;
            }
        // The smaller ratio keeps the aspect. For a 400×200 logo on a 600×900 canvas at 0.72,
        // scale = min(1.08, 3.24) = 1.08, giving 432×216 placed at left 84, top 342.
        var scale = Math.Min((double)w * fill / sw, (double)h * fill / sh);
        var nw = Math.Max(1, (int)(sw * scale));
        var nh = Math.Max(1, (int)(sh * scale));
        var left = (w - nw) / 2;
        var top = (h - nh) / 2;
        for (var y = 0; y < nh; y++)
        {
            // Each target pixel centre is mapped back into the source and clamped to its edges. y1
            // and x1 are capped so the last row and column sample themselves, which keeps the
            // reads inside the source.
            var fy = Math.Clamp((y + 0.5) / scale - 0.5, 0, sh - 1);
            var y0 = (int)fy;
            var y1 = Math.Min(sh - 1, y0 + 1);
            var wy = fy - y0;
            for (var x = 0; x < nw; x++)
            {
                var fx = Math.Clamp((x + 0.5) / scale - 0.5, 0, sw - 1);
                var x0 = (int)fx;
                var x1 = Math.Min(sw - 1, x0 + 1);
                var wx = fx - x0;
                double r = 0, g = 0, b = 0, a = 0;
                // Each of the four bilinear samples is weighted by its own alpha, so r, g and b
                // add up alpha-premultiplied colour, and a ends between 0 and 1. Fully transparent
                // source pixels add nothing.
                void Tap(int px, int py, double wt)
                {
                    var j = (py * sw + px) * 4;
                    var ww = src[j + 3] / 255d * wt;
                    r += src[j] * ww; g += src[j + 1] * ww; b += src[j + 2] * ww; a += ww;
                }
                Tap(x0, y0, (1 - wx) * (1 - wy)); Tap(x1, y0, wx * (1 - wy));
                Tap(x0, y1, (1 - wx) * wy); Tap(x1, y1, wx * wy);
                var o = ((top + y) * w + left + x) * 4;
                if (clear)
                {
                    // Dividing by a undoes the premultiplying. When a is 0 the colour bytes stay
                    // 0, and only the alpha is written.
                    if (a > 0) { dst[o] = (byte)Math.Round(r / a); dst[o + 1] = (byte)Math.Round(g / a); dst[o + 2] = (byte)Math.Round(b / a); }
                    dst[o + 3] = (byte)Math.Round(a * 255);
                }
                else
                {
                    // This blends premultiplied colour over the dark background, and the canvas
                    // alpha stays 255. With a = 0.5, r = 100 and a background of 10, the result is
                    // 100 + 10 × 0.5 = 105.
                    dst[o] = (byte)Math.Round(r + dst[o] * (1 - a));
                    dst[o + 1] = (byte)Math.Round(g + dst[o + 1] * (1 - a));
                    dst[o + 2] = (byte)Math.Round(b + dst[o + 2] * (1 - a));
                }
            }
        }
        return dst;
    }

    // The user's profile folder is taken out of the report before it is copied.
    private string SettingsReport(string? game)
    {
        // The report lines hold the versions and OS, then the game folder (falling back to the
        // saved folder setting) with its language and DLSS, then the GPU names or "unknown" when
        // none are listed, then the launcher home.
        var lines = new List<string>
        {
            "Sellanix " + VersionsLine(game) + ", " + Environment.OSVersion.VersionString,
            "Game folder: " + (game ?? ctx.Settings.GameFolder ?? "none") +
                (game is not null ? " (language " + (Game.FolderLanguage(game) ?? "unknown") +
                    (new Game(ctx).HasDlss(game) ? ", with NVIDIA DLSS" : "") + ")" : ""),
            "Graphics: " + (string.Join(", ", Gpus.List().Select(g => g.Name)) is { Length: > 0 } gpu ? gpu : "unknown"),
            "Launcher: " + ctx.Home + (ctx.TestRoot is null ? "" : " (test run in " + ctx.TestRoot + ")"),
        };
        if (game is not null)
        {
            var mine = MineMods(game, false);
            // This gives, for example, "Mods: 2 (1 on): a, off b", with disabled mods prefixed by
            // "off".
            lines.Add($"Mods: {mine.Count} ({mine.Count(m => m.On)} on)" + (mine.Count == 0 ? "" : ": " +
                string.Join(", ", mine.Select(m => (m.On ? "" : "off ") + m.Rel))));
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The last Report.Lines lines of the launcher log follow after a separator. The profile
        // path is passed to NoName to be taken out.
        return Report.NoName(string.Join(Environment.NewLine, lines) + Environment.NewLine +
            Environment.NewLine + "---- setup.log's last lines ----" + Environment.NewLine +
            Report.Tail(ctx.Log.ReadAll(), Report.Lines), new[] { home });
    }

    // ---- Remastered textures.
    private void RegisterTexturePack()
    {
        // texpack.go acts on the button id: "go" downloads, "rm" removes, and any other id, such
        // as "no", does nothing. On a stop request, an exception from Cancel (for example from a
        // source already disposed) is swallowed.
        OnAsync("texpack", _ => PackAsk());
        OnAsync("texpack.go", m => (string)m["id"] switch { "go" => RunPack(), "rm" => RemovePack(), _ => Task.CompletedTask });
        On("texpackstop", _ => { try { packCts?.Cancel(); } catch { } });
    }

    /// <summary>
    /// Divides by 2^30, so 19327352832 bytes gives "18.0 GB". The decimal mark follows the current
    /// culture.
    /// </summary>
    private static string PackGb(long bytes) => (bytes / 1073741824d).ToString("0.0") + " GB";

    private JsonObject PackState()
    {
        var game = GameDir;
        if (game is null) return new JsonObject { ["have"] = "nogame" };
        var have = new TexturePack(ctx, null).Have(game, packManifest);
        // A pack that is switched off with nothing of it on disk is reported like having no game,
        // so the panel has nothing to offer.
        if (!TexturePack.Enabled && have == TexturePackHave.None) return new JsonObject { ["have"] = "nogame" };
        return new JsonObject
        {
            ["have"] = have switch { TexturePackHave.Partial => "partial", TexturePackHave.Installed => "installed", _ => "none" },
            ["busy"] = packCts is not null,
            ["frac"] = packFrac,
            ["line"] = packLine,
            ["size"] = packManifest is not null ? PackGb(packManifest.Download) : "18 GB",
        };
    }

    private void SendPack() => SendState(new JsonObject { ["texpack"] = PackState() });

    private async Task PackAsk()
    {
        // The manifest is fetched only when the pack is asked for.
        var game = GameDir;
        if (game is null) { Toast("Build the game first.", "error"); return; }
        if (packCts is not null) return;
        var pack = new TexturePack(ctx, null);
        // While the pack is switched off, the prompt still opens when the pack is fully installed,
        // so that it can be removed.
        if (!TexturePack.Enabled && pack.Have(game, null) != TexturePackHave.Installed)
        {
            Toast(TexturePack.TurnedOff, "error");
            return;
        }
        try { packManifest = await pack.ManifestAsync(http, CancellationToken.None); }
        catch (Exception e)
        {
            Log.Write("texture pack: no manifest from " + TexturePack.BaseUrl + ": " + e.Message);
            // When the manifest cannot be fetched, the message depends on whether a full pack is
            // already installed.
            Toast(pack.Have(game, null) == TexturePackHave.Installed
                ? "The remastered textures are installed. (The download page could not be reached to check for a newer pack.)"
                : "The remastered textures could not be reached. Check your internet connection and try again.", "error");
            return;
        }
        var m = packManifest;
        var have = pack.Have(game, m);
        SendPack();
        if (have == TexturePackHave.Installed)
        {
            Ask("Remastered textures",
                "<p>Evil HD's remastered textures are installed in your game folder. " +
                "The game shows them while <b>Evil HD</b> is on.</p>" +
                $"<p>Remove them to free {PackGb(m.Unpacked)}. You can download them again any time.</p>",
                "texpack.go", new[] { ("no", "Keep them", true), ("rm", "Remove", false) }, null);
            return;
        }
        var left = pack.Remaining(game, m);
        // At 100 Mbit/s the rate is 1.25e7 bytes per second. For 19327352832 bytes that is about
        // 1546 seconds, which rounds up to 26 minutes.
        var minutes = (int)Math.Ceiling(left / 1.25e7 / 60);
        Ask("Remastered textures",
            $"<p>{m.Textures:N0} of the game's textures, remastered at twice the detail with their own grain kept. " +
            "The game shows them while <b>Evil HD</b> is on, from its next start.</p>" +
            $"<p><b>{PackGb(left)} to download</b>" +
            (have == TexturePackHave.Partial ? " to finish" : "") +
            $" (about {minutes} minutes at 100 Mbit/s), unpacked into your game folder as it comes. " +
            "You can stop any time: it goes on where it stopped.</p>" +
            "<p>They take more video memory: best with a graphics card of 10 GB or more.</p>",
            "texpack.go", new[] { ("no", "Not now", false), ("go", have == TexturePackHave.Partial ? "Continue" : "Download", true) }, null);
    }

    private async Task RunPack()
    {
        // CompareExchange sets packBusy to 1 only when it was 0, so a second RunPack call returns
        // at once. The finally block resets the flag even when the install throws.
        if (Interlocked.CompareExchange(ref packBusy, 1, 0) != 0) return;
        try { await RunPackOne(); }
        finally { Interlocked.Exchange(ref packBusy, 0); }
    }

    private async Task RunPackOne()
    {
        var game = GameDir;
        // A download needs the manifest that PackAsk stored, so pressing "go" without it does
        // nothing.
        if (game is null || packCts is not null || packManifest is null) return;
        if (new Game(ctx).IsRunning(game))
        {
            Toast("Close the game first: it reads the textures when it starts.", "error");
            return;
        }
        // The source is kept both in packCts, which the stop handler uses, and in a local
        // variable. The inner finally clears the field before the outer finally disposes the
        // local.
        var cts = packCts = new CancellationTokenSource();
        try
        {
            packFrac = 0; packLine = "Starting the download";
            SendPack();
            var last = DateTime.MinValue;
            try
            {
                // Every progress report updates the fields, but the state is sent at most once
                // every 500 ms. last starts at MinValue, so the first report is always sent.
                await new TexturePack(ctx, null).InstallAsync(http, game, packManifest, p =>
                {
                    packFrac = p.Fraction; packLine = p.Text;
                    if ((DateTime.UtcNow - last).TotalMilliseconds < 500) return;
                    last = DateTime.UtcNow;
                    SendPack();
                }, cts.Token);
                // Cancelling shows a neutral toast rather than an error, and in every outcome
                // packCts is cleared and the state is sent again.
                Toast("<b>&#9670;</b> Remastered textures installed · turn on <b>Evil HD</b> to see them", "success");
                Sfx("success");
            }
            catch (OperationCanceledException) { Toast("Download stopped · it goes on where it stopped next time", null); }
            catch (NoRoomException e) { Toast(H(e.Message), "error"); }
            catch (Exception e) { Log.Write("texture pack: " + e); Toast("The textures' download stopped: " + H(e.Message), "error"); }
            finally { packCts = null; packLine = ""; SendPack(); }
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>
    /// Does its work synchronously and returns a completed task so it fits the OnAsync handler. It
    /// refuses while a download runs or while the game is running.
    /// </summary>
    private Task RemovePack()
    {
        var game = GameDir;
        if (game is null || packCts is not null) return Task.CompletedTask;
        if (new Game(ctx).IsRunning(game)) { Toast("Close the game first.", "error"); return Task.CompletedTask; }
        try { new TexturePack(ctx, null).Remove(game); Toast("Remastered textures removed", null); }
        catch (Exception e) { Log.Write("texture pack: remove: " + e); Toast("Could not remove them: " + H(e.Message), "error"); }
        SendPack();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pairs each game option tab with an id and a label; the System tab is labelled "Game".
    /// </summary>
    private static readonly (GameOptionTab Tab, string Id, string Label)[] GameTabs =
    {
        (GameOptionTab.Display, "display", "Display"),
        (GameOptionTab.Graphics, "graphics", "Graphics"),
        (GameOptionTab.Audio, "audio", "Audio"),
        (GameOptionTab.Controls, "controls", "Controls"),
        (GameOptionTab.System, "system", "Game"),
    };

    private static readonly string[] MonthNames =
        { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    /// <summary>
    /// Supplies option values in which only one key is set. Every other key reads as its schema
    /// default, or 0 for a key the schema does not know, and Raw returns null for them.
    /// </summary>
    private sealed class OneValue : IGameOptionValues
    {
        private readonly string key; private readonly int value;
        public OneValue(string key, int value) { this.key = key; this.value = value; }
        public int Get(string k) => k == key ? value : GameOptionsSchema.ByKey(k)?.Default ?? 0;
        public string? Raw(string k) => k == key ? value.ToString() : null;
    }
}
