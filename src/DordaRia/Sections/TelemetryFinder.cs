namespace DordaRia.Sections;

/// <summary>Pure helpers for the GPS overlay + sidecar discovery.</summary>
public static class TelemetryFinder
{
    /// <summary>True if any stream in the ffprobe/ffmpeg stderr is a GoPro metadata track.</summary>
    /// <remarks>
    /// ffmpeg reports the codec name for (gpmd) streams, e.g.
    /// "Stream #0:3 [0x7671](eng): Data: gpmd, 0 kb/s".
    /// </remarks>
    public static readonly System.Text.RegularExpressions.Regex GpmdRe =
        new(@"Stream #\d+:(\d+).*?\(gpmd", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled);

    public static bool HasGpmdStream(string ffmpegStderr) => GpmdRe.IsMatch(ffmpegStderr);

    /// <summary>Stream index of the first gpmd track, or -1 when none.</summary>
    public static int GpmdStreamIndex(string ffmpegStderr)
    {
        var m = GpmdRe.Match(ffmpegStderr);
        // Group 1 holds the digits after the colon, so "Stream #0:3 ..." yields 3. Only the first
        // match counts.
        return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : -1;
    }

    /// <summary>Same-basename .360 (and .mp4, .mov) siblings.</summary>
    public static IEnumerable<string> FindSiblingTelemetry(string input)
    {
        var dir = Path.GetDirectoryName(input);
        // A bare file name has no directory part, so nothing is yielded for it.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) yield break;
        var baseName = Path.GetFileNameWithoutExtension(input);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ext in new[] { ".360", ".mp4", ".MP4", ".mov", ".MOV" })
        {
            var candidate = Path.Combine(dir, baseName + ext);
            // The input itself is never returned. The seen set keeps .mp4 and .MP4 from both
            // yielding the same file where names are case-insensitive.
            if (!candidate.Equals(input, StringComparison.OrdinalIgnoreCase) && File.Exists(candidate) && seen.Add(candidate))
                yield return candidate;
        }
        // Also: any .360 in the folder (user may have renamed the clip)
        foreach (var f in Directory.GetFiles(dir, "*.360"))
        {
            // Skips .360 files already yielded by the basename pass.
            if (!f.Equals(input, StringComparison.OrdinalIgnoreCase) && seen.Add(f))
                yield return f;
        }
    }
}
