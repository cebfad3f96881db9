/*
 * Turns the utility panels' picker controls into ToolParams, and adds a few event handlers,
 * keyframe editing and deferred render jobs. Each *Params builder takes getter delegates and
 * returns a factory, so the controls are read only when the factory is invoked, not when the panel
 * is built. Label text becomes values through prefix checks, where any label that matches no
 * prefix falls to the last branch, and through digit parsing. The keyframe handlers edit the
 * shared _keys list and then call RefreshKeyList. The job builders return closures that run the
 * tracking and overlay renderers later, with captured arguments.
 */
using System.Globalization;
using DordaRia.Controls;
using DordaRia.Models;
using DordaRia.Services;
using DordaRia.Tools;

namespace DordaRia.Sections;

public sealed partial class UtilitiesControl : UserControl
{
    // ---- Tool panels read their pickers lazily: each builder hands back a ToolParams factory ----

    private static ToolParams DefaultParams() => new();

    /// <summary>
    /// Selection index 1 gives Nvenc and 2 gives Cpu; 0, -1 (no selection) and any other index give
    /// Auto, stored in the static PreferredEncoder.
    /// </summary>
    private static EventHandler EncoderChanged(ComboBox encBox) => (s, e) =>
    {
        PreferredEncoder = encBox.SelectedIndex switch
        {
            1 => EncoderMode.Nvenc,
            2 => EncoderMode.Cpu,
            _ => EncoderMode.Auto,
        };
    };

    private static EventHandler SplitSized(SplitContainer split) => (s, e) =>
    {
        // WinForms throws when a minimum size or splitter distance does not fit the current width;
        // the empty catch discards that and leaves the layout as it was.
        try
        {
            // 680 is the sum of the two minimum sizes, 300 + 380, so the minimums are applied only
            // when both panels can fit beside the splitter.
            if (split.Width >= 680 + split.SplitterWidth)
            {
                split.Panel1MinSize = 300;
                split.Panel2MinSize = 380;
                split.SplitterDistance = 470;
            }
        }
        catch
        {
        }
    };

    private EventHandler ShowToolOnClick(ToolDef def) => (s, e) => ShowTool(def);

    /// <summary>
    /// The getters run each time the returned factory is invoked, so every call reads the controls'
    /// current values. Any size label not starting with "4K" gives 1920×1080.
    /// </summary>
    private static Func<ToolParams> ReframeParams(Func<double> yaw, Func<double> pitch, Func<double> fov, Func<string> size, Func<VideoCodec> codec) => () =>
    {
        var p = new ToolParams { YawDeg = yaw(), PitchDeg = pitch(), FovDeg = fov() };
        if (size().StartsWith("4K"))
        {
            p.OutWidth = 3840;
            p.OutHeight = 2160;
        }
        else
        {
            p.OutWidth = 1920;
            p.OutHeight = 1080;
        }
        p.Codec = codec();
        return p;
    };

    /// <summary>
    /// Only a label starting with "2160" gives 2160; every other label gives 1080.
    /// </summary>
    private static Func<ToolParams> TinyPlanetParams(Func<double> yaw, Func<string> size, Func<VideoCodec> codec) => () => new ToolParams
    {
        YawDeg = yaw(),
        PlanetSize = size().StartsWith("2160") ? 2160 : 1080,
        Codec = codec(),
    };

    /// <summary>
    /// The same task label feeds both fields. A label containing "WAV" selects wav, and any other
    /// selects mp3.
    /// </summary>
    private static Func<ToolParams> AudioParams(Func<string> task) => () => new ToolParams
    {
        AudioFormat = task().Contains("WAV") ? "wav" : "mp3",
        StillTimestamps = task(),
    };

    /// <summary>
    /// Every digit in the label is joined and parsed, so "1440p" gives 1440. A label that doesn't
    /// start with "Keep" and has no digits makes int.Parse throw.
    /// </summary>
    private static Func<ToolParams> EnhanceParams(Func<string> up, Func<string> sharp, Func<string> aiup, Func<string> aiden, Func<VideoCodec> codec) => () => new ToolParams
    {
        EnhanceHeight = up().StartsWith("Keep") ? 0 : int.Parse(new string(up().Where(char.IsDigit).ToArray())),
        Sharpen = sharp(),
        AiUpscaler = aiup().StartsWith("Real") ? "realesrgan4x" : "off",
        AiDenoiser = aiden().StartsWith("AI Denoise") ? "dejpg" : "off",
        Codec = codec(),
    };

    /// <summary>
    /// Only the leading digits are parsed, so "1920 px" gives 1920. A label that starts with a
    /// non-digit throws. A factor label starting with "4" gives 4, and anything else gives 2.
    /// </summary>
    private static Func<ToolParams> InterpolateParams(Func<string> factor, Func<string> width, Func<VideoCodec> codec) => () => new ToolParams
    {
        InterpFactor = factor().StartsWith("4") ? 4 : 2,
        InterpWidth = int.Parse(new string(width().TakeWhile(char.IsDigit).ToArray())),
        Codec = codec(),
    };

    private static Func<ToolParams> FormatParams(Func<string> preset, Func<string> container) => () => new ToolParams
    {
        FormatPresetName = preset(),
        Container = container().ToLowerInvariant(),
    };

    /// <summary>
    /// The preset label itself is the lookup key into ToolRecipes.VerticalPresets, so it must match
    /// that collection's keys exactly.
    /// </summary>
    private static Func<ToolParams> VerticalParams(Func<double> yaw, Func<double> pitch, Func<string> preset, Func<VideoCodec> codec) => () => new ToolParams
    {
        YawDeg = yaw(),
        PitchDeg = pitch(),
        FovDeg = ToolRecipes.VerticalPresets[preset()],
        Codec = codec(),
    };

    private static Func<ToolParams> GradeParams(Func<string> grade) => () => new ToolParams { GradeName = grade() };

    private static Func<ToolParams> BulletTimeParams(Func<string> speed, Func<bool> smooth, Func<bool> track, Func<double> fov, Func<double> yaw, Func<double> pitch,
        Func<string> size, Func<VideoCodec> codec) => () =>
    {
        // A speed label starting with "25%" gives 0.25, and every other label gives half speed
        // (0.5).
        var p = new ToolParams
        {
            BulletSpeed = speed().StartsWith("25%") ? 0.25 : 0.5,
            BulletSmooth = smooth(),
            BulletTrack = track(),
            BulletFov = fov(),
            BulletYaw = yaw(),
            BulletPitch = pitch(),
        };
        if (size().StartsWith("4K"))
        {
            p.OutWidth = 3840;
            p.OutHeight = 2160;
        }
        else
        {
            p.OutWidth = 1920;
            p.OutHeight = 1080;
        }
        p.Codec = codec();
        return p;
    };

    /// <summary>
    /// The prefixes are tried in order, Mirror, Darken, then AI Inpaint, and anything else gives
    /// "blur". The size slider is a percentage, so 15 becomes 0.15.
    /// </summary>
    private static Func<ToolParams> NadirParams(Func<string> mode, Func<double> size, Func<VideoCodec> codec) => () => new ToolParams
    {
        NadirMode = mode().StartsWith("Mirror") ? "mirror"
            : mode().StartsWith("Darken") ? "darken"
            : mode().StartsWith("AI Inpaint") ? "lama"
            : "blur",
        NadirSize = size() / 100d,
        Codec = codec(),
    };

    private static Func<ToolParams> OrbitShotParams(Func<string> turns, Func<string> dir, Func<double> fov, Func<double> yaw, Func<double> pitch,
        Func<string> size, Func<VideoCodec> codec) => () =>
    {
        // A turns label starting with "2" gives two turns, otherwise one. A direction label
        // starting with "Counter" reverses the shot.
        var p = new ToolParams
        {
            ShotTurns = turns().StartsWith("2") ? 2 : 1,
            ShotReverse = dir().StartsWith("Counter"),
            FovDeg = fov(),
            YawDeg = yaw(),
            PitchDeg = pitch(),
        };
        if (size().StartsWith("4K"))
        {
            p.OutWidth = 3840;
            p.OutHeight = 2160;
        }
        else
        {
            p.OutWidth = 1920;
            p.OutHeight = 1080;
        }
        p.Codec = codec();
        return p;
    };

    private static Func<ToolParams> FlipShotParams(Func<string> flip, Func<double> fov, Func<double> yaw, Func<string> size, Func<VideoCodec> codec) => () =>
    {
        // A flip label starting with "Up" gives "half"; any other gives "full".
        var p = new ToolParams
        {
            ShotFlipMode = flip().StartsWith("Up") ? "half" : "full",
            FovDeg = fov(),
            YawDeg = yaw(),
        };
        if (size().StartsWith("4K"))
        {
            p.OutWidth = 3840;
            p.OutHeight = 2160;
        }
        else
        {
            p.OutWidth = 1920;
            p.OutHeight = 1080;
        }
        p.Codec = codec();
        return p;
    };

    private static Func<ToolParams> HyperlapseParams(Func<double> speed, Func<bool> smooth) => () => new ToolParams
    {
        HyperSpeed = speed(),
        HyperSmooth = smooth(),
    };

    private static Func<ToolParams> TrailParams(Func<string> trail, Func<double> fov, Func<double> yaw, Func<double> pitch, Func<string> size, Func<VideoCodec> codec) => () =>
    {
        // Short gives 6 trail frames, Long gives 16, and any other label gives 10.
        var p = new ToolParams
        {
            TrailFrames = trail().StartsWith("Short") ? 6 : trail().StartsWith("Long") ? 16 : 10,
            FovDeg = fov(),
            YawDeg = yaw(),
            PitchDeg = pitch(),
        };
        if (size().StartsWith("4K"))
        {
            p.OutWidth = 3840;
            p.OutHeight = 2160;
        }
        else
        {
            p.OutWidth = 1920;
            p.OutHeight = 1080;
        }
        p.Codec = codec();
        return p;
    };

    private static Func<ToolParams> PlanetInvertParams(Func<string> size, Func<double> yaw, Func<VideoCodec> codec) => () => new ToolParams
    {
        PlanetSize = size().StartsWith("2160") ? 2160 : 1080,
        YawDeg = yaw(),
        Codec = codec(),
    };

    /// <summary>
    /// Subtle gives 4 frames, Dreamy gives 16, and any other strength gives 8.
    /// </summary>
    private static Func<ToolParams> NdParams(Func<string> strength, Func<VideoCodec> codec) => () => new ToolParams
    {
        NdFrames = strength().StartsWith("Subtle") ? 4 : strength().StartsWith("Dreamy") ? 16 : 8,
        Codec = codec(),
    };

    /// <summary>
    /// A start label beginning with "4" gives 4, "2" gives 2, and anything else gives 1. The end
    /// label maps "0.25…" to 0.25, "0.5…" to 0.5, "2…" to 2, and anything else to 1. A curve that
    /// is neither Linear nor Punch gives "smooth".
    /// </summary>
    private static Func<ToolParams> RampParams(Func<string> start, Func<string> end, Func<string> curve, Func<VideoCodec> codec) => () => new ToolParams
    {
        RampStartSpeed = start().StartsWith("4") ? 4 : start().StartsWith("2") ? 2 : 1,
        RampEndSpeed = end().StartsWith("0.25") ? 0.25 : end().StartsWith("0.5") ? 0.5 : end().StartsWith("2") ? 2 : 1,
        RampCurve = curve().StartsWith("Linear") ? "linear" : curve().StartsWith("Punch") ? "punch" : "smooth",
        Codec = codec(),
    };

    private static Func<ToolParams> AiGradeParams(Func<string> strength, Func<string> size, Func<VideoCodec> codec) => () =>
    {
        // Subtle gives 0.35, Full gives 1, and any other strength gives 0.65.
        var p = new ToolParams
        {
            AiGradeStrength = strength().StartsWith("Subtle") ? 0.35 : strength().StartsWith("Full") ? 1d : 0.65,
        };
        if (size().StartsWith("4K"))
        {
            p.OutWidth = 3840;
            p.OutHeight = 2160;
        }
        else if (size().StartsWith("Full"))
        {
            p.OutWidth = 1920;
            p.OutHeight = 1080;
        }
        else
        {
            // 0 × 0 keeps the source size
            p.OutWidth = 0;
            p.OutHeight = 0;
        }
        p.Codec = codec();
        return p;
    };

    /// <summary>
    /// Only the first space-separated token of the shots label is parsed, so "8 shots" gives 8. A
    /// total label starting with "30" or "90" keeps that number, and any other gives 60.
    /// </summary>
    private static Func<ToolParams> HighlightParams(Func<string> shots, Func<string> total, Func<VideoCodec> codec) => () => new ToolParams
    {
        HighlightMaxShots = int.Parse(shots().Split(' ')[0]),
        HighlightMaxTotalSec = total().StartsWith("30") ? 30 : total().StartsWith("90") ? 90 : 60,
        Codec = codec(),
    };

    private static Func<ToolParams> CodecParams(Func<VideoCodec> codec) => () => new ToolParams { Codec = codec() };

    /// <summary>
    /// The speed slider is a percentage: 25 becomes a factor of 0.25. A mode label starting with
    /// "Motion" turns on motion compensation.
    /// </summary>
    private static Func<ToolParams> SlowParams(Func<double> speed, Func<string> mode) => () => new ToolParams
    {
        SlowFactor = speed() / 100d,
        SlowMotionCompensated = mode().StartsWith("Motion"),
    };

    /// <summary>
    /// A blank end field gives 0 without calling ParseTimeSec. The start field always goes through
    /// ParseTimeSec with a default of 0.
    /// </summary>
    private static Func<ToolParams> TrimParams(Func<string> start, Func<string> end) => () => new ToolParams
    {
        StartSec = ParseTimeSec(start(), 0d),
        EndSec = string.IsNullOrWhiteSpace(end()) ? 0d : ParseTimeSec(end(), 0d),
    };

    /// <summary>
    /// A mode label starting with "Every" blanks the timestamps. The format label is lowercased, so
    /// "PNG" becomes "png".
    /// </summary>
    private static Func<ToolParams> StillsParams(Func<double> every, Func<string> mode, Func<string> stamps, Func<string> fmt) => () => new ToolParams
    {
        StillIntervalSec = every(),
        StillTimestamps = mode().StartsWith("Every") ? "" : stamps(),
        StillFormat = fmt().ToLowerInvariant(),
    };

    /// <summary>
    /// A split label starting with "No" gives 0 parts; otherwise its first token is parsed, so "3
    /// parts" gives 3.
    /// </summary>
    private static Func<ToolParams> TrimSplitParams(Func<string> start, Func<string> end, Func<string> mode, Func<string> split) => () => new ToolParams
    {
        StartSec = ParseTimeSec(start(), 0d),
        EndSec = string.IsNullOrWhiteSpace(end()) ? 0d : ParseTimeSec(end(), 0d),
        FastCut = mode().StartsWith("Fast"),
        SplitParts = split().StartsWith("No") ? 0 : int.Parse(split().Split(' ')[0]),
    };

    /// <summary>
    /// Columns and rows must be plain integer text, or int.Parse throws. The thumbnail width keeps
    /// only its digits, so "320 px" gives 320.
    /// </summary>
    private static Func<ToolParams> ContactSheetParams(Func<string> cols, Func<string> rows, Func<string> tw) => () => new ToolParams
    {
        SheetCols = int.Parse(cols()),
        SheetRows = int.Parse(rows()),
        SheetThumbWidth = int.Parse(new string(tw().Where(char.IsDigit).ToArray())),
    };

    // ---- Keyframed reframe ----

    private void AddKeyframe(object? sender = null, EventArgs e = null)
    {
        // If the time doesn't parse, nothing is added. Yaw and pitch then fall back to 0 and FOV
        // to 90, and a negative time is clamped to 0, so -2 becomes 0.
        if (!double.TryParse(_kfTime.Text, NumberStyles.Float, Inv, out var time)) return;
        var yaw = double.TryParse(_kfYaw.Text, NumberStyles.Float, Inv, out var y) ? y : 0d;
        var pitch = double.TryParse(_kfPitch.Text, NumberStyles.Float, Inv, out var pt) ? pt : 0d;
        var fov = double.TryParse(_kfFov.Text, NumberStyles.Float, Inv, out var f) ? f : 90d;
        // Keys are appended in entry order, and keys with the same time are allowed.
        _keys.Add(new ReframeKeyframe { TimeSec = Math.Max(0d, time), YawDeg = yaw, PitchDeg = pitch, FovDeg = fov });
        RefreshKeyList();
    }

    // The last keyframe always stays.
    private void RemoveKeyframe(object? sender, EventArgs e)
    {
        // The selected row index is resolved against the keys sorted by TimeSec. It matches the
        // clicked row only when the list shows keys in that order. Because OrderBy is stable, keys
        // with equal times keep their insertion order.
        if (_keyList.SelectedIndices.Count == 0 || _keys.Count <= 1) return;
        _keys.Remove(_keys.OrderBy(k => k.TimeSec).ElementAt(_keyList.SelectedIndices[0]));
        RefreshKeyList();
    }

    /// <summary>
    /// Only the output size is set here; any size label not starting with "4K" gives 1920×1080.
    /// </summary>
    private static Func<ToolParams> KeyframeParams(Func<string> size) => () =>
    {
        var p = new ToolParams();
        if (size().StartsWith("4K"))
        {
            p.OutWidth = 3840;
            p.OutHeight = 2160;
        }
        else
        {
            p.OutWidth = 1920;
            p.OutHeight = 1080;
        }
        return p;
    };

    /// <summary>
    /// The placeholder text is passed to Theme.Tip with the shared _tips component, in place of a
    /// label beside the field.
    /// </summary>
    private TextBox KeyField(string placeholder)
    {
        var box = new TextBox { Width = 64, Height = 30, Margin = new Padding(0, 0, 6, 0) };
        Theme.Tip(_tips, box, placeholder);
        return box;
    }

    // ---- Render jobs ----

    private static string FormatNum(CultureInfo inv, double v) => v.ToString("0.###", inv);

    /// <summary>
    /// The tracker call is deferred until the returned delegate runs. It uses the output width and
    /// height from p, as they were when the job was built.
    /// </summary>
    private static Func<List<ReframeKeyframe>> TrackSubjectJob(string ffmpeg, StudioClip clip, ToolParams p, IProgress<string> log, CancellationToken ct) =>
        () => AiAnalyzer.TrackSubject(ffmpeg, clip, p.OutWidth, p.OutHeight, log, ct);

    /// <summary>
    /// The index is zero-padded to four digits: 7 gives overlay_0007.png, while 12345 gives
    /// overlay_12345.png.
    /// </summary>
    private static Func<int, string> OverlayFramePath(string tmp) => i => Path.Combine(tmp, $"overlay_{i:0000}.png");

    /// <summary>
    /// The forwarding Progress&lt;double&gt; is constructed inside the action. It therefore
    /// captures the synchronization context of whichever thread runs the job, and reports through
    /// that context to renderProg.
    /// </summary>
    private static Action RenderOverlayJob(List<GpsSample> samples, ProbeInfo probe, GpsOverlayOptions opt, string tmp, IProgress<double> renderProg, CancellationToken ct) =>
        () => OverlayRenderer.RenderSequence(samples, probe.Duration.TotalSeconds, opt, OverlayFramePath(tmp),
            new Progress<double>(f => renderProg.Report(f)), ct);
}
