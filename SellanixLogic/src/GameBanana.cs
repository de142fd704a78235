using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sellanix.Logic;

/// <summary>
/// GameBanana's public API (v11), for this game's section: its list of mods, its search and each
/// mod's files. <c>SELLANIX_GAMEBANANA_API</c> points it at another address.
/// </summary>
public sealed class GameBanana(HttpClient http)
{
    public const string Api = "https://gamebanana.com/apiv11";

    /// <summary>
    /// The game's section on GameBanana. The code names none and it could not be looked up where
    /// this was written: 0 until it is filled in, so GameBanana lists nothing rather than another
    /// game's mods.
    /// </summary>
    public const int GameId = 0;

    /// <summary>How long one call to the API may take; downloads have no such limit.</summary>
    static readonly TimeSpan CallTime = TimeSpan.FromSeconds(20);

    static string Base => Environment.GetEnvironmentVariable("SELLANIX_GAMEBANANA_API")?.Trim().TrimEnd('/') is { Length: > 0 } url ? url : Api;

    /// <summary>The client for the API and for the mods' downloads: no overall timeout.</summary>
    public static HttpClient Create() => Downloader.CreateHttp();

    /// <summary>A page of the game's mods, newest first; pages start at 1.</summary>
    public async Task<GbPage> ListAsync(int page, CancellationToken token)
        => Page(await GetAsync($"/Game/{GameId}/Subfeed?_nPage={page}", token).ConfigureAwait(false), null);

    /// <summary>
    /// A page of the mods that match the words: GameBanana's search, or, where it refuses the
    /// words, the game's list filtered by name; the page says which, and later pages go the same way.
    /// </summary>
    public async Task<GbPage> SearchAsync(string query, int page, bool nameFilter, CancellationToken token)
    {
        if (!nameFilter)
        {
            try
            {
                return Page(await GetAsync($"/Util/Search/Results?_sModelName=Mod&_sOrder=best_match&_idGameRow={GameId}" +
                    $"&_sSearchString={Uri.EscapeDataString(query)}&_nPage={page}", token).ConfigureAwait(false), null);
            }
            catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.BadRequest) { }
        }
        return Page(await GetAsync($"/Game/{GameId}/Subfeed?_nPage={page}", token).ConfigureAwait(false), query);
    }

    /// <summary>A mod's text and files.</summary>
    public async Task<GbDetails> DetailsAsync(int id, bool wip, CancellationToken token = default)
    {
        using var doc = await GetAsync($"/{(wip ? "Wip" : "Mod")}/{id}/ProfilePage", token).ConfigureAwait(false);
        var r = Object(doc.RootElement);
        var files = new List<GbFile>();
        if (r.TryGetProperty("_aFiles", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var f in list.EnumerateArray())
                files.Add(new GbFile((int)Number(f, "_idRow"), Text(f, "_sFile"), Text(f, "_sDescription"),
                    Text(f, "_sDownloadUrl"), Number(f, "_nFilesize"), Number(f, "_tsDateAdded")));
        return new GbDetails(id, wip, Plain(Text(r, "_sText")), (int)Number(r, "_nDownloadCount"), files);
    }

    async Task<JsonDocument> GetAsync(string path, CancellationToken token)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(CallTime);
        using var res = await http.GetAsync(Base + path, limit.Token).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await Downloader.TextAsync(res.Content, 8 << 20, limit.Token).ConfigureAwait(false));
    }

    /// <summary>A page of records: only mods and works in progress, filtered by name when asked.</summary>
    static GbPage Page(JsonDocument doc, string? nameFilter)
    {
        using (doc)
        {
            var root = Object(doc.RootElement);
            if (!root.TryGetProperty("_aRecords", out var records) || records.ValueKind != JsonValueKind.Array)
                throw new JsonException("GameBanana's answer holds no records");
            var mods = new List<GbMod>();
            foreach (var r in records.EnumerateArray())
            {
                var model = Text(r, "_sModelName");
                if (model is not ("Mod" or "Wip")) continue;
                var name = Text(r, "_sName");
                if (nameFilter is not null && !name.Contains(nameFilter, StringComparison.OrdinalIgnoreCase)) continue;
                var updated = Number(r, "_tsDateUpdated");
                mods.Add(new GbMod((int)Number(r, "_idRow"), model == "Wip", name, Text(Inner(r, "_aSubmitter"), "_sName"),
                    Text(Inner(r, "_aRootCategory"), "_sName"), Text(r, "_sProfileUrl"), (int)Number(r, "_nLikeCount"),
                    (int)Number(r, "_nViewCount"), updated > 0 ? updated : Number(r, "_tsDateModified"), Thumb(r)));
            }
            var meta = Inner(root, "_aMetadata");
            return new GbPage(mods, meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty("_bIsComplete", out var c)
                && c.ValueKind == JsonValueKind.True, nameFilter is not null);
        }
    }

    static string Thumb(JsonElement r)
    {
        var images = Inner(Inner(r, "_aPreviewMedia"), "_aImages");
        if (images.ValueKind != JsonValueKind.Array || images.GetArrayLength() == 0) return "";
        var first = images[0];
        return Text(first, "_sBaseUrl") is { Length: > 0 } b && Text(first, "_sFile220") is { Length: > 0 } f ? b + "/" + f : "";
    }

    static JsonElement Object(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object ? e : throw new JsonException("GameBanana's answer is not an object");

    static JsonElement Inner(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    static string Text(JsonElement e, string name) =>
        Inner(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString()! : "";

    static long Number(JsonElement e, string name) =>
        Inner(e, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>GameBanana's HTML as plain text: breaks and paragraphs as new lines, tags gone.</summary>
    static string Plain(string html)
    {
        var text = Regex.Replace(html, @"<br\s*/?>|</li>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</p>|</h\d>", "\n\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
        return Regex.Replace(Regex.Replace(text, "[ \t]+", " "), @"\s*\n\s*(\n\s*)+", "\n\n").Trim();
    }
}
