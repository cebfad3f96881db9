using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;

namespace DordaRia.Sections;

/// <summary>Extracts a single frame (videos) or copies an image (photos) as a small cached thumbnail.
/// Cache key is a hash of the source path + size + last-write time so a changed file regenerates.</summary>
public static class ThumbCache
{
    private static readonly string[] PhotoExtensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".tiff", ".tif", ".webp" };

    /// <summary>
    /// Keyed by cache key, so concurrent requests for the same file share one ffmpeg run.
    /// </summary>
    private static readonly Dictionary<string, Task<string>> InFlight = new(StringComparer.Ordinal);
    private static readonly object Gate = new();

    // Frame extractions are the slow bit; this caps concurrent ffmpeg processes so a 60-tile grid
    // doesn't try to spawn 60 of them at once and hog the CPU.
    private static readonly SemaphoreSlim Parallelism = new(4, 4);

    public static bool IsPhoto(string path) => PhotoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Returns the cached thumbnail path for <paramref name="mediaPath"/>, generating it on demand. Returns an empty string if no thumbnail could be produced.</summary>
    public static Task<string> GetAsync(string ffmpeg, string mediaPath, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(ffmpeg);
        ArgumentException.ThrowIfNullOrEmpty(mediaPath);
        var info = new FileInfo(mediaPath);
        // A missing file throws synchronously, not as a faulted task.
        if (!info.Exists) throw new FileNotFoundException("Media file not found.", mediaPath);

        var key = KeyFor(info);
        var cacheDir = Path.Combine(LibraryStore.AppDataDir, "thumbs");
        var target = Path.Combine(cacheDir, key);

        lock (Gate)
        {
            // In flight comes first: ffmpeg creates the target before it has finished writing it.
            // That run has its first caller's token; when that caller cancels, this one asks again.
            if (InFlight.TryGetValue(key, out var existing))
                return existing.ContinueWith(t => t.IsCanceled && !ct.IsCancellationRequested ? GetAsync(ffmpeg, mediaPath, ct) : t, TaskScheduler.Default).Unwrap();
            if (File.Exists(target)) return Task.FromResult(target);
            var task = GenerateAsync(ffmpeg, mediaPath, target, key, ct);
            if (!task.IsCompleted) InFlight[key] = task;   // one that ended already has run its finally
            return task;
        }
    }

    private static string KeyFor(FileInfo info)
    {
        // Depends only on full path, size and last-write time.
        var seed = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc:O}");
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // The name is 64 lowercase hex characters plus ".jpg".
        return Convert.ToHexString(bytes).ToLowerInvariant() + ".jpg";
    }

    private static async Task<string> GenerateAsync(string ffmpeg, string mediaPath, string target, string key, CancellationToken ct)
    {
        try
        {
            // A cancellation while waiting for a slot skips the Release below, because that
            // finally is only entered after a slot is acquired.
            await Parallelism.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Re-check under the semaphore in case another caller already made it.
                if (File.Exists(target)) return target;
                var dir = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                var psi = new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                psi.ArgumentList.Add("-hide_banner");
                psi.ArgumentList.Add("-loglevel"); psi.ArgumentList.Add("error");
                psi.ArgumentList.Add("-y"); // never prompt
                if (!IsPhoto(mediaPath))
                {
                    // Placing -ss before -i seeks the input to one second in before decoding.
                    psi.ArgumentList.Add("-ss"); psi.ArgumentList.Add("1");
                }
                psi.ArgumentList.Add("-i"); psi.ArgumentList.Add(mediaPath);
                if (!IsPhoto(mediaPath))
                {
                    psi.ArgumentList.Add("-vframes"); psi.ArgumentList.Add("1");
                }
                // The width is fixed at 320 and -1 keeps the aspect ratio. For -q:v, a lower
                // number means higher JPEG quality.
                psi.ArgumentList.Add("-vf"); psi.ArgumentList.Add("scale=320:-1");
                psi.ArgumentList.Add("-q:v"); psi.ArgumentList.Add("5");
                psi.ArgumentList.Add(target);

                using var proc = Process.Start(psi);
                // Failures are never cached, since InFlight is cleared in finally, so a later call
                // tries again.
                if (proc == null) return string.Empty;

                using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } }))
                {
                    try { await proc.WaitForExitAsync(ct).ConfigureAwait(false); }
                    catch (OperationCanceledException)
                    {
                        proc.WaitForExit();   // killed just now; then drop what it wrote
                        try { new FileInfo(target).Delete(); } catch { }
                        throw;
                    }
                }

                // A nonzero exit or an empty file counts as failure. The partial output is deleted
                // so the File.Exists shortcut in GetAsync cannot serve it.
                if (proc.ExitCode == 0 && File.Exists(target) && new FileInfo(target).Length > 0) return target;
                try { new FileInfo(target).Delete(); } catch { }
                return string.Empty;
            }
            finally
            {
                Parallelism.Release();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            // This runs on every exit path, including cancellation, so a finished or failed run
            // never stays registered.
            lock (Gate) { InFlight.Remove(key); }
        }
    }
}
