namespace DordaRia.Engine;

/// <summary>A named point on a source file's own timeline (a "chapter").</summary>
public sealed record Chapter(double StartSec, string Title);

/// <summary>
/// Everything DordaRia knows about one file's own content — a star rating, a quality score, tags, an SRT
/// transcript, a summary, chapters, and a poster-frame label — kept beside the file's location
/// rather than as an alteration to its own bytes.
/// </summary>
public sealed class FileMeta
{
    public int Rating { get; set; }
    public double? QualityScore { get; set; }
    public List<string> Tags { get; set; } = new();
    /// <summary>A transcript of the file in SRT format.</summary>
    public string? TranscriptSrt { get; set; }
    public string? Summary { get; set; }
    /// <summary>The file's chapters, ordered by start time.</summary>
    public List<Chapter> Chapters { get; set; } = new();
    /// <summary>A label for the file's poster frame.</summary>
    public string? PosterFrame { get; set; }
}

public static class AiMetaStore
{
    public static string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordaRia", "ai-meta.json");
    private static readonly object Gate = new();
    private static Dictionary<string, FileMeta>? _cache;

    /// <summary>A stable key derived from a file's full path.</summary>
    public static string KeyFor(string path)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Lowercasing before hashing makes keys case-insensitive, so "C:\A.mp4" and "c:\a.mp4"
        // share one entry. The key keeps the first 32 hex characters, which is 128 bits of the
        // SHA-256 digest.
        return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path.ToLowerInvariant()))).Substring(0, 32);
    }

    private static Dictionary<string, FileMeta> Cache
    {
        // The store file is read only on first access, under the lock, and every later access
        // reuses the same dictionary.
        get { lock (Gate) return _cache ??= Load(); }
    }

    private static Dictionary<string, FileMeta> Load()
    {
        try { if (File.Exists(StorePath)) return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, FileMeta>>(File.ReadAllText(StorePath)) ?? new(); }
        catch { try { File.Copy(StorePath, StorePath + ".bad", overwrite: true); } catch { } }   // kept aside: the next save starts the store afresh
        return new();
    }

    public static void Save()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                // Any write failure is swallowed, and callers get no signal that the save did not
                // happen.
                File.WriteAllText(StorePath, System.Text.Json.JsonSerializer.Serialize(_cache ?? new()));
            }
            catch { }
        }
    }

    public static FileMeta Get(string path)
    {
        var key = KeyFor(path);
        var cache = Cache;
        // An unknown path gets a new empty entry that the next Save persists. The live instance is
        // returned, so the setters below change it in place and then save.
        lock (Gate) return cache.TryGetValue(key, out var m) ? m : cache[key] = new FileMeta();
    }

    /// <summary>Set a star rating (0–5) for a file.</summary>
    public static void SetRating(string path, int stars) { Get(path).Rating = Math.Clamp(stars, 0, 5); Save(); }

    /// <summary>Set tags for a file (distinct, case-insensitive, at most 24).</summary>
    public static void SetTags(string path, IEnumerable<string> tags) { Get(path).Tags = tags.Distinct(StringComparer.OrdinalIgnoreCase).Take(24).ToList(); Save(); }

    /// <summary>Set a 0–100 quality score for a file.</summary>
    public static void SetQuality(string path, double score) { Get(path).QualityScore = Math.Clamp(score, 0, 100); Save(); }

    /// <summary>Store a set of chapters for a file.</summary>
    public static void SetChapters(string path, IEnumerable<Chapter> chapters) { Get(path).Chapters = chapters.OrderBy(c => c.StartSec).ToList(); Save(); }

    /// <summary>The source paths currently rated at least <paramref name="minStars"/>.</summary>
    public static List<string> FilesWithRating(IEnumerable<string> paths, int minStars)
    {
        var cache = Cache;
        // A path with no stored entry is never returned, even when minStars is 0.
        lock (Gate) return paths.Where(p => cache.TryGetValue(KeyFor(p), out var m) && m.Rating >= minStars).ToList();
    }
}
