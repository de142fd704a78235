using System.IO.Compression;

namespace Sellanix.Logic;

/// <summary>
/// Fetches the release's tool set into the tools folder: each part downloaded and checked against
/// the size and SHA-256 the signed list gives, then unpacked, and the release's tag recorded.
/// On Linux the parts come from the release's Linux list; on Windows from the release's assets.
/// </summary>
public sealed class ToolsInstaller(SellanixContext ctx)
{
    public event Action<ToolsProgress>? Progress;

    /// <summary>Whether the release's tools are newer than the ones in place.</summary>
    public bool Needed(Release release) => new Updater(ctx).ToolsNewer(release);

    public async Task UpdateAsync(HttpClient http, Release release, CancellationToken token)
    {
        var root = ctx.ToolsFolder;
        ctx.Require(root);
        var (tag, parts) = ctx.IsWindows ? (release.Tag, WindowsParts(release))
            : await LinuxPartsAsync(http, release, token).ConfigureAwait(false);
        long total = parts.Sum(p => p.Size), before = 0;
        var files = new List<(LinuxPart Part, string File)>();
        foreach (var part in parts)
        {
            var file = Path.Combine(ctx.DownloadsFolder, Path.GetFileName(new Uri(part.Url).LocalPath));
            ctx.Require(file);
            long done = before;
            void Report(DownloadProgress p) => Progress?.Invoke(new ToolsProgress(ToolsStep.Downloading,
                total > 0 ? (double)(done + p.Bytes) / total : p.Fraction, done + p.Bytes, total, "Downloading Sellanix's tools"));
            if (part.Url.StartsWith("file://", StringComparison.Ordinal))
            {
                // Only a local list (a testing override) names local parts: copied, then checked.
                Directory.CreateDirectory(ctx.DownloadsFolder);
                File.Copy(new Uri(part.Url).LocalPath, file, true);
                Progress?.Invoke(new ToolsProgress(ToolsStep.Verifying, 1, done + part.Size, total, "Checking Sellanix's tools"));
                if (new FileInfo(file).Length != part.Size || !UpdateTrust.FileMatches(file, part.Sha))
                    throw new IOException(Path.GetFileName(file) + " is not the file the list names (its size or SHA-256 differs).");
            }
            else
                await new Downloader(ctx).ToFileAsync(http, part.Url, file, part.Size, Report, token, 0, part.Sha).ConfigureAwait(false);
            files.Add((part, file));
            before += part.Size;
        }
        for (int i = 0; i < files.Count; i++)
        {
            var (part, file) = files[i];
            Progress?.Invoke(new ToolsProgress(ToolsStep.Unpacking, (double)i / files.Count, total, total, "Unpacking Sellanix's tools"));
            var into = Path.GetFullPath(Path.Combine(root, part.Dest));
            using var zip = ZipFile.OpenRead(file);
            foreach (var entry in zip.Entries)
            {
                // A part named with its files brings only those; a tree part brings all it holds.
                if (entry.FullName.EndsWith('/') || (part.Files is not null && !part.Files.Contains(entry.FullName))) continue;
                var target = Path.GetFullPath(Path.Combine(into, entry.FullName));
                if (!SellanixContext.Inside(into, target)) throw new IOException("the tools' zip has a path outside its folder");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }
            File.Delete(file);
        }
        File.WriteAllText(Path.Combine(root, "VERSION"), tag + "\n");
        ctx.Log.Write("tools " + tag + " in place in " + root);
        Progress?.Invoke(new ToolsProgress(ToolsStep.Unpacking, 1, total, total, "Sellanix's tools are in place"));
    }

    /// <summary>The release's tool set: one whole zip, or its code and base halves.</summary>
    static List<LinuxPart> WindowsParts(Release r)
    {
        if (r.ToolsUrl is not null)
            return [new LinuxPart(UpdateTrust.RequireSha256(r, BuildInfo.ToolsAsset, r.ToolsSha256), r.ToolsSize, ".", r.ToolsUrl, null!)];
        if (r.ToolsCodeUrl is null || r.ToolsBaseUrl is null)
            throw new NoReleaseException($"The release {r.Tag} carries no tools.");
        return [new LinuxPart(UpdateTrust.RequireSha256(r, BuildInfo.ToolsBaseAsset, r.ToolsBaseSha256), r.ToolsBaseSize, ".", r.ToolsBaseUrl, null!),
                new LinuxPart(UpdateTrust.RequireSha256(r, BuildInfo.ToolsCodeAsset, r.ToolsCodeSha256), r.ToolsCodeSize, ".", r.ToolsCodeUrl, null!)];
    }

    async Task<(string, IReadOnlyList<LinuxPart>)> LinuxPartsAsync(HttpClient http, Release release, CancellationToken token)
    {
        Progress?.Invoke(new ToolsProgress(ToolsStep.Checking, 0, 0, 0, "Looking up Sellanix's tools"));
        var list = await LinuxUpdate.FetchManifestAsync(ctx, http, release, token).ConfigureAwait(false);
        return (list.Tag, list.Parts);
    }
}
