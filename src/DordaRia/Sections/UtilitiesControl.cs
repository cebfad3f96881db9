/*
 * Builds the Utilities section. A left list holds one button per catalogue entry, a right pane is
 * rebuilt for whichever tool is picked, and an encoder choice sits above both. Every pick goes
 * through ShowTool, which clears the pane and the per-card state, then stacks title, blurb, input
 * picker, options and run row as auto-sized rows, or shows only the card-speed test for the one
 * entry without an Id. Chosen input paths are kept in one list that survives switching cards, cut
 * back to one path for single-input tools. Slot classes hold getters over each card's pickers and
 * turn them into tool parameters when asked. LutData computes four colour looks as 16³ tables,
 * which EnsureLutsAsync writes to disk when they are missing.
 */
using DordaRia.Controls;

namespace DordaRia.Sections;

/// <summary>The Utilities section's frame: tool list, detail pane and the state its other partial files share.</summary>
public sealed partial class UtilitiesControl : UserControl
{
    private ToolDef? _current;
    /// <summary>
    /// Input paths shared by every card. A pick on one card is still shown on the next, and only
    /// Merge may hold more than one.
    /// </summary>
    private readonly List<string> _inputs = new();
    /// <summary>
    /// Reset to null at the start of each ShowTool, before the new card's options are built, so a
    /// getter tied to the previous card's pickers is not kept.
    /// </summary>
    private Func<ToolParams>? _collectParams;
    /// <summary>
    /// While this is true, ShowTool returns at once, so clicking the tool list cannot tear down the
    /// card of a job that is running.
    /// </summary>
    private bool _running;
    private CancellationTokenSource? _runCts;
    private ModernButton? _runBtn, _cancelBtn;
    private ModernProgressBar? _progress;
    private Label? _status, _engineLabel, _gpsStats, _gpsTeleLabel, _sdResult;
    private TextBox? _log;
    /// <summary>
    /// One-column table that gets one auto-sized row per added control, plus one final percent row
    /// that takes up the rest of the height.
    /// </summary>
    private readonly TableLayoutPanel _detail;
    private readonly FlowLayoutPanel _toolList;
    private string? _ffmpeg, _gpsTeleOverride, _gpsSource;
    private readonly ToolTip _tips = new();
    private readonly List<ReframeKeyframe> _keys = new();
    private ListView? _keyList;
    private TextBox _kfTime = null!, _kfYaw = null!, _kfPitch = null!, _kfFov = null!;
    private List<GpsSample>? _gpsSamples;
    private ComboBox? _driveBox;

    public UtilitiesControl()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.Transparent;
        _engineLabel = new Label { Text = "Creator tools powered by the bundled video engine.", Font = Theme.Ui(10), ForeColor = Theme.TextDim, Dock = DockStyle.Top, Height = 26 };
        var encRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 6) };
        var encBox = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
        encBox.Items.AddRange(new object[] { "Auto (GPU when it works)", "NVIDIA NVENC (GPU)", "CPU (software)" });
        // Maps the stored preference onto the item order above: Nvenc gives 1, Cpu gives 2, and
        // anything else gives 0 (Auto).
        encBox.SelectedIndex = PreferredEncoder == EncoderMode.Nvenc ? 1 : PreferredEncoder == EncoderMode.Cpu ? 2 : 0;
        encBox.SelectedIndexChanged += EncoderChanged(encBox);
        encRow.Controls.Add(new Label { Text = "Encoder", Font = Theme.Ui(10), ForeColor = Theme.TextDim, AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
        encRow.Controls.Add(encBox);
        Theme.Tip(_tips, encBox, "Auto uses the NVIDIA encoder when a test encode proves it works, the CPU otherwise.");

        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, BackColor = Color.Transparent };
        // The handler comes from SplitSized and gets the split itself, so it can react to the new
        // size.
        split.SizeChanged += SplitSized(split);
        _toolList = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        // Catalogue order is button order. Buttons are matched back to tools by Name in ShowTool,
        // so each name must be unique.
        foreach (var def in Catalogue)
        {
            var b = new ModernButton { Text = def.Name, Glyph = def.Glyph, Style = ModernButtonStyle.Nav, Width = 420, Height = 34 };
            // Each button gets its own handler bound to its ToolDef. No lookup happens at click
            // time.
            b.Click += ShowToolOnClick(def);
            Theme.Tip(_tips, b, def.Blurb);
            _toolList.Controls.Add(b);
        }
        split.Panel1.Controls.Add(_toolList);
        _detail = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 1, BackColor = Color.Transparent, Padding = new Padding(12, 0, 18, 12) };
        _detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        split.Panel2.Controls.Add(_detail);
        // WinForms docks controls in reverse order of adding. The fill split is added first so
        // that the two top rows take their strips before it does, and the engine label, added
        // last, ends up topmost.
        Controls.Add(split);
        Controls.Add(encRow);
        Controls.Add(_engineLabel);
        // Opens on the first catalogue entry, Reframe, so the pane is never empty on start.
        ShowTool(Catalogue[0]);
    }

    /// <summary>
    /// Grows the table by one auto-sized row and puts the control in column 0 of that new last row.
    /// RowCount and RowStyles are kept in step, which ShowTool depends on when it resets both to
    /// empty.
    /// </summary>
    private void AddDetailRow(Control c)
    {
        _detail.RowCount++;
        _detail.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _detail.Controls.Add(c, 0, _detail.RowCount - 1);
    }

    private void ShowTool(ToolDef def)
    {
        // Switching is ignored during a run. The card's controls, progress bar and log must
        // outlive the job.
        if (_running) return;
        _current = def;
        _collectParams = null;
        // These are references into the old card's controls, which are about to be disposed.
        // Nulling them keeps later code from touching disposed controls on a card that lacks them.
        _keyList = null; _gpsStats = null; _driveBox = null; _sdResult = null;
        _gpsTeleOverride = null; _gpsSamples = null;          // a reopened card is back on Auto
        // Leaving Merge with, say, three queued files keeps only the first one, so a single-input
        // tool never gets extra paths.
        if (!def.MultiInput && _inputs.Count > 1) _inputs.RemoveRange(1, _inputs.Count - 1);
        // Highlights only the button whose text equals the tool's Name.
        foreach (var b in _toolList.Controls.OfType<ModernButton>()) b.Selected = b.Text == def.Name;
        _detail.SuspendLayout();
        // Works on a copied list, because disposing a control takes it out of the collection being
        // walked.
        foreach (var c in _detail.Controls.Cast<Control>().ToList()) c.Dispose();
        _detail.Controls.Clear();
        // Row styles and the count are cleared along with the controls, so AddDetailRow starts
        // again at row 0 instead of adding to stale rows.
        _detail.RowStyles.Clear();
        _detail.RowCount = 0;
        AddDetailRow(new Label { Text = def.Glyph + "  " + def.Name, Font = Theme.Ui(14, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, BackColor = Color.Transparent });
        AddDetailRow(new Label { Text = def.Blurb, Font = Theme.Ui(10), ForeColor = Theme.TextDim, AutoSize = true, MaximumSize = new Size(560, 0), BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 8) });
        // Only the SD Card Speed Test entry has a null Id. It gets its own panel and no input,
        // options or run rows.
        if (def.Id == null)
            BuildSdTestOptions(_detail);
        else
        {
            AddDetailRow(InputRow(def));
            BuildOptions(_detail, def);
            // Runs before the run row is added, so only the title, blurb, input row and options
            // are widened.
            WidenRows(_detail);
            BuildRunRow(_detail, def);
        }
        _detail.RowCount++;                                       // the space left over goes below the log
        _detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _detail.ResumeLayout();
    }

    // The picked file, or for Merge the queue of files.
    private Control InputRow(ToolDef def)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 8) };
        var pick = new ModernButton { Text = def.MultiInput ? "Add videos…" : "Choose video…", Glyph = "📂", Width = 170, Height = 36 };
        var names = new Label { Font = Theme.Ui(10), ForeColor = Theme.Text, AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(8, 9, 0, 0), BackColor = Color.Transparent };
        // Lists file names only, one per line, or a placeholder when the list is empty.
        void Show() => names.Text = _inputs.Count == 0 ? "No video chosen." : string.Join(Environment.NewLine, _inputs.Select(Path.GetFileName));
        pick.Click += (_, _) =>
        {
            // Multiselect is on only for multi-input tools, so FileNames holds at most one path
            // otherwise.
            using var dlg = new OpenFileDialog { Filter = "Videos|*.mp4;*.MP4;*.mov;*.MOV;*.360;*.mkv|All files|*.*", Multiselect = def.MultiInput };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // A single-input card replaces its file, and Merge adds to its queue, keeping the
            // order of picks as the join order.
            if (!def.MultiInput) _inputs.Clear();
            _inputs.AddRange(dlg.FileNames);
            Show();
        };
        row.Controls.Add(pick);
        if (def.MultiInput)
        {
            var clear = new ModernButton { Text = "Clear", Width = 90, Height = 36 };
            clear.Click += (_, _) => { _inputs.Clear(); Show(); };
            row.Controls.Add(clear);
        }
        row.Controls.Add(names);
        // Fills the label at once from the shared list, so a file picked on an earlier card shows
        // up here.
        Show();
        return row;
    }

    /// <summary>
    /// Numeric fields are plain KeyField boxes. Nothing here limits them to numbers.
    /// </summary>
    private TextBox Num(string placeholder) => KeyField(placeholder);

    // Mono's top-down flow panels leave docked rows at their default width; give them the options' width.
    private static void WidenRows(Control root)
    {
        foreach (Control c in root.Controls)
        {
            // Only controls that are top-docked, not auto-sized, and directly inside a top-down
            // flow panel get 520 pixels. The recursion still goes into every child, so nested flow
            // panels at any depth are handled.
            if (root is FlowLayoutPanel { FlowDirection: FlowDirection.TopDown } && c.Dock == DockStyle.Top && !c.AutoSize) c.Width = 520;
            WidenRows(c);
        }
    }

    // The four looks as .cube files for ffmpeg's lut3d, written once.
    private static Task EnsureLutsAsync() => Task.Run(() =>
    {
        var dir = Path.Combine(ToolPaths.AppDataDir, "luts");
        Directory.CreateDirectory(dir);
        // Sets the shared LUT folder before any path is built, because LutFilePath below is called
        // right after.
        ToolRecipes.LutDir = dir;
        foreach (var grade in ToolRecipes.Grades)
        {
            var path = ToolRecipes.LutFilePath(grade);
            // A file that already exists is kept as it is, so table changes reach disk only once
            // the old file is gone. Grade names that match no case get the Vivid table.
            if (!File.Exists(path))
                LutData.WriteCube(grade switch
                {
                    "Cinematic" => LutData.Cinematic,
                    "Warm Sunset" => LutData.WarmSunset,
                    "Black & White" => LutData.BlackWhite,
                    _ => LutData.Vivid,
                }, grade, path);
        }
    });

    // Dashboard frames overlay_0000.png… in outDir, no wider than the video.
    private static class GpsOverlayRunner
    {
        public static void RenderSequence(List<GpsSample> samples, double durSec, GpsOverlayOptions opt, string outDir, int videoWidth,
            IProgress<double> progress, CancellationToken ct)
        {
            // A known width under the dashboard's width shrinks the dashboard to fit. The width is
            // rounded down to even, and the height is set to an even 16:9. For example, a
            // 1279-pixel video gives width 1278 and height 1278*9/16 = 718. A width of 0 or less
            // leaves the size alone.
            if (videoWidth > 0 && videoWidth < opt.Width) { opt.Width = Math.Max(2, videoWidth & ~1); opt.Height = Math.Max(2, opt.Width * 9 / 16 & ~1); }
            // The probe carries only the duration. The job delegate is built and then invoked at
            // once, so rendering runs on the caller's thread.
            RenderOverlayJob(samples, new ProbeInfo { Duration = TimeSpan.FromSeconds(durSec) }, opt, outDir, progress, ct)();
        }
    }

    /// <summary>
    /// Shown in this order in the list. Merge is the only entry with MultiInput, and the last entry
    /// has no Id and no Suffix.
    /// </summary>
    private static readonly ToolDef[] Catalogue =
    {
        new() { Id = ToolId.Reframe, Glyph = "🎥", Name = "Reframe", Suffix = "reframed", Blurb = "Turn a 360° clip into a normal flat video pointed where you choose." },
        new() { Id = ToolId.TinyPlanet, Glyph = "🪐", Name = "Tiny Planet", Suffix = "tinyplanet", Blurb = "Wrap the whole sphere into a square little-planet video." },
        new() { Id = ToolId.Hyperlapse, Glyph = "⏩", Name = "Hyperlapse", Suffix = "hyperlapse", Blurb = "Speed a long clip up 4–32× with smooth blended frames." },
        new() { Id = ToolId.Stabilize, Glyph = "🫳", Name = "Stabilize", Suffix = "stabilized", Blurb = "Two-pass shake removal." },
        new() { Id = ToolId.SlowMo, Glyph = "🐢", Name = "Slow Motion", Suffix = "slowmo", Blurb = "Slow a clip to 25–50 % with invented in-between frames." },
        new() { Id = ToolId.Boomerang, Glyph = "🔁", Name = "Boomerang", Suffix = "boomerang", Blurb = "A moment that plays forward, then backward." },
        new() { Id = ToolId.Stills, Glyph = "📸", Name = "Stills", Suffix = "stills", Blurb = "Save frames as photos every few seconds or at exact moments." },
        new() { Id = ToolId.Trim, Glyph = "✂", Name = "Trim and Split", Suffix = "trim", Blurb = "Cut a clip down, or chop it into equal parts." },
        new() { Id = ToolId.Merge, Glyph = "🔗", Name = "Merge", Suffix = "merged", MultiInput = true, Blurb = "Join several clips into one, in the order you add them." },
        new() { Id = ToolId.ContactSheet, Glyph = "🗂", Name = "Contact Sheet", Suffix = "contactsheet", Blurb = "One image with thumbnails spread over the whole clip." },
        new() { Id = ToolId.ExtractAudio, Glyph = "🎵", Name = "Audio", Suffix = "audio", Blurb = "Extract the sound as MP3 or WAV, mute it, or even out its loudness." },
        new() { Id = ToolId.MuteAudio, Glyph = "🔇", Name = "Mute", Suffix = "Muted", Blurb = "A copy of the video without sound, picture untouched." },
        new() { Id = ToolId.NormalizeAudio, Glyph = "🔊", Name = "Normalize Loudness", Suffix = "Normalized", Blurb = "Evens out the volume; the picture is copied untouched." },
        new() { Id = ToolId.Enhance, Glyph = "✨", Name = "Enhance", Suffix = "enhanced", Blurb = "Upscale and sharpen, classic or with AI upscaling and denoising." },
        new() { Id = ToolId.AiInterp, Glyph = "🎞", Name = "AI Frame Interpolation", Suffix = "interp", Blurb = "Doubles or quadruples the frame rate with invented frames." },
        new() { Id = ToolId.FormatConvert, Glyph = "🔄", Name = "Format Convert", Suffix = "converted", Blurb = "Presets for YouTube, Instagram and archiving." },
        new() { Id = ToolId.MetadataDoctor, Glyph = "🩺", Name = "360° Metadata Doctor", Suffix = "360fixed", Blurb = "Adds or repairs the tag that makes players show a video as 360°." },
        new() { Id = ToolId.Proxy, Glyph = "🪶", Name = "Proxy", Suffix = "proxy", Blurb = "A light 720p copy for smooth editing." },
        new() { Id = ToolId.GpsOverlay, Glyph = "🛰", Name = "GPS Overlay", Suffix = "gps", Blurb = "Burns a speed, altitude, compass and route dashboard from the camera's GPS into the video." },
        new() { Id = ToolId.KeyframeReframe, Glyph = "🎬", Name = "Keyframe Reframe", Suffix = "keyframed", Blurb = "A virtual camera that glides between the directions you set over time." },
        new() { Id = ToolId.Vertical, Glyph = "📱", Name = "Vertical", Suffix = "vertical", Blurb = "9:16 video for Shorts, Reels and TikTok out of a 360° clip." },
        new() { Id = ToolId.ColorGrade, Glyph = "🎨", Name = "Color Grade", Suffix = "graded", Blurb = "One-click film looks." },
        new() { Id = ToolId.BulletTime, Glyph = "🌀", Name = "Bullet Time", Suffix = "bullettime", Blurb = "Freeze an orbit mid-spin in slow motion, camera fixed or following the subject." },
        new() { Id = ToolId.NadirPatch, Glyph = "🦶", Name = "Nadir Patch", Suffix = "nadirfixed", Blurb = "Hides the tripod at the bottom of a 360° shot." },
        new() { Id = ToolId.ShotOrbit, Glyph = "🔭", Name = "Shot: Orbit", Suffix = "orbit", Blurb = "The camera circles around the scene on its own." },
        new() { Id = ToolId.ShotSkyFlip, Glyph = "🙃", Name = "Shot: Sky Flip", Suffix = "skyflip", Blurb = "The world flips over overhead." },
        new() { Id = ToolId.ShotCloneTrail, Glyph = "👥", Name = "Shot: Clone Trail", Suffix = "clonetrail", Blurb = "Moving subjects leave a trail of copies." },
        new() { Id = ToolId.ShotPlanetInvert, Glyph = "🌐", Name = "Shot: Planet Invert", Suffix = "planetinvert", Blurb = "The sky becomes a floating planet." },
        new() { Id = ToolId.MotionNd, Glyph = "🌫", Name = "Motion ND", Suffix = "motionnd", Blurb = "The motion blur of an ND filter, after the fact." },
        new() { Id = ToolId.SpeedRamp, Glyph = "🚀", Name = "Speed Ramp", Suffix = "speedramp", Blurb = "Hyperspeed easing into slow motion, sound kept in step." },
        new() { Id = ToolId.AiGrade, Glyph = "🧠", Name = "AI Grade", Suffix = "aigrade", Blurb = "A small neural network retouches exposure, contrast and color." },
        new() { Id = ToolId.AutoHighlights, Glyph = "🏆", Name = "Auto Highlights", Suffix = "highlights", Blurb = "Finds the best shots and cuts them into a crossfaded reel." },
        new() { Id = null, Glyph = "💾", Name = "SD Card Speed Test", Blurb = "Checks whether a card writes fast enough for this camera." },
    };

    // Each tool card's pickers; Params reads them when Run is pressed.
    private sealed class ReframeSlot { public Func<double> yaw, pitch, fov; public Func<string> size; public Func<VideoCodec> codec; public ToolParams Params() => ReframeParams(yaw, pitch, fov, size, codec)(); }
    /// <summary>
    /// As with every slot, Params invokes the builder's returned delegate at once, so picker values
    /// are read at the moment Params is called.
    /// </summary>
    private sealed class TinyPlanetSlot { public Func<double> yaw; public Func<string> size; public Func<VideoCodec> codec; public ToolParams Params() => TinyPlanetParams(yaw, size, codec)(); }
    private sealed class HyperSlot { public Func<double> speed; public Func<bool> smooth; public ToolParams Params() => HyperlapseParams(speed, smooth)(); }
    private sealed class StabSlot { public Func<VideoCodec> codec; public ToolParams Params() => CodecParams(codec)(); }
    private sealed class SlowSlot { public Func<double> speed; public Func<string> mode; public ToolParams Params() => SlowParams(speed, mode)(); }
    /// <summary>
    /// Boomerang uses the trim builder, so only a start and an end are read.
    /// </summary>
    private sealed class BoomSlot { public Func<string> start, end; public ToolParams Params() => TrimParams(start, end)(); }
    private sealed class StillsSlot { public Func<double> every; public Func<string> mode, stamps, fmt; public ToolParams Params() => StillsParams(every, mode, stamps, fmt)(); }
    private sealed class TrimSlot { public Func<string> start, end, mode, split; public ToolParams Params() => TrimSplitParams(start, end, mode, split)(); }
    private sealed class MergeSlot { public Func<VideoCodec> codec; public ToolParams Params() => CodecParams(codec)(); }
    private sealed class SheetSlot { public Func<string> cols, rows, tw; public ToolParams Params() => ContactSheetParams(cols, rows, tw)(); }
    private sealed class AudSlot { public Func<string> task; public ToolParams Params() => AudioParams(task)(); }
    private sealed class EnhSlot { public Func<string> up, sharp, aiup, aiden; public Func<VideoCodec> codec; public ToolParams Params() => EnhanceParams(up, sharp, aiup, aiden, codec)(); }
    private sealed class AiInterpSlot { public Func<string> factor, width; public Func<VideoCodec> codec; public ToolParams Params() => InterpolateParams(factor, width, codec)(); }
    private sealed class ConvSlot { public Func<string> preset, container; public ToolParams Params() => FormatParams(preset, container)(); }
    /// <summary>
    /// Doctor and Proxy have no pickers, so their slots are static and always return the default
    /// parameters.
    /// </summary>
    private static class DoctorSlot { public static ToolParams Params() => DefaultParams(); }
    private static class ProxySlot { public static ToolParams Params() => DefaultParams(); }
    private sealed class VertSlot { public Func<string> preset; public Func<double> yaw, pitch; public Func<VideoCodec> codec; public ToolParams Params() => VerticalParams(yaw, pitch, preset, codec)(); }
    private sealed class GradeSlot { public Func<string> grade; public ToolParams Params() => GradeParams(grade)(); }
    private sealed class BulletSlot { public Func<string> speed, size; public Func<bool> smooth, track; public Func<double> fov, yaw, pitch; public Func<VideoCodec> codec; public ToolParams Params() => BulletTimeParams(speed, smooth, track, fov, yaw, pitch, size, codec)(); }
    private sealed class PatchSlot { public Func<string> mode; public Func<double> size; public Func<VideoCodec> codec; public ToolParams Params() => NadirParams(mode, size, codec)(); }
    private sealed class OrbitSlot { public Func<string> turns, dir, size; public Func<double> fov, yaw, pitch; public Func<VideoCodec> codec; public ToolParams Params() => OrbitShotParams(turns, dir, fov, yaw, pitch, size, codec)(); }
    private sealed class FlipSlot { public Func<string> flip, size; public Func<double> fov, yaw; public Func<VideoCodec> codec; public ToolParams Params() => FlipShotParams(flip, fov, yaw, size, codec)(); }
    private sealed class TrailSlot { public Func<string> trail, size; public Func<double> fov, yaw, pitch; public Func<VideoCodec> codec; public ToolParams Params() => TrailParams(trail, fov, yaw, pitch, size, codec)(); }
    private sealed class InvertSlot { public Func<string> size; public Func<double> yaw; public Func<VideoCodec> codec; public ToolParams Params() => PlanetInvertParams(size, yaw, codec)(); }
    private sealed class NdSlot { public Func<string> strength; public Func<VideoCodec> codec; public ToolParams Params() => NdParams(strength, codec)(); }
    private sealed class RampSlot { public Func<string> start, end, curve; public Func<VideoCodec> codec; public ToolParams Params() => RampParams(start, end, curve, codec)(); }
    private sealed class AiGradeSlot { public Func<string> strength, size; public Func<VideoCodec> codec; public ToolParams Params() => AiGradeParams(strength, size, codec)(); }
    private sealed class HighlightSlot { public Func<string> shots, total; public Func<VideoCodec> codec; public ToolParams Params() => HighlightParams(shots, total, codec)(); }
}

public static partial class LutData
{
    // The four 16³ looks, built from their formulas: r runs fastest, then g, then b (the .cube order).
    public static string Vivid => Table((r, g, b) => Sat(Curve(r), Curve(g), Curve(b), 1.35f));
    public static string Cinematic => Table((r, g, b) =>
    {
        // Saturation is cut to 85 % after the S-curve, and then the colour shift follows the
        // result's luminance.
        var (cr, cg, cb) = Sat(Curve(r), Curve(g), Curve(b), 0.85f);
        float l = 0.2126f * cr + 0.7152f * cg + 0.0722f * cb;
        // At luminance 1, red gains 0.04, green loses 0.01 and blue loses 0.05. At luminance 0 the
        // signs flip, and at 0.5 nothing moves.
        return (cr + 0.08f * (l - 0.5f), cg + 0.02f * (0.5f - l), cb - 0.10f * (l - 0.5f)); // teal shadows, warm highlights
    });
    /// <summary>
    /// White becomes (1.12, 1.015, 0.82), which the table clamps to (1, 1, 0.82). Black becomes
    /// (0.04, 0.015, 0), so the blacks are lifted warm.
    /// </summary>
    public static string WarmSunset => Table((r, g, b) => (r * 1.08f + 0.04f, g * 1.0f + 0.015f, b * 0.82f));
    /// <summary>
    /// The luminance is taken with Rec. 709 weights before the curve, and all three channels get
    /// the same value.
    /// </summary>
    public static string BlackWhite => Table((r, g, b) => { float l = Curve(0.2126f * r + 0.7152f * g + 0.0722f * b); return (l, l, l); });

    /// <summary>
    /// Equals x + 0.5·x(1−x)(2x−1). At 0, 0.5 and 1 the output equals the input, 0.25 drops to
    /// about 0.203, and 0.75 rises to about 0.797.
    /// </summary>
    private static float Curve(float x) => x + 0.25f * x * (1 - x) * (2 * x - 1) * 2; // gentle S: more contrast, ends kept

    /// <summary>
    /// Moves each channel away from luminance when s &gt; 1 and toward it when s &lt; 1, and leaves
    /// greys as they are. For example, with s = 1.35, (0.6, 0.5, 0.5) has luminance about 0.521 and
    /// becomes about (0.628, 0.493, 0.493).
    /// </summary>
    private static (float, float, float) Sat(float r, float g, float b, float s)
    {
        float l = 0.2126f * r + 0.7152f * g + 0.0722f * b;
        return (l + (r - l) * s, l + (g - l) * s, l + (b - l) * s);
    }

    private static string Table(Func<float, float, float, (float R, float G, float B)> look)
    {
        var f = new float[16 * 16 * 16 * 3];
        int i = 0;
        for (int b = 0; b < 16; b++)
            for (int g = 0; g < 16; g++)
                for (int r = 0; r < 16; r++)
                {
                    // Grid points run from 0 to 1 inclusive in 15 equal steps, so index 15 samples
                    // exactly 1.0.
                    var c = look(r / 15f, g / 15f, b / 15f);
                    // Out-of-range results, such as WarmSunset's red on white, are clamped to [0,
                    // 1] before they are stored.
                    f[i++] = Math.Clamp(c.R, 0f, 1f); f[i++] = Math.Clamp(c.G, 0f, 1f); f[i++] = Math.Clamp(c.B, 0f, 1f);
                }
        // 16·16·16·3 = 12288 floats take 49152 bytes. BlockCopy counts in bytes and copies the
        // floats in the machine's byte order, and the string is the Base64 of those raw bytes.
        var raw = new byte[f.Length * 4];
        Buffer.BlockCopy(f, 0, raw, 0, raw.Length);
        return Convert.ToBase64String(raw);
    }
}
