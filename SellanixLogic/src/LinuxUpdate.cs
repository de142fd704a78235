namespace Sellanix.Logic;

using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>how a Linux install takes a newer Hookshot</summary>
public static class LinuxUpdate
{
    /// <summary>the newest list, used where no release is named</summary>
    public const string LatestList =
        "https://updates.example/releases/latest/download/sellanix-linux.txt";

    /// <summary>
    /// The lookahead demands a leading "v" or a dotted number, and group 2 refuses anything shaped
    /// like a "-N-g" distance or "dirty", so those fall to groups 3 and 4. For example,
    /// "v1.4-rc1-3-gabc" gives numbers [1,4], a pre-release, and a local build.
    /// </summary>
    private static readonly Regex KeyPattern = new(
        @"^(?=v|\d+\.)v?(\d+(?:\.\d+)*)(?:-(?!\d+-g|dirty$)([0-9A-Za-z]+(?:\.[0-9A-Za-z]+)*))?(-\d+-g[0-9a-f]+)?(-dirty)?$");

    /// <returns>the key of a setup.sh tag, or null where it is not a version line</returns>
    public static ReleaseKey? Key(string tag)
    {
        // A null tag is read as empty, which never matches, so it gives null rather than throwing.
        var match = KeyPattern.Match((tag ?? "").Trim());
        return !match.Success
            ? null
            : new ReleaseKey(
                match.Groups[1].Value.Split('.').Select(int.Parse).ToList(),
                !match.Groups[2].Success,
                match.Groups[3].Success || match.Groups[4].Success);
    }

    /// <summary>the build that is wanted: the newer of the newest and the builder's own</summary>
    public static string UpdateTarget(string latest, string tools)
    {
        // With one side missing the other wins, and with both missing the result is empty.
        if (string.IsNullOrEmpty(latest) || string.IsNullOrEmpty(tools))
        {
            return string.IsNullOrEmpty(latest) ? tools : latest;
        }

        var tk = Key(tools);
        var lk = Key(latest);
        // Where either tag is not a version line the builder's own is kept; the newest wins only
        // when it is strictly greater.
        return tk != null && lk != null && lk.CompareTo(tk) > 0 ? latest : tools;
    }

    /// <returns>true where the newest list is newer than the builder it would fetch with</returns>
    public static bool BuilderNewer(string latest, string tools) =>
        !string.IsNullOrEmpty(latest) && !string.IsNullOrEmpty(tools)
        && UpdateTarget(latest, tools) != tools;

    /// <returns>what to do with the install at hand when Update is pressed</returns>
    public static string ChooseMode(string game, string tools, string latest,
        bool sourcePicked, bool kept)
    {
        var target = UpdateTarget(latest, tools);
        // A kept game that differs from the target is updated in place, unless a source was
        // picked, which always leads to a build or builder update.
        if (kept && !string.IsNullOrEmpty(game) && !string.IsNullOrEmpty(target)
            && game != target && !sourcePicked)
        {
            return "update-game";
        }

        if (!string.IsNullOrEmpty(game) && !sourcePicked)
        {
            return "up-to-date";
        }

        // The builder is updated only when the newest list is strictly newer than the builder, the
        // same test BuilderNewer makes.
        return !string.IsNullOrEmpty(latest) && !string.IsNullOrEmpty(tools) && target != tools
            ? "update-builder" : "build";
    }

    /// <summary>
    /// The update list, parsed, and checked: no path may leave its folder.
    /// </summary>
    public static LinuxManifest ParseList(string text, bool local = true)
    {
        // Each part line opens a new part, and later tree and file lines apply to the last part
        // opened.
        var tag = "";
        var parts = new List<(string Sha, long Bytes, string Dir, string Url,
            List<string>? Files)>();
        var current = -1;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith("tag ", StringComparison.Ordinal))
            {
                tag = line[4..].Trim();
            }
            else if (line.StartsWith("part ", StringComparison.Ordinal))
            {
                var fields = line.Split(' ');
                // Split on single spaces, so a doubled space gives an empty field and the line is
                // refused.
                if (fields.Length != 5 || !long.TryParse(fields[2], out var bytes))
                {
                    throw new FormatException("a part line needs sha, size, directory and url");
                }

                parts.Add((fields[1], bytes, fields[3], fields[4], new List<string>()));
                current = parts.Count - 1;
            }
            else if (line == "tree")
            {
                if (current < 0)
                {
                    throw new FormatException("tree with no part");
                }

                // A null file list marks a part that is taken whole; file lines after it are
                // refused, and the null is what reaches LinuxPart.
                parts[current] = parts[current] with { Files = null };
            }
            else if (line.StartsWith("file ", StringComparison.Ordinal))
            {
                if (current < 0 || parts[current].Files == null)
                {
                    throw new FormatException("file with no part");
                }

                parts[current].Files!.Add(line[5..].Trim());
            }
            else
            {
                throw new FormatException("unknown list line");
            }
        }

        // A list with no tag or no part at all is refused before any field is checked.
        if (tag.Length == 0 || parts.Count == 0)
        {
            throw new FormatException("the setup list has no release");
        }

        // The tag later becomes a folder name, so "." and ".." are refused along with any slash.
        if (!Regex.IsMatch(tag, @"^[0-9A-Za-z._+-]{1,128}$") || tag is "." or "..")
        {
            throw new FormatException("the setup list's tag is not a version name");
        }

        foreach (var (sha, _, dir, url, files) in parts)
        {
            if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$")
                || (!url.StartsWith("https://", StringComparison.Ordinal)
                    && !(local && url.StartsWith("file://", StringComparison.Ordinal))))
            {
                throw new FormatException("a part line has a bad checksum or link");
            }

            // "." stands for the install folder itself, and only that one name is let past the
            // check.
            var dirError = dir == "." ? null : SafeName(dir);
            if (dirError != null)
            {
                throw new FormatException(dirError);
            }

            foreach (var file in files ?? new List<string>())
            {
                var nameError = SafeName(file);
                if (nameError != null)
                {
                    throw new FormatException(nameError);
                }
            }
        }

        return new LinuxManifest(tag, parts
            .Select(p => new LinuxPart(p.Sha, p.Bytes, p.Dir, p.Url, p.Files!))
            .ToList());
    }

    /// <summary>
    /// Any empty, rooted or ".."-stepping name is refused, so "a/../b" fails even though it would
    /// resolve inside the folder.
    /// </summary>
    private static string? SafeName(string name) =>
        name.Length == 0 || name.StartsWith('/') || name.Split('/').Contains("..")
            ? "the zip has a path outside its folder" : null;

    /// <summary>
    /// The tag the builder under this root was left with, read from the first
    /// line of its version file, "" where there is none.
    /// </summary>
    public static string ToolsTag(string root)
    {
        if (string.IsNullOrEmpty(root))
        {
            return "";
        }

        // The first marker with a non-blank first line wins, in this order, so a packaged marker
        // outranks a loose one.
        foreach (var relative in new[]
        {
            "usr/share/hookshot/VERSION", "usr/share/hookshot/version.txt",
            "VERSION", "version.txt"
        })
        {
            try
            {
                var path = Path.Combine(root, relative);
                if (!File.Exists(path))
                {
                    continue;
                }

                var tag = File.ReadLines(path).FirstOrDefault()?.Trim();
                if (!string.IsNullOrEmpty(tag))
                {
                    return tag;
                }
            }
            catch (Exception)
            {
                // one marker that cannot be read is no marker
            }
        }

        return "";
    }

    /// <summary>
    /// The AppRun of the build an install says is current, beside its data,
    /// null where the install has no such build.
    /// </summary>
    public static string? InstalledAppRun(string dataRoot)
    {
        try
        {
            var current = Path.Combine(dataRoot, "current");
            if (!File.Exists(current))
            {
                return null;
            }

            // Whitespace and line breaks from a hand-edited pointer are dropped before it is used
            // as a folder name.
            var tag = File.ReadAllText(current).Replace(" ", "").Replace("\r", "").Replace("\n", "");
            var run = Path.Combine(dataRoot, "versions", tag, "AppRun");
            return tag.Length > 0 && File.Exists(run) ? run : null;
        }
        catch (Exception)
        {
            return null; // an unreadable pointer is no build
        }
    }

    /// <summary>
    /// The update list: for a named release, the list its page links to, else
    /// the list at its tag's address, else the newest list. Every list fetched
    /// is signed and checked; only a local testing override skips the check.
    /// </summary>
    public static async Task<LinuxManifest> FetchManifestAsync(SellanixContext ctx,
        HttpClient http, Release? latest, CancellationToken token)
    {
        var local = ctx.Env("HOOKSHOT_LINUX_LIST");
        if (local != null && local.Length > 0)
        {
            ctx.Log.Write("WARNING: HOOKSHOT_LINUX_LIST IS SET: " + local
                + " IS USED AS THE UPDATE LIST WITHOUT A SIGNATURE CHECK");
            // a testing override, so there is nothing for it to be checked against
            return ParseList(await File.ReadAllTextAsync(local, token).ConfigureAwait(false));
        }

        // A release is only named when its tag parses as a version; otherwise any list the newest
        // address offers is taken.
        var named = UpdateTrust.ParseTag(latest?.Tag) != null ? latest!.Tag : null;
        var fromPage = latest?.LinuxListUrl; // the list the release page links to
        if (fromPage != null && named != null)
        {
            return await SignedListAsync(ctx, http, fromPage, named, token).ConfigureAwait(false);
        }

        if (named != null)
        {
            try
            {
                // Only an HTTP failure falls back to the newest list; a list that fails its check
                // still throws.
                return await SignedListAsync(ctx, http, Identity.LinuxListUrl(named), named, token)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // one release without a Linux list never strands the whole update
            }
        }

        // The expected tag is still passed here, so the newest list is refused when it names
        // another release.
        return await SignedListAsync(ctx, http, LatestList, named, token).ConfigureAwait(false);
    }

    /// <returns>a list only over a trustworthy address, and fully verified</returns>
    public static async Task<LinuxManifest> SignedListAsync(SellanixContext ctx, HttpClient http,
        string url, string? expect, CancellationToken token)
    {
        // Plain http is let through only to the loopback address, and only under a test root.
        if (!url.StartsWith("https://", StringComparison.Ordinal)
            && !(ctx.TestRoot != null && url.StartsWith("http://127.0.0.1", StringComparison.Ordinal)))
        {
            throw new UntrustedReleaseException(
                "The update list is offered over an address that is not https, so it is not used.");
        }

        byte[] list;
        using (var response = await http.GetAsync(url, token).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            // The list is read into memory with a cap of 4 MiB.
            list = await Downloader.BytesAsync(response.Content, 4 << 20, token).ConfigureAwait(false);
        }

        return AcceptList(ctx, list, await Release.SignatureAsync(http, url, token).ConfigureAwait(false), expect);
    }

    /// <summary>this list, on this signature, or an exception that says why not</summary>
    public static LinuxManifest AcceptList(SellanixContext ctx, byte[] list, byte[]? signature, string? expect)
    {
        if (!UpdateTrust.Trusted(ctx, list, signature, "the update list"))
        {
            throw new UntrustedReleaseException(
                "The update list could not be verified, so it is not used.");
        }

        var manifest = ParseList(Encoding.UTF8.GetString(list), local: false);
        if (UpdateTrust.ParseTag(manifest.Tag) == null)
        {
            throw new UntrustedReleaseException(
                "The update list names " + manifest.Tag + ", which is not a version, so it is not used.");
        }

        if (expect != null && manifest.Tag != expect)
        {
            throw new UntrustedReleaseException(
                "The update list is for " + manifest.Tag + ", not " + expect + ", so it is not used.");
        }

        return manifest;
    }
}
