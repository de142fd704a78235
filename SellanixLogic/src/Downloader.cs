using System.Net.Http.Headers;

namespace Sellanix.Logic;

public readonly record struct DownloadProgress(double Fraction, long Bytes, long Total);

public sealed class Downloader(SellanixContext ctx)
{
    /// <summary>How long the connection may go without anything coming before it counts as gone.</summary>
    public TimeSpan Stall { get; set; } = TimeSpan.FromSeconds(60);

    static void Remove(string file)
    {
        try { File.Delete(file); }
        catch (Exception) { }
    }

    /// <summary>
    /// Whole MiB, rounded down: 1,572,864 bytes shows as 1.
    /// </summary>
    static string Mb(long bytes) => (bytes >> 20).ToString(); // MiB, for the messages

    /// <summary>What marks the copy on the server: its strong ETag, else the point it was last changed at.</summary>
    static string Mark(HttpResponseMessage response)
    {
        // A weak ETag cannot be used with If-Range, so the Last-Modified date stands in; with
        // neither the mark is empty and a later resume finds no If-Range it can parse.
        if (response.Headers.ETag is not { IsWeak: false } tag)
            return response.Content.Headers.LastModified?.UtcDateTime.ToString("r") ?? "";
        return tag.ToString();
    }

    /// <param name="size">
    /// The exact size the release lists: a copy that does not match is refused, and a part of it
    /// is matched against that size before it goes on from where it stopped.
    /// </param>
    /// <param name="most">A ceiling for a file whose size is not listed.</param>
    /// <param name="sha256">
    /// The hex SHA-256 the release lists: the downloaded file is checked against it, and a file
    /// that does not match is not used.
    /// </param>
    public async Task ToFileAsync(HttpClient http, string url, string file,
        long size, Action<DownloadProgress> progress, CancellationToken token, long most = 0, string? sha256 = null)
    {
        // Plain http is refused, except to the local loopback address when a test root is set.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && (ctx.TestRoot is null || !url.StartsWith("http://127.0.0.1", StringComparison.Ordinal)))
            throw new IOException("Not downloaded: " + Path.GetFileName(file)
                + " is offered over an address that is not https (" + url + ").");
        var name = Path.GetFileName(file);
        var part = file + ".part";
        // The note beside the part holds three lines: the url, the listed size and the server's
        // mark of the copy.
        var note = part + ".of";
        long have = 0;
        RangeConditionHeaderValue? same = null;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        if (File.Exists(part))
        {
            var noteLines = Array.Empty<string>();
            try { noteLines = File.ReadAllLines(note); }
            catch (Exception) { }
            var n = new FileInfo(part).Length;
            // A part is resumed only if its note matches this url and size, the mark parses, and
            // it is not empty or already full size.
            if (noteLines.Length >= 3 && noteLines[0] == url && noteLines[1] == size.ToString()
                && RangeConditionHeaderValue.TryParse(noteLines[2], out same) && n > 0 && (size <= 0 || n < size))
                have = n;
            else // a leftover of another release, or one already whole: it does not belong to this copy
                NewStart();
        }
        // The stall timer cuts a connection that gives nothing for Stall; either ends on it
        // or on the caller's token.
        using var stall = new CancellationTokenSource();
        // Either token ends the request; the checks after it tell a stall from the caller's
        // cancel.
        using var either = CancellationTokenSource.CreateLinkedTokenSource(token, stall.Token);
        // A refused resume restarts from zero only once; a second disagreement is then treated as
        // an error.
        var again = false;
        while (true)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0)
            {
                request.Headers.Range = new RangeHeaderValue(have, null);
                // If the copy changed, the server sends the whole file with 200 instead of a piece
                // of the new one.
                request.Headers.IfRange = same; // the same copy or nothing at all: never two copies side by side
            }

            // The stall timer is armed over the connection and the answer's head.
            stall.CancelAfter(Stall);
            HttpResponseMessage response;
            try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, either.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested && stall.IsCancellationRequested)
            {
                throw new CutOffException("The server did not answer for " + (int)Stall.TotalSeconds
                    + " seconds about " + name + ". Try again.");
            }
            var left = false;
            try
            {
                // A part is believed only when the server says that is what it is sending
                // (206) and says at what point it picks up (Content-Range). A part the
                // server no longer agrees on, or does not know of at all, is spent:
                // downloaded again, from the beginning.
                var range = response.StatusCode == System.Net.HttpStatusCode.PartialContent
                    ? response.Content.Headers.ContentRange : null;
                // 416, or a 206 that does not start exactly at have, means the part is spent: it
                // is cleared and the loop asks again for the whole file.
                if (have > 0 && !again && (response.StatusCode is System.Net.HttpStatusCode.RequestedRangeNotSatisfiable
                    || (response.StatusCode is System.Net.HttpStatusCode.PartialContent
                        && (range is not { HasRange: true } || range.From != have))))
                { NewStart(); have = 0; again = true; continue; }
                response.EnsureSuccessStatusCode();
                // A 206 that was not asked for, or starts elsewhere, is refused rather than
                // appended.
                if (response.StatusCode is System.Net.HttpStatusCode.PartialContent
                    && (have is 0 || range is not { HasRange: true } || range.From != have))
                    throw new IOException("The server sent a piece of " + name + " that was not asked for.");
                if (response.StatusCode is not System.Net.HttpStatusCode.PartialContent)
                    have = 0; // the server sent it all, and what it sends is the whole file
                // For a piece, the full length comes from Content-Range, else from have plus this
                // piece's length: 40 MB kept plus 60 MB sent gives 100 MB.
                long? offered = have > 0 ? (range?.Length ?? have + response.Content.Headers.ContentLength)
                    : response.Content.Headers.ContentLength;
                // A listed size that differs from what the server offers is refused before any
                // byte is written.
                if (size > 0 && offered is { } was && was != size)
                {
                    NewStart();
                    throw new IOException("The server offers " + was + " bytes as " + name
                        + ", and the release lists " + size + ". Nothing was downloaded.");
                }
                if (size <= 0 && most > 0 && offered is { } too && too > most)
                {
                    NewStart();
                    throw new IOException("The server offers " + Mb(too) + " MB as " + name
                        + ", more than the " + Mb(most) + " MB it can be. Nothing was downloaded.");
                }
                // With neither a listed nor an offered size, total is 0 and progress shows 0.
                var total = size > 0 ? size : offered.GetValueOrDefault();
                // Room is checked against what is not down yet: the part already kept stays.
                if (total > 0)
                {
                    // Only the bytes still to come must fit: with 100 MB total and 40 MB kept, 60
                    // MB is asked for.
                    var noRoom = ctx.SpaceProblem(name, total - have, file);
                    if (noRoom is not null)
                        throw new NoRoomException(noRoom);
                }
                // A new start drops any old part and writes a fresh note; a failure to write the
                // note only costs the chance to resume.
                if (have is 0) // the Mark is the copy this part belongs to
                {
                    Remove(part);
                    try { File.WriteAllLines(note, [url, size.ToString(), Mark(response)]); }
                    catch (Exception) { }
                }
                progress?.Invoke(new DownloadProgress(
                    total > 0 ? Math.Min(1, (double)have / total) : 0, have, total));
                var from = await response.Content.ReadAsStreamAsync(either.Token).ConfigureAwait(false);
                // A read that hangs on a network gone silent is given up on when either token
                // fires; the answer is then let go of off this thread.
                var gone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var tooMuch = false;
                using (var to = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                using (either.Token.Register(() => gone.TrySetResult(true)))
                {
                    var buffer = new byte[1 << 20];
                    var shown = DateTime.MinValue;
                    try
                    {
                        while (true)
                        {
                            // Each read must come within Stall.
                            stall.CancelAfter(Stall);
                            var read = from.ReadAsync(buffer, 0, buffer.Length, either.Token);
                            // Some streams do not honour the token; waiting on gone as well keeps
                            // a hung read from holding this method.
                            if (await Task.WhenAny(read, gone.Task).ConfigureAwait(false) != read)
                            {
                                left = true;
                                // The left-over read's fault is observed, so it is not left
                                // unobserved.
                                read.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                                throw new OperationCanceledException();
                            }
                            var n = await read.ConfigureAwait(false);
                            // The timer is stopped while writing, so a slow disk is never taken
                            // for a silent server.
                            stall.CancelAfter(Timeout.InfiniteTimeSpan); // nothing left to watch between reads
                            if (n <= 0)
                                break;
                            await to.WriteAsync(buffer.AsMemory(0, n), CancellationToken.None).ConfigureAwait(false);
                            have += n;
                            // Bytes past the size are never trusted; the file is thrown away
                            // rather than cut down.
                            if ((total > 0 && have > total) || (size <= 0 && most > 0 && have > most))
                            { tooMuch = true; break; } // The file is full and the server has more to give: no more of it is kept.
                            if (DateTime.UtcNow - shown > TimeSpan.FromMilliseconds(150))
                            {
                                shown = DateTime.UtcNow;
                                progress?.Invoke(new DownloadProgress(total > 0 ? Math.Min(1, (double)have / total) : 0, have, total));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The caller's cancel wins over every other cause, since both tokens may
                        // have fired.
                        if (token.IsCancellationRequested)
                            throw new OperationCanceledException(token);
                        var of = total > 0 ? " of " + Mb(total) : "";
                        if (stall.IsCancellationRequested) // our stall timer, not the user's cancel
                            throw new CutOffException("The download of " + name + " stopped after "
                                + Mb(have) + of + " MB: nothing more came for " + (int)Stall.TotalSeconds
                                + " seconds. Try again: it goes on from there.");
                        // A full disk is passed on as it is, so it is not shown as a lost
                        // connection the user can retry.
                        if (ctx.Platform.IsDiskFull(ex))
                            throw; // Left on its own, it is a full disk, not a connection that went away.
                        throw new CutOffException("The download of " + name + " was cut off after "
                            + Mb(have) + of + " MB. Try again: it goes on from there.", ex);
                    }
                }
                if (tooMuch)
                {
                    NewStart();
                    throw new IOException("The server sent more than the "
                        + (total > 0 ? total : most) + " bytes of " + name + ". Nothing of it was kept.");
                }
                // Short files are kept as the part, with their note, so the next try resumes.
                if (total > 0 && have < total)
                    throw new CutOffException("The download of " + name + " ended early, after "
                        + Mb(have) + " of " + Mb(total) + " MB. Try again: it goes on from there.");
                break;
            }
            finally
            {
                // Disposing the answer while a read waits on it could block, so it is done on the
                // thread pool.
                if (left) // a read may still be waiting on it: it is let go of off this thread
                    _ = Task.Run(() =>
                    {
                        try { response.Dispose(); }
                        catch (Exception) { }
                    });
                else
                    response.Dispose();
            }
        }
        // The part on the disk must be exactly what was downloaded: an incomplete file is
        // never renamed to be the file itself.
        var length = new FileInfo(part).Length;
        // Catches a part changed on the disk by something else during the download.
        if (length != have)
        {
            NewStart();
            throw new IOException(name + " is " + length + " bytes on the disk where "
                + have + " were downloaded. Nothing of it was kept.");
        }
        if (sha256 is not null)
        {
            // The digest reads the whole file again off the disk, so it runs off this thread.
            var got = await Task.Run(() => UpdateTrust.FileSha256(part), CancellationToken.None).ConfigureAwait(false);
            // A listed digest that does not parse refuses the file, the same as a mismatch.
            if (UpdateTrust.Sha256Of(sha256) is null || got != sha256)
            {
                NewStart();
                ctx.Log.Write(name + " is not used: its SHA-256 is " + got + " and the release lists " + sha256);
                throw new IOException(name + " is not the file the release lists (its SHA-256 differs). Nothing of it was kept.");
            }
        }
        // File.Move does not overwrite, so the old copy is deleted first; between the two steps
        // neither copy is there.
        if (File.Exists(file))
            File.Delete(file); // the copy it replaces
        File.Move(part, file);
        Remove(note);
        progress?.Invoke(new DownloadProgress(1, have, have));

        // Clears away the part and its note, so the next start begins from nothing.
        void NewStart() { Remove(part); Remove(note); }
    }

    /// <summary>
    /// A small answer, read whole into memory, of at most max bytes.
    /// </summary>
    public static async Task<string> TextAsync(HttpContent content, int max, CancellationToken token) =>
        System.Text.Encoding.UTF8.GetString(await BytesAsync(content, max, token).ConfigureAwait(false));

    public static async Task<byte[]> BytesAsync(HttpContent content, int max, CancellationToken token)
    {
        // A declared length over max is refused before reading; a missing one is caught while
        // reading.
        if (content.Headers.ContentLength is { } sent && sent > max)
            throw new IOException("The server's answer is " + sent + " bytes, more than the " + max + " it can be.");
        await using var s = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var m = new MemoryStream();
        var buffer = new byte[81920];
        for (int count; (count = await s.ReadAsync(buffer, token).ConfigureAwait(false)) > 0;)
        {
            m.Write(buffer, 0, count);
            // Stops once max is passed, so at most one buffer past max is held.
            if (m.Length > max)
                throw new IOException("The server's answer is more than the " + max + " bytes it can be.");
        }
        return m.ToArray();
    }

    public static HttpClient CreateHttp()
    {
        // No overall timeout: long downloads are bounded only by the stall timer and the caller's
        // token.
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(BuildInfo.UserAgent);
        return http;
    }
}
