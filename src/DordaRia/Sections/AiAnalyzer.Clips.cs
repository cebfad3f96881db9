namespace DordaRia.Sections;

// Scene description and subject tracking for a Studio clip.
public static partial class AiAnalyzer
{
    /// <summary>One line saying what the middle of the clip shows: the light, the sky, greenery, warm or cold
    /// colours, and people when the detector finds any.</summary>
    public static string DescribeScene(string ffmpeg, StudioClip clip, IProgress<string>? log, CancellationToken ct)
    {
        const int W = 320, H = 160;
        var (src, start, dur) = Span(ffmpeg, clip, ct);
        double at = dur > 2 ? start + dur / 2 : start;
        var rgb = Sync(() => AiEdit.DecodeFramesAsync(ffmpeg, clip.Source, src.DetectedFormat, src.VideoStreams, src.Width, src.Height,
            at, 1, 1, W, H, log, new Progress<double>(_ => { }), ct));
        if (rgb.Length < W * H * 3) return "";
        var m = QualityScorer.Measure(rgb, W, H);
        int sky = 0, green = 0, warm = 0, grey = 0, n = W * H;
        for (int i = 0; i < n; i++)
        {
            int r = rgb[i * 3], g = rgb[i * 3 + 1], b = rgb[i * 3 + 2], mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            if (mx - mn < 25) grey++;
            else if (b == mx && b > 90 && i < n / 2) sky++;
            else if (g == mx && g > r + 10) green++;
            else if (r == mx && r > b + 50) warm++;
        }
        var parts = new List<string>
        {
            m.Luma < 0.18 ? "a night scene" : m.Luma < 0.35 ? "a dim, low-light scene" : m.Luma > 0.7 ? "a bright scene" : "a daylight scene",
        };
        if (sky > n / 8) parts.Add("under open blue sky");
        if (green > n / 6) parts.Add("with green trees and grass");
        if (warm > n / 4) parts.Add(m.Luma < 0.6 ? "in warm sunset light" : "in warm, sandy colours");
        if (grey > n * 3 / 4 && m.Luma < 0.6 && sky == 0) parts.Add("indoors or under grey light");
        if (DetectReady)
        {
            using var session = OnnxSessions.Create(File.Exists(DetectPath) ? DetectPath : YoloPath);
            if (Detect(session, rgb, W, H).Score >= 0.5) parts.Add("with people in frame");
        }
        if (m.Sharp < 0.15) parts.Add("soft or blurred");
        return string.Join(", ", parts);
    }

    /// <summary>Camera keys following the person through the clip, in the clip's output time (after its speed);
    /// empty when nobody is found. Uses the ffmpeg on PATH.</summary>
    public static List<ReframeKeyframe> TrackSubject(StudioClip clip, int maxKeys) =>
        Track(ToolPaths.FfmpegPath, clip, maxKeys, 90, null, CancellationToken.None);

    /// <summary>The same for a reframe of outW×outH: the keys' field of view fits the output's shape.</summary>
    public static List<ReframeKeyframe> TrackSubject(string ffmpeg, StudioClip clip, int outW, int outH,
        IProgress<string> log, CancellationToken ct) =>
        Track(ffmpeg, clip, 60, outW >= outH ? 90 : 60, log, ct);

    static List<ReframeKeyframe> Track(string ffmpeg, StudioClip clip, int maxKeys, double fov, IProgress<string>? log, CancellationToken ct)
    {
        var (src, start, dur) = Span(ffmpeg, clip, ct);
        var (keys, mode) = Sync(() => TrackAsync(ffmpeg, clip.Source, src.DetectedFormat, src.VideoStreams, src.Width, src.Height,
            start, dur, Math.Clamp((int)(dur * 2), 2, Math.Max(2, maxKeys)), Math.Clamp(clip.Speed, 0.25, 4.0), log, ct));
        if (mode == "static") return new List<ReframeKeyframe>();
        foreach (var k in keys) k.FovDeg = fov;
        return keys;
    }

    /// <summary>The clip's source (probed) and its in-point and length.</summary>
    static (ProbeInfo Src, double Start, double Dur) Span(string ffmpeg, StudioClip clip, CancellationToken ct)
    {
        var probe = Sync(() => Converter.ProbeAsync(ffmpeg, clip.Source, ct));
        double end = clip.OutSec > clip.InSec ? clip.OutSec : probe.Duration.TotalSeconds;
        return (probe, clip.InSec, Math.Max(0, end - clip.InSec));
    }

    /// <summary>Waits for async work off the caller's thread (these calls may come from the UI thread).</summary>
    static T Sync<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();
}
