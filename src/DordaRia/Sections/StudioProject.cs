using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DordaRia.Sections;

// ───────────────────────────────── Data model ─────────────────────────────────

public sealed class StudioClip
{
    public string Source = "";            // project-relative path
    public double InSec = 0;
    public double OutSec = 0;             // 0 = to end
    public double Speed = 1.0;
    public double TransitionSec = 0.5;    // crossfade into the NEXT clip
    public string Transition = "fade";    // fade | dip | wipe | slide | zoom | blur | whip
    public List<ReframeKeyframe> Keys = new();

    // cached probe of the source (filled when added / loaded)
    [JsonIgnore] public double SrcDurationSec;
    [JsonIgnore] public int    SrcWidth, SrcHeight, SrcAudioStreams;
    [JsonIgnore] public InputFormat SourceFormat = InputFormat.EquirectPassthrough;
    [JsonIgnore] public int  SourceVideoStreams = 1;
    [JsonIgnore] public double SrcFps = 30;
    [JsonIgnore] public bool Is360Source = true;   // 360 input enables yaw/pitch/FOV reframing in the timeline
}

public sealed class StudioTitle
{
    public string Text = "";
    public double StartSec, EndSec = 3;
    public int FontSize = 72;
    public string Color = "#FFFFFF";
    public string Position = "bottom";  // bottom | center | top
}

/// <summary>
/// A multi-clip storyline: clips with per-clip reframe keyframes, transitions, title cards
/// and music, assembled into one final video.
/// </summary>
public sealed class StudioProject
{
    public string Name = "Untitled";
    public List<StudioClip> Clips = new();
    public List<StudioTitle> Titles = new();
    public string MusicFile = "";
    public double MusicVolume = 0.6;
    public int OutWidth = 3840, OutHeight = 2160;
    public string Aspect = "16:9";

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, IncludeFields = true };

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
    public static StudioProject Load(string path) =>
        JsonSerializer.Deserialize<StudioProject>(File.ReadAllText(path), JsonOpts) ?? new StudioProject();

    public static double ClipOutDuration(StudioClip c)
    {
        double dur = c.OutSec > c.InSec ? c.OutSec - c.InSec : Math.Max(0.1, c.SrcDurationSec - c.InSec);
        return Math.Max(0.1, dur / Math.Clamp(c.Speed, 0.25, 4.0));
    }

    /// <summary>Sequential layout with overlaps: each clip starts when the previous clip's
    /// transition starts (crossfade), so the total = sum durations − transitions.</summary>
    public static List<double> ClipStartTimes(StudioProject pr)
    {
        var starts = new List<double>();
        double t = 0;
        for (int i = 0; i < pr.Clips.Count; i++)
        {
            starts.Add(t);
            if (i < pr.Clips.Count - 1)
                t += ClipOutDuration(pr.Clips[i]) - Math.Min(pr.Clips[i].TransitionSec, ClipOutDuration(pr.Clips[i]) / 2.0);
        }
        return starts;
    }

    public static double TotalDuration(StudioProject pr)
    {
        if (pr.Clips.Count == 0) return 0;
        var starts = ClipStartTimes(pr);
        return starts[^1] + ClipOutDuration(pr.Clips[^1]);
    }

    public static int ClipAt(StudioProject pr, double t)
    {
        var starts = ClipStartTimes(pr);
        for (int i = 0; i < pr.Clips.Count; i++)
        {
            double end = starts[i] + ClipOutDuration(pr.Clips[i]);
            if (t >= starts[i] && t < end) return i;
        }
        return -1;
    }
}

// ───────────────────────────────── Renderer ──────────────────────────────────

/// <summary>
/// Every ffmpeg argument list the Studio uses, built as pure functions (testable without
/// ffmpeg). Speed changes are applied with setpts.
/// </summary>
public static class StudioRenderer
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static string F(double v) => v.ToString("0.###", Inv);
    private static string Q(string s) => "\"" + s.Replace("\"", "") + "\"";

    // ── prepass: one clip → normalized 30fps intermediate (speed applied here) ──
    public static string BuildClipPrepassArgs(string input, string output, StudioClip clip, bool useNvenc, int fps = 30)
    {
        var sb = new StringBuilder("-hide_banner -y ");
        double dur = clip.OutSec > clip.InSec ? clip.OutSec - clip.InSec : 0;
        sb.Append($"-ss {F(Math.Max(0, clip.InSec))} ");
        if (dur > 0) sb.Append($"-t {F(dur)} ");
        sb.Append($"-i {Q(input)} ");
        var p = new ToolParams { SourceFormat = clip.SourceFormat, SourceVideoStreams = clip.SourceVideoStreams, SourceWidth = clip.SrcWidth, SourceHeight = clip.SrcHeight };
        string chain = $"setpts=PTS/{F(Math.Clamp(clip.Speed, 0.25, 4.0))},fps={fps},format=yuv420p";
        var (vf, streamSel) = ToolRecipes.WithSourceUnwrap(p, chain);
        sb.Append(vf);
        sb.Append($"{streamSel}{ToolRecipes.VideoEncArgs(VideoCodec.H264, useNvenc, 19)} -an -progress pipe:1 -nostats {Q(output)}");
        return sb.ToString();
    }

    /// <summary>atempo is bounded to 0.5–2.0 per instance; chain the extremes.</summary>
    public static string AtempoChain(double speed)
    {
        speed = Math.Clamp(speed, 0.25, 4.0);
        if (speed == 1.0) return "anull";
        if (speed == 0.25) return "atempo=0.5,atempo=0.5";
        if (speed == 0.5) return "atempo=0.5";
        if (speed == 2.0) return "atempo=2";
        return speed > 2 ? "atempo=2,atempo=" + F(speed / 2) : speed < 0.5 ? "atempo=0.5,atempo=" + F(speed / 0.5) : "atempo=" + F(speed);
    }

    // ── per-clip audio at that clip's own speed (music comes in at assembly mix) ──
    public static string BuildClipAudioArgs(string input, string output, double inSec, double durSec, double speed)
    {
        var sb = new StringBuilder("-hide_banner -y ");
        sb.Append($"-ss {F(Math.Max(0, inSec))} ");
        if (durSec > 0) sb.Append($"-t {F(durSec)} ");
        sb.Append($"-i {Q(input)} ");
        sb.Append($"-vn -af {Q(AtempoChain(speed) + ",aresample=48000,aformat=channel_layouts=stereo")} ");
        sb.Append($"-c:a aac -b:a 128k -progress pipe:1 -nostats {Q(output)}");
        return sb.ToString();
    }

    public static string BuildSilenceArgs(string output, double durSec) =>
        $"-hide_banner -y -f lavfi -i {Q("anullsrc=r=48000:cl=stereo:d=" + F(Math.Max(0.1, durSec)))} " +
        $"-c:a aac -b:a 128k -progress pipe:1 -nostats {Q(output)}";

    // ── reframe: clip keyframes and per-slice camera renders ──
    public static List<ReframeKeyframe> ClipKeys(StudioClip clip, double clipOutDur)
    {
        if (clip.Keys.Count == 0)
            return new List<ReframeKeyframe> { new() { TimeSec = 0, YawDeg = 0, PitchDeg = 0, RollDeg = 0, FovDeg = 90 } };
        return clip.Keys.Where(k => k.TimeSec >= 0 && k.TimeSec <= clipOutDur + 1e-6).OrderBy(k => k.TimeSec).ToList();
    }

    public static string BuildCameraSliceArgs(string prepassFile, string output, ReframeSlice slice, int outW, int outH, bool useNvenc)
    {
        return $"-hide_banner -y -ss {F(slice.StartSec)} -t {F(slice.DurSec)} -i {Q(prepassFile)} " +
               $"-vf {Q($"v360=e:flat:yaw={F(slice.YawDeg)}:pitch={F(slice.PitchDeg)}:roll={F(slice.RollDeg)}:h_fov={F(slice.FovDeg)}:w={outW}:h={outH},format=yuv420p")} " +
               $"-an {ToolRecipes.VideoEncArgs(VideoCodec.H264, useNvenc, 19)} " +
               $"-progress pipe:1 -nostats {Q(output)}";
    }

    // ── transitions: xfade kinds + the custom ones (pure filter-graph builders) ──
    public static string XfadeKind(string kind, int index = 0) => kind switch
    {
        "dip" => "fadeblack",
        "wipe" => "wipeleft",
        "slide" => "slideleft",
        "zoom" => "distance",
        "blur" => "hblur",
        "whip" => index % 2 == 0 ? "smoothleft" : "smoothright",   // whip-pan
        _ => "fade"
    };

    public static bool IsCustomTransition(string kind) => kind == "barrel" || kind == "planet";

    /// <summary>
    /// A fully-inlined two-clip transition for the custom types (no intermediate files).
    /// barrel = rotate+fade, planet = blend through a mini-planet, both stitched from
    /// trimmed segments (outgoing head / transition / incoming tail).
    /// </summary>
    public static string BuildCustomTransition(string kind, string vprev, int inIdx, double off, double tr, int outW, int outH)
    {
        var sb = new StringBuilder();
        string O = F(off);
        string T = F(tr);
        string OpT = F(off + tr);
        string p = $"x{inIdx}";

        if (kind == "barrel")
        {
            string br = $"br{inIdx}";
            sb.Append($"[{vprev}]split=2[{br}p][{br}q];");
            sb.Append($"[{br}p]trim=start=0:end={O},setpts=PTS-STARTPTS,format=yuv420p,setsar=1[{br}m];");
            sb.Append($"[{br}q]trim=start={O}:end={OpT},setpts=PTS-STARTPTS,rotate='2*PI*t/{T}':fillcolor=black,format=yuv420p,setsar=1[{br}r];");
            sb.Append($"[{inIdx}:v]trim=start=0:end={T},setpts=PTS-STARTPTS,format=yuv420p,setsar=1[{br}h];");
            sb.Append($"[{inIdx}:v]trim=start={T},setpts=PTS-STARTPTS,format=yuv420p,setsar=1[{br}i];");
            // equal lengths → offset 0
            sb.Append($"[{br}r][{br}h]xfade=transition=fade:duration={T}:offset=0[{br}f];");
            sb.Append($"[{br}m][{br}f][{br}i]concat=n=3:v=1:a=0[{p}];");
            return sb.ToString();
        }

        // planet: blend into a mini-planet over the first half of the overlap,
        // then blend back out of it into the incoming clip. The mini-planet is padded
        // to the output size so both xfade inputs match.
        string pl = $"pl{inIdx}";
        int sq = Math.Min(outW, outH);
        string planet = $"v360=flat:sg:w={sq}:h={sq},pad={outW}:{outH}:(ow-iw)/2:(oh-ih)/2:black,format=yuv420p,setsar=1";
        string tm = F(tr / 2.0);
        sb.Append($"[{vprev}]split=2[{pl}p][{pl}v];");
        sb.Append($"[{pl}p]trim=start=0:end={O},setpts=PTS-STARTPTS,format=yuv420p,setsar=1[{pl}m];");
        sb.Append($"[{pl}v]trim=start={O}:end={F(off + tr / 2.0)},setpts=PTS-STARTPTS,format=yuv420p,setsar=1[{pl}t];");
        sb.Append($"[{pl}t]split=2[{pl}t1][{pl}t2];[{pl}t2]{planet}[{pl}pp];");
        sb.Append($"[{pl}t1][{pl}pp]xfade=transition=fade:duration={tm}:offset=0[{pl}1];");
        sb.Append($"[{inIdx}:v]trim=start={tm}:end={T},setpts=PTS-STARTPTS,format=yuv420p,setsar=1[{pl}h];");
        sb.Append($"[{pl}h]split=2[{pl}h1][{pl}h2];[{pl}h2]{planet}[{pl}q];");
        sb.Append($"[{pl}q][{pl}h1]xfade=transition=fade:duration={tm}:offset=0[{pl}2];");
        sb.Append($"[{inIdx}:v]trim=start={T},setpts=PTS-STARTPTS,format=yuv420p,setsar=1[{pl}i];");
        sb.Append($"[{pl}m][{pl}1][{pl}2][{pl}i]concat=n=4:v=1:a=0[{p}];");
        return sb.ToString();
    }

    // ── slice list + lossless concat ──
    public static void WriteConcatList(string listPath, IEnumerable<string> files)
    {
        var sb = new StringBuilder();
        foreach (var f in files) sb.AppendLine("file '" + f.Replace("'", "'\\''") + "'");
        File.WriteAllText(listPath, sb.ToString());
    }

    public static string BuildSliceConcatArgs(string listFile, string output) =>
        $"-hide_banner -y -f concat -safe 0 -i {Q(listFile)} -c copy " +
        $"-movflags +faststart -progress pipe:1 -nostats {Q(output)}";

    // ── the story: N video inputs + N audio inputs + titles + music →
    //    xfade chain / acrossfade chain / overlay titles / mix music under the program ──
    public static string BuildAssemblyArgs(List<string> clipVideos, List<double> clipDurations,
        List<string> clipAudios, List<double> transitions, List<string> transitionKinds,
        List<(string file, double start, double end)> titles, string musicFile, double musicVolume,
        double totalDurSec, VideoCodec codec, bool useNvenc, int outW, int outH, string output)
    {
        if (clipVideos.Count == 0) throw new ArgumentException("No clips.", nameof(clipVideos));
        var sb = new StringBuilder("-hide_banner -y ");

        foreach (var v in clipVideos) sb.Append($"-i {Q(v)} ");
        foreach (var a in clipAudios) sb.Append($"-i {Q(a)} ");
        int titleBase = clipVideos.Count + clipAudios.Count; // first video index for title PNGs
        foreach (var t in titles) sb.Append($"-i {Q(t.file)} ");
        int musicInput = titleBase + titles.Count;
        bool hasMusic = !string.IsNullOrEmpty(musicFile);
        if (hasMusic) sb.Append($"-i {Q(musicFile)} ");

        var chain = new StringBuilder();

        // video: xfade each clip into the next at (running duration − transition) offsets
        string prev = "0:v";
        double running = clipDurations[0];
        var fades = new List<double>();   // the crossfades the video uses, for the audio to match
        for (int i = 1; i < clipVideos.Count; i++)
        {
            double tr = i - 1 < transitions.Count ? Math.Max(0, transitions[i - 1]) : 0;
            tr = Math.Min(tr, Math.Min(clipDurations[i - 1], clipDurations[i]) / 2.0);
            fades.Add(tr);
            if (tr > 0.01)
            {
                double offset = running - tr;
                var kind = i - 1 < transitionKinds.Count ? transitionKinds[i - 1] : "fade";
                if (IsCustomTransition(kind))
                    chain.Append(BuildCustomTransition(kind, prev, i, offset, tr, outW, outH));
                else
                    chain.Append($"[{prev}][{i}:v]xfade=transition={XfadeKind(kind, i - 1)}:duration={F(tr)}:offset={F(offset)}[x{i}];");
                running += clipDurations[i] - tr;
            }
            else
            {
                chain.Append($"[{prev}][{i}:v]concat=n=2:v=1:a=0[x{i}];");
                running += clipDurations[i];
            }
            prev = $"x{i}";
        }
        string video = prev;
        for (int i = 0; i < titles.Count; i++)
        {
            var t = titles[i];
            string nxt = $"t{i}";
            chain.Append($"[{video}][{titleBase + i}:v]overlay=0:0:enable='between(t,{F(t.start)},{F(t.end)})'[{nxt}];");
            video = nxt;
        }

        // audio: acrossfade chain
        string aprev = $"{clipVideos.Count}:a";
        for (int i = 1; i < clipAudios.Count; i++)
        {
            double tr = i - 1 < fades.Count ? fades[i - 1] : 0;
            if (tr > 0.01)
            {
                chain.Append($"[{aprev}][{clipVideos.Count + i}:a]acrossfade=d={F(tr)}[a{i}];");
                aprev = $"a{i}";
            }
            else
            {
                chain.Append($"[{aprev}][{clipVideos.Count + i}:a]concat=n=2:v=0:a=1[a{i}];");
                aprev = $"a{i}";
            }
        }
        string aout = aprev;

        // music under the program: fade in/out, gain, mix (program never ducks — simple honest mix)
        if (hasMusic)
        {
            double fade = Math.Min(3.0, totalDurSec / 3.0);
            chain.Append($"[{musicInput}:a]afade=t=in:st=0:d={F(fade)}," +
                         $"afade=t=out:st={F(Math.Max(0, totalDurSec - fade))}:d={F(fade)}," +
                         $"volume={F(Math.Clamp(musicVolume, 0, 1))}[mx];");
            chain.Append($"[{aprev}][mx]amix=inputs=2:duration=first:dropout_transition=0[aout];");
            aout = "aout";
        }

        string fc = chain.ToString().TrimEnd(';');
        if (string.IsNullOrEmpty(fc))
        {
            // single clip, no titles, no music: straight copy
            sb.Append($"-map 0:v:0 -map {clipVideos.Count}:a:0? ");
            sb.Append("-c:v copy -c:a aac -b:a 192k ");
        }
        else
        {
            sb.Append($"-filter_complex {Q(fc)} ");
            sb.Append($"-map {Q(video.Contains(':') ? video : "[" + video + "]")} -map {Q(aout.Contains(':') ? aout : "[" + aout + "]")} ");
            sb.Append($"{ToolRecipes.VideoEncArgs(codec, useNvenc, 19)} -c:a aac -b:a 192k ");
        }
        sb.Append($"-t {F(totalDurSec)} -movflags +faststart -progress pipe:1 -nostats {Q(output)}");
        return sb.ToString();
    }

    // ── live 360 preview straight off the source timeline ──
    public static string BuildPreviewArgs(string input, InputFormat format, int streams, int srcW, int srcH, double srcTimeSec,
        double yaw, double pitch, double roll, double fov, int w, int h, string outJpg)
    {
        var p = new ToolParams { SourceFormat = format, SourceVideoStreams = streams, SourceWidth = srcW, SourceHeight = srcH };
        string chain = $"v360=e:flat:yaw={F(yaw)}:pitch={F(pitch)}:roll={F(roll)}:h_fov={F(fov)}:w={w}:h={h},format=yuv420p";
        var (vf, streamSel) = ToolRecipes.WithSourceUnwrap(p, chain);
        return $"-hide_banner -y -ss {F(Math.Max(0, srcTimeSec))} -i {Q(input)} " + vf + streamSel +
               $"-frames:v 1 -q:v 4 {Q(outJpg)}";
    }
}
