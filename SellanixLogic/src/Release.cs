using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Sellanix.Logic;

public sealed record ReleaseAsset(string Name, string Url, long Size, string? Sha256 = null);

/// <summary>One line of the "What's New" panel: the change's title and the text that follows it.</summary>
public sealed record NewInItem(string Title, string Text);

/// <summary>The newest published release, read from the site's release list (releases.json).</summary>
public sealed class Release
{
    public string Tag { get; set; } = "";
    public string Name { get; set; } = "";
    public string Body { get; set; } = "";

    public bool Prerelease { get; set; }
    public DateTimeOffset? Published { get; set; }
    public string? PageUrl { get; set; }

    public IReadOnlyList<ReleaseAsset> Assets { get; set; } = Array.Empty<ReleaseAsset>();

    /// <summary>The oldest launcher that can install this release, or null.</summary>
    public string? MinLauncher { get; set; }

    /// <summary>When the release list was signed, or null if it said nothing.</summary>
    public DateTimeOffset? SignedAt { get; set; }

    /// <summary>The setup program of this release, or null if this release has none.</summary>
    public string? SetupUrl { get; set; }
    public long SetupSize { get; set; }
    public string? SetupSha256 { get; set; }

    /// <summary>The tools package, when one is offered.</summary>
    public string? ToolsUrl { get; set; }
    public long ToolsSize { get; set; }

    /// <summary>Its SHA-256, as the release list states one per file.</summary>
    public string? ToolsSha256 { get; set; }

    /// <summary>The tools package in two halves, by the same three tags the release list gives each of them.</summary>
    public string? ToolsCodeUrl { get; set; }
    public long ToolsCodeSize { get; set; }
    public string? ToolsCodeSha256 { get; set; }
    public string? ToolsBaseUrl { get; set; }
    public long ToolsBaseSize { get; set; }
    public string? ToolsBaseSha256 { get; set; }

    /// <summary>The Linux artifacts: the plain-text list and the x86_64 AppImage.</summary>
    public string? LinuxListUrl { get; set; }
    public string? LinuxAppImageUrl { get; set; }
    public long LinuxAppImageSize { get; set; }
    public string? LinuxAppImageSha256 { get; set; }

    /// <summary>The notes, shortened to the first few changes and without their formatting.</summary>
    public IReadOnlyList<NewInItem> NewIn => ReleaseNotes.NewIn(Body);

    public static Release Parse(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // A list is read by its first entry.
        JsonElement element = root.ValueKind == JsonValueKind.Array
            ? (root.GetArrayLength() == 0 ? default : root[0])
            : root;
        Release release = new Release();
        // Anything but an object leaves every field at its default; Accept then turns the empty
        // tag into NoReleaseException.
        if (element.ValueKind != JsonValueKind.Object) {
            return release;
        }
        release.Tag = Str(element, "tag_name") ?? "";
        release.Name = Str(element, "name") ?? "";
        release.Body = Str(element, "body") ?? "";
        release.PageUrl = Str(element, "html_url");
        release.Prerelease = element.TryGetProperty("prerelease", out JsonElement pre)
            && pre.ValueKind == JsonValueKind.True;
        string? published = Str(element, "published_at");
        // An unreadable date leaves Published null rather than failing the whole list.
        if (published != null && DateTimeOffset.TryParse(published, out DateTimeOffset when)) {
            release.Published = when;
        }

        // A min_launcher that is not a version tag is dropped, so callers never compare against
        // text they cannot read as a version.
        release.MinLauncher = UpdateTrust.ParseTag(Str(element, "min_launcher")) == null
            ? null : Str(element, "min_launcher");
        release.SignedAt = UpdateTrust.ParseTime(Str(element, "signed_at"));

        var assets = new List<ReleaseAsset>();
        if (element.TryGetProperty("assets", out JsonElement list) && list.ValueKind == JsonValueKind.Array) {
            foreach (JsonElement asset in list.EnumerateArray()) {
                if (asset.ValueKind != JsonValueKind.Object) {
                    continue;
                }
                string name = Str(asset, "name") ?? "";
                string? url = Str(asset, "browser_download_url");
                long size = Num(asset, "size");
                // Only a digest that UpdateTrust.Sha256Of accepts is kept; anything else becomes
                // null.
                string? sha = UpdateTrust.Sha256Of(Str(asset, "sha256"));
                assets.Add(new ReleaseAsset(name, url, size, sha));
                // Names compare without regard to case, and a later asset with the same name
                // replaces the earlier one's URL, size and digest.
                if (Named(name, BuildInfo.SetupAsset)) {
                    release.SetupUrl = url;
                    release.SetupSize = size;
                    release.SetupSha256 = sha;
                }
                if (Named(name, BuildInfo.ToolsAsset)) {
                    release.ToolsUrl = url;
                    release.ToolsSize = size;
                    release.ToolsSha256 = sha;
                }
                if (Named(name, BuildInfo.ToolsCodeAsset)) {
                    release.ToolsCodeUrl = url;
                    release.ToolsCodeSize = size;
                    release.ToolsCodeSha256 = sha;
                }
                if (Named(name, BuildInfo.ToolsBaseAsset)) {
                    release.ToolsBaseUrl = url;
                    release.ToolsBaseSize = size;
                    release.ToolsBaseSha256 = sha;
                }
                if (Named(name, BuildInfo.LinuxListAsset)) {
                    release.LinuxListUrl = url;
                }
                // Any AppImage starting "Sellanix" and ending "-x86_64.AppImage" matches, so with
                // several the last one in the list wins.
                if (name.EndsWith("-x86_64.AppImage", StringComparison.OrdinalIgnoreCase)
                    && name.StartsWith("Sellanix", StringComparison.OrdinalIgnoreCase)) {
                    release.LinuxAppImageUrl = url;
                    release.LinuxAppImageSize = size;
                    release.LinuxAppImageSha256 = sha;
                }
            }
        }
        release.Assets = assets;
        return release;
    }

    /// <summary>The release list's address: SELLANIX_RELEASE_API for a mirror or a test, else the project's site.</summary>
    public static string ApiUrl(SellanixContext ctx)
        => ctx.Env("SELLANIX_RELEASE_API") is { Length: > 0 } custom ? custom : "https://updates.example/releases.json";

    /// <summary>Asks the release list, and keeps the answer only when its signature checks out, so a host changed to serve a different list changes nothing.</summary>
    public static async Task<Release> LatestAsync(SellanixContext ctx, HttpClient http, CancellationToken token)
    {
        // Twenty seconds covers both the list and its signature, and the caller's token can still
        // cancel sooner.
        using var ask = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var both = CancellationTokenSource.CreateLinkedTokenSource(token, ask.Token);
        string url = ApiUrl(ctx);
        byte[] manifest;
        using (HttpResponseMessage response = await http.GetAsync(url, both.Token).ConfigureAwait(false)) {
            // A missing list means no release is published, which callers treat apart from a
            // failed fetch.
            if (response.StatusCode == HttpStatusCode.NotFound) {
                throw new NoReleaseException();
            }
            response.EnsureSuccessStatusCode();
            // The list is capped at 4 MiB, so an oversized answer cannot fill memory.
            manifest = await Downloader.BytesAsync(response.Content, 4 * 1024 * 1024, both.Token)
                .ConfigureAwait(false);
        }
        // The signature is fetched even when absent, and null is handed to Accept, which decides
        // whether an unsigned list passes.
        byte[]? signature = await SignatureAsync(http, url, both.Token).ConfigureAwait(false);
        return Accept(ctx, manifest, signature);
    }

    /// <summary>The signature beside the list, or null when the host has none or cannot be reached.</summary>
    public static async Task<byte[]?> SignatureAsync(HttpClient http, string url, CancellationToken token)
    {
        try {
            // The signature lives at the list's address plus ".sig", e.g. ".../releases.json.sig".
            HttpResponseMessage response = await http.GetAsync(url + ".sig", token).ConfigureAwait(false);
            using (response) {
                if (!response.IsSuccessStatusCode) {
                    return null;
                }
                // At most 512 bytes are read for a signature.
                return await Downloader.BytesAsync(response.Content, 512, token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException) {
            return null;
        }
    }

    /// <summary>Reads the manifest once its signature has checked out, and refuses one whose tag is not a version or
    /// which was signed before a list this install already accepted, so a stale list cannot walk updates backwards.</summary>
    public static Release Accept(SellanixContext ctx, byte[] manifest, byte[]? signature)
    {
        // The signature is checked on the raw bytes before any parsing, so an unverified list is
        // never read.
        if (!UpdateTrust.Trusted(ctx, manifest, signature, "the release list")) {
            throw new UntrustedReleaseException(
                "The release list could not be verified, so no update is offered.");
        }
        Release latest;
        try {
            latest = Parse(System.Text.Encoding.UTF8.GetString(manifest));
        }
        catch (System.Text.Json.JsonException) {
            throw new UntrustedReleaseException(
                "The release list is not a release list, so no update is offered.");
        }
        // An empty tag means the list named no release, not that it was forged.
        if (latest.Tag.Length == 0) {
            throw new NoReleaseException();
        }
        if (UpdateTrust.ParseTag(latest.Tag) == null) {
            ctx.Log.Write("the release list is not used: its tag is not a version (" + latest.Tag + ")");
            throw new UntrustedReleaseException("The release list names " + latest.Tag
                + ", which is not a version, so no update is offered.");
        }
        // Runs last, so only a list that passed every other check can be recorded as the newest
        // accepted.
        if (!UpdateTrust.AcceptSignedAt(ctx, latest.SignedAt)) {
            throw new UntrustedReleaseException(
                "The release list is older than one this install already accepted, so no update is offered.");
        }
        return latest;
    }

    private static bool Named(string name, string expected)
        => string.Equals(name, expected, StringComparison.OrdinalIgnoreCase);

    public static string? Str(JsonElement obj, string name)
        => obj.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() : null;

    /// <summary>
    /// Missing, non-numeric or out-of-range sizes all read as 0.
    /// </summary>
    internal static long Num(JsonElement obj, string name)
        => obj.TryGetProperty(name, out JsonElement element)
             && element.ValueKind == JsonValueKind.Number
             && element.TryGetInt64(out long value)
                ? value : 0;
}
