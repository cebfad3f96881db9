/*
 * Holds the data smart search embeds. ShotDescriptor describes one item. EmbedIndex keeps one
 * vector per item id together with the hash of the text that vector came from. TryGetVector
 * answers only when the stored hash matches the caller's current one. On a miss the caller stores
 * a new vector with SetVector, and the whole index is saved as one JSON file through a .tmp file.
 */
using System.Text.Json;

namespace DordaRia.Engine;

/// <summary>One searchable item (a file or a shot of one) as smart search describes it.</summary>
public sealed class ShotDescriptor
{
    /// <summary>
    /// The key into EmbedIndex.Clips, where ids match case-insensitively.
    /// </summary>
    public string Id { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string Title { get; set; } = "";
    public string VideoCodec { get; set; } = "";
    public double StartSec { get; set; }
    public double EndSec { get; set; }
    public double Fps { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long FileSize { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public bool IsPhoto { get; set; }
    public bool HasGps { get; set; }
    public List<string> Context { get; set; } = new();
    public List<string> AiSubjects { get; set; } = new();
    public string? AiCaption { get; set; }
}

/// <summary>The saved smart-search vectors: one per item id, with the hash of the document it was made from.</summary>
public sealed class EmbedIndex
{
    public sealed class Entry
    {
        public string Hash { get; set; } = "";
        public float[] Vector { get; set; } = [];
    }

    public string Model { get; set; } = "";
    /// <summary>
    /// Keyed by item id and compared without regard to case.
    /// </summary>
    public Dictionary<string, Entry> Clips { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The index saved at <paramref name="path"/>; empty when it is missing or unreadable.</summary>
    public static EmbedIndex Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<EmbedIndex>(File.ReadAllText(path)) is { } ix)
            {
                // The deserializer builds Clips with the default case-sensitive comparer, so the
                // dictionary is rebuilt with OrdinalIgnoreCase. A null Clips in the file becomes
                // empty.
                ix.Clips = new Dictionary<string, Entry>(ix.Clips ?? new(), StringComparer.OrdinalIgnoreCase);
                return ix;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new EmbedIndex();
    }

    public bool TryGetVector(string id, string hash, out float[] vector)
    {
        vector = [];
        // A missing id, a changed hash and an empty stored vector all count as no vector, so the
        // caller embeds again.
        if (!Clips.TryGetValue(id, out var e) || e.Hash != hash || e.Vector.Length == 0) return false;
        vector = e.Vector;
        return true;
    }

    /// <summary>
    /// Replaces any earlier entry for the id, whatever its hash.
    /// </summary>
    public void SetVector(string id, float[] vector, string hash) => Clips[id] = new Entry { Hash = hash, Vector = vector };

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        // File.Move fails if the target exists, so the old index is deleted first.
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }

    /// <summary>
    /// Yields every stored entry without checking its hash.
    /// </summary>
    public IEnumerable<(string Id, float[] Vector)> AllVectors() => Clips.Select(kv => (kv.Key, kv.Value.Vector));
}
