using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace DordaRia.Sections.Sync;

/// <summary>A single sync job: which source files to pull, where to, and the rules to follow.</summary>
public sealed class SyncRequest
{
    /// <summary>Full paths of the media files to copy (camera listing or a folder pick).</summary>
    public List<string> SourceFiles { get; set; } = new();

    /// <summary>The "local storage" destination root chosen by the user.</summary>
    public string DestDir { get; set; } = "";

    /// <summary>Drop each file into a YYYY-MM-DD subfolder (by its date taken/modified).</summary>
    public bool OrganizeByDate { get; set; } = true;

    /// <summary>Skip proxy files (.THM/.LRV) — they stay on the camera and are not copied.</summary>
    public bool SkipProxies { get; set; } = true;

    /// <summary>Delete the source file ONLY after the copy has been checksum-verified.</summary>
    public bool DeleteAfterVerify { get; set; } = true;

    /// <summary>
    /// Optional override for clearing a verified source; when not set the source file is deleted directly.
    /// Returns an awaitable so the removal stays non-blocking.
    /// </summary>
    public Func<string, Task>? DeleteSourceAsync { get; set; }
}

/// <summary>Outcome of a sync run. All <see cref="Errors"/> are already user-facing messages.</summary>
public sealed class SyncResult
{
    public int Copied;
    public int SkippedDuplicate;
    public int Renamed;
    public int Failed;
    public List<string> Deleted { get; } = new();
    public List<string> Errors { get; } = new();
}

/// <summary>Progress for the sync: the file in flight now plus overall completion (0..1 each).</summary>
public sealed class SyncProgress
{
    public string CurrentFile = "";
    public double FileFraction;   // 0..1 for the current file
    public double TotalFraction;  // 0..1 overall
}

/// <summary>
/// The sync engine: copies media off a camera (or folder) to local storage, verifies each byte with
/// SHA-256 before the source is ever deleted, and keeps the files named how they were shot.
/// Pure file-system work — no OpenGL.
/// </summary>
public static class SyncEngine
{
    const int BufferSize = 1024 * 1024; // 1 MB chunks — fast on spinning USB drives, fine in RAM

    /// <summary>True for the proxy/low-res camera files (.THM thumbnails, .LRV video proxies).</summary>
    public static bool IsProxyFile(string fileName)
    {
        // GetExtension keeps the leading dot, so "clip.thm" matches but a name that is just "THM"
        // has no extension and does not.
        var ext = Path.GetExtension(fileName);
        return ext.Equals(".THM", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".LRV", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The YYYY-MM-DD subfolder name for a date (local time, invariant formatting).</summary>
    public static string DateFolderName(DateTime dt) => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A file's date taken: its creation time first, then its modified time. When neither is readable
    /// or plausible, use the local clock.
    /// </summary>
    public static DateTime FileDate(string path)
    {
        // A creation/write time of pre-1980 is garbage — several DCF File Systems (GoPro's included)
        // report the camera's RTC-less default of the 1980 FAT epoch. Treating that as a real capture
        // date would sort every clip on the card into a "1980-01-01" folder.
        static bool IsSane(DateTime dt, DateTime now) => dt.Year >= 1980 && dt <= now.AddDays(1);
        // Read the clock once so both checks share one upper bound. The one day of slack lets a
        // camera clock that runs slightly ahead still count as plausible.
        var now = DateTime.Now;
        // For a missing file, GetCreationTime returns a 1601 date rather than throwing. That fails
        // the 1980 check and falls through.
        try { var creation = File.GetCreationTime(path); if (IsSane(creation, now)) return creation; }
        catch { /* unreadable — use modified time next */ }
        try { var modified = File.GetLastWriteTime(path); if (IsSane(modified, now)) return modified; }
        catch { /* unreadable — fall through to now */ }
        return now;
    }

    /// <summary>SHA-256 of a file as a lowercase hex string. Off the UI thread; 1 MB buffered reads.</summary>
    public static string ComputeSha256(string path)
        => ComputeSha256(path, progress: null, from: 0, to: 1, CancellationToken.None);

    internal static string ComputeSha256(string path, IProgress<double>? progress, double from, double to, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        long total = stream.Length, read = 0;
        var buffer = new byte[BufferSize];
        int n;
        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            sha.TransformBlock(buffer, 0, n, null, 0);
            read += n;
            // Maps file progress into the from..to range. For example, from 0.2 to 0.6 with half
            // the bytes read reports 0.4. An empty file never enters the loop and reports nothing.
            progress?.Report(from + (to - from) * (total > 0 ? (double)read / total : 1));
        }
        // Hash is only populated after the final block, even when it carries no bytes.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // Lowercase hex, 64 characters. Comparisons elsewhere ignore case anyway.
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    /// <summary>
    /// Picks the destination path for <paramref name="fileName"/> in <paramref name="destDir"/>:
    /// the plain name when free (clean copy), "name (2).ext" when it collides with a *different*
    /// file, or — when the name is held by the very same file (IsDuplicate) — that existing path back.
    /// Collisions are always resolved by checksum, never by size or date alone.
    /// </summary>
    public static string ResolveDestination(string destDir, string fileName, string srcHash, out bool isDuplicate)
    {
        // File.Exists is false for a *directory*, so a folder already sitting on the plain name
        // ("name.jpg" made a folder earlier) would slip through as "free" and then poison the
        // candidate every run after. Treat a non-file path as occupied and move on.
        static bool Occupied(string p) { try { return File.Exists(p) || Directory.Exists(p); } catch { return false; } }

        Directory.CreateDirectory(destDir);
        var candidate = Path.Combine(destDir, fileName);
        if (!Occupied(candidate)) { isDuplicate = false; return candidate; }

        // Hashing the existing file costs a full read, but it only happens when the name is taken.
        if (File.Exists(candidate) && string.Equals(ComputeSha256(candidate), srcHash, StringComparison.OrdinalIgnoreCase))
        {
            isDuplicate = true;
            return candidate; // same bytes already backed up (e.g. re-picking the same source folder)
        }

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // No upper bound: stops at the first free name or the first byte-identical file.
        // Directories sitting on numbered names are stepped over too.
        for (int i = 2; ; i++)
        {
            candidate = Path.Combine(destDir, $"{stem} ({i}){ext}");
            if (!Occupied(candidate)) { isDuplicate = false; return candidate; }
            if (File.Exists(candidate) && string.Equals(ComputeSha256(candidate), srcHash, StringComparison.OrdinalIgnoreCase))
            {
                isDuplicate = true;
                return candidate;
            }
            // otherwise a different file already holds that name — keep walking the numeric suffix
        }
    }

    /// <summary>Human-readable byte count: "412.0 MB", "3.2 GB".</summary>
    public static string FormatBytes(long bytes)
    {
        // Negative counts are shown as "0 B". For example, 1572864 bytes gives "1.5 MB".
        if (bytes < 0) bytes = 0;
        return bytes switch
        {
            >= 1L << 30 => $"{bytes / (double)(1L << 30):0.0} GB",
            >= 1L << 20 => $"{bytes / (double)(1L << 20):0.0} MB",
            >= 1L << 10 => $"{bytes / (double)(1L << 10):0} KB",
            _ => $"{bytes} B",
        };
    }

    /// <summary>
    /// Runs a sync job: for each source file (skipping proxies when asked) hash the source, copy to
    /// the destination root (or a YYYY-MM-DD subfolder), re-hash the destination, and only on a
    /// checksum match count it done and — when configured — delete the source. A mismatch deletes the
    /// bad copy and is logged loudly; the source is never deleted on any failed check.
    /// Per-file copies run on several threads; hashing and reading the same file stay sequential.
    /// Throws <see cref="OperationCanceledException"/> on cancellation after removing the partial copy
    /// in flight (finished copies are kept — they're verified and cheap to leave in place).
    /// </summary>
    public static async Task<SyncResult> RunAsync(SyncRequest req, IProgress<SyncProgress>? prog, IProgress<string>? log, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(req);
        if (string.IsNullOrWhiteSpace(req.DestDir)) throw new ArgumentException("Destination folder is not set.", nameof(req));

        var result = new SyncResult();
        var gate = new object();
        var nameLocks = new System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);   // files of one name are placed one after another: each sees the copy the last one made
        // Serialised so the log consumer never receives two messages at once from worker threads.
        void Log(string message) { lock (gate) log?.Report(message); }

        // Files sync independently, so several threads overlap one file's writes with the next one's reads.
        var files = req.SourceFiles.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
        // Counts proxies and failures too; every file advances completed in the finally, so
        // TotalFraction reaches 1.
        long total = files.Count;
        // Returns before any folder is created.
        if (total == 0) { Log("Nothing to sync — no files were selected."); return result; }
        Directory.CreateDirectory(req.DestDir);
        Log($"Syncing {total} file{(total == 1 ? "" : "s")} to {req.DestDir}…");
        // shared across the worker threads — updated with Interlocked, read with Volatile
        long completed = 0;

        // Report this file's position together with the overall completion count.
        void ReportFile(string name, double fileFraction, long done)
            => prog?.Report(new SyncProgress { CurrentFile = name, FileFraction = fileFraction,
                TotalFraction = total == 0 ? 1 : (double)done / total });

        async ValueTask SyncFile(string src, CancellationToken token)
        {
            var name = Path.GetFileName(src);
            string? destPath = null;
            bool destComplete = false;
            SemaphoreSlim? nameLock = null;
            try
            {
                token.ThrowIfCancellationRequested();

                if (req.SkipProxies && IsProxyFile(name)) { Log("Skipped proxy file: " + name); return; }
                // Checked up front so a vanished file gets a plain message instead of the stream's
                // open error.
                if (!File.Exists(src)) throw new FileNotFoundException("The file is no longer there: " + src);

                // 1) Source checksum — the baseline every later check is measured against.
                var srcHash = ComputeSha256(src, new LockedProgress(v => ReportFile(name, v * 0.30, Volatile.Read(ref completed)), gate), 0, 1, token);

                // 2) Destination: the root, or <root>/YYYY-MM-DD by the file's own date.
                var destDir = req.OrganizeByDate ? Path.Combine(req.DestDir, DateFolderName(FileDate(src))) : req.DestDir;
                // The lock is held from choosing the name through copy and verify. Without it, two
                // same-named sources could both see the plain name free and write the same path.
                await nameLocks.GetOrAdd(name, _ => new SemaphoreSlim(1, 1)).WaitAsync(token).ConfigureAwait(false);
                // Assigned only after the wait succeeds, so a cancelled wait never releases a
                // semaphore it did not enter.
                nameLock = nameLocks[name];
                destPath = ResolveDestination(destDir, name, srcHash, out var isDuplicate);

                if (isDuplicate)
                {
                    lock (gate) result.SkippedDuplicate++;
                    Log("Already backed up, skipped: " + name);
                    return;
                }

                // The plain candidate is built from name itself, so only a numbered suffix counts
                // as renamed.
                var renamed = !string.Equals(Path.GetFileName(destPath), name, StringComparison.OrdinalIgnoreCase);

                // 3) Copy — metadata stays byte-exact (date taken, date modified, camera/GPS EXIF are
                // stream bytes, untouched); only the folder it lands in and, on a name clash, the
                // filename may differ from the original.
                CopyFile(src, destPath, new LockedProgress(v => ReportFile(name, 0.30 + v * 0.45, Volatile.Read(ref completed)), gate), token);

                // 4) Verify: hash the copy. Any difference → the copy is corrupt/incomplete: remove it
                // and fail this file. The source is untouched either way.
                var destHash = ComputeSha256(destPath, new LockedProgress(v => ReportFile(name, 0.75 + v * 0.25, Volatile.Read(ref completed)), gate), 0, 1, token);
                // Measured against the hash taken before the copy. A source that changed in
                // between also ends up here and its copy is removed.
                if (!string.Equals(srcHash, destHash, StringComparison.OrdinalIgnoreCase))
                {
                    // The catch below tries the delete again since destComplete is still false.
                    // TryDelete swallows the second attempt.
                    TryDelete(destPath);
                    throw new InvalidDataException($"The copy of {name} did not match the original (checksum mismatch). The bad copy was removed.");
                }
                // Only a verified copy counts as complete — it is kept even if a later step fails.
                destComplete = true;

                // Set before counting and source deletion, so a failing source delete leaves the
                // verified copy in place.
                lock (gate)
                {
                    result.Copied++;
                    if (renamed) result.Renamed++;
                }
                Log(renamed ? $"Copied + verified: {name} → {Path.GetFileName(destPath)}" : "Copied + verified: " + name);

                // 5) Only now — verified — may the source go.
                if (req.DeleteAfterVerify)
                {
                    if (req.DeleteSourceAsync != null)
                        await req.DeleteSourceAsync(src).ConfigureAwait(false);
                    else
                        File.Delete(src); // direct disk delete
                    // Recorded only once the delete returned without throwing.
                    lock (gate) result.Deleted.Add(src);
                    Log("Deleted from source (verified copy): " + name);
                }
            }
            catch (OperationCanceledException) { if (destPath != null && !destComplete) TryDelete(destPath); throw; }
            catch (Exception ex)
            {
                // Other failures are counted and the loop continues with the remaining files.
                // Cancellation is rethrown above instead, and is not counted as Failed.
                if (destPath != null && !destComplete) TryDelete(destPath);
                lock (gate) { result.Failed++; result.Errors.Add(name + ": " + PlainMessage(ex)); }
                Log("Failed: " + name + " — " + PlainMessage(ex));
            }
            finally
            {
                // Released in finally so a failed or cancelled file never blocks later files of
                // the same name.
                nameLock?.Release();
                long done = Interlocked.Increment(ref completed);
                ReportFile(name, 1, done);
            }
        }

        try
        {
            // ct stops new files from starting and is the token each SyncFile receives.
            await Parallel.ForEachAsync(files, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = ct }, SyncFile).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { Log("Sync cancelled. Partial files were cleaned up; nothing was deleted from the source."); throw; }
        Log($"Done: {result.Copied} copied + verified" + (result.Renamed > 0 ? $" ({result.Renamed} renamed)" : "") + $", {result.SkippedDuplicate} already backed up, {result.Failed} failed.");
        return result;
    }

    /// <summary>
    /// Streams src→dest in 1 MB chunks, flushing at the end. Honors cancellation between chunks; the
    /// caller deletes the partial dest file when the copy does not complete. Does NOT touch the source.
    /// </summary>
    static void CopyFile(string src, string dest, IProgress<double>? progress, CancellationToken ct)
    {
        using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        // FileMode.Create truncates whatever is at dest; ResolveDestination under the name lock is
        // what picks a free path. FileShare.None keeps other openers off the copy until it closes.
        using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan);
        long total = input.Length, written = 0;
        var buffer = new byte[BufferSize];
        for (int n; (n = input.Read(buffer, 0, buffer.Length)) > 0;)
        {
            ct.ThrowIfCancellationRequested();
            output.Write(buffer, 0, n);
            written += n;
            progress?.Report(total > 0 ? (double)written / total : 1);
        }
        // The verify step reopens the file only after this method returns and the stream is
        // closed.
        output.Flush();
    }

    /// <summary>Best-effort file removal — a partial/bad copy never over-complains if it's already gone.</summary>
    static void TryDelete(string path) { try { File.Delete(path); } catch { /* best effort */ } }

    /// <summary>The short, user-facing line for a per-file failure.</summary>
    static string PlainMessage(Exception ex) => ex switch
    {
        FileNotFoundException f => f.Message,
        UnauthorizedAccessException u => "Access was denied: " + u.Message,
        IOException io => io.Message,
        InvalidDataException d => d.Message,
        _ => ex.GetType().Name + ": " + ex.Message,
    };

    /// <summary>
    /// Progress that reports under a shared lock — with several files hashing at once their progress
    /// objects would otherwise all fire the same UI callback concurrently.
    /// </summary>
    sealed class LockedProgress : IProgress<double>
    {
        readonly Action<double> _report;
        readonly object _gate;
        public LockedProgress(Action<double> report, object gate) { _report = report; _gate = gate; }
        /// <summary>
        /// The clamp keeps reported values in 0..1 whatever the caller's mapping produces.
        /// </summary>
        public void Report(double value) { lock (_gate) _report(Math.Clamp(value, 0, 1)); }
    }
}
