using System.Globalization;
using System.Text;
using DordaRia.Engine;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace DordaRia.Sections;

/// <summary>
/// The AI editing engine. Shots are cut and scored from tiny frames ffmpeg decodes (cuts from frame-to-frame
/// histogram changes; sharpness, exposure, motion and saliency per shot), so it works with no model at all. Highlight
/// reels, mixes and grades are each built as ONE ffmpeg command reporting through <c>-progress pipe:1</c>.
/// </summary>
public static partial class AiEdit
{
    /// <summary>A Movie Mixer vibe: how long its shots run, how much motion counts, whether the draft keeps the
    /// order things were filmed in, and how many shots it takes.</summary>
    public sealed record MixerVibe(string Name, string Blurb, double ShotSec, double MotionWeight, bool InTimeOrder, int MaxShots);

    public static readonly List<MixerVibe> MixerVibes = new()
    {
        new("Epic", "Long, striking shots — the best-looking moments first.", 6, 0.1, false, 10),
        new("Action", "Fast cuts on the most motion: short, punchy, high energy.", 2.5, 0.6, false, 16),
        new("Chill", "Calm, well-exposed shots held longer, in the order you filmed them.", 7, -0.4, true, 8),
        new("Story", "Every video in the order it happened, its best moments kept.", 4.5, 0.15, true, 12),
    };

    const int TinyW = 96, TinyH = 54, TinyBytes = TinyW * TinyH * 3;
    const double MinShotSec = 1.0, MaxScoredSec = 8, HighlightFadeSec = 0.6;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static string F(double v) => v.ToString("0.###", Inv);
    static string Q(string s) => "\"" + s.Replace("\"", "") + "\"";

    public static string U2NetPath => Path.Combine(AiAnalyzer.ModelDir, "u2net.onnx");
    public static bool SaliencyModelReady => File.Exists(U2NetPath);

    /// <summary>Throws a plain message for a model a job needs that is not installed. Shots, scores, drafts and
    /// grades are computed from the frames, so only face-aware jobs need one (the person detector).</summary>
    public static void RequireModels(bool needChat = false, bool needGrade = false, bool needsOnnx = false,
        bool needsFaceModels = false, bool needScenes = false, bool needClip = false)
    {
        if (needsFaceModels && !AiAnalyzer.DetectReady)
            throw new InvalidOperationException(AiModels.NotInstalled("Person detector",
                Path.GetFileName(AiAnalyzer.DetectPath) + " or " + Path.GetFileName(AiAnalyzer.YoloPath)));
    }

    /// <summary>Is it a 360° source: GoPro EAC, dual fisheye, or a 2:1 equirectangular frame.</summary>
    public static bool Is360Source((InputFormat Format, int Streams, int Width, int Height) s) =>
        s.Format is InputFormat.Eac360 or InputFormat.DualFish || (s.Height > 0 && s.Width == 2 * s.Height);

    // ── shots ──

    /// <summary>Decodes the whole video to tiny frames and cuts it where the colour histogram jumps.</summary>
    public static async Task<ShotDetection> DetectShotsAsync(string ffmpeg, string input, ProbeInfo probe, ToolParams p,
        IProgress<string>? log, IProgress<double> prog, CancellationToken ct)
    {
        double dur = probe.Duration.TotalSeconds;
        double fps = Math.Clamp(3000 / Math.Max(1, dur), 2, Math.Max(2, Math.Min(10, probe.Fps > 0 ? probe.Fps : 10)));
        log?.Report($"AI watching {Path.GetFileName(input)} ({fps:0.#} frames/s)…");
        var tiny = await DecodeTinyAsync(ffmpeg, input, p.SourceFormat, p.SourceVideoStreams, probe.Width, probe.Height,
            0, dur, fps, log, prog, ct);
        int frames = tiny.Length / TinyBytes;
        var shots = CutShots(tiny, frames, fps, dur > 0 ? dur : frames / fps);
        log?.Report($"{shots.Count} shot(s) found.");
        return new ShotDetection(shots, tiny, frames, fps);
    }

    static List<(double Start, double End)> CutShots(byte[] tiny, int frames, double fps, double dur)
    {
        var hist = new float[frames][];
        for (int f = 0; f < frames; f++)
        {
            var hgm = hist[f] = new float[48];
            for (int i = f * TinyBytes; i < (f + 1) * TinyBytes; i += 3)
                for (int c = 0; c < 3; c++) hgm[c * 16 + (tiny[i + c] >> 4)] += 1f / (TinyW * TinyH);
        }
        var d = new double[frames];
        for (int f = 1; f < frames; f++)
        {
            double s = 0;
            for (int b = 0; b < 48; b++) s += Math.Abs(hist[f][b] - hist[f - 1][b]);
            d[f] = s / 6;   // 0..1
        }
        var shots = new List<(double Start, double End)>();
        double start = 0;
        for (int f = 1; f < frames; f++)
        {
            double local = 0; int n = 0;
            for (int k = Math.Max(1, f - 6); k <= Math.Min(frames - 1, f + 6); k++) if (k != f) { local += d[k]; n++; }
            double t = f / fps;
            if (d[f] > 0.3 && d[f] > 2.5 * (n > 0 ? local / n : 0) + 0.02 && t - start >= MinShotSec && dur - t >= MinShotSec)
            {
                shots.Add((start, t));
                start = t;
            }
        }
        if (dur > start) shots.Add((start, dur));
        return shots;
    }

    /// <summary>Scores every shot 0..1 from its tiny frames (decoded again if none are given); shots longer than
    /// 8 s are scored in equal parts.</summary>
    public static async Task<List<AiShot>> ScoreShotsAsync(string ffmpeg, string input, ToolParams p,
        List<(double Start, double End)> shots, byte[] tiny, int frames, double fps,
        IProgress<string>? log, IProgress<double> prog, CancellationToken ct)
    {
        if (frames <= 0 || tiny.Length < frames * TinyBytes)
        {
            double end = shots.Count > 0 ? shots[^1].End : 0;
            fps = fps > 0 ? fps : 4;
            tiny = await DecodeTinyAsync(ffmpeg, input, p.SourceFormat, p.SourceVideoStreams, p.SourceWidth, p.SourceHeight,
                0, end, fps, log, new Progress<double>(_ => { }), ct);
            frames = tiny.Length / TinyBytes;
        }
        var parts = shots.SelectMany(s =>
        {
            int n = Math.Max(1, (int)Math.Ceiling((s.End - s.Start) / MaxScoredSec - 1e-9));
            double len = (s.End - s.Start) / n;
            return Enumerable.Range(0, n).Select(i => (Start: s.Start + i * len, End: s.Start + (i + 1) * len));
        }).ToList();
        var result = new List<AiShot>();
        foreach (var s in parts)
        {
            ct.ThrowIfCancellationRequested();
            int a = Math.Clamp((int)Math.Round(s.Start * fps), 0, Math.Max(0, frames - 1));
            int b = Math.Clamp((int)Math.Round(s.End * fps), a + 1, Math.Max(a + 1, frames));
            double sharp = 0, expo = 0, sal = 0, motion = 0; int n = 0;
            int step = Math.Max(1, (b - a) / 5);
            for (int f = a; f < b && f < frames; f += step)
            {
                var m = QualityScorer.Measure(tiny, TinyW, TinyH, f * TinyBytes);
                sharp += m.Sharp; expo += m.Exposure; sal += m.Saliency; n++;
            }
            for (int f = a + 1; f < b && f < frames; f++)
            {
                double diff = 0;
                for (int i = 0; i < TinyBytes; i += 3) diff += Math.Abs(tiny[f * TinyBytes + i + 1] - tiny[(f - 1) * TinyBytes + i + 1]);
                motion += diff / (TinyW * TinyH) / 255.0;
            }
            n = Math.Max(1, n);
            motion = Math.Clamp(motion / Math.Max(1, b - a - 1) * 8, 0, 1);
            double score = 0.3 * sharp / n + 0.25 * expo / n + 0.2 * motion + 0.25 * sal / n;
            result.Add(new AiShot(s.Start, s.End, Math.Round(score, 3), sal / n, motion, expo / n));
            prog.Report((double)result.Count / parts.Count);
        }
        log?.Report($"Scored {result.Count} shot(s).");
        return result;
    }

    // ── highlights ──

    /// <summary>The best shots (each at least <paramref name="minSec"/>, cut to its middle <paramref name="maxSec"/>),
    /// at most <paramref name="maxShots"/> and <paramref name="maxTotalSec"/> in all, in time order.</summary>
    public static List<AiShot> PickHighlights(List<AiShot> shots, int maxShots, double minSec, double maxSec, double maxTotalSec)
    {
        var kept = new List<AiShot>();
        double total = 0;
        foreach (var s0 in shots.Where(s => s.DurationSec >= minSec).OrderByDescending(s => s.Score))
        {
            if (kept.Count >= maxShots) break;
            double len = Math.Min(Math.Min(s0.DurationSec, maxSec), maxTotalSec - total);
            if (len < minSec) continue;
            double mid = (s0.StartSec + s0.EndSec) / 2;
            kept.Add(s0 with { StartSec = mid - len / 2, EndSec = mid + len / 2 });
            total += len;
        }
        return kept.OrderBy(s => s.StartSec).ToList();
    }

    /// <summary>The reel's length: the shots less the crossfades between them.</summary>
    public static double HighlightDuration(List<AiShot> shots) =>
        HighlightV2.ReelDuration(shots, FadeFor(shots.Select(s => s.DurationSec).ToList(), HighlightFadeSec));

    /// <summary>One fade length for a whole reel: the wanted one, shortened to half the shortest shot.</summary>
    static double FadeFor(List<double> durs, double fade) => durs.Count < 2 ? 0 : Math.Min(fade, durs.Min() / 2);

    /// <summary>The highlight reel: each shot an input of its own, unwrapped from EAC when it is, joined by the
    /// crossfades HighlightV2 plans, with the shots' audio crossfaded alike.</summary>
    public static string BuildHighlightArgs(List<AiShot> shots, string input, string output, double fps, bool hasAudio,
        bool useNvenc, InputFormat format, int streams, int w, int h)
    {
        if (shots.Count == 0) throw new ArgumentException("No shots to join.", nameof(shots));
        var (ow, oh) = OutSize(format, w, h);
        var sb = new StringBuilder("-hide_banner -y ");
        var g = new StringBuilder();
        var durs = shots.Select(s => s.DurationSec).ToList();
        for (int i = 0; i < shots.Count; i++)
        {
            sb.Append($"-ss {F(shots[i].StartSec)} -t {F(durs[i])} -i {Q(input)} ");
            g.Append(Chain(i, format, streams, w, h, $"scale={ow}:{oh},{Norm(fps, durs[i])}", $"v{i}")).Append(';');
            if (hasAudio) g.Append($"[{i}:a:0]{ANorm(durs[i])}[a{i}];");
        }
        var (v, a) = Join(g, durs, HighlightV2.PlanTransitions(shots.Count), FadeFor(durs, HighlightFadeSec), hasAudio);
        sb.Append($"-filter_complex {Q(g.ToString().TrimEnd(';'))} -map \"[{v}]\" ");
        sb.Append(hasAudio ? $"-map \"[{a}]\" -c:a aac -b:a 192k " : "-an ");
        return sb.Append($"{Enc(useNvenc)} -movflags +faststart -progress pipe:1 -nostats {Q(output)}").ToString();
    }

    // ── grade ──

    /// <summary>Auto grade: reads the colour cast, exposure and saturation off tiny frames, then corrects them
    /// (grey-world white balance, gamma toward mid-grey, saturation toward lively) by <paramref name="strength"/>,
    /// in one ffmpeg pass that keeps the audio.</summary>
    public static async Task GradeAsync(string ffmpeg, string input, string output, ToolParams p, ProbeInfo probe,
        double strength, int w, int h, bool useNvenc, IProgress<string>? log, IProgress<double> prog, CancellationToken ct)
    {
        double dur = probe.Duration.TotalSeconds;
        var pr = prog ?? new Progress<double>(_ => { });
        var tiny = await DecodeTinyAsync(ffmpeg, input, p.SourceFormat, p.SourceVideoStreams, probe.Width, probe.Height,
            0, dur, Math.Clamp(40 / Math.Max(1, dur), 0.2, 4), log, new Progress<double>(f => pr.Report(f * 0.2)), ct);
        if (tiny.Length < TinyBytes) throw new InvalidOperationException("Couldn't read frames to grade.");
        double r = 0, gg = 0, b = 0, sat = 0;
        for (int i = 0; i + 2 < tiny.Length; i += 3)
        {
            int mx = Math.Max(tiny[i], Math.Max(tiny[i + 1], tiny[i + 2])), mn = Math.Min(tiny[i], Math.Min(tiny[i + 1], tiny[i + 2]));
            r += tiny[i]; gg += tiny[i + 1]; b += tiny[i + 2]; sat += mx == 0 ? 0 : (mx - mn) / (double)mx;
        }
        int px = tiny.Length / 3;
        r /= px; gg /= px; b /= px; sat /= px;
        double grey = (r + gg + b) / 3, k = Math.Clamp(strength, 0, 1);
        double Gain(double c) => 1 + (Math.Clamp(grey / Math.Max(1, c), 0.8, 1.25) - 1) * k;
        double gamma = 1 + (Math.Clamp(Math.Log(Math.Clamp(grey / 255, 0.02, 0.98)) / Math.Log(0.45), 0.7, 1.5) - 1) * k;   // eq raises to 1/gamma
        double satMul = 1 + (Math.Clamp(0.35 / Math.Max(0.01, sat), 0.8, 1.5) - 1) * k;
        log?.Report($"AI grade: balance R×{Gain(r):0.00} G×{Gain(gg):0.00} B×{Gain(b):0.00}, gamma {gamma:0.00}, saturation ×{satMul:0.00}");
        var (ow, oh) = OutSize(p.SourceFormat, w, h);
        string look = $"colorchannelmixer=rr={F(Gain(r))}:gg={F(Gain(gg))}:bb={F(Gain(b))}," +
                      $"eq=gamma={F(gamma)}:saturation={F(satMul)}:contrast={F(1 + 0.08 * k)},scale={ow}:{oh},format=yuv420p";
        string args = $"-hide_banner -y -i {Q(input)} -filter_complex {Q(Chain(0, p.SourceFormat, p.SourceVideoStreams, probe.Width, probe.Height, look, "v"))} " +
                      $"-map \"[v]\" -map 0:a? -c:a copy {Enc(useNvenc)} -movflags +faststart -progress pipe:1 -nostats {Q(output)}";
        await FfmpegRunner.RunAsync(ffmpeg, args, dur, new Progress<double>(f => pr.Report(0.2 + 0.8 * f)), log ?? new Progress<string>(_ => { }), ct, output);
        log?.Report("Saved: " + output);
        pr.Report(1);
    }

    // ── saliency ──

    /// <summary>Mean of U2-Net's saliency map (0..1) for a 320×320 RGB frame.</summary>
    public static double SaliencyMean(InferenceSession session, string inputName, byte[] rgb320)
    {
        float[] mean = { 0.485f, 0.456f, 0.406f }, std = { 0.229f, 0.224f, 0.225f };
        var x = new DenseTensor<float>(new[] { 1, 3, 320, 320 });
        for (int i = 0; i < 320 * 320; i++)
            for (int c = 0; c < 3; c++) x[0, c, i / 320, i % 320] = (rgb320[i * 3 + c] / 255f - mean[c]) / std[c];
        using var r = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, x) });
        return r.First().AsTensor<float>().Average(v => (double)v);
    }

    // ── shared pieces of the ffmpeg commands ──

    static Task<byte[]> DecodeTinyAsync(string ffmpeg, string input, InputFormat format, int streams, int w, int h,
        double start, double dur, double fps, IProgress<string>? log, IProgress<double> prog, CancellationToken ct) =>
        DecodeFramesAsync(ffmpeg, input, format, streams, w, h, start, dur, fps, TinyW, TinyH, log, prog, ct);

    /// <summary>RGB frames (fw×fh) of [start, start+dur) at <paramref name="fps"/>, unwrapped to equirect first.</summary>
    internal static async Task<byte[]> DecodeFramesAsync(string ffmpeg, string input, InputFormat format, int streams, int w, int h,
        double start, double dur, double fps, int fw, int fh, IProgress<string>? log, IProgress<double> prog, CancellationToken ct)
    {
        var raw = Path.Combine(ToolPaths.TempDir, "frames_" + Guid.NewGuid().ToString("N") + ".raw");
        try
        {
            string g = Chain(0, format, streams, w, h, $"fps={fps.ToString("0.####", Inv)},scale={fw}:{fh}:flags=area,format=rgb24", "t");
            await FfmpegRunner.RunAsync(ffmpeg,
                $"-hide_banner -y {(start > 0 ? $"-ss {F(start)} " : "")}{(dur > 0 ? $"-t {F(dur)} " : "")}-i {Q(input)} " +
                $"-filter_complex {Q(g)} -map \"[t]\" -an -f rawvideo -progress pipe:1 -nostats {Q(raw)}",
                dur, prog, log ?? new Progress<string>(_ => { }), ct, raw);
            return File.ReadAllBytes(raw);
        }
        finally { try { File.Delete(raw); } catch { } }
    }

    /// <summary>Input <paramref name="i"/>'s video through <paramref name="chain"/> into [label]; GoPro's two EAC
    /// strips are unwrapped with Converter.GoproEacUnwrapFilter, a single EAC stream with v360.</summary>
    internal static string Chain(int i, InputFormat format, int streams, int w, int h, string chain, string label) =>
        (format == InputFormat.Eac360 && streams >= 2 ? Converter.GoproEacUnwrapFilter(w, h, $"[{i}:v", $"u{i}") + ","
         : format == InputFormat.Eac360 ? $"[{i}:v:0]v360=eac:e,"
         : $"[{i}:v:0]") + chain + $"[{label}]";

    /// <summary>Output size: EAC sources come out as 2:1 equirect as wide as the strip; sizes kept even.</summary>
    static (int W, int H) OutSize(InputFormat format, int w, int h)
    {
        w = w > 0 ? w : 1920; h = h > 0 ? h : 1080;
        return format == InputFormat.Eac360 ? (w & ~1, (w / 2) & ~1) : (w & ~1, h & ~1);
    }

    /// <summary>Every joined clip gets the same rate, time base and exact length (the last frame held if short).</summary>
    static string Norm(double fps, double dur) =>
        $"fps={F(fps)},setsar=1,format=yuv420p,tpad=stop_mode=clone:stop_duration=1,trim=duration={F(dur)},setpts=PTS-STARTPTS";

    static string ANorm(double dur) =>
        $"aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,apad,atrim=duration={F(dur)},asetpts=PTS-STARTPTS";

    /// <summary>Joins [v0..vN-1] (and [a0..]) by xfade/acrossfade of <paramref name="fade"/> seconds, or by concat when
    /// it is 0; returns the labels of the result.</summary>
    static (string V, string A) Join(StringBuilder g, List<double> durs, List<string> kinds, double fade, bool audio)
    {
        int n = durs.Count;
        if (n == 1) return ("v0", "a0");
        if (fade <= 0.01)
        {
            for (int i = 0; i < n; i++) g.Append(audio ? $"[v{i}][a{i}]" : $"[v{i}]");
            g.Append($"concat=n={n}:v=1:a={(audio ? 1 : 0)}[vo]{(audio ? "[ao]" : "")};");
            return ("vo", "ao");
        }
        string v = "v0", a = "a0";
        double running = durs[0];
        for (int i = 1; i < n; i++)
        {
            g.Append($"[{v}][v{i}]xfade=transition={(i - 1 < kinds.Count ? kinds[i - 1] : "fade")}:duration={F(fade)}:offset={F(running - fade)}[x{i}];");
            if (audio) g.Append($"[{a}][a{i}]acrossfade=d={F(fade)}[y{i}];");
            v = $"x{i}"; a = $"y{i}";
            running += durs[i] - fade;
        }
        return (v, a);
    }

    static string Enc(bool useNvenc) => useNvenc
        ? "-c:v h264_nvenc -preset p5 -cq 19 -pix_fmt yuv420p"
        : "-c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p";
}
