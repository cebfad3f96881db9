/*
 * Builds the searchable library by walking each configured root depth-first, keeping photos and
 * videos above a size floor, sorting them by path, and turning each one into a ShotDescriptor.
 * Media details come from a JSON probe cache keyed by path, which is reused only while the file's
 * size, write time and photo flag still match; otherwise the file is probed with ffmpeg and the
 * result is stored. Collection names and up to two parent folder names become the descriptor's
 * context. The cache is written back only when a new probe was added.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using DordaRia.Engine;

namespace DordaRia.Sections;

/// <summary>Entry points for feeding the searchable library.</summary>
public static class SmartSearchItems
{
    /// <summary>Scans the configured library roots for video/photo files and probes each with
    /// <see cref="MediaProbe"/>, combining that with the library's collection tags. New/changed
    /// files are probed and cached.</summary>
    public static async Task<List<ShotDescriptor>> BuildLibraryDescriptorsAsync(
        IProgress<double>? progress,
        IProgress<string>? log = null,
        CancellationToken ct = default)
    {
        // Blank or missing roots are dropped, and roots that differ only in letter case collapse
        // to one.
        var roots = LibraryStore.LoadRoots().Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var collections = LibraryStore.LoadCollections();

        // enumerate candidate media files
        var files = new List<(string path, bool isPhoto, long size, DateTime modifiedUtc)>();
        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            // An explicit stack replaces recursion. A directory whose files can't be listed is
            // skipped whole, while one whose subfolders can't be listed still contributes its
            // files.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var dir = stack.Pop();
                string[] dirFiles;
                try { dirFiles = Directory.GetFiles(dir); }
                catch { continue; }
                string[] subdirs;
                try { subdirs = Directory.GetDirectories(dir); }
                catch { subdirs = Array.Empty<string>(); }
                foreach (var sub in subdirs)
                    stack.Push(sub);

                foreach (var f in dirFiles)
                {
                    var ext = Path.GetExtension(f);
                    var isPhoto = ThumbCache.IsPhoto(f);
                    // The photo test runs first, so an extension in both lists counts as a photo.
                    var isVideo = !isPhoto && VideoExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
                    if (!isPhoto && !isVideo) continue;

                    FileInfo info;
                    try
                    {
                        info = new FileInfo(f);
                        if (!info.Exists) continue;
                        // For example, a 100 KB .jpg is kept but a 100 KB .mp4 is skipped.
                        var minSize = isPhoto ? 64L * 1024 : 256L * 1024; // 64 KB photos, 256 KB videos
                        if (info.Length < minSize) continue;
                    }
                    catch { continue; }

                    // The length and write time captured here are the values the cache check
                    // compares later.
                    files.Add((f, isPhoto, info.Length, info.LastWriteTimeUtc));
                }
            }
        }

        // Sorting gives a stable descriptor order and progress sequence, whatever order the
        // directories were enumerated in.
        files.Sort((a, b) => string.Compare(a.path, b.path, StringComparison.OrdinalIgnoreCase));

        // collection membership map: path -> collection names
        var inCollections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var col in collections)
        {
            foreach (var p in col.Files ?? Enumerable.Empty<string>())
            {
                // Keys are case-insensitive to match the file paths, and a collection name is
                // added only once per path.
                if (!inCollections.TryGetValue(p, out var list)) inCollections[p] = list = new List<string>();
                if (!list.Contains(col.Name)) list.Add(col.Name);
            }
        }

        var probeCache = LoadProbeCache();
        // ffmpeg is located lazily on the first cache miss, so a fully cached scan never calls
        // EnsureFfmpegAsync.
        string? ffmpeg = null;
        var descriptors = new List<ShotDescriptor>(files.Count);
        var cacheDirty = false;
        var done = 0;

        foreach (var (path, isPhoto, size, modified) in files)
        {
            ct.ThrowIfCancellationRequested();

            ProbeEntry? pe = null;
            // All three fields must match, so a file whose size or timestamp changed is probed
            // again.
            if (probeCache.TryGetValue(path, out var cached) &&
                cached.Size == size &&
                cached.MtimeTicks == modified.Ticks &&
                cached.IsPhoto == isPhoto)
            {
                pe = cached;
            }
            else
            {
                try
                {
                    // If locating ffmpeg throws, the assignment doesn't happen and the next
                    // uncached file tries again.
                    ffmpeg ??= await ToolPaths.EnsureFfmpegAsync(log, ct).ConfigureAwait(false);
                    var info = await MediaProbe.ProbeAsync(ffmpeg!, path, ct).ConfigureAwait(false);
                    pe = new ProbeEntry
                    {
                        Size = size,
                        MtimeTicks = modified.Ticks,
                        IsPhoto = isPhoto,
                        Width = info.Width,
                        Height = info.Height,
                        Fps = info.Fps,
                        Codec = info.VideoCodec,
                        DurationSec = info.Duration.TotalSeconds,
                        HasGps = info.HasGps,
                    };
                    probeCache[path] = pe;
                    cacheDirty = true;
                }
                catch (Exception ex)
                {
                    // A failed probe still yields a descriptor with zeroed media fields. Nothing
                    // is cached for it, so it is probed again on the next scan.
                    log?.Report($"Probe failed for {Path.GetFileName(path)}: {ex.Message}");
                }
            }

            var desc = new ShotDescriptor
            {
                Id = path,
                FilePath = path,
                Title = Path.GetFileNameWithoutExtension(path),
                StartSec = 0,
                EndSec = pe != null && !isPhoto ? Math.Max(0, pe.DurationSec) : 0,
                FileSize = size,
                ModifiedUtc = modified,
                Width = pe?.Width ?? 0,
                Height = pe?.Height ?? 0,
                Fps = pe?.Fps ?? 0,
                VideoCodec = pe?.Codec ?? "",
                IsPhoto = isPhoto,
                HasGps = pe?.HasGps ?? false,
            };

            // collection tags
            if (inCollections.TryGetValue(path, out var cols))
                desc.Context.AddRange(cols);

            // last two folder segments as free context
            try
            {
                var dir = Path.GetDirectoryName(path);
                // With root C:\Lib, the file C:\Lib\Trips\Alps\a.mp4 adds "Alps" then "Trips". For
                // C:\Lib\Trips\b.mp4, "Trips" is added and the root C:\Lib is skipped.
                for (var depth = 0; depth < 2 && dir != null; dir = Path.GetDirectoryName(dir), depth++)
                {
                    var name = Path.GetFileName(dir);
                    if (!string.IsNullOrWhiteSpace(name) && !roots.Contains(dir, StringComparer.OrdinalIgnoreCase))
                        desc.Context.Add(name);
                }
            }
            catch { }

            descriptors.Add(desc);
            // The scan fills the first 40% of the progress range; for example, 50 of 200 files
            // reports 0.1.
            progress?.Report((double)++done / Math.Max(1, files.Count) * 0.4);
        }

        // Skipping the write when nothing was probed avoids rewriting an unchanged cache.
        if (cacheDirty)
            SaveProbeCache(probeCache);

        log?.Report($"Library scan: {descriptors.Count} item(s).");
        return descriptors;
    }

    /// <summary>Builds a descriptor from a finished mixer shot + its saliency/motion analysis (no probe needed).</summary>
    public static ShotDescriptor ForMixerShot(
        string source, double startSec, double endSec, double score,
        double saliency, double motion, string frameMode, bool isPhoto, int width, int height,
        long fileSize, DateTime modifiedUtc)
    {
        // Forwards unchanged; mixer shots already carry their measurements, so no probe or cache
        // is involved.
        return SemanticSearchEngine.ForMixerShot(source, startSec, endSec, score, saliency, motion, frameMode, isPhoto, width, height, fileSize, modifiedUtc);
    }

    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, which includes the leading dot.
    /// </summary>
    private static readonly string[] VideoExtensions = new[] { ".mp4", ".mov", ".360", ".mkv", ".avi", ".wmv", ".m4v" };

    /// <summary>
    /// Holds one file's probe result together with the size, write-time ticks and photo flag that
    /// decide whether it is still valid.
    /// </summary>
    private sealed class ProbeEntry
    {
        public long Size { get; set; }
        public long MtimeTicks { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Fps { get; set; }
        public string Codec { get; set; } = "";
        public double DurationSec { get; set; }
        public bool HasGps { get; set; }
        public bool IsPhoto { get; set; }
    }

    private static string ProbeCachePath => Path.Combine(ToolPaths.AppDataDir, "smart-probe-cache.json");

    private static Dictionary<string, ProbeEntry> LoadProbeCache()
    {
        try
        {
            if (File.Exists(ProbeCachePath))
            {
                // The deserialized dictionary uses the default comparer, so it is rewrapped
                // case-insensitively to match the path lookups.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, ProbeEntry>>(File.ReadAllText(ProbeCachePath));
                if (loaded != null) return new Dictionary<string, ProbeEntry>(loaded, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { }
        // A missing, unreadable or malformed cache yields an empty one, and every file is then
        // probed.
        return new Dictionary<string, ProbeEntry>(StringComparer.OrdinalIgnoreCase);
    }

    private static void SaveProbeCache(Dictionary<string, ProbeEntry> cache)
    {
        try
        {
            // The folder is created first so the write works on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(ProbeCachePath)!);
            // Write failures are swallowed, so the scan still returns its descriptors and the next
            // run probes those files again.
            File.WriteAllText(ProbeCachePath, JsonSerializer.Serialize(cache));
        }
        catch { }
    }
}
