using System.Reflection;

namespace Sellanix.Launcher;

/// <summary>
/// The files the page loads: the launcher's embedded resources, the installation's media and the
/// save pictures. A file that is not there comes back as null.
/// </summary>
public sealed class Content {
    /// <summary>Resource names keyed by their path under <c>ui/</c>.</summary>
    private readonly Dictionary<string, string> names;

    /// <summary>The installation's media by kind ("png" or "wav") and the file's name without an extension. Null means not on this machine.</summary>
    public MediaSource? Media;

    /// <summary>One save's picture as JPEG bytes.</summary>
    public Func<int, byte[]?>? SavePicture;

    private readonly Assembly asm = typeof(Content).Assembly;

    public Content() {
        // Backslashes become slashes and case is ignored, so "ui/Index.html" finds the same
        // resource as "ui/index.html".
        names = asm.GetManifestResourceNames().ToDictionary(n => n.Replace('\\', '/'), n => n, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The file a request addresses, and its type, or null when there is none.</summary>
    public (byte[] Bytes, string Type)? Get(string path) {
        // Query and fragment are cut before unescaping, so an escaped "?" or "#" stays part of the
        // name.
        path = Uri.UnescapeDataString(path.Split('?', '#')[0]).TrimStart('/');
        /* The page's media addresses map onto the installation's own folders. */
        if (path.StartsWith("ui/img/game/", StringComparison.Ordinal)) path = "media/png/" + path["ui/img/game/".Length..];
        else if (path.StartsWith("ui/audio/", StringComparison.Ordinal)) path = "media/wav/" + path["ui/audio/".Length..];
        else if (path.StartsWith("ui/img/save", StringComparison.Ordinal) && path.EndsWith(".jpg")) path = "save/" + path["ui/img/save".Length..];
        try {
            if (path.StartsWith("ui/", StringComparison.Ordinal)) {
                if (!names.TryGetValue(path, out string? res)) return null;
                using Stream s = asm.GetManifestResourceStream(res)!;
                using MemoryStream buf = new();
                s.CopyTo(buf);
                return (buf.ToArray(), Mime(path));
            }
            /* The installation's own media: media/{png|wav}/{name} and save/{n}.jpg. */
            if (path.StartsWith("media/", StringComparison.Ordinal)) {
                string[] p = path.Split('/');
                // Only media/{kind}/{file} is served; any deeper or shallower path gives null.
                if (p.Length != 3 || Media == null) return null;
                byte[]? data = Media(p[1], Path.GetFileNameWithoutExtension(p[2]));
                // Any kind other than "png" is sent as WAV.
                return data == null ? null : (data, p[1] == "png" ? "image/png" : "audio/wav");
            }
            if (path.StartsWith("save/", StringComparison.Ordinal) && SavePicture != null
                && int.TryParse(Path.GetFileNameWithoutExtension(path)[..Math.Min(2, Path.GetFileNameWithoutExtension(path).Length)], out int n)) {
                byte[]? jpg = SavePicture(n);
                return jpg == null ? null : (jpg, "image/jpeg");
            }
        } catch (Exception e) { Log.Write("content " + path + ": " + e.Message); }
        return null;
    }

    /// <summary>
    /// An unlisted extension is sent as plain bytes.
    /// </summary>
    private static string Mime(string p) => Path.GetExtension(p).ToLowerInvariant() switch {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".svg" => "image/svg+xml",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".wav" => "audio/wav",
        ".json" => "application/json",
        _ => "application/octet-stream",
    };

    public delegate byte[]? MediaSource(string kind, string name);
}
