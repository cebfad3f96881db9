/*
 * Runs a Python sidecar process that turns text into embedding vectors, and keeps an on-disk index
 * of those vectors for each descriptor. StartAsync launches the process and reads its stdout until
 * it prints READY, relaying progress and log lines along the way; only then is the process stored
 * in _proc. Each embed call writes one JSON request line and reads stdout until a JSON reply
 * arrives, and _gate lets only one such exchange use the shared pipes at a time. EnsureIndexAsync
 * loads the index, finds descriptors whose hash changed, embeds them in batches through
 * EmbedDocumentsAsync and saves after each batch. Dispose ends the process and releases the gate.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DordaRia.Models;

namespace DordaRia.Engine;

/// <summary>
/// SMART SEARCH backend.
///
/// One persistent Python sidecar process per session loads the embedding
/// model once and then serves all embeds over a stdin/stdout line protocol.
/// </summary>
public sealed class SemanticBackend : IDisposable
{
    /// <summary>
    /// Set only after a successful READY handshake, so it stays null until StartAsync completes.
    /// </summary>
    private Process? _proc;
    /// <summary>
    /// Serializes request/reply exchanges, because every caller reads and writes the same stdin and
    /// stdout.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    /// <summary>
    /// True only while a started process has not exited, so it is false before StartAsync succeeds.
    /// </summary>
    public bool IsRunning => _proc is { HasExited: false };

    internal async Task StartAsync(
        string pythonExe, string driverPath, string modelDir, string device,
        IProgress<double>? progress = null, IProgress<string>? log = null,
        CancellationToken ct = default)
    {
        var proc = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = SemanticSearchEngine.BuildDriverArgs(driverPath, modelDir,
                    device, EmbeddingGemmaCatalog.EmbedDims,
                    EmbeddingGemmaCatalog.ModelFileSha256),
                WorkingDirectory = Path.GetDirectoryName(driverPath) ?? modelDir,
                UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        var stderr = new StringBuilder();
        // Stderr is drained asynchronously into a buffer that is locked because the handler runs
        // on another thread; Fail reads it for error detail.
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };

        // Builds the exception for a failed start from the last 800 characters of stderr, after
        // killing the process tree and disposing the process, so callers only need to throw the
        // result.
        InvalidOperationException Fail(string why)
        {
            string tail;
            lock (stderr) tail = stderr.ToString().Trim();
            if (tail.Length > 800) tail = tail[^800..];
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            proc.Dispose();
            return new InvalidOperationException("Smart search couldn't start: " + why +
                (tail.Length > 0 ? " Details: " + tail : "") +
                " Keyword search still works — this only affects AI semantic search.");
        }

        proc.Start();
        proc.BeginErrorReadLine();

        // Cancellation kills the process, which ends any pending read; the catch below then
        // disposes the process and rethrows.
        using var reg = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });

        // Wait up to 45 min for "READY"; the first run may download the model.
        try
        {
            // The 45-minute budget covers the whole handshake, not each line separately.
            var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(45);
            while (DateTime.UtcNow < deadline)
            {
                var line = await ReadLineAsync(proc, deadline, ct).ConfigureAwait(false);
                // A null line means either the process exited or the deadline passed; the clock
                // decides which message is used.
                if (line == null) throw Fail(DateTime.UtcNow >= deadline ? "startup timed out (model download taking too long?)." : "the sidecar exited during startup.");
                line = line.Trim();
                if (line == "READY") break;
                // Any other line is parsed as a progress fraction and reported; non-blank lines
                // that are not progress go to log.
                var p = SemanticSearchEngine.TryParseProgress(line);
                if (p != null) progress?.Report(p.Value);
                else if (line.Length > 0) log?.Report(line);
            }
            if (DateTime.UtcNow >= deadline) throw Fail("startup timed out (model download taking too long?).");
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { }
            proc.Dispose();
            throw;
        }
        // Catches a process that dies right after printing READY.
        if (proc.HasExited) throw Fail("the sidecar exited during startup.");
        _proc = proc;
    }

    /// <summary>
    /// Waits for one stdout line, waking every 2 seconds to check whether the process exited or the
    /// deadline passed, and returns null in either case. A deadline can therefore be noticed up to
    /// about 2 seconds late.
    /// </summary>
    private static async Task<string?> ReadLineAsync(Process p, DateTime deadline, CancellationToken ct)
    {
        var read = p.StandardOutput.ReadLineAsync(ct).AsTask();
        while (DateTime.UtcNow < deadline)
        {
            if (p.HasExited) return null;
            var per = Task.Delay(TimeSpan.FromSeconds(2), ct);
            var t = await Task.WhenAny(read, per).ConfigureAwait(false);
            if (t == read) return await read.ConfigureAwait(false);
        }
        try { p.Kill(entireProcessTree: true); } catch { }   // no answer by the deadline: the sidecar is given up
        return null;
    }

    // --- Embedding ----------------------------------------------------------
    public Task<float[]> EmbedQueryAsync(string query, CancellationToken ct = default) =>
        EmbedAsync(new[] { query }, "query", null, ct)
            .ContinueWith(t => t.Result[0], ct);

    public async Task<float[][]> EmbedDocumentsAsync(
        IReadOnlyList<string> docs, IProgress<double>? progress = null, CancellationToken ct = default) =>
        await EmbedAsync(docs, "document", progress, ct).ConfigureAwait(false);

    private async Task<float[][]> EmbedAsync(
        IReadOnlyList<string> texts, string kind,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Acquired before the liveness check, so the check and the exchange cannot interleave with
        // another caller.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_proc is null || _proc.HasExited)
                throw new InvalidOperationException(
                    "Smart search unavailable — the embedding sidecar is not running. Try the search again.");
            var proc = _proc;

            // The request is one JSON line, for example
            // {"cmd":"embed","kind":"query","texts":["..."]}.
            var req = JsonSerializer.Serialize(new { cmd = "embed", kind, texts = texts.ToArray() });
            await proc.StandardInput.WriteLineAsync(req).ConfigureAwait(false);
            await proc.StandardInput.FlushAsync(ct).ConfigureAwait(false);

            // Long timeout: a large batch can take minutes.
            var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(15);
            // Cancelling kills the sidecar instead of only abandoning the read, so no unread reply
            // is left on stdout for the next request; later calls then fail the liveness check.
            using var reg = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });

            while (true)
            {
                var line = (await ReadLineAsync(proc, deadline, ct).ConfigureAwait(false))?.Trim();
                if (line == null)
                    throw new InvalidOperationException(
                        "Smart search unavailable — the embedding sidecar exited unexpectedly. Try the search again.");
                var p = SemanticSearchEngine.TryParseProgress(line);
                if (p != null) { progress?.Report(p.Value); continue; }
                // Non-JSON lines are skipped, and the first line starting with { is taken as the
                // reply.
                if (!line.StartsWith("{", StringComparison.Ordinal)) continue;
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (!root.GetProperty("ok").GetBoolean())
                    throw new InvalidOperationException(
                        "Smart search failed — the embedding sidecar reported an error: " +
                        (root.TryGetProperty("error", out var err) ? err.GetString() ?? "unknown error" : "unknown error") +
                        " Keyword search still works.");
                int dims = root.GetProperty("dims").GetInt32();
                // The vector length must match the catalog value, so vectors of another size never
                // reach the index.
                if (dims != EmbeddingGemmaCatalog.EmbedDims)
                    throw new InvalidOperationException(
                        $"Sidecar returned {dims}d vectors, expected {EmbeddingGemmaCatalog.EmbedDims}d.");
                var vecs = new List<float[]>();
                foreach (var v in root.GetProperty("vectors").EnumerateArray())
                {
                    var arr = new float[dims];
                    int k = 0;
                    // Each vector is copied into an array of length dims: extra values are dropped
                    // and missing ones stay 0.
                    foreach (var x in v.EnumerateArray()) { if (k < arr.Length) arr[k++] = x.GetSingle(); }
                    vecs.Add(arr);
                }
                progress?.Report(1.0);
                return vecs.ToArray();
            }
        }
        finally
        {
            // Released on every path, including exceptions, so one failed embed doesn't block
            // later ones.
            _gate.Release();
        }
    }

    // --- Embedding index ----------------------------------------------------
    /// <summary>
    /// Ensure every descriptor has an up-to-date vector in the embedding
    /// index, embedding only the new/changed ones and pruning stale
    /// vectors. Persists to <paramref name="indexPath"/>. Returns the index
    /// in memory.
    /// </summary>
    public async Task<EmbedIndex> EnsureIndexAsync(
        List<ShotDescriptor> items, string indexPath,
        IProgress<double>? progress, IProgress<string>? log, CancellationToken ct)
    {
        // An empty path gives an in-memory index that is never loaded from or saved to disk.
        EmbedIndex index = string.IsNullOrEmpty(indexPath)
            ? new EmbedIndex()
            : EmbedIndex.Load(indexPath);
        // The model key is the repo plus the first 8 characters of the revision; any change to it
        // clears every stored vector.
        var model = EmbeddingGemmaCatalog.Repo + "@" +
            EmbeddingGemmaCatalog.Revision[..8];
        if (index.Model != model) index.Clips.Clear();   // another model's vectors don't compare with this one's
        index.Model = model;

        var dirty = new List<ShotDescriptor>();
        foreach (var c in items)
        {
            // A descriptor is dirty when it has no vector or its stored hash differs from the
            // current one, so edited descriptors are embedded again.
            string hash = SemanticSearchEngine.DescriptorHash(c);
            if (!index.TryGetVector(c.Id, hash, out _))
                dirty.Add(c);
        }
        // Ids are compared case-insensitively. Stored vectors whose id is no longer in items are
        // pruned, and ToList copies the keys so they can be removed while iterating.
        var live = new HashSet<string>(items.Select(c => c.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var k in index.Clips.Keys.Where(k => !live.Contains(k)).ToList())
            index.Clips.Remove(k);

        log?.Report(dirty.Count == 0
            ? $"Smart index up to date ({index.Clips.Count} items)."
            : $"Embedding {dirty.Count} new/changed item(s)…");

        // For example, 70 dirty items are embedded in chunks of 32, 32 and 6.
        const int batch = 32;
        for (int i = 0; i < dirty.Count; i += batch)
        {
            ct.ThrowIfCancellationRequested();
            var chunk = dirty.Skip(i).Take(batch).ToList();
            var docs = chunk.Select(c =>
            {
                var (title, body) = SemanticSearchEngine.BuildDocument(c);
                return SemanticSearchEngine.FormatDocument(title, body);
            }).ToList();
            // Maps batch progress onto the whole run: with 70 dirty items, i = 32, a chunk of 32
            // and f = 0.5, it reports (32 + 16) / 70 ≈ 0.686.
            var mp = new Progress<double>(f =>
                progress?.Report((i + f * chunk.Count) / Math.Max(1, dirty.Count)));
            var embs = await EmbedDocumentsAsync(docs, mp, ct).ConfigureAwait(false);
            // Texts and vectors are paired by position, and j < embs.Length keeps a short reply
            // from overrunning.
            for (int j = 0; j < chunk.Count && j < embs.Length; j++)
                index.SetVector(chunk[j].Id, embs[j], SemanticSearchEngine.DescriptorHash(chunk[j]));
            // Checkpoint after every batch so an hours-long first index
            // survives a crash/kill with everything done so far on disk.
            if (!string.IsNullOrEmpty(indexPath))
            {
                // A failed save is logged rather than thrown, so embedding carries on.
                try { index.Save(indexPath); }
                catch (Exception ex) { log?.Report("Couldn't save the smart index: " + ex.Message); }
            }
        }
        progress?.Report(1.0);
        return index;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (_proc is { HasExited: false })
            {
                // Closing stdin lets the sidecar exit on its own; it gets 3 seconds before the
                // process tree is killed.
                try { _proc.StandardInput.Close(); } catch { }
                if (!_proc.WaitForExit(3000)) { try { _proc.Kill(entireProcessTree: true); } catch { } }
            }
            _proc?.Dispose();
        }
        catch { }
        _gate.Dispose();
    }
}
