using System.Text;
using DordaRia.Engine;

namespace DordaRia.Sections;

// The Movie Mixer's half of the AI editing engine (shots with camera keys) and subject tracking into camera keys.
public static partial class AiEdit
{
    const double MixerFadeSec = 0.5;

    /// <summary>A shot on the Movie Mixer's storyboard; 360° shots carry a camera (yaw/pitch, or keys over the
    /// shot's own time from 0).</summary>
    public sealed record MixerShot(string Source, double StartSec, double EndSec, double Score, double Saliency = 0,
        double Motion = 0, double Exposure = 0, double YawDeg = 0, double PitchDeg = 0, bool AutoFramed = false,
        List<ReframeKeyframe>? CamKeys = null, string FrameMode = "")
    {
        public double DurationSec => EndSec - StartSec;
        public string Label => $"{Path.GetFileNameWithoutExtension(Source)} · {StartSec:0.0}–{EndSec:0.0} s";
    }

    /// <summary>The storyboard a vibe drafts: every video's shots cut to the vibe's length around their middle,
    /// ranked by score with the vibe's taste for motion, a fair share from each video, then the best
    /// <see cref="MixerVibe.MaxShots"/> — in filmed order or best first.</summary>
    public static List<MixerShot> BuildDraft(List<(string Path, List<AiShot> Shots)> perVideo, MixerVibe vibe)
    {
        int share = perVideo.Count == 0 ? 0 : (int)Math.Ceiling(vibe.MaxShots / (double)perVideo.Count) + 1;
        var picks = perVideo.SelectMany((v, vi) => v.Shots
                .Where(s => s.DurationSec >= Math.Min(1.0, vibe.ShotSec / 2))
                .Select(s => (Video: vi, Path: v.Path, Shot: s, Rank: s.Score + vibe.MotionWeight * (s.Motion - 0.5)))
                .OrderByDescending(c => c.Rank).Take(share))
            .OrderByDescending(c => c.Rank).Take(vibe.MaxShots).ToList();
        var order = vibe.InTimeOrder ? picks.OrderBy(c => c.Video).ThenBy(c => c.Shot.StartSec).ToList() : picks;
        return order.Select(c =>
        {
            double len = Math.Min(c.Shot.DurationSec, vibe.ShotSec), mid = (c.Shot.StartSec + c.Shot.EndSec) / 2;
            return new MixerShot(c.Path, mid - len / 2, mid + len / 2, c.Shot.Score, c.Shot.Saliency, c.Shot.Motion, c.Shot.Exposure);
        }).ToList();
    }

    /// <summary>The card's framing badge: empty for shots the AI did not frame.</summary>
    public static string FrameBadge(MixerShot s) =>
        !s.AutoFramed ? "" : s.FrameMode is "" or "static" ? "🎥 level view" : "🎯 " + s.FrameMode;

    /// <summary>The movie's length: the shots less the crossfades ("fade") between them; "cut" joins end to end.</summary>
    public static double MixerDuration(List<MixerShot> shots, string trans) =>
        HighlightV2.ReelDuration(shots.Select(s => new AiShot(s.StartSec, s.EndSec, s.Score, s.Saliency, s.Motion, s.Exposure)).ToList(),
            trans == "cut" ? 0 : FadeFor(shots.Select(s => s.DurationSec).ToList(), MixerFadeSec));

    /// <summary>The whole movie in one ffmpeg command: each shot its own input, EAC sources unwrapped, 360° shots seen
    /// through their camera (keys sent to v360 as it plays), flat ones filled to the frame; crossfades or cuts; each
    /// shot's audio, or silence where its source has none; music under it all.</summary>
    public static string BuildMixerArgs(List<MixerShot> shots, string output, double fps, int w, int h, bool useNvenc,
        string trans, string? music, Dictionary<string, (InputFormat Format, int VideoStreams, int Width, int Height)> sources)
    {
        if (shots.Count == 0) throw new ArgumentException("No shots to render.", nameof(shots));
        w &= ~1; h &= ~1;
        var sb = new StringBuilder("-hide_banner -y ");
        var g = new StringBuilder();
        var durs = shots.Select(s => s.DurationSec).ToList();
        var hasAudio = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < shots.Count; i++)
        {
            var s = shots[i];
            sb.Append($"-ss {F(s.StartSec)} -t {F(durs[i])} -i {Q(s.Source)} ");
            (InputFormat Format, int Streams, int Width, int Height) src = sources.TryGetValue(s.Source, out var si) ? si : (InputFormat.EquirectPassthrough, 1, 0, 0);
            string look = Is360Source(src) ? Camera(i, s, w, h) : $"scale={w}:{h}:force_original_aspect_ratio=increase,crop={w}:{h}";
            g.Append(Chain(i, src.Format, src.Streams, src.Width, src.Height, $"{look},{Norm(fps, durs[i])}", $"v{i}")).Append(';');
            if (!hasAudio.TryGetValue(s.Source, out var audio)) hasAudio[s.Source] = audio = HasAudio(s.Source);
            g.Append(audio ? $"[{i}:a:0]{ANorm(durs[i])}[a{i}];" : $"anullsrc=r=48000:cl=stereo,{ANorm(durs[i])}[a{i}];");
        }
        double fade = trans == "cut" ? 0 : FadeFor(durs, MixerFadeSec), total = MixerDuration(shots, trans);
        var (v, a) = Join(g, durs, Enumerable.Repeat("fade", shots.Count).ToList(), fade, true);
        if (!string.IsNullOrEmpty(music))
        {
            sb.Append($"-stream_loop -1 -i {Q(music!)} ");
            double mf = Math.Min(2, total / 3);
            g.Append($"[{shots.Count}:a:0]{ANorm(total)},volume=0.6,afade=t=in:d={F(mf)},afade=t=out:st={F(total - mf)}:d={F(mf)}[mx];" +
                     $"[{a}][mx]amix=inputs=2:duration=first:dropout_transition=0[am];");
            a = "am";
        }
        sb.Append($"-filter_complex {Q(g.ToString().TrimEnd(';'))} -map \"[{v}]\" -map \"[{a}]\" -c:a aac -b:a 192k ");
        return sb.Append($"{Enc(useNvenc)} -t {F(total)} -movflags +faststart -progress pipe:1 -nostats {Q(output)}").ToString();
    }

    /// <summary>A 360° shot seen flat through its camera: v360 at the first key (or the shot's yaw/pitch), the
    /// later keys eased in by sendcmd five times a second.</summary>
    static string Camera(int i, MixerShot s, int w, int h)
    {
        var keys = s.CamKeys ?? new List<ReframeKeyframe>();
        var (yaw, pitch, roll, fov) = keys.Count > 0 ? KeyframeReframe.Eval(0, keys) : (s.YawDeg, s.PitchDeg, 0, 90.0);
        string Cam(double y, double p, double r, double hf) =>
            $"yaw={F(y)}:pitch={F(p)}:roll={F(r)}:h_fov={F(hf)}:v_fov={F(VFov(hf, w, h))}";
        var view = $"v360@c{i}=e:flat:{Cam(yaw, pitch, roll, fov)}:w={w}:h={h}:reset_rot=1";   // each sendcmd turns from the start, not from the last view
        if (keys.Count < 2) return view;
        var cmds = new List<string>();
        for (double t = 0.2; t < s.DurationSec; t += 0.2)
        {
            var k = KeyframeReframe.Eval(t, keys);
            cmds.Add($"{F(t)} " + string.Join("\\, ", new[] { ("yaw", k.Yaw), ("pitch", k.Pitch), ("roll", k.Roll), ("h_fov", k.Fov), ("v_fov", VFov(k.Fov, w, h)) }
                .Select(c => $"v360@c{i} {c.Item1} {F(c.Item2)}")));
        }
        return cmds.Count == 0 ? view : $"sendcmd=c='{string.Join(";", cmds)}',{view}";
    }

    /// <summary>The sources' map carries no audio count, so each source is asked once (off the UI thread).</summary>
    static bool HasAudio(string file)
    {
        try { return Task.Run(() => Converter.ProbeAsync(ToolPaths.FfmpegPath, file, CancellationToken.None)).GetAwaiter().GetResult().AudioStreams > 0; }
        catch { return false; }
    }

    static double VFov(double hFov, int w, int h) =>
        2 * Math.Atan(Math.Tan(hFov * Math.PI / 360) * h / Math.Max(1, w)) * 180 / Math.PI;
}

public static partial class AiAnalyzer
{
    /// <summary>Camera keys that follow the person in a stretch of a 360° video (times from the stretch's start);
    /// a single level key and mode "static" when there is no detector or nobody is found.</summary>
    public static Task<(List<ReframeKeyframe> Keys, string Mode)> TrackRangeAsync(string ffmpeg, string src, ToolParams p,
        double start, double dur, IProgress<string>? log, CancellationToken ct) =>
        TrackAsync(ffmpeg, src, p.SourceFormat, p.SourceVideoStreams, p.SourceWidth, p.SourceHeight, start, dur,
            Math.Clamp((int)(dur * 2), 2, 60), 1, log, ct);

    /// <summary>Samples <paramref name="samples"/> equirect frames, finds the person in each with the detector and
    /// aims the camera at it (key times divided by <paramref name="speed"/>); yaw is smoothed over three keys.</summary>
    internal static async Task<(List<ReframeKeyframe> Keys, string Mode)> TrackAsync(string ffmpeg, string src,
        InputFormat format, int streams, int w, int h, double start, double dur, int samples, double speed,
        IProgress<string>? log, CancellationToken ct)
    {
        var level = new List<ReframeKeyframe> { new() { TimeSec = 0 } };
        if (!DetectReady || dur <= 0) return (level, "static");
        const int W = 320, H = 160;
        var all = await AiEdit.DecodeFramesAsync(ffmpeg, src, format, streams, w, h, start, dur, samples / dur, W, H,
            log, new Progress<double>(_ => { }), ct);
        var keys = new List<ReframeKeyframe>();
        using var session = OnnxSessions.Create(File.Exists(DetectPath) ? DetectPath : YoloPath);
        var frame = new byte[W * H * 3];
        for (int f = 0; f * frame.Length + frame.Length <= all.Length; f++)
        {
            ct.ThrowIfCancellationRequested();
            Buffer.BlockCopy(all, f * frame.Length, frame, 0, frame.Length);
            var (score, cx, cy) = Detect(session, frame, W, H);
            if (score >= 0.5)
                keys.Add(new ReframeKeyframe { TimeSec = f * dur / samples / speed, YawDeg = (cx - 0.5) * 360, PitchDeg = Math.Clamp((0.5 - cy) * 180, -60, 60) });
        }
        if (keys.Count == 0) { log?.Report("No person found — level view."); return (level, "static"); }
        var yaws = keys.Select(k => k.YawDeg).ToList();
        for (int i = 1; i < yaws.Count; i++)   // unwrap across ±180 so the average turns the short way
            while (Math.Abs(yaws[i] - yaws[i - 1]) > 180) yaws[i] -= 360 * Math.Sign(yaws[i] - yaws[i - 1]);
        for (int i = 0; i < keys.Count; i++)
        {
            var near = yaws.Skip(Math.Max(0, i - 1)).Take(i == 0 ? 2 : 3).ToList();
            double y = near.Average();
            keys[i].YawDeg = y - 360 * Math.Round(y / 360);
        }
        keys[0].TimeSec = 0;
        log?.Report($"Tracking a person: {keys.Count} camera keys.");
        return (keys, "person tracking");
    }
}
