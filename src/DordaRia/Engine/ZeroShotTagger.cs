/*
 * Chooses tags for a clip by embedding a text document built from its ShotDescriptor and comparing
 * it by cosine similarity with embeddings of a fixed tag list. The tag embeddings are computed
 * once through the backend and reused from a static field or a binary file whose name includes a
 * model revision prefix. AutoTagAsync keeps the 12 best-scoring tags, drops those under 0.32,
 * stores the rest with AiMetaStore.SetTags and logs them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DordaRia.Engine;

/// <summary>
/// Zero-shot auto-tagging: rank a fixed vocabulary of tags against the clip's metadata document
/// embedding using the given semantic backend. Tags at or above the threshold become the clip's
/// auto-tags. Vocabulary embeddings are cached in memory and on disk.
/// </summary>
public static class ZeroShotTagger
{
    /// <summary>
    /// Position matters: tag embedding i is paired with Vocabulary[i], and both cached copies are
    /// accepted only when their count equals this array's length.
    /// </summary>
    public static readonly string[] Vocabulary = new[]
    {
        "beach","ocean","sunset","mountain","city","street","forest","desert","lake","river","snow","park",
        "indoor","underwater","person","people","crowd","dog","cat","car","boat","bike","drone","food",
        "baby","family","golden hour","blue hour","night","neon","silhouette","surfing","skiing","hiking",
        "driving","flying","swimming","party","concert","wedding","sports","aerial","timelapse","selfie","vlog"
    };

    /// <summary>
    /// Once filled, this field is returned for any backend while its length matches the vocabulary.
    /// </summary>
    private static float[][]? _tagVecCache;

    /// <summary>Rank vocabulary against a clip embedding via cosine. Returns (tag, score) sorted desc.</summary>
    public static List<(string Tag, double Score)> RankTags(float[] clipEmbedding, float[][] tagEmbeddings, int topK = 8)
    {
        var scored = new List<(string Tag, double Score)>();
        // Only as many tags as both arrays cover are scored. A topK below 1 is raised to 1, so at
        // least one tag is returned whenever n > 0.
        int n = Math.Min(Vocabulary.Length, tagEmbeddings.Length);
        for (int i = 0; i < n; i++)
            scored.Add((Vocabulary[i], SemanticSearchEngine.Cosine(clipEmbedding, tagEmbeddings[i])));
        return scored.OrderByDescending(t => t.Score).Take(Math.Max(1, topK)).ToList();
    }

    /// <summary>Tags whose score is at or above the threshold.</summary>
    public static List<string> TagsAbove(List<(string Tag, double Score)> ranked, double threshold = 0.32)
        => ranked.Where(t => t.Score >= threshold).Select(t => t.Tag).ToList();

    /// <summary>Auto-tag a clip. Stores result via AiMetaStore.SetTags.</summary>
    public static async Task<List<string>> AutoTagAsync(SemanticBackend backend, string filePath, ShotDescriptor descriptor, IProgress<string>? log, CancellationToken ct)
    {
        var (title, body) = SemanticSearchEngine.BuildDocument(descriptor);
        var docText = SemanticSearchEngine.FormatDocument(title, body);
        var docVecs = await backend.EmbedDocumentsAsync(new[] { docText }, null, ct).ConfigureAwait(false);
        // With no document embedding, the method returns an empty list and stores nothing.
        if (docVecs.Length == 0) return new List<string>();

        var vocabVecs = await TagEmbeddingsAsync(backend, ct).ConfigureAwait(false);
        var ranked = RankTags(docVecs[0], vocabVecs, topK: 12);
        // The threshold applies only to the top 12, so a clip gets at most 12 tags.
        var tags = TagsAbove(ranked, 0.32);
        AiMetaStore.SetTags(filePath, tags);
        log?.Report($"Auto-tags for {Path.GetFileName(filePath)}: {string.Join(", ", tags)}");
        return tags;
    }

    internal static async Task<float[][]> TagEmbeddingsAsync(SemanticBackend backend, CancellationToken ct)
    {
        if (_tagVecCache is { Length: var cc } && cc == Vocabulary.Length) return _tagVecCache;

        var cachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DordaRia", $"tag-vocab-embeddings-{Models.EmbeddingGemmaCatalog.Revision[..8]}.bin");

        var loaded = LoadEmbeddingCache(cachePath);
        if (loaded is not null && loaded.Length == Vocabulary.Length)
            return _tagVecCache = loaded;

        // Each tag is embedded inside the phrase "a video tag: …" rather than as a bare word.
        var texts = Vocabulary.Select(t => "a video tag: " + t).ToArray();
        var vecs = await backend.EmbedDocumentsAsync(texts, null, ct).ConfigureAwait(false);
        // The vectors are written to disk before being cached in memory; any write error is
        // swallowed, and the vectors are still returned.
        SaveEmbeddingCache(cachePath, vecs);
        return _tagVecCache = vecs;
    }

    internal static void SaveEmbeddingCache(string path, float[][] vecs)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var fs = File.Create(path);
            using var bw = new BinaryWriter(fs);
            // The file layout is an int32 count, then for each vector an int32 length followed by
            // that many floats.
            bw.Write(vecs.Length);
            foreach (var v in vecs)
            {
                bw.Write(v.Length);
                foreach (var x in v) bw.Write(x);
            }
        }
        catch { }
    }

    internal static float[][]? LoadEmbeddingCache(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var br = new BinaryReader(fs);
            int n = br.ReadInt32();
            // Counts outside 1–4096 and lengths outside 1–8192 reject the file. Any read error,
            // such as a missing or truncated file, also yields null, which makes the caller
            // re-embed.
            if (n <= 0 || n > 4096) return null;
            var vecs = new float[n][];
            for (int i = 0; i < n; i++)
            {
                int d = br.ReadInt32();
                if (d <= 0 || d > 8192) return null;
                vecs[i] = new float[d];
                for (int j = 0; j < d; j++) vecs[i][j] = br.ReadSingle();
            }
            return vecs;
        }
        catch { return null; }
    }
}
