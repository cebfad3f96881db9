using System.Buffers;
using System.Security.Cryptography;

namespace DordaRia.Sections;

/// <summary>
/// Finds byte-identical files in a set, so duplicates can be cleaned up before encoding.
/// </summary>
public static class DuplicateFinder
{
    private const int BufferSize = 1 << 20;

    /// <summary>
    /// Groups identical files by SHA-256 (size first as a cheap pre-filter; only same-size
    /// candidates are hashed). Returns groups of two or more paths, biggest first. I/O only —
    /// no HTTP. <paramref name="progress"/> reports 0..1 across the hashing candidates.
    /// </summary>
    public static async Task<List<List<string>>> FindDuplicatesAsync(
        IEnumerable<string> files, IProgress<double>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(files);

        var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var bySize = new Dictionary<long, List<string>>();
        foreach (string path in files)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(path) || !distinct.Add(path)) continue;
            long size;
            try { size = new FileInfo(path).Length; }
            catch { continue; } // unreadable paths can't be duplicates
            if (!bySize.TryGetValue(size, out var list)) bySize[size] = list = new List<string>();
            list.Add(path);
        }

        // Only size-collisions can possibly be identical — hash just those.
        var candidates = bySize.Values.Where(v => v.Count > 1).SelectMany(v => v).ToList();
        var groups = new Dictionary<string, (long size, List<string> paths)>(StringComparer.Ordinal);
        int done = 0;
        foreach (string path in candidates)
        {
            ct.ThrowIfCancellationRequested();
            string hash;
            try { hash = await HashFileAsync(path, ct).ConfigureAwait(false); }
            catch { continue; } // vanished/locked between size probe and read — skip quietly
            if (!groups.TryGetValue(hash, out var g)) groups[hash] = g = (SafeLength(path), new());
            g.paths.Add(path);
            done++;
            progress?.Report(candidates.Count == 0 ? 1 : done / (double)candidates.Count);
        }

        progress?.Report(1);
        return groups.Values
            .Where(g => g.paths.Count > 1)
            .OrderByDescending(g => g.size)
            .Select(g => g.paths)
            .ToList();
    }

    /// <summary>Moves a file to the freedesktop Trash (files/ + info/*.trashinfo), the Linux Recycle Bin.</summary>
    public static void MoveToTrash(string path)
    {
        string trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash"), name = Path.GetFileName(path);
        Directory.CreateDirectory(Path.Combine(trash, "files")); Directory.CreateDirectory(Path.Combine(trash, "info"));
        for (int i = 2; File.Exists(Path.Combine(trash, "files", name)) || File.Exists(Path.Combine(trash, "info", name + ".trashinfo")); i++)
            name = Path.GetFileNameWithoutExtension(path) + "." + i + Path.GetExtension(path);
        File.WriteAllText(Path.Combine(trash, "info", name + ".trashinfo"),
            $"[Trash Info]\nPath={Uri.EscapeUriString(Path.GetFullPath(path))}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        File.Move(path, Path.Combine(trash, "files", name));
    }

    private static long SafeLength(string path)
    {
        try { return new FileInfo(path).Length; } catch { return 0; }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        using SHA256 sha = SHA256.Create();
        using var fs = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            int n;
            while ((n = await fs.ReadAsync(buffer, 0, BufferSize, ct).ConfigureAwait(false)) > 0)
            {
                sha.TransformBlock(buffer, 0, n, null, 0);
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            byte[] hash = sha.Hash ?? throw new InvalidOperationException("Hash computation produced no result.");
            return Convert.ToHexString(hash);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
