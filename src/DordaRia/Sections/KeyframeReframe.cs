using System.Text;

namespace DordaRia.Sections;

public sealed class ReframeKeyframe
{
    public double TimeSec;
    public double YawDeg, PitchDeg, RollDeg;
    public double FovDeg = 90;
}

public sealed class ReframeSlice
{
    public int Index;
    public double StartSec, DurSec;
    public double YawDeg, PitchDeg, RollDeg;
    public double FovDeg;
}

public static class KeyframeReframe
{
    public const double XfadeDurationSec = 0.25;
    public const double DefaultSliceSec = 1.0;

    private static string F(double v) => v.ToString("0.###", Inv);
    /// <summary>
    /// Embedded double quotes are removed, not escaped, so such a path is passed altered.
    /// </summary>
    private static string Q(string s) => "\"" + s.Replace("\"", "") + "\"";

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Keys are re-sorted on every call and times outside the keyed range clamp to the end keys. No
    /// keys gives (0, 0, 0, 90).
    /// </summary>
    public static (double Yaw, double Pitch, double Roll, double Fov) Eval(double t, List<ReframeKeyframe> keys)
    {
        if (keys.Count == 0) return (0, 0, 0, 90);
        var ks = keys.OrderBy(k => k.TimeSec).ToList();
        if (t <= ks[0].TimeSec) return (ks[0].YawDeg, ks[0].PitchDeg, ks[0].RollDeg, ks[0].FovDeg);
        if (t >= ks[^1].TimeSec) return (ks[^1].YawDeg, ks[^1].PitchDeg, ks[^1].RollDeg, ks[^1].FovDeg);
        for (int i = 0; i < ks.Count - 1; i++)
        {
            var a = ks[i]; var b = ks[i + 1];
            if (t < a.TimeSec || t > b.TimeSec) continue;
            double span = b.TimeSec - a.TimeSec;
            // Duplicate key times give zero span, which yields the earlier key's values.
            double f = span > 0 ? (t - a.TimeSec) / span : 0.0;
            // Eases in and out: f = 0.25 gives 0.15625, f = 0.5 gives 0.5.
            double e = f * f * (3 - 2 * f); // smoothstep
            // yaw wraps at ±180
            double dyaw = b.YawDeg - a.YawDeg;
            while (dyaw > 180) dyaw -= 360;
            while (dyaw < -180) dyaw += 360;
            return (
                a.YawDeg + dyaw * e,
                a.PitchDeg + (b.PitchDeg - a.PitchDeg) * e,
                a.RollDeg + (b.RollDeg - a.RollDeg) * e,
                a.FovDeg + (b.FovDeg - a.FovDeg) * e);
        }
        return (ks[^1].YawDeg, ks[^1].PitchDeg, ks[^1].RollDeg, ks[^1].FovDeg);
    }

    /// <summary>
    /// Build an ordered slice plan for an output of <paramref name="totalDurSec"/> seconds,
    /// slicing every <paramref name="sliceSec"/> seconds. The last slice absorbs any remainder;
    /// a trailing slice shorter than the crossfade is merged into the one before it.
    /// </summary>
    public static List<ReframeSlice> BuildPlan(List<ReframeKeyframe> keys, double totalDurSec, double sliceSec = DefaultSliceSec)
    {
        var slices = new List<ReframeSlice>();
        if (keys.Count == 0 || totalDurSec <= 0 || sliceSec <= 0) return slices;
        double start = 0;
        int idx = 0;
        while (start < totalDurSec - 1e-6)
        {
            double d = Math.Min(sliceSec, totalDurSec - start);
            double mid = start + d / 2;
            var (yaw, pitch, roll, fov) = Eval(mid, keys);
            slices.Add(new ReframeSlice { Index = idx++, StartSec = start, DurSec = d,
                YawDeg = yaw, PitchDeg = pitch, RollDeg = roll, FovDeg = fov });
            start += d;
        }
        // Drop a sliver remainder slice if it's tiny — merges into previous.
        if (slices.Count > 1 && slices[^1].DurSec < XfadeDurationSec)
        {
            var last = slices[^1];
            slices.RemoveAt(slices.Count - 1);
            var prev = slices[^1];
            prev.DurSec += last.DurSec;
            var (yaw, pitch, roll, fov) = Eval(prev.StartSec + prev.DurSec / 2, keys);
            prev.YawDeg = yaw; prev.PitchDeg = pitch; prev.RollDeg = roll; prev.FovDeg = fov;
        }
        return slices;
    }

    /// <summary>
    /// Build args for one FFmpeg invocation that re-frames a single slice (v360 with the
    /// slice's keyframe-evaluated yaw/pitch/roll/fov). Output is a self-contained .mp4.
    /// </summary>
    public static string BuildSliceArgs(string input, string output, ReframeSlice slice,
        int outW, int outH, bool useNvenc, InputFormat sourceFormat, int sourceStreams,
        int srcWidth = 0, int srcHeight = 0)
    {
        var sourceParams = new ToolParams
        {
            SourceFormat = sourceFormat,
            SourceVideoStreams = sourceStreams,
            SourceWidth = srcWidth, SourceHeight = srcHeight,
        };
        var (vf, vmap) = ToolRecipes.WithSourceUnwrap(sourceParams,
            $"v360=e:flat:yaw={F(slice.YawDeg)}:pitch={F(slice.PitchDeg)}:roll={F(slice.RollDeg)}:h_fov={F(slice.FovDeg)}:w={outW}:h={outH},format=yuv420p");
        // Slice 2 at StartSec 2.0 with DurSec 1 reads from 1.75 for 1.25 s. At StartSec 0.1, -ss
        // would be −0.15.
        double lead = slice.Index > 0 ? XfadeDurationSec : 0; // later slices start one crossfade early: the blend overlaps, the length stays
        return $"-hide_banner -y -ss {F(slice.StartSec - lead)} -t {F(slice.DurSec + lead)} -i {Q(input)} "
             + $"{vf}{vmap}-an {ToolRecipes.VideoEncArgs(VideoCodec.H264, useNvenc, 19)} -progress pipe:1 -nostats {Q(output)}";
    }

    /// <summary>
    /// Build the final concat-with-xfade command. Inputs are all the per-slice .mp4 files in
    /// order. Filter graph chains xfade between consecutive pairs. Audio dropped (the slices
    /// were rendered without audio; we mux the original audio onto the final output separately).
    /// </summary>
    public static string BuildXfadeConcatArgs(List<(ReframeSlice Slice, string Path)> slices, string output)
    {
        var sb = new StringBuilder("-hide_banner -y ");
        foreach (var (_, p) in slices) sb.Append($"-i {Q(p)} ");
        // The running accumulated duration after each xfade is shorter by xfade_dur, so we keep
        // the accumulator and compute offset = acc - xfade_dur before adding current dur.
        var filter = new StringBuilder();
        string prev = "0:v";
        // The accumulator uses DurSec rather than file length. Each later file is one crossfade
        // longer, which the fade overlap consumes, so the chain totals the sum of DurSec. Example:
        // DurSec 1, 1, 1 gives offsets 0.75 and 1.75 and a 3 s result. At least one slice is
        // required.
        double acc = slices[0].Slice.DurSec;
        for (int i = 1; i < slices.Count; i++)
        {
            double offset = acc - XfadeDurationSec;
            filter.Append($"[{prev}][{i}:v]xfade=transition=fade:duration={F(XfadeDurationSec)}:offset={F(offset)}[x{i}];");
            acc += slices[i].Slice.DurSec;
            prev = $"x{i}";
        }
        var filterStr = filter.ToString().TrimEnd(';');
        sb.Append(slices.Count > 1 ? $"-filter_complex {Q(filterStr)} -map {Q("[" + prev + "]")} " : "-map 0:v ");   // one slice: no crossfade
        sb.Append($"-c:v libx264 -preset medium -crf 19 -pix_fmt yuv420p -progress pipe:1 -nostats {Q(output)}");
        return sb.ToString();
    }

    /// <summary>
    /// Mux the original input's audio into the reframed output (which was rendered silent).
    /// We use -t to trim audio to the output length so totals match.
    /// </summary>
    public static string BuildAudioMuxArgs(string videoOnly, string original, string output, double totalDurSec)
    {
        return $"-hide_banner -y -i {Q(videoOnly)} -i {Q(original)} "
             + $"-map 0:v:0 -map 1:a? -t {F(totalDurSec)} -c:v copy -c:a aac -b:a 192k -movflags +faststart {Q(output)}";
    }

    /// <summary>Compute the expected output duration for a reframe-anchored output.</summary>
    public static double OutputDuration(double totalDurSec, int sliceCount)
        => Math.Max(0.1, totalDurSec);
}
