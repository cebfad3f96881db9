using System.Globalization;

namespace DordaRia.Engine;

/// <summary>
/// Chapters written into the file as real chapter markers (ffmpeg FFMETADATA1),
/// plus reading them back from ffprobe and tidying chapter lists.
/// </summary>
public static class ChapterTools
{
    /// <summary>Build an FFMETADATA1 chapter file from (time, title) pairs. Pure.</summary>
    public static string BuildMetadata(IEnumerable<Chapter> chapters)
    {
        // The ";FFMETADATA1" header must be the first line for ffmpeg to read the file as
        // metadata.
        var sb = new System.Text.StringBuilder(";FFMETADATA1\n");
        // Chapters are sorted here, so callers may pass them in any order.
        foreach (var c in chapters.OrderBy(c => c.StartSec))
        {
            // Negative starts are clamped to 0, and milliseconds are truncated: 12.3456s gives
            // START=12345.
            long startMs = (long)(Math.Max(0, c.StartSec) * 1000);
            sb.Append("[CHAPTER]\nTIMEBASE=1/1000\n");
            // END is always one second after START, not the next chapter's start.
            sb.Append($"START={startMs}\nEND={startMs + 1000}\n");   // END is minimal
            sb.Append($"title={Escape(c.Title)}\n");
        }
        return sb.ToString();
    }
    /// <summary>
    /// The backslash is escaped first so the escapes added after it are not doubled. A newline
    /// would end the key line, so it becomes a space.
    /// </summary>
    internal static string Escape(string title) =>
        title.Replace("\\", "\\\\").Replace("=", "\\=").Replace(";", "\\;").Replace("#", "\\#").Replace("\n", " ");

    /// <summary>ffmpeg args to write chapter metadata back into the file (stream copy — instant).</summary>
    public static string BuildWriteArgs(string input, string metadataFile, string output) =>
        $"-hide_banner -y -i \"{input}\" -i \"{metadataFile}\" -map_metadata 1 -map_chapters 1 " +
        $"-c copy -movflags +faststart \"{output}\"";

    /// <summary>
    /// Parse embedded chapters back out of ffprobe output. Pure — feed it
    /// ffprobe's `-show_chapters` text. Returns (start seconds, title) pairs.
    /// </summary>
    public static List<Chapter> ParseFfprobeChapters(string ffprobeOutput)
    {
        var chapters = new List<Chapter>();
        // Values are gathered per block until its closing tag. A title seen without a start_time
        // in the same block produces no chapter.
        double? start = null; string? title = null;
        foreach (var raw in ffprobeOutput.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("start_time=", StringComparison.Ordinal))
            {
                var v = line["start_time=".Length..];
                // Invariant culture matches ffprobe's dot decimal separator on any host locale. An
                // unparsable value leaves start unset.
                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) start = s;
            }
            else if (line.StartsWith("TAG:title=", StringComparison.Ordinal))
                title = line["TAG:title=".Length..];
            else if (line == "[/CHAPTER]" || line == "[/CHAPTERS]")
            {
                // An untitled chapter is named by its position in the result; the third one kept
                // becomes "Chapter 3".
                if (start is not null) chapters.Add(new Chapter(start.Value, title ?? $"Chapter {chapters.Count + 1}"));
                // The reset stops one chapter's title from carrying into the next block.
                start = null; title = null;
            }
        }
        return chapters;
    }

    /// <summary>ffprobe args to dump a file's chapters. Pure.</summary>
    public static string BuildProbeArgs(string input) =>
        "-hide_banner -v error -show_chapters -of default \"" + input + "\"";

    /// <summary>
    /// Splits chapters longer than a max duration (e.g. 5 min) into numbered parts.
    /// </summary>
    public static List<Chapter> CapDurations(List<Chapter> chapters, double maxSec = 300)
    {
        var result = new List<Chapter>();
        for (int i = 0; i < chapters.Count; i++)
        {
            double start = chapters[i].StartSec;
            // The last chapter has no known end and is assumed to last exactly maxSec, so it is
            // never split.
            double end = i + 1 < chapters.Count ? chapters[i + 1].StartSec : start + maxSec;
            if (end - start <= maxSec) { result.Add(chapters[i]); continue; }
            // A 700s span with maxSec 300 gives ceil(2.33) = 3 parts, at +0, +300 and +600, titled
            // "X (1)".."X (3)".
            int parts = (int)Math.Ceiling((end - start) / maxSec);
            for (int k = 0; k < parts; k++)
                result.Add(new Chapter(start + k * maxSec,
                    parts == 1 ? chapters[i].Title : $"{chapters[i].Title} ({k + 1})"));
        }
        return result;
    }

    /// <summary>Merge chapters that are closer together than minGap into the earlier one.</summary>
    public static List<Chapter> MergeClose(List<Chapter> chapters, double minGapSec = 4)
    {
        // Sorting first lets the gap check compare only with the last kept chapter.
        var sorted = chapters.OrderBy(c => c.StartSec).ToList();
        var result = new List<Chapter>();
        foreach (var c in sorted)
        {
            // The gap is measured from the last kept chapter, not the previous input. Starts 0, 3,
            // 5 with a 4s gap keep 0 and 5 and drop 3.
            if (result.Count > 0 && c.StartSec - result[^1].StartSec < minGapSec) continue; // drop later
            result.Add(c);
        }
        return result;
    }
}
