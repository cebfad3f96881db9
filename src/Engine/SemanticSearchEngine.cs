/*
 * Runs smart search. EnsureReadyAsync readies a Python sidecar one step at a time: the venv, any
 * missing pip packages, the pinned model file (downloaded and SHA-256 checked), and the driver
 * script written from DriverSource. It then starts a SemanticBackend on CUDA when torch can use
 * it, and on the CPU otherwise. Items become text through BuildDocument and FormatDocument.
 * DescriptorHash hashes that same text, so a stored vector is reused until the item's document
 * changes. Rank turns cosine similarity into percent, drops matches under MinScore and returns the
 * best topK.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using DordaRia.Models;

namespace DordaRia.Engine;

/// <summary>
/// Smart search: readies the embedding sidecar (venv, packages, pinned weights, driver), turns items into
/// documents, and ranks stored vectors against a query by cosine.
/// </summary>
public static class SemanticSearchEngine
{
    /// <summary>Where the pinned embedding weights live (the weights root is the sidecar's own data folder).</summary>
    public static string ModelDir => Path.Combine(PythonSidecar.DataDir, "weights", EmbeddingGemmaCatalog.WeightSubdir);
    public static string DriverPath => Path.Combine(TranscriptionEngine.DriverDir, "embed_driver.py");
    /// <summary>
    /// The path a caller can pass to EmbedIndex.Load and Save.
    /// </summary>
    public static string IndexFilePath => Path.Combine(PythonSidecar.DataDir, "smart-index.json");

    /// <summary>Matches below this many percent are left out of a ranking.</summary>
    const double MinScore = 20;

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The driver script. Inside this $$ raw string, {{…}} inserts catalog values and single braces
    /// stay literal Python. It reads model folder, device, dimensions and hash from its arguments
    /// in BuildDriverArgs's order. It prints PROGRESS fractions, then READY once the model loads.
    /// After that it answers each JSON stdin line with a single JSON line: ok with vectors, or ok
    /// false with the error. The snapshot download skips the model file that FetchModelAsync
    /// fetches, and query texts get the search-query prefix.
    /// </summary>
    public static string DriverSource => $$"""
import json, os, sys

def main():
    model_dir, device, dims, sha256 = sys.argv[1], sys.argv[2], int(sys.argv[3]), sys.argv[4]
    print("PROGRESS 0.05", flush=True)
    if not os.path.exists(os.path.join(model_dir, "modules.json")):
        from huggingface_hub import snapshot_download
        snapshot_download("{{EmbeddingGemmaCatalog.Repo}}", revision="{{EmbeddingGemmaCatalog.Revision}}",
                          local_dir=model_dir, ignore_patterns=["{{EmbeddingGemmaCatalog.ModelFileName}}"])
    print("PROGRESS 0.5", flush=True)
    from sentence_transformers import SentenceTransformer
    model = SentenceTransformer(model_dir, device=device, truncate_dim=dims)
    print("Embedding model %s ready on %s" % (sha256[:12], device), flush=True)
    print("READY", flush=True)
    while True:
        line = sys.stdin.readline()
        if not line:
            break
        if not line.strip():
            continue
        try:
            req = json.loads(line)
            if req.get("cmd") != "embed":
                raise ValueError("unknown command %r" % req.get("cmd"))
            texts = req["texts"]
            if req.get("kind") == "query":
                texts = ["task: search result | query: " + t for t in texts]
            vecs = []
            for i in range(0, len(texts), 16):
                vecs += [[float(x) for x in v] for v in model.encode(texts[i:i + 16], normalize_embeddings=True)]
                print("PROGRESS %.3f" % (min(len(texts), i + 16) / len(texts)), flush=True)
            print(json.dumps({"ok": True, "dims": len(vecs[0]) if vecs else dims, "vectors": vecs}), flush=True)
        except Exception as e:
            print(json.dumps({"ok": False, "error": "%s: %s" % (type(e).__name__, e)}), flush=True)

main()
""";

    /// <summary>A fresh running embedding backend, or null (with the reason in <paramref name="log"/>) when the
    /// venv, the packages, the weights or the sidecar can't be had. The caller disposes it.</summary>
    public static async Task<SemanticBackend?> EnsureReadyAsync(IProgress<double>? progress, IProgress<string>? log,
        CancellationToken ct)
    {
        var python = await PythonSidecar.EnsureVenvAsync(log, ct).ConfigureAwait(false);
        if (python is null) return null;

        var missing = new List<string>();
        // A package whose pip show does not succeed counts as missing, and all missing packages go
        // into a single pip install.
        foreach (var pkg in EmbeddingGemmaCatalog.SidecarPackages)
            if (!await PythonSidecar.RunCaptureAsync(python, "-m pip show " + pkg, PythonSidecar.DataDir, null,
                    TimeSpan.FromMinutes(2), ct).ConfigureAwait(false))
                missing.Add(pkg);
        if (missing.Count > 0)
        {
            log?.Report("Installing " + string.Join(", ", missing) + " (one-time)…");
            if (!await PythonSidecar.RunCaptureAsync(python, "-m pip install " + string.Join(" ", missing),
                    PythonSidecar.DataDir, log, TimeSpan.FromMinutes(30), ct).ConfigureAwait(false))
            {
                log?.Report("Couldn't install the smart-search packages (see above).");
                return null;
            }
        }

        var modelFile = Path.Combine(ModelDir, EmbeddingGemmaCatalog.ModelFileName);
        // The check is only that the file exists. A file already in place is not hashed again.
        if (!File.Exists(modelFile) && !await FetchModelAsync(modelFile, progress, log, ct).ConfigureAwait(false))
            return null;

        try
        {
            Directory.CreateDirectory(TranscriptionEngine.DriverDir);
            // An existing driver file is kept, so a changed DriverSource reaches disk only once
            // that file is gone.
            if (!File.Exists(DriverPath)) await File.WriteAllTextAsync(DriverPath, DriverSource, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log?.Report("Couldn't write the smart-search driver: " + ex.Message);
            return null;
        }

        var device = await PythonSidecar.TorchCudaOkAsync(python, ct).ConfigureAwait(false) ? "cuda" : "cpu";
        var backend = new SemanticBackend();
        // If starting fails, the half-started backend is disposed. Cancellation goes on to the
        // caller, and any other error becomes a log line and a null result.
        try
        {
            await backend.StartAsync(python, DriverPath, ModelDir, device, progress, log, ct).ConfigureAwait(false);
            return backend;
        }
        catch (Exception ex)
        {
            backend.Dispose();
            if (ex is OperationCanceledException) throw;
            log?.Report(ex.Message);
            return null;
        }
    }

    /// <summary>Fetches the pinned model file into place, checked against its SHA-256.</summary>
    static async Task<bool> FetchModelAsync(string modelFile, IProgress<double>? progress, IProgress<string>? log,
        CancellationToken ct)
    {
        // Bytes land in a .part file and take the model's name only after the hash matches, so the
        // File.Exists check in EnsureReadyAsync does not pass on a partial download from here.
        var part = modelFile + ".part";
        log?.Report($"Downloading the smart-search model (~{EmbeddingGemmaCatalog.ApproxDownloadBytes / 1e9:0.0} GB, one-time)…");
        try
        {
            Directory.CreateDirectory(ModelDir);
            // No client timeout is set, so only ct stops a long download.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var resp = await http.GetAsync(EmbeddingGemmaCatalog.FileUrl(EmbeddingGemmaCatalog.ModelFileName),
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length, the catalog's expected size serves as the total. Math.Min
            // keeps progress at 1 or below if more bytes arrive than expected.
            long total = resp.Content.Headers.ContentLength ?? EmbeddingGemmaCatalog.ModelFileSizeBytes;
            using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var dst = File.Create(part))
            using (var sha = SHA256.Create())
            {
                var buf = new byte[1 << 20];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                    // The hash is computed as the bytes stream in, so the file is never read a
                    // second time.
                    sha.TransformBlock(buf, 0, n, null, 0);
                    progress?.Report(Math.Min(1.0, (done += n) / (double)total));
                }
                // Finishing with zero bytes completes the hash so that sha.Hash is set.
                sha.TransformFinalBlock(buf, 0, 0);
                if (!Convert.ToHexString(sha.Hash).Equals(EmbeddingGemmaCatalog.ModelFileSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("the file's SHA-256 doesn't match the pinned model.");
            }
            File.Move(part, modelFile);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Removes the partial file. A failure to delete it is ignored so that the download
            // error is still the one reported.
            try { File.Delete(part); } catch { }
            log?.Report($"Couldn't download the smart-search model: {ex.Message} (or put the model folder at {ModelDir}).");
            return false;
        }
    }

    /// <summary>
    /// The paths are quoted for spaces. Device, dimensions and hash are passed as single bare
    /// tokens.
    /// </summary>
    public static string BuildDriverArgs(string driverPath, string modelDir, string device, int dims, string sha256)
        => $"\"{driverPath}\" \"{modelDir}\" {device} {dims} {sha256}";

    /// <summary>The fraction in a driver line "PROGRESS 0.42", else null.</summary>
    public static double? TryParseProgress(string line)
    {
        const string tag = "PROGRESS ";
        // Example: "PROGRESS 0.42" gives 0.42, "PROGRESS 1.5" is clamped to 1.0, and "READY" gives
        // null.
        if (!line.StartsWith(tag, StringComparison.Ordinal)) return null;
        return double.TryParse(line.Substring(tag.Length).Trim(), NumberStyles.Float, Inv, out var f)
            ? Math.Clamp(f, 0.0, 1.0) : null;
    }

    /// <summary>The words the embedder reads for an item: its title, and a body of what is known about it.</summary>
    public static (string Title, string Body) BuildDocument(ShotDescriptor d)
    {
        var bits = new List<string>();
        if (!string.IsNullOrWhiteSpace(d.AiCaption)) bits.Add(d.AiCaption!.Trim());
        if (d.AiSubjects.Count > 0) bits.Add("shows " + string.Join(", ", d.AiSubjects));
        double dur = d.EndSec - d.StartSec;
        // A shot from 2.0 to 14.5 s reads "a 12.5 second video". A zero or negative span reads "a
        // video".
        bits.Add(d.IsPhoto ? "a photo" : dur > 0 ? $"a {dur.ToString("0.#", Inv)} second video" : "a video");
        if (d.Width > 0 && d.Height > 0)
            bits.Add($"{d.Width}x{d.Height}" + (d.Width == 2 * d.Height ? " 360 panorama" : d.Height > d.Width ? " vertical" : ""));
        // Example: 120 fps gives "120 fps slow motion", and 29.97 gives "29.97 fps".
        if (d.Fps > 0) bits.Add(d.Fps.ToString("0.##", Inv) + " fps" + (d.Fps >= 90 ? " slow motion" : ""));
        if (!string.IsNullOrWhiteSpace(d.VideoCodec)) bits.Add(d.VideoCodec);
        if (d.HasGps) bits.Add("with GPS");
        // DateTime.MinValue, the default, means no date is known, so no month is written.
        if (d.ModifiedUtc > DateTime.MinValue) bits.Add("from " + d.ModifiedUtc.ToString("MMMM yyyy", Inv));
        if (d.Context.Count > 0) bits.Add("in " + string.Join(", ", d.Context));
        // Without a title, the file name without its extension stands in.
        var title = string.IsNullOrWhiteSpace(d.Title) ? Path.GetFileNameWithoutExtension(d.FilePath) : d.Title;
        return (title, string.Join(". ", bits));
    }

    /// <summary>EmbeddingGemma's document prompt.</summary>
    public static string FormatDocument(string title, string body) =>
        $"title: {(string.IsNullOrWhiteSpace(title) ? "none" : title)} | text: {body}";

    /// <summary>The hash of the document an item embeds to: a changed item gets a new vector.</summary>
    public static string DescriptorHash(ShotDescriptor d)
    {
        var (title, body) = BuildDocument(d);
        // Hashes the exact text that FormatDocument gives, so any field that changes that text
        // gives a new hash and makes TryGetVector miss.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(FormatDocument(title, body)))).ToLowerInvariant();
    }

    public static double Cosine(float[] a, float[] b)
    {
        // Only the shared length is compared. A vector with zero length or zero norm scores 0
        // rather than dividing by zero.
        int n = Math.Min(a.Length, b.Length);
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < n; i++)
        {
            dot += (double)a[i] * b[i];
            na += (double)a[i] * a[i];
            nb += (double)b[i] * b[i];
        }
        return na > 0 && nb > 0 ? dot / Math.Sqrt(na * nb) : 0;
    }

    /// <summary>The <paramref name="topK"/> best matches, best first, scored in percent (cosine × 100).</summary>
    public static List<(string Id, double Score)> Rank(float[] query, IEnumerable<(string Id, float[] Vector)> vectors, int topK)
        => vectors.Select(v => (v.Id, Score: Math.Clamp(Cosine(query, v.Vector) * 100, 0, 100)))
            .Where(r => r.Score >= MinScore)
            .OrderByDescending(r => r.Score).ThenBy(r => r.Id, StringComparer.OrdinalIgnoreCase)
            .Take(topK).ToList();

    /// <summary>A descriptor for a Movie Mixer shot from what the mixer already knows about it (no probe).</summary>
    public static ShotDescriptor ForMixerShot(string source, double startSec, double endSec, double score,
        double saliency, double motion, string frameMode, bool isPhoto, int width, int height, long fileSize,
        DateTime modifiedUtc)
    {
        // Id and FilePath are both the source path, so shots of one file share a single index
        // entry.
        var d = new ShotDescriptor
        {
            Id = source, FilePath = source, Title = Path.GetFileNameWithoutExtension(source),
            StartSec = startSec, EndSec = endSec, IsPhoto = isPhoto, Width = width, Height = height,
            FileSize = fileSize, ModifiedUtc = modifiedUtc,
        };
        // These phrases go into Context, which BuildDocument writes as "in …". Example: saliency
        // 0.6, motion 0.3 and score 0.8 add "clear subject", "calm motion" and "highlight".
        if (!string.IsNullOrWhiteSpace(frameMode)) d.Context.Add(frameMode);
        if (saliency >= 0.5) d.Context.Add("clear subject");
        // A motion of 0 or less adds no phrase.
        if (motion > 0) d.Context.Add(motion >= 0.5 ? "lots of motion" : "calm motion");
        if (score >= 0.7) d.Context.Add("highlight");
        return d;
    }
}
