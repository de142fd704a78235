using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Sellanix.Logic
{
    /// <summary>
    /// Merge goes straight on, Home opens the window, HomeOffline opens it without a release,
    /// Failed ends the start.
    /// </summary>
    public enum CheckOutcome { Merge, Home, HomeOffline, Failed }

    public enum SelfUpdateResult { CloseNow }

    /// <summary>
    /// Decides what a start does with the release list and replaces this launcher when a newer one
    /// is offered.
    /// </summary>
    public sealed class Updater
    {
        private readonly SellanixContext ctx;
        private readonly Tools tools;
        private readonly Game game;

        public Updater(SellanixContext ctx) { this.ctx = ctx; this.tools = new Tools(ctx); this.game = new Game(ctx); }

        /// <summary>
        /// How long a new launcher may take to show itself before the hand-over is called off.
        /// </summary>
        public TimeSpan HandoverLimit { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>Set while the session is ending: a launcher that did not start is then not put back.</summary>
        public bool SessionEnding { get; set; }

        /// <summary>The latest release, as the release list names it.</summary>
        public async Task<Release> CheckAsync(HttpClient http, CancellationToken token)
        {
            var release = await Release.LatestAsync(ctx, http, token).ConfigureAwait(false);
            ctx.Log.Write($"latest release {release.Tag} (setup {(release.SetupUrl != null)}, " +
                $"tools {(release.ToolsUrl != null)}); this launcher {BuildInfo.Version}, tools {tools.InstalledVersion ?? "none"}");
            // The check still returns the release; LauncherNewer is what keeps a skipped tag from
            // being fetched.
            if (ctx.Settings.SetupSkip == release.Tag)
            {
                ctx.Log.Write($"launcher {release.Tag} is not fetched: it could not start on this PC (SetupSkip)");
            }

            return release;
        }

        /// <summary>Is a game folder on this machine at all.</summary>
        private bool HasGame => game.Current != null;

        /// <summary>
        /// What to do with a check's answer: Merge means the program goes straight on; Home means the window
        /// shows what is here; a failure on a machine that has tools or a game here still opens the window.
        /// </summary>
        public CheckDecision Decide(StartArgs args, Release release, Exception error, bool cancelled = false)
        {
            if (release is not null && error is null)
            {
                // The window is shown when there is something here to show, or off Windows; an
                // explicit merge start always goes straight on.
                bool updater = (tools.InstalledVersion is not null || !ctx.IsWindows || HasGame) && !args.Merge;
                return new CheckDecision(updater ? CheckOutcome.Home : CheckOutcome.Merge, release, null);
            }

            var e = error ?? new InvalidOperationException("no answer");
            ctx.Log.Write($"update check failed: {e.GetType().Name}: {e.Message}");
            // A cancelled check never opens the window, even with a game here, and its failure is
            // marked as cancelled.
            return !cancelled && (tools.InstalledVersion is not null || HasGame)
                ? new CheckDecision(CheckOutcome.HomeOffline, null, Failure.Of(e, false))
                : new CheckDecision(CheckOutcome.Failed, null, Failure.Of(e, cancelled));
        }

        /// <summary>Whether the release carries a launcher newer than this one that may be fetched.</summary>
        public bool LauncherNewer(Release r)
        {
            // A tag that once failed to start here is never offered again, even when it is newer.
            return ctx.IsWindows && !BuildInfo.IsDev && UpdateTrust.Newer(r.Tag, BuildInfo.Version)
                && r.SetupUrl is not null && ctx.Settings.SetupSkip != r.Tag;
        }

        /// <summary>
        /// May the launcher, running as <paramref name="running"/>, be replaced by <paramref name="offered"/>? A development
        /// build is the oldest there is: any offer at all is better.
        /// </summary>
        public static bool LauncherMayBecome(string offered, string running) => running == "dev" || UpdateTrust.Newer(offered, running);

        public bool ToolsNewer(Release r) => ctx.IsWindows
            ? UpdateTrust.Newer(r.Tag, tools.InstalledVersion)
            : UpdateTrust.ParseTag(r.Tag) is not null && LinuxUpdate.BuilderNewer(r.Tag, tools.InstalledVersion);

        /// <summary>
        /// A game built against no installed tools is not counted as behind, since there is nothing
        /// to rebuild it with.
        /// </summary>
        public bool GameBehind(string folder) => game.FindExe(folder) != null && Game.BuiltVersion(folder) != tools.InstalledVersion && tools.InstalledVersion != null;

        /// <summary>
        /// Where the updates stand against the release that is here.
        /// </summary>
        public UpdateState State(Release r)
        {
            string folder = game.Current;
            return new UpdateState(r is not null && LauncherNewer(r), r is not null && ToolsNewer(r),
                folder is not null && GameBehind(folder), folder,
                folder is null ? null : Game.BuiltVersion(folder), tools.InstalledVersion, r);
        }

        /// <summary>
        /// What a plain start will do about the updates.
        /// </summary>
        public MergePlan Plan(StartArgs args, Release r)
        {
            // A launcher that was just started by a self-update does not update itself again in
            // the same run.
            bool launcher = !args.Relaunched && LauncherNewer(r);
            bool tools = ToolsNewer(r);
            string folder = RebuildFolderNow(args);
            // Tools are needed only when nothing is to be rebuilt and the chosen folder has no
            // game executable.
            bool needsTools = folder is null && game.FindExe(args.UpdateFolder ?? ctx.Settings.GameFolder) is null;
            return new MergePlan(launcher, tools, folder, needsTools);
        }

        /// <summary>The folder a rebuild belongs in this run — one that already has a build here.</summary>
        public string RebuildFolderNow(StartArgs args)
        {
            string folder = args.UpdateFolder ?? ctx.Settings.GameFolder;
            // A rebuild needs both a built game here and tools present; a missing either gives
            // null.
            return folder is not null && game.FindExe(folder) is not null && Game.BuiltVersion(folder) != tools.InstalledVersion && tools.Find() is not null ? folder : null;
        }

        /// <summary>
        /// Download the release's new launcher, put it in place under this one's name and start it. A new launcher
        /// that does not start is replaced by the old one again, and its release is not fetched again.
        /// </summary>
        public async Task<SelfUpdateResult> SelfUpdateAsync(HttpClient http, Release r, StartArgs args, InstanceLock held, Action<DownloadProgress> progress, Action hide, CancellationToken token)
        {
            if (r.SetupUrl is null) throw new InvalidOperationException($"The release {r.Tag} has no SellanixSetup.exe.");
            // A tag that is not newer, or does not parse, is refused before anything is
            // downloaded.
            if (!LauncherMayBecome(r.Tag, BuildInfo.Version)) throw new UntrustedReleaseException($"The release {r.Tag} is not newer than this launcher ({BuildInfo.Version}): it is not installed over it.");
            var setupHash = UpdateTrust.RequireSha256(r, BuildInfo.SetupAsset, r.SetupSha256);

            var dir = ctx.InstalledDir ?? ctx.SelfDir;
            var fresh = Path.Combine(dir, "SellanixSetup.new.exe");
            var self = Path.Combine(dir, "SellanixSetup.exe");
            var old = Path.Combine(dir, "SellanixSetup.old.exe");
            Downloader dl = new(ctx);
            // The download goes to a side file so that a cut-off download never touches the
            // running launcher.
            ctx.Require(fresh);
            await dl.ToFileAsync(http, r.SetupUrl, fresh, r.SetupSize, progress, token, 0, setupHash).ConfigureAwait(false);

            Handover.Swap(fresh, self, old);
            ctx.Log.Write($"launcher updated to {r.Tag}, restarting");

            // The new launcher starts in merge mode, so it goes straight on instead of showing the
            // window again.
            IReadOnlyList<string> passOn = (args with { Merge = true }).PassOn(true);
            EventWaitHandle expect = null;
            // Without a handle to wait on, the hand-over cannot be watched and the new launcher is
            // left to itself.
            try { expect = Handover.Expect(dir, ctx.TestRoot); }
            catch (Exception) { }

            Handover.Outcome outcome = Handover.Outcome.Unclear; var why = "";
            using (expect)
            {
                Process started = null;
                // The instance lock is let go first, or the new launcher would see this one still
                // running and stop.
                held?.Release();
                try
                {
                    started = Installer.Start(self, passOn);
                    if (started is null) throw new InvalidOperationException("it did not start");
                }
                catch (Exception e)
                {
                    outcome = Handover.Outcome.Failed;
                    why = e.Message;
                }

                if (started is not null)
                {
                    using (started)
                    {
                        if (expect is null) return SelfUpdateResult.CloseNow;
                        hide?.Invoke();
                        // Runs uncancellable: once the new launcher is started, its outcome must
                        // be known before anything is put back.
                        try { outcome = await Task.Run(() => Handover.Watch(started, expect, HandoverLimit), CancellationToken.None).ConfigureAwait(false); }
                        catch (Exception) { }
                        try
                        {
                            // ExitCode can throw if the process is not readable; the message then
                            // stays as it was.
                            if (outcome == Handover.Outcome.Failed) why = "it ended at once, with exit code 0x" + started.ExitCode.ToString("X8");
                        }
                        catch (Exception) { }
                    }
                }
            }

            ctx.Log.Write($"launcher {r.Tag} after the restart: " + (outcome switch
            {
                Handover.Outcome.Up => "its window is up",
                Handover.Outcome.Failed => $"it did not start ({why})",
                _ => "no sign of its window, left to itself",
            }));
            // Only a clear failure puts the old launcher back; an unclear outcome, a closing
            // session, or a lock another launcher now holds all close this one.
            if (outcome != Handover.Outcome.Failed || SessionEnding || (held is not null && !held.TakeAgain()))
                return SelfUpdateResult.CloseNow;

            // Restore is tried with 20 as its limit; the new file may still be held briefly by the
            // process that just ended.
            var moved = await Task.Run(() => Handover.Restore(ctx.Platform, old, self, 20), CancellationToken.None).ConfigureAwait(false);
            ctx.Log.Write(moved
                ? $"launcher {BuildInfo.Version} is back under its name, and {r.Tag} will not be fetched again"
                : $"launcher {BuildInfo.Version} could not be put back under its name");
            // The tag is skipped only when the old launcher is really back, so a failed restore
            // can still be retried.
            if (moved) ctx.Settings.SetupSkip = r.Tag;
            throw new NotStartedException(moved
                ? $"Sellanix Online {r.Tag} could not start on this PC ({why}), so {BuildInfo.Version} is back in its place. Try again goes on with this one."
                : $"Sellanix Online {r.Tag} could not start on this PC ({why}), and {BuildInfo.Version} could not be put back in its place. Keep this window open and download Sellanix Online again from https://downloads.example.");
        }
    }

    /// <summary>
    /// A release that may not be installed: it is not newer than this launcher, or the signed list gives
    /// no hash for its file.
    /// </summary>
    public sealed class UntrustedReleaseException : NoReleaseException
    {
        public UntrustedReleaseException(string message) : base(message) { }
    }

    /// <summary>
    /// What the signature over the release list proves, and the checks of versions, hashes and times that
    /// go with it.
    /// </summary>
    public static class UpdateTrust
    {
        /// <summary>The largest signature file that is read.</summary>
        public const int MaxSignatureFile = 512;
        /// <summary>
        /// The fixed DER header of a P-256 SubjectPublicKeyInfo; with the 65-byte uncompressed
        /// point it makes the 91-byte key.
        /// </summary>
        private static readonly byte[] SpkiPrefix = Convert.FromHexString("3059301306072a8648ce3d020106082a8648ce3d030107034200");
        /// <summary>
        /// Accepts only full four-character groups with canonical padding, so one text has one
        /// decoding.
        /// </summary>
        private static readonly Regex Base64Text = new("^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// At most eight parts of at most nine digits each, so every part fits in an int for
        /// int.Parse.
        /// </summary>
        private static readonly Regex NumericTag = new(@"^[vV]?\d{1,9}(?:\.\d{1,9}){0,7}\z", RegexOptions.CultureInvariant);
        private static readonly Regex Sha256Text = new("^[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Requires an explicit Z or offset, so a time is never read in the machine's local zone.
        /// </summary>
        private static readonly Regex TimeText = new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,6})?(?:Z|[+-]\d{2}:\d{2})\z", RegexOptions.CultureInvariant);

        public static bool KeyIsPlaceholder(string key) =>
            key == "REPLACE-WITH-BASE64-SPKI-DER-P256-PUBLIC-KEY";

        /// <summary>
        /// Whether a placeholder key may turn the trust refusal into the ALLOW_UNSIGNED warning.
        /// </summary>
        public static bool UnsignedAllowed(SellanixContext ctx) =>
            KeyIsPlaceholder(ctx.UpdateKey) && (ctx.Env("SELLANIX_ONLINE_ALLOW_UNSIGNED") ?? "") == "1";

        /// <summary>
        /// The bytes as an SPKI public-key container, base64-encoded: the 91-byte P-256 container, or null.
        /// Accepted exactly when ECDsa.ImportSubjectPublicKeyInfo takes the whole buffer as a 256-bit key.
        /// </summary>
        public static byte[] PublicKey(string keyBase64)
        {
            var der = DecodeBase64(keyBase64);
            // Checked before import so only the uncompressed 0x04 point form of exactly this curve
            // is taken.
            if (der == null || der.Length != SpkiPrefix.Length + 65 || !der.AsSpan(0, SpkiPrefix.Length).SequenceEqual(SpkiPrefix) || der[SpkiPrefix.Length] != 0x04) return null;
            try
            {
                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(der, out var read);
                return read == der.Length && key.KeySize == 256 ? der : null;
            }
            catch (CryptographicException) { return null; }
        }

        /// <summary>The signature file's ECDSA signature bytes, or null for a file that is not one.</summary>
        public static byte[] SignatureBytes(byte[] file)
        {
            if (file == null || file.Length > MaxSignatureFile) return null;
            // Any byte above 127 rejects the file, so the ASCII decoding below never replaces
            // characters.
            foreach (var b in file) if (b > 127) return null;
            var text = Encoding.ASCII.GetString(file);
            // Exactly one trailing line end is dropped; any other whitespace makes the base64
            // check fail.
            if (text.EndsWith("\r\n", StringComparison.Ordinal)) text = text[..^2];
            else if (text.EndsWith('\n')) text = text[..^1];
            return DecodeBase64(text);
        }

        /// <summary>
        /// Whether `signatureFile` is the P-256 DER signature of `data` under `keyBase64`'s public key. Any reading that is not one
        /// (a placeholder or invalid key, a non-base64 or wrong-sized signature, a verification failure) is false.
        /// </summary>
        public static bool Verify(string keyBase64, byte[] data, byte[] signatureFile)
        {
            var der = PublicKey(keyBase64);
            var signature = SignatureBytes(signatureFile);
            if (der == null || signature == null) return false;
            try
            {
                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(der, out _);
                return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (CryptographicException) { return false; }
        }

        /// <summary>
        /// The trust check: returns whether `data` may be used, writing why to the log when it may not.
        /// </summary>
        public static bool Trusted(SellanixContext ctx, byte[] data, byte[] signatureFile, string what)
        {
            var key = ctx.UpdateKey;
            if (KeyIsPlaceholder(key))
            {
                if (UnsignedAllowed(ctx))
                {
                    ctx.Log.Write($"WARNING: SELLANIX_ONLINE_ALLOW_UNSIGNED=1 AND NO UPDATE KEY IN THIS BUILD: " +
                        $"{what.ToUpperInvariant()} IS ACCEPTED WITHOUT A SIGNATURE CHECK. NEVER SHIP OR USE THIS " +
                        $"OUTSIDE A LOCAL TEST.");
                    return true;
                }

                ctx.Log.Write($"{what} is not used: this build has no update key (the placeholder is still in place), " +
                    $"so no update can be verified");
                return false;
            }

            // A configured key that does not parse refuses every file, ALLOW_UNSIGNED or not.
            if (PublicKey(key) == null)
            {
                ctx.Log.Write($"{what} is not used: this build's update key is not a P-256 public key");
                return false;
            }

            // A key is configured now: only a correctly signed file clears that, whether or not
            // ALLOW_UNSIGNED is still set in the environment.
            if (signatureFile == null)
            {
                ctx.Log.Write($"{what} is not used: its signature could not be downloaded");
                return false;
            }

            if (!Verify(key, data, signatureFile))
            {
                ctx.Log.Write($"{what} is not used: its signature is not valid");
                return false;
            }

            return true;
        }

        /// <summary>The tag's numbers, or null for a tag that is not one.</summary>
        public static IReadOnlyList<int> ParseTag(string tag)
        {
            if (tag is null || !NumericTag.IsMatch(tag)) return null;
            return tag.TrimStart('v', 'V').Split('.').Select(n => int.Parse(n, CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// Whether the release's tag says a newer version than `installed` — installed may be null,
        /// which is taken as older.
        /// </summary>
        public static bool Newer(string offered, string installed)
        {
            var key = ParseTag(offered);
            if (key is null) return false;
            // A null or empty installed version is older than any valid tag, so a first install
            // always counts as newer.
            if (string.IsNullOrEmpty(installed)) return true;
            var now = LinuxUpdate.Key(installed);
            // An installed version the key cannot read never counts as older.
            return now is not null && new ReleaseKey(key, true, false).CompareTo(now) > 0;
        }

        /// <summary>The value only when it is a lowercase, unprefixed SHA-256 hex digest.</summary>
        public static string Sha256Of(string text) => text is not null && Sha256Text.IsMatch(text) ? text : null;

        /// <summary>
        /// The file's lowercase SHA-256, read in place.
        /// </summary>
        public static string FileSha256(string file)
        {
            using FileStream s = new(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
            return Convert.ToHexStringLower(SHA256.HashData(s));
        }

        /// <summary>
        /// Whether the file is the exact file the release's signed file list describes. Any reading that is
        /// not one — a missing sha256, an unreadable file, a different digest — is false.
        /// </summary>
        public static bool FileMatches(string file, string sha256)
        {
            if (Sha256Of(sha256) is null) return false;
            // Any read error, such as a locked file, counts as no match rather than failing the
            // caller.
            try { return File.Exists(file) && FileSha256(file) == sha256; }
            catch (Exception) { return false; }
        }

        /// <summary>One place for the sha256 refusal every download path words the same way.</summary>
        public static string RequireSha256(Release r, string asset, string sha256)
            => Sha256Of(sha256) ?? throw new UntrustedReleaseException($"The release {r.Tag} lists no sha256 for {asset}: it is not downloaded.");

        /// <summary>
        /// The RFC3339 time in the text, as UTC, or null for a value that is not one.
        /// </summary>
        public static DateTimeOffset? ParseTime(string text)
        {
            if (text is null || !TimeText.IsMatch(text)) return null;
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;
        }

        /// <summary>The time as a UTC stamp with a six-digit fraction.</summary>
        public static string FormatTime(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// Whether a downloaded, signature-checked release list was signed no earlier than the one this install
        /// already accepted, recording the new time when it is later.
        /// </summary>
        public static bool AcceptSignedAt(SellanixContext ctx, DateTimeOffset? signedAt)
        {
            if (signedAt is not DateTimeOffset t) { ctx.Log.Write("the release list is not used: it has no signed_at time"); return false; }
            var accepted = ParseTime(ctx.Settings.ManifestSignedAt);
            // A list signed at the same time as the accepted one is still used; only an earlier
            // one is refused.
            if (accepted is DateTimeOffset floor && t < floor)
            {
                ctx.Log.Write($"the release list is not used: it was signed {FormatTime(t)}, before the one this install already accepted ({FormatTime(floor)})");
                return false;
            }

            // The floor only moves forward, so an old signed list can never be replayed after a
            // newer one.
            if (accepted is null || t > accepted.Value) ctx.Settings.ManifestSignedAt = FormatTime(t);
            return true;
        }

        /// <summary>Strict Base64: the RFC4648 alphabet with canonical padding, or null for anything else.</summary>
        private static byte[] DecodeBase64(string text)
        {
            // An empty text is refused here, although the pattern alone would match it.
            if (text.Length == 0 || !Base64Text.IsMatch(text))
                return null;
            try { return Convert.FromBase64String(text); }
            catch (FormatException) { return null; }
        }
    }
}
