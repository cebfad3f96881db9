/*
 * Runs a small read-only HTTP server over one folder: a JSON list of its videos, the video files
 * themselves with single byte-range support, and JPEG thumbnails made by ffmpeg. Start binds an
 * HttpListener, then starts an accept loop and a background thumbnail sweep on the thread pool.
 * Each accepted request is handled on its own task, routed by path, and always closed in a finally
 * block. Durations and thumbnails come from the ffmpeg executable passed to the constructor;
 * durations are cached in memory and thumbnails are written to a ".thumbs" subfolder. Stop cancels
 * both background tasks and tears down the listener.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DordaRia.Sections;

/// <summary>
/// LAN share server for the Quest VR player. Serves the chosen shared folder's videos over HTTP
/// (with byte-<c>Range</c> support so the player can seek) and a tiny JSON API the player
/// polls for its file list. Strictly read-only — Quest never writes to this PC.
/// </summary>
public sealed class QuestShareServer : IDisposable
{
    /// <summary>
    /// Case-insensitive allow-list of extensions that count as videos for the listing and the
    /// thumbnail sweep.
    /// </summary>
    private static readonly string[] VideoExtensions =
        [".mp4", ".m4v", ".mov", ".mkv", ".webm"];

    /// <summary>
    /// Maps a file extension to the Content-Type sent by ServeFileAsync; any extension not listed
    /// here is sent as application/octet-stream.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp4"] = "video/mp4",
        [".m4v"] = "video/x-m4v",
        [".mov"] = "video/quicktime",
        [".mkv"] = "video/x-matroska",
        [".webm"] = "video/webm",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
    };

    /// <summary>
    /// Set by Start and cleared by Stop; IsRunning and the accept loop both read it.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Cancelling this ends the accept loop and is also the token passed to every in-flight
    /// request, so Stop aborts running transfers too.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    private CancellationTokenSource? _thumbCts;
    private Task? _loopTask;
    private Task? _thumbTask;

    private readonly string _ffmpegPath;
    /// <summary>
    /// In-flight file streams keyed by a per-request GUID, so two ranged requests for the same file
    /// show up as two entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, QuestTransferInfo> _active = new();
    /// <summary>
    /// Probed durations keyed by full path, valid only while the file's last-write ticks and length
    /// still match; guarded by locking the dictionary itself because listing probes run in
    /// parallel.
    /// </summary>
    private readonly Dictionary<string, (long MTime, long Size, double Dur)> _durCache = [];
    /// <summary>
    /// Serialises every ffmpeg thumbnail run, whether it comes from the background sweep or from an
    /// on-demand request.
    /// </summary>
    private readonly object _thumbLock = new();

    public QuestShareServer(string ffmpegPath)
    {
        _ffmpegPath = ffmpegPath;
    }

    /// <summary>Absolute folder being served (read-only from here on).</summary>
    public string SharedFolder { get; private set; } = string.Empty;

    /// <summary>
    /// Port passed to the last Start; not reset by Stop.
    /// </summary>
    public int Port { get; private set; }

    /// <summary>
    /// True only while a listener object exists and is listening; Stop nulls the field, so this
    /// turns false right away.
    /// </summary>
    public bool IsRunning => _listener?.IsListening == true;

    /// <summary>Raised on a background thread; subscriber marshals to the UI thread.</summary>
    public event Action<string>? Log;

    /// <summary>Files currently being streamed, for the UI transfer list.</summary>
    public IReadOnlyList<QuestTransferInfo> ActiveTransfers =>
        [.. _active.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Calling Start while already running is ignored, so the first folder and port stay in effect.
    /// </summary>
    public void Start(string sharedFolder, int port)
    {
        if (IsRunning)
            return;

        // Validation happens before any state changes, so a bad port leaves SharedFolder and Port
        // untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace(sharedFolder);
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));

        // The folder is created before GetFullPath and ThumbDir are used, because ThumbDir is
        // built from SharedFolder and must come after it is set.
        Directory.CreateDirectory(sharedFolder);
        SharedFolder = Path.GetFullPath(sharedFolder);
        Port = port;
        Directory.CreateDirectory(ThumbDir);

        // Windows binds each HttpListener prefix separately, and only "localhost" (plus
        // "http://*:port/" when running as Administrator) is reachable by default. Try the
        // all-interfaces wildcard first, then this PC's LAN-IPv4,
        // then loopback-only so the UI can at least show a QR code and a clear warning.
        _listener = new HttpListener();
        // Candidate prefixes in order of reach: all interfaces, then the LAN address, then
        // loopback.
        var prefixes = new List<string> { $"http://*:{port}/" };
        var lanHost = GetLanIPv4();
        if (lanHost != "127.0.0.1")
            prefixes.Add($"http://{lanHost}:{port}/");
        prefixes.Add($"http://127.0.0.1:{port}/");

        // Holds the failure from the last prefix tried; it is cleared on the first successful
        // Start, so a non-null value after the loop means every prefix failed.
        HttpListenerException? lastAccessDenied = null;
        foreach (var prefix in prefixes.Distinct())
        {
            try
            {
                // Only one prefix is ever registered, so the listener is bound to whichever
                // candidate first succeeds.
                _listener.Prefixes.Clear();
                _listener.Prefixes.Add(prefix);
                _listener.Start();
                lastAccessDenied = null;
                break;
            }
            catch (HttpListenerException ex)
            {
                lastAccessDenied = ex;
            }
        }

        // Only reached when no prefix could be bound; the listener is closed and the field cleared
        // so IsRunning stays false.
        if (lastAccessDenied is not null)
        {
            _listener.Close();
            _listener = null;
            throw new InvalidOperationException(
                "Windows blocked the file server on port " + port + " (access denied). " +
                "Right-click DordaRia and choose “Run as administrator”, then try again, " +
                "or pick a different port.",
                lastAccessDenied);
        }

        _loopCts = new CancellationTokenSource();
        // The accept loop reads _listener when it starts, so the listener must already be started
        // here.
        _loopTask = Task.Run(() => AcceptLoopAsync(_loopCts.Token));

        _thumbCts = new CancellationTokenSource();
        // The initial thumbnail sweep runs with no progress sink; a cancelled token ends it
        // between files.
        _thumbTask = Task.Run(() => EnsureThumbsAsync(null, _thumbCts.Token));

        Emit($"Server started — {QuestUrl}");
    }

    /// <summary>
    /// Each teardown step has its own try block so that one failure cannot skip the rest; with
    /// nothing started, every step does nothing except the final log line.
    /// </summary>
    public void Stop()
    {
        try
        {
            _thumbCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            // Cancelling first makes the accept loop's WaitAsync return instead of waiting for
            // another request.
            _loopCts?.Cancel();
        }
        catch
        {
        }

        // The field is cleared before stopping, so IsRunning reports false even if Stop or Close
        // throws.
        var listener = _listener;
        _listener = null;
        try
        {
            listener?.Stop();
        }
        catch
        {
        }

        try
        {
            listener?.Close();
        }
        catch
        {
        }

        try
        {
            // Waits at most two seconds for the accept loop to exit; request tasks already running
            // are not awaited.
            _loopTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        Emit("Server stopped.");
    }

    public void Dispose() => Stop();

    public string QuestUrl => $"http://{GetLanIPv4()}:{Port}";

    private string ThumbDir => Path.Combine(SharedFolder, ".thumbs");

    /// <summary>
    /// Prefixes each message with local time as HH:mm:ss and raises Log on the caller's thread.
    /// </summary>
    private void Emit(string message) => Log?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");

    public static string GetLanIPv4()
    {
        try
        {
            var ips = Dns.GetHostEntry(Dns.GetHostName())
                .AddressList
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .ToList();

            return ips.FirstOrDefault(s => s.StartsWith("192.168.", StringComparison.Ordinal))
                   ?? ips.FirstOrDefault()
                   ?? "127.0.0.1";
        }
        catch
        {
            return "127.0.0.1";
        }
    }

    /// <summary>
    /// Returns an empty list when no folder is set or the folder no longer exists.
    /// </summary>
    public async Task<List<QuestVideoEntry>> ListVideosAsync(CancellationToken ct)
    {
        var list = new List<QuestVideoEntry>();
        if (string.IsNullOrEmpty(SharedFolder) || !Directory.Exists(SharedFolder))
            return list;

        // Only direct children of the folder are listed, and extensions are matched
        // case-insensitively, so "CLIP.MP4" counts.
        var files = Directory.EnumerateFiles(SharedFolder, "*", SearchOption.TopDirectoryOnly)
            .Where(f => VideoExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var bag = new ConcurrentBag<QuestVideoEntry>();
        // Up to four files are probed at once; each probe may start ffmpeg, so this bounds the
        // number of child processes per listing.
        await Parallel.ForEachAsync(files, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (file, t) =>
            {
                var fi = new FileInfo(file);
                var dur = await GetDurationAsync(file, t).ConfigureAwait(false);
                bag.Add(new QuestVideoEntry
                {
                    Name = fi.Name,
                    Url = "/files/" + Uri.EscapeDataString(fi.Name),
                    Size = fi.Length,
                    Duration = dur
                });
            }).ConfigureAwait(false);

        // The bag has no order, so the result is sorted by name again after the parallel pass.
        return [.. bag.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Returns seconds rounded to one decimal, or 0 when the duration is unknown.
    /// </summary>
    private async Task<double> GetDurationAsync(string fullPath, CancellationToken ct)
    {
        var fi = new FileInfo(fullPath);
        var mtime = fi.LastWriteTimeUtc.Ticks;
        var ffmpegOk = File.Exists(_ffmpegPath);

        lock (_durCache)
        {
            // A cache hit needs both the same last-write ticks and the same length; replacing a
            // file with new content causes a new probe.
            if (_durCache.TryGetValue(fullPath, out var c) && c.MTime == mtime && c.Size == fi.Length)
                return c.Dur;
        }

        var dur = 0d;
        if (ffmpegOk)
        {
            try
            {
                var info = await MediaProbe.ProbeAsync(_ffmpegPath, fullPath, ct).ConfigureAwait(false);
                dur = Math.Round(info.Duration.TotalSeconds, 1);
            }
            catch
            {
                // A failed probe is cached as 0 below, so that file is not probed again until it
                // changes.
                dur = 0;
            }

            // Nothing is cached when ffmpeg is missing, so files are probed once the executable
            // appears.
            lock (_durCache)
            {
                _durCache[fullPath] = (mtime, fi.Length, dur);
            }
        }

        return dur;
    }

    /// <summary>
    /// The thumbnail name is the full video file name plus ".jpg", e.g. "clip.mp4" gives
    /// ".thumbs/clip.mp4.jpg"; ServeThumbAsync strips those four characters to find the video
    /// again.
    /// </summary>
    public string GetThumbPath(string videoFileName) => Path.Combine(ThumbDir, videoFileName + ".jpg");

    /// <summary>
    /// Makes missing thumbnails one file at a time; files that already have a thumbnail are
    /// skipped, so repeated sweeps only handle new videos.
    /// </summary>
    public async Task EnsureThumbsAsync(IProgress<string>? log, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(SharedFolder) || !File.Exists(_ffmpegPath))
            return;

        var files = Directory.EnumerateFiles(SharedFolder, "*", SearchOption.TopDirectoryOnly)
            .Where(f => VideoExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase));

        foreach (var file in files)
        {
            if (ct.IsCancellationRequested)
                break;

            var thumb = GetThumbPath(Path.GetFileName(file));
            if (File.Exists(thumb))
                continue;

            log?.Report("Thumbnail: " + Path.GetFileName(file));
            // Generation blocks on the ffmpeg process, so it runs on the thread pool; the token
            // only stops it from starting.
            await Task.Run(() => TryGenerateThumb(file, thumb), ct).ConfigureAwait(false);
        }
    }

    private bool TryGenerateThumb(string videoPath, string thumbPath)
    {
        // The second existence check inside the lock stops a request and the sweep from both
        // generating the same thumbnail.
        lock (_thumbLock)
        {
            if (File.Exists(thumbPath))
                return true;

            try
            {
                Directory.CreateDirectory(ThumbDir);
                // ffmpeg seeks to 2 s, takes one frame, scales it to 320 px wide with an even
                // height that keeps the aspect ratio, and writes it as a JPEG at quality 4,
                // overwriting any existing file.
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = _ffmpegPath,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ArgumentList =
                    {
                        "-hide_banner", "-loglevel", "error",
                        "-ss", "2",
                        "-i", videoPath,
                        "-vframes", "1",
                        "-vf", "scale=320:-2",
                        "-q:v", "4",
                        "-y", thumbPath
                    }
                });
                // A process still running after 30 seconds is killed and its partial output
                // deleted; a null process falls through to the return below and yields false.
                if (process != null && !process.WaitForExit(30000))
                {
                    try { process.Kill(); process.WaitForExit(); File.Delete(thumbPath); } catch { }
                    return false;
                }
                // Success needs both a zero exit code and the output file existing.
                return process?.ExitCode == 0 && File.Exists(thumbPath);
            }
            catch
            {
                return false;
            }
        }
    }

    // ---------------------------------------------------------------- HTTP server

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // Works on a local copy because Stop nulls the field while this loop may still be running.
        var listener = _listener;
        if (listener is null)
            return;

        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                // WaitAsync lets cancellation end the wait even though GetContextAsync takes no
                // token.
                ctx = await listener.GetContextAsync().WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return; // Listener stopped underneath us.
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // Requests are handled without being awaited, so a slow stream does not block new
            // connections.
            _ = Task.Run(() => HandleRequestAsync(ctx, ct));
        }
    }

    private async Task HandleRequestAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        try
        {
            // The query string is dropped; the rest stays percent-encoded and is decoded later by
            // SanitizeFileName.
            var path = (req.RawUrl ?? "/").Split('?')[0];
            if (path.Equals("/api/videos", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsGetOrHead(req, resp))
                    return;
                await ServeVideoListAsync(req, resp, ct).ConfigureAwait(false);
            }
            else if (path.StartsWith("/files/", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsGetOrHead(req, resp))
                    return;
                // The text after "/files/" is passed on still encoded, e.g. "/files/my%20clip.mp4"
                // passes "my%20clip.mp4".
                await ServeFileAsync(req, resp, path["/files/".Length..], ct).ConfigureAwait(false);
            }
            else if (path.StartsWith("/thumbs/", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsGetOrHead(req, resp))
                    return;
                await ServeThumbAsync(req, resp, path["/thumbs/".Length..], ct).ConfigureAwait(false);
            }
            else
            {
                // Root and anything else unknown.
                await WriteErrorAsync(resp, 404, "Not found.", ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Emit("Request error: " + ex.Message);
            try
            {
                // Headers may already have been sent by the time of the failure, so writing the
                // 500 can throw; that is swallowed.
                await WriteErrorAsync(resp, 500, "Server error.", ct).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        finally
        {
            try
            {
                // The response may already be closed by IsGetOrHead, so an exception from closing
                // it again is ignored.
                resp.Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Any other method gets 405 with an Allow header, and the response is closed here; the caller
    /// must return right away.
    /// </summary>
    private static bool IsGetOrHead(HttpListenerRequest req, HttpListenerResponse resp)
    {
        if (req.HttpMethod == "GET" || req.HttpMethod == "HEAD")
            return true;
        resp.StatusCode = 405;
        resp.AddHeader("Allow", "GET, HEAD");
        resp.Close();
        return false;
    }

    private async Task ServeVideoListAsync(HttpListenerRequest req, HttpListenerResponse resp, CancellationToken ct)
    {
        var videos = await ListVideosAsync(ct).ConfigureAwait(false);
        // Serialized with the default JsonSerializer options, so the JSON property names follow
        // QuestVideoEntry's property names.
        var payload = JsonSerializer.SerializeToUtf8Bytes(videos);

        resp.StatusCode = 200;
        resp.ContentType = "application/json; charset=utf-8";
        // Lets a page served from a different origin read the list.
        resp.AddHeader("Access-Control-Allow-Origin", "*");
        // Content-Length is set before the HEAD check, so HEAD reports the real size with no body.
        resp.ContentLength64 = payload.Length;
        if (req.HttpMethod == "HEAD")
            return;

        await resp.OutputStream.WriteAsync(payload, ct).ConfigureAwait(false);
        Emit($"Listed {videos.Count} video(s) for the Quest player");
    }

    /// <summary>
    /// Streams a file from the shared folder, honouring byte-<c>Range</c> requests so the
    /// player's <c>&lt;video&gt;</c> element can seek.
    /// The file path is allow-listed: only direct children of the shared folder with a known name.
    /// </summary>
    private async Task ServeFileAsync(HttpListenerRequest req, HttpListenerResponse resp, string rawName,
        CancellationToken ct)
    {
        // A null result from SanitizeFileName means the name had separators, dot segments or
        // invalid characters.
        var name = SanitizeFileName(rawName);
        if (name is null)
        {
            await WriteErrorAsync(resp, 400, "Invalid file name.", ct).ConfigureAwait(false);
            Emit("Blocked suspicious file request: " + rawName);
            return;
        }

        var fullPath = Path.GetFullPath(Path.Combine(SharedFolder, name));
        // The trailing separator stops a sibling folder from passing the prefix test, e.g.
        // "D:\Share2\x.mp4" does not match "D:\Share\".
        var folder = SharedFolder.EndsWith(Path.DirectorySeparatorChar)
            ? SharedFolder
            : SharedFolder + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
        {
            await WriteErrorAsync(resp, 404, "File not found.", ct).ConfigureAwait(false);
            return;
        }

        var fi = new FileInfo(fullPath);
        var total = fi.Length;

        long rangeStart = 0, rangeEnd;
        var isRange = false;
        var rangeHeader = req.Headers["Range"];

        if (!string.IsNullOrEmpty(rangeHeader))
        {
            if (!TryParseRange(rangeHeader, total, out rangeStart, out rangeEnd))
            {
                resp.StatusCode = 416; // Range Not Satisfiable
                resp.AddHeader("Content-Range", $"bytes */{total}");
                resp.AddHeader("Accept-Ranges", "bytes");
                resp.ContentLength64 = 0L;
                return;
            }

            isRange = true;
        }
        else
        {
            // With no Range header the whole file is sent; for an empty file rangeEnd is -1, so
            // length is 0.
            rangeEnd = total - 1;
        }

        // The span is inclusive at both ends, e.g. a range of 100 to 199 gives 100 bytes.
        var length = rangeEnd - rangeStart + 1;
        resp.StatusCode = isRange ? 206 : 200;
        resp.AddHeader("Accept-Ranges", "bytes");
        if (isRange)
            resp.AddHeader("Content-Range", $"bytes {rangeStart}-{rangeEnd}/{total}");
        resp.ContentType = ContentTypes.TryGetValue(Path.GetExtension(name), out var contentType)
            ? contentType
            : "application/octet-stream";
        resp.AddHeader("Access-Control-Allow-Origin", "*");
        resp.ContentLength64 = length;
        // HEAD gets the same status and headers as GET but no body, and it is not counted as a
        // transfer.
        if (req.HttpMethod == "HEAD")
            return;

        var remote = req.RemoteEndPoint?.ToString() ?? "quest";
        var transferId = Guid.NewGuid().ToString("N");
        var transfer = new QuestTransferInfo { Name = name, TotalBytes = length };
        // The transfer is registered only once the body is about to be sent, and the finally block
        // always removes it.
        _active[transferId] = transfer;
        Emit($"Sending {name} [{rangeStart}-{rangeEnd}] → {remote}");

        try
        {
            using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Seeking to the range start before the loop means the bytes sent begin exactly at
            // rangeStart.
            fs.Seek(rangeStart, SeekOrigin.Begin);

            var buf = new byte[64 * 1024];
            var remaining = length;
            while (remaining > 0)
            {
                ct.ThrowIfCancellationRequested();
                // Each read is capped by what is left, so the last chunk never goes past rangeEnd.
                var want = (int)Math.Min(buf.Length, remaining);
                var read = await fs.ReadAsync(buf.AsMemory(0, want), ct).ConfigureAwait(false);
                // A zero-byte read means the file ended early (for example it shrank), and the
                // loop stops short.
                if (read == 0)
                    break;
                await resp.OutputStream.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
                remaining -= read;
                transfer.BytesSent += read;
            }

            Emit("Finished " + name + " → " + remote);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from Stop is rethrown so HandleRequestAsync does not log it as an
            // interrupted stream.
            throw;
        }
        catch (Exception ex)
        {
            // The player may abort a stream mid-playback (e.g. when seeking);
            // the next request is normally a ranged one, so this is not fatal.
            Emit($"Interrupted {name} → {remote}: {ex.Message}");
        }
        finally
        {
            _active.TryRemove(transferId, out _);
        }
    }

    private async Task ServeThumbAsync(HttpListenerRequest req, HttpListenerResponse resp, string rawName,
        CancellationToken ct)
    {
        var name = SanitizeFileName(rawName);
        // Only names ending in ".jpg" are accepted, after the same sanitizing as video files.
        if (name is null || !name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
        {
            await WriteErrorAsync(resp, 400, "Invalid thumbnail name.", ct).ConfigureAwait(false);
            return;
        }

        var thumbPath = Path.GetFullPath(Path.Combine(ThumbDir, name));
        var thumbFolder = ThumbDir.EndsWith(Path.DirectorySeparatorChar)
            ? ThumbDir
            : ThumbDir + Path.DirectorySeparatorChar;
        // The containment check uses ThumbDir with a trailing separator, as ServeFileAsync does
        // for the shared folder.
        if (!thumbPath.StartsWith(thumbFolder, StringComparison.OrdinalIgnoreCase))
        {
            await WriteErrorAsync(resp, 400, "Invalid thumbnail name.", ct).ConfigureAwait(false);
            return;
        }

        if (!File.Exists(thumbPath))
        {
            // The video may have been added after the last sweep — generate on demand.
            var videoName = SanitizeFileName(name[..^4]);
            var videoPath = videoName is null ? "" : Path.GetFullPath(Path.Combine(SharedFolder, videoName));
            var folder = SharedFolder.EndsWith(Path.DirectorySeparatorChar)
                ? SharedFolder
                : SharedFolder + Path.DirectorySeparatorChar;
            // On-demand generation needs a sanitized name, a path inside the shared folder, an
            // existing video and an existing ffmpeg executable.
            if (videoName is not null && videoPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(videoPath) && File.Exists(_ffmpegPath))
            {
                await Task.Run(() => TryGenerateThumb(videoPath, thumbPath), ct)
                    .ConfigureAwait(false);
            }
        }

        // Checked again because generation may have failed, timed out or been skipped.
        if (!File.Exists(thumbPath))
        {
            await WriteErrorAsync(resp, 404, "Thumbnail not found.", ct).ConfigureAwait(false);
            return;
        }

        var fi = new FileInfo(thumbPath);
        resp.StatusCode = 200;
        resp.ContentType = "image/jpeg";
        resp.ContentLength64 = fi.Length;
        if (req.HttpMethod == "HEAD")
            return;

        using var fs = new FileStream(thumbPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 32 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await fs.CopyToAsync(resp.OutputStream, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Status and headers are set before the body is written; a failed write, such as a client that
    /// has gone away, is ignored.
    /// </summary>
    private static async Task WriteErrorAsync(HttpListenerResponse resp, int code, string message,
        CancellationToken ct)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(message);
        resp.StatusCode = code;
        resp.ContentType = "text/plain; charset=utf-8";
        resp.ContentLength64 = bytes.Length;
        try
        {
            await resp.OutputStream.WriteAsync(bytes, ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// URL path segment to a bare file name. Rejects anything that is not a direct child of the
    /// served folder: path separators, <c>.</c>/<c>..</c> segments, Windows-invalid name characters.
    /// Null result means "not a valid file name".
    /// </summary>
    public static string? SanitizeFileName(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return null;
        string name;
        try
        {
            // Percent-decoding happens here, so "%2E%2E" becomes ".." and is rejected below; any
            // exception from decoding gives null.
            name = Uri.UnescapeDataString(raw);
        }
        catch
        {
            return null;
        }

        // If GetFileName returns something other than the decoded text, the text had a directory
        // part, e.g. "a/b.mp4" gives "b.mp4" and is rejected.
        var file = Path.GetFileName(name);
        if (!string.Equals(file, name, StringComparison.Ordinal))
            return null;
        if (file.Length == 0 || file == "." || file == "..")
            return null;
        // Backslash is rejected explicitly because GetFileName does not treat it as a separator on
        // every platform.
        if (name.Contains('\\'))
            return null;
        if (file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;
        return file;
    }

    /// <summary>
    /// Parses a single-range <c>bytes=a-b</c>, <c>bytes=a-</c> or <c>bytes=-n</c> header.
    /// Multi-range requests are rejected.
    /// </summary>
    public static bool TryParseRange(string? header, long total, out long start, out long end)
    {
        // The out values default to the whole file, but callers must only use them when the method
        // returns true.
        start = 0;
        end = total - 1;
        if (total <= 0 || string.IsNullOrWhiteSpace(header))
            return false;

        var h = header.Trim();
        if (!h.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            return false;
        var spec = h["bytes=".Length..].Trim();

        // A comma means more than one range, which is not supported, so the request fails.
        if (spec.Contains(','))
            return false;

        var dash = spec.IndexOf('-');
        if (dash < 0)
            return false;
        var left = spec[..dash].Trim();
        var right = spec[(dash + 1)..].Trim();

        if (left.Length == 0)
        {
            // Suffix form: "-n" means the last n bytes.
            if (!long.TryParse(right, out var suffix) || suffix <= 0)
                return false;
            // The suffix form is clamped at the file start: with total 1000, "bytes=-200" gives
            // 800 to 999, and "bytes=-5000" gives 0 to 999.
            start = Math.Max(0, total - suffix);
            end = total - 1;
        }
        else
        {
            if (!long.TryParse(left, out start) || start < 0)
                return false;
            if (right.Length == 0)
            {
                end = total - 1;
            }
            else
            {
                if (!long.TryParse(right, out end) || end < start)
                    return false;
                // An end past the file is clamped: with total 1000, "bytes=900-5000" gives 900 to
                // 999.
                end = Math.Min(end, total - 1);
            }
        }

        // A start at or past the end is unsatisfiable: with total 1000, "bytes=1000-" returns
        // false, and ServeFileAsync answers 416.
        return start < total;
    }

    /// <summary>
    /// Copies <paramref name="sourcePath"/> into the shared folder (append-only — an existing
    /// file is never overwritten). Copy only, no move.
    /// </summary>
    public static async Task<string> CopyToSharedFolderAsync(string sharedFolder, string sourcePath,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        // Static, so files can be added whether or not the server is running.
        ArgumentException.ThrowIfNullOrWhiteSpace(sharedFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Source file not found.", sourcePath);

        Directory.CreateDirectory(sharedFolder);
        var folder = Path.GetFullPath(sharedFolder);
        var source = Path.GetFullPath(sourcePath);
        // A file already inside the shared folder is refused rather than copied onto itself.
        if (source.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("That file is already in the Quest shared folder.");

        var fileName = Path.GetFileName(sourcePath);
        var dest = Path.Combine(folder, fileName);
        if (File.Exists(dest))
        {
            // Never overwrite — Quest may be mid-stream on the existing file.
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            // Collisions are numbered from 2, e.g. "clip.mp4" becomes "clip (2).mp4", then "clip
            // (3).mp4", until a free name is found.
            var n = 2;
            do
            {
                dest = Path.Combine(folder, $"{baseName} ({n}){ext}");
                n++;
            } while (File.Exists(dest));
        }

        log?.Report("Copying " + fileName + " to Quest folder…");
        using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // CreateNew throws if the destination appears between the check above and this open, so an
        // existing file is never overwritten.
        using var dst = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);
            await dst.FlushAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // A part-copied file would be listed and streamed as a video: remove it.
            dst.Dispose();
            try { File.Delete(dest); } catch { }
            throw;
        }
        // Returns the destination path that was actually used, which may carry a " (n)" suffix.
        return dest;
    }
}
