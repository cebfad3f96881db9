/*
 * Builds the per-tool Options card for a video utility: small helpers add a labeled slider,
 * dropdown, toggle, text box or note to a top-down host panel and return a getter that reads the
 * control's current value on demand. BuildOptions switches on the tool's id, stores those getters
 * in a tool-specific slot object and points _collectParams at that slot's Params, so the values
 * are read later from the live controls rather than captured now. ParseTimeSec turns "seconds" or
 * "mm:ss" text into seconds. Codec choices go through AddCodecDropdown, which maps the dropdown
 * text onto VideoCodec.
 */
using System.Globalization;
using DordaRia.Controls;

namespace DordaRia.Sections;

/// <summary>
/// Video tools: one-click fixes and extras for 360° video. Each tool gets a
/// friendly option card — sliders, dropdowns and toggles — and every option has a
/// tooltip, so a first-timer can hover to learn what it does.
/// </summary>
public sealed partial class UtilitiesControl : UserControl
{
    // ----- widget builders -----

    private FlowLayoutPanel OptionHost()
    {
        // Top-down, non-wrapping and AutoSize, so the host grows by one row per added control and
        // the card grows with it.
        return new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, BackColor = Color.Transparent
        };
    }

    private Panel RowPanel(int height)
    {
        // Each option row has a fixed height chosen per control kind, with 2 px above and below.
        return new Panel
        {
            Dock = DockStyle.Top, Height = height, BackColor = Color.Transparent,
            Padding = new Padding(0, 2, 0, 2)
        };
    }

    /// <summary>
    /// Maps a double range onto integer TrackBar positions of size step and returns a getter for
    /// the chosen value; the value label sits inside the title label, docked right.
    /// </summary>
    private Func<double> AddSlider(FlowLayoutPanel host, string label, string tip,
        double min, double max, double step, double initial, string format = "0.##")
    {
        var row = RowPanel(62);
        var text = new Label { Text = label, Font = Theme.Ui(10), ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 22, BackColor = Color.Transparent };
        var val = new Label { Text = initial.ToString(format, Inv), Font = Theme.Ui(10, FontStyle.Bold), ForeColor = Theme.Accent, Dock = DockStyle.Right, Width = 90, TextAlign = ContentAlignment.TopRight, BackColor = Color.Transparent };
        text.Controls.Add(val);
        // Position count is the span divided by step: -180..180 with step 1 gives 360 positions,
        // 25..50 with step 5 gives 5; Math.Max keeps at least one position when the span is zero
        // or smaller than step.
        var track = new TrackBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = Math.Max(1, (int)Math.Round((max - min) / step)), TickStyle = TickStyle.None };
        // The initial value is snapped to the nearest position and clamped into range: initial 50
        // with min 25 and step 5 gives position 5.
        track.Value = Math.Clamp((int)Math.Round((initial - min) / step), track.Minimum, track.Maximum);
        // The getter returns initial unchanged until the user moves the slider, even when initial
        // falls between positions.
        double current = initial;
        // Scroll fires on user moves, recomputing value = min + position × step: position 3 on the
        // 25..50 step 5 slider gives 40.
        track.Scroll += (_, _) => { current = min + track.Value * step; val.Text = current.ToString(format, Inv); };
        // The Fill track is added before the Top label so the label docks first at the top and the
        // track takes the remaining space.
        row.Controls.Add(track);
        row.Controls.Add(text);
        host.Controls.Add(row);
        Theme.Tip(_tips, row, tip);
        Theme.Tip(_tips, track, tip);
        // The closure reads the local current, so each call reflects the latest slider move.
        return () => current;
    }

    /// <summary>
    /// Adds a labeled read-only dropdown and returns a getter for the selected item's text.
    /// </summary>
    private Func<string> AddDropdown(FlowLayoutPanel host, string label, string tip, string[] items, string initial)
    {
        var row = RowPanel(58);
        var text = new Label { Text = label, Font = Theme.Ui(10), ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 22, BackColor = Color.Transparent };
        var cb = new ComboBox { Dock = DockStyle.Top, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
        cb.Items.AddRange(items);
        // An initial value not in items falls back to the first item; an empty items array would
        // throw here.
        cb.SelectedItem = items.Contains(initial) ? initial : items[0];
        // The combo is added before its label so the label docks above it.
        row.Controls.Add(cb);
        row.Controls.Add(text);
        host.Controls.Add(row);
        Theme.Tip(_tips, cb, tip);
        // Falls back to the first item if nothing is selected.
        return () => cb.SelectedItem?.ToString() ?? items[0];
    }

    /// <summary>
    /// Adds a toggle switch with a clickable label and returns a getter for its checked state; both
    /// carry the tooltip.
    /// </summary>
    private Func<bool> AddToggle(FlowLayoutPanel host, string label, string tip, bool initial)
    {
        var row = RowPanel(36);
        var box = new ToggleSwitch { Dock = DockStyle.Left, Width = 52, Checked = initial };
        var text = new Label { Text = label, Font = Theme.Ui(10), ForeColor = Theme.Text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent, Padding = new Padding(8, 0, 0, 0) };
        // The Fill label is added before the Left switch so the switch docks at the left edge and
        // the label takes the rest.
        row.Controls.Add(text);
        row.Controls.Add(box);
        host.Controls.Add(row);
        Theme.Tip(_tips, box, tip);
        Theme.Tip(_tips, text, tip);
        return () => box.Checked;
    }

    /// <summary>
    /// Adds a labeled free-text box; the getter returns the text trimmed, so blank input reads as
    /// an empty string.
    /// </summary>
    private Func<string> AddText(FlowLayoutPanel host, string label, string tip, string initial)
    {
        var row = RowPanel(58);
        var text = new Label { Text = label, Font = Theme.Ui(10), ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 22, BackColor = Color.Transparent };
        var tb = new TextBox { Dock = DockStyle.Top, Height = 28, Text = initial };
        row.Controls.Add(tb);
        row.Controls.Add(text);
        host.Controls.Add(row);
        Theme.Tip(_tips, tb, tip);
        return () => tb.Text.Trim();
    }

    /// <summary>
    /// Parses colon-separated parts as base-60 digits: "12.5" gives 12.5, "1:05" gives 65,
    /// "1:02:03" gives 3723; empty text returns fallback.
    /// </summary>
    private static double ParseTimeSec(string text, double fallback = 0)
    {
        text = text.Trim();
        if (text.Length == 0) return fallback;
        var parts = text.Split(':');
        // Every part must parse with Inv, so "1:xx" or a trailing colon such as "1:" returns
        // fallback instead of a partial sum.
        if (parts.All(p => double.TryParse(p, NumberStyles.Float, Inv, out _)))
        {
            double sec = 0;
            // Each step shifts the total up one sexagesimal place before adding the next part.
            foreach (var p in parts) sec = sec * 60 + double.Parse(p, Inv);
            return sec;
        }
        return fallback;
    }

    /// <summary>
    /// A faint explanatory line; MaximumSize width 520 with height 0 wraps long notes at 520 px
    /// while letting the label grow as tall as needed.
    /// </summary>
    private void AddNote(FlowLayoutPanel host, string text)
    {
        host.Controls.Add(new Label
        {
            Text = text, Font = Theme.Ui(9), ForeColor = Theme.TextFaint,
            Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent,
            MaximumSize = new Size(520, 0), Padding = new Padding(0, 4, 0, 4)
        });
    }

    // ----- per-tool option cards -----

    /// <summary>
    /// Rebuilds the Options card for the chosen tool with its friendly controls.
    /// </summary>
    private void BuildOptions(TableLayoutPanel d, ToolDef def)
    {
        // AutoSize lets the card take the height of its title plus every option row.
        var card = new ModernCard { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12) };
        card.Controls.Add(new Label { Text = "Options", Font = Theme.Ui(10, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent });
        var host = OptionHost();
        card.Controls.Add(host);
        // BringToFront puts the host at the front of the docking order, so it docks after the
        // title label and sits below it instead of above.
        host.BringToFront();

        // Id must be set; .Value throws on a null id. An id with no case here leaves the card with
        // only its title before AddDetailRow.
        switch (def.Id!.Value)
        {
            case ToolId.Reframe:
            {
                // Each slot receives the getter delegates returned by the Add helpers, and
                // _collectParams is then pointed at that slot's Params.
                var reframe = new ReframeSlot();
                // The "0°" format prints the whole-degree value followed by a degree sign, for
                // example "-45°".
                reframe.yaw = AddSlider(host, "Look direction (left ↔ right)", "Which way the virtual camera points. 0° is straight ahead.", -180, 180, 1, 0, "0°");
                reframe.pitch = AddSlider(host, "Look up / down", "Tilt the virtual camera up or down.", -90, 90, 1, 0, "0°");
                reframe.fov = AddSlider(host, "Field of view", "How wide the shot is — like zooming a lens.", 30, 150, 1, 90, "0°");
                // Same 4K and Full HD pair as the other reframing tools; the getter returns the
                // full item text, not a number.
                reframe.size = AddDropdown(host, "Output size", "4K is sharper; Full HD renders faster.", new[] { "4K (3840×2160)", "Full HD (1920×1080)" }, "4K (3840×2160)");
                reframe.codec = AddCodecDropdown(host);
                _collectParams = reframe.Params;
                break;
            }
            case ToolId.TinyPlanet:
            {
                var planet = new TinyPlanetSlot();
                planet.yaw = AddSlider(host, "Spin", "Rotate the little planet.", -180, 180, 1, 0, "0°");
                planet.size = AddDropdown(host, "Output size", "Square video — the classic tiny-planet look.", new[] { "1080×1080", "2160×2160" }, "1080×1080");
                planet.codec = AddCodecDropdown(host);
                _collectParams = planet.Params;
                break;
            }
            case ToolId.Hyperlapse:
            {
                var hyper = new HyperSlot();
                // Speed runs 4 to 32 in whole steps, starting at 8, shown as "8×".
                hyper.speed = AddSlider(host, "Speed", "How much faster time flies.", 4, 32, 1, 8, "0×");
                hyper.smooth = AddToggle(host, "Smoothness — blend frames together", "Blends neighboring frames so motion looks silky instead of choppy.", true);
                // Hyperlapse has no audio option; the note only explains that audio is removed.
                AddNote(host, "Audio is removed at hyperlapse speeds — it would just be a squeak.");
                _collectParams = hyper.Params;
                break;
            }
            case ToolId.Stabilize:
            {
                // Stabilize exposes only the codec choice, with a note about its two passes.
                var stab = new StabSlot();
                AddNote(host, "Two passes: the first analyzes the shake, the second smooths it out. Takes a while on long clips — worth it.");
                stab.codec = AddCodecDropdown(host);
                _collectParams = stab.Params;
                break;
            }
            case ToolId.SlowMo:
            {
                var slow = new SlowSlot();
                // Five positions of 5 from 25 to 50, starting at 50; the escaped percent in "0\\%"
                // prints a literal "%", so 50 shows as "50%" rather than being multiplied by 100.
                slow.speed = AddSlider(host, "Playback speed", "25% is dramatic; 50% is gentle.", 25, 50, 5, 50, "0\\%");
                slow.mode = AddDropdown(host, "Smoothness", "Motion-compensated invents in-between frames (smoother, slower). Simple blend just crossfades.",
                    new[] { "Motion-compensated (smoother)", "Simple blend (faster)" }, "Motion-compensated (smoother)");
                _collectParams = slow.Params;
                break;
            }
            case ToolId.Boomerang:
            {
                var boom = new BoomSlot();
                // Start and end are free text in seconds or mm:ss; a blank end reaches the slot as
                // an empty string.
                boom.start = AddText(host, "Start (seconds or mm:ss)", "Where the looped moment begins.", "0");
                boom.end = AddText(host, "End (seconds or mm:ss, blank = end of clip)", "Where the looped moment ends.", "");
                AddNote(host, "The moment plays forward, then backward — audio is removed for a clean loop.");
                _collectParams = boom.Params;
                break;
            }
            case ToolId.Stills:
            {
                var grab = new StillsSlot();
                // Both the interval slider and the timestamps box are always shown; the mode
                // dropdown only picks which one applies.
                grab.mode = AddDropdown(host, "Capture", "Grab frames on a timer, or jump to exact timestamps.", new[] { "Every N seconds", "At timestamps" }, "Every N seconds");
                // Interval 1 to 30 seconds, default 5, shown as "5 s".
                grab.every = AddSlider(host, "Interval", "How often to save a frame.", 1, 30, 1, 5, "0 s");
                grab.stamps = AddText(host, "Timestamps (e.g. 12.5, 30, 1:05)", "Comma-separated moments to capture.", "5, 10, 15");
                grab.fmt = AddDropdown(host, "Image format", "JPG is smaller; PNG is lossless.", new[] { "JPG", "PNG" }, "JPG");
                _collectParams = grab.Params;
                break;
            }
            case ToolId.Trim:
            {
                var cut = new TrimSlot();
                cut.start = AddText(host, "Start (seconds or mm:ss)", "Where to cut from.", "0");
                cut.end = AddText(host, "End (seconds or mm:ss, blank = end of clip)", "Where to cut to.", "");
                // Fast cut is the default; the tooltip gives the keyframe trade-off between the
                // two styles.
                cut.mode = AddDropdown(host, "Cut style", "Fast cut keeps perfect quality but can only cut on keyframes. Exact cut re-encodes and lands exactly where you asked.",
                    new[] { "Fast cut (no quality loss)", "Exact cut (re-encode)" }, "Fast cut (no quality loss)");
                // Split items are plain text such as "3 parts"; the getter returns that text
                // unchanged.
                cut.split = AddDropdown(host, "Split", "Chop the clip into equal parts.", new[] { "No split", "2 parts", "3 parts", "4 parts", "6 parts", "8 parts" }, "No split");
                _collectParams = cut.Params;
                break;
            }
            case ToolId.Merge:
            {
                var join = new MergeSlot();
                // Merge offers only the codec; the note describes how mismatched clips are
                // handled.
                join.codec = AddCodecDropdown(host);
                AddNote(host, "Clips with matching codec, size and frame rate join instantly. Anything else is re-encoded to match the first clip.");
                _collectParams = join.Params;
                break;
            }
            case ToolId.ContactSheet:
            {
                var sheet = new SheetSlot();
                // Columns and rows are digit strings; the defaults give a 4 × 3 grid.
                sheet.cols = AddDropdown(host, "Columns", "How many thumbnails across.", new[] { "3", "4", "5", "6" }, "4");
                sheet.rows = AddDropdown(host, "Rows", "How many thumbnails down.", new[] { "2", "3", "4" }, "3");
                sheet.tw = AddDropdown(host, "Thumbnail size", "Bigger thumbnails = bigger sheet.", new[] { "Small (320 px)", "Medium (480 px)", "Large (640 px)" }, "Medium (480 px)");
                _collectParams = sheet.Params;
                break;
            }
            case ToolId.ExtractAudio:
            {
                var aud = new AudSlot ();
                // One dropdown chooses between extracting, muting and normalizing the audio track.
                aud.task = AddDropdown(host, "Task", "What to do with the audio.", new[] { "Extract as MP3", "Extract as WAV", "Remove audio (mute)", "Normalize loudness" }, "Extract as MP3");
                AddNote(host, "Normalize evens out the volume so quiet and loud parts sit together nicely.");
                _collectParams = aud.Params;
                break;
            }
            case ToolId.Enhance:
            {
                var enh = new EnhSlot();
                // Upscale defaults to 4K; the two AI options start off and are separate dropdowns
                // from the plain upscale.
                enh.up = AddDropdown(host, "Upscale to", "Lanczos upscaling. 8K is slow — grab a coffee.", new[] { "Keep original size", "Full HD (1080p)", "4K (2160p)", "8K (4320p)" }, "4K (2160p)");
                enh.sharp = AddDropdown(host, "Sharpen", "Subtle cleans up softness; Strong adds punch (can look crunchy).", new[] { "Off", "Subtle", "Strong" }, "Subtle");
                enh.aiup = AddDropdown(host, "AI Upscale", "Real-ESRGAN x4plus (BSD-3-Clause) rebuilds real detail instead of just stretching pixels. Downloads once on first use (~34 MB). Slower — worth it on soft footage.", new[] { "Off", "Real-ESRGAN x4plus (AI, slower)" }, "Off");
                enh.aiden = AddDropdown(host, "AI Denoise", "DeJPG SRFormer (CC-BY-4.0) removes compression blockiness and sensor noise before upscaling. Downloads once on first use (~15 MB).", new[] { "Off", "AI Denoise (DeJPG, slower)" }, "Off");
                enh.codec = AddCodecDropdown(host);
                _collectParams = enh.Params;
                break;
            }
            case ToolId.AiInterp:
            {
                var interp = new AiInterpSlot();
                // Factor and working width are text items; the defaults are 2× and 1920.
                interp.factor = AddDropdown(host, "Interpolation", "2× turns 30 fps into 60 fps (same speed, smoother). 4× is for extreme slow motion — pair with Slow Motion after.", new[] { "2× (30→60 fps)", "4× (extreme)" }, "2× (30→60 fps)");
                interp.width = AddDropdown(host, "Working resolution", "AI runs at this width (aspect kept). Higher = sharper, slower, more VRAM.", new[] { "1280 (faster)", "1920 (balanced)", "2560 (sharper)" }, "1920 (balanced)");
                interp.codec = AddCodecDropdown(host);
                AddNote(host, "Powered by RIFE v4.26 (MIT) running on your GPU via DirectML. The model downloads once on first use (~23 MB).");
                _collectParams = interp.Params;
                break;
            }
            case ToolId.FormatConvert:
            {
                var conv = new ConvSlot();
                // Preset and container are picked independently; defaults are the 4K preset in
                // MP4.
                conv.preset = AddDropdown(host, "Preset", "YouTube presets upscale so YouTube serves the higher-quality codec. Archive keeps full quality in half the space.",
                    new[] { "YouTube 8K", "YouTube 4K", "Instagram", "Archive (H.265)" }, "YouTube 4K");
                conv.container = AddDropdown(host, "Container", "MP4 plays everywhere; MKV is the archivist's choice.", new[] { "MP4", "MOV", "MKV" }, "MP4");
                _collectParams = conv.Params;
                break;
            }
            // Metadata and proxy tools have no inputs, so no slot instance is made and
            // _collectParams uses the slot type's Params directly.
            case ToolId.MetadataDoctor:
                AddNote(host, "Checks the file for 360° spherical metadata and injects (or repairs) it, then verifies the fix. Some players and editors only treat a file as 360° when this tag is present.");
                _collectParams = DoctorSlot.Params;
                break;
            case ToolId.Proxy:
                AddNote(host, "Makes a tiny 720p copy with the same name + _proxy so your editor scrubs smoothly. Swap back to the full-res file before export.");
                _collectParams = ProxySlot.Params;
                break;
            // GPS overlay and keyframe reframe build their rows in their own methods; this switch
            // does not set _collectParams for them.
            case ToolId.GpsOverlay:
                BuildGpsOptions(host);
                break;
            case ToolId.KeyframeReframe:
                BuildKeyframeEditor(host);
                break;
            case ToolId.Vertical:
            {
                var vert = new VertSlot();
                // All three presets share one output size per the tooltip; yaw and pitch set the
                // framing.
                vert.preset = AddDropdown(host, "Preset", "All export 1080×1920 — the presets just frame the shot differently.",
                    new[] { "YouTube Shorts", "Reels", "TikTok" }, "YouTube Shorts");
                vert.yaw = AddSlider(host, "Look direction (left ↔ right)", "Which way the virtual camera points.", -180, 180, 1, 0, "0°");
                vert.pitch = AddSlider(host, "Look up / down", "Tilt the virtual camera up or down.", -90, 90, 1, 0, "0°");
                vert.codec = AddCodecDropdown(host);
                _collectParams = vert.Params;
                break;
            }
            case ToolId.ColorGrade:
            {
                var grade = new GradeSlot();
                // Items come from ToolRecipes.Grades; if "Vivid" is not among them the first grade
                // is selected instead.
                grade.grade = AddDropdown(host, "Look", "One-click film looks, tuned for GoPro's flat color profile.",
                    ToolRecipes.Grades, "Vivid");
                AddNote(host, "Works best on footage shot with the Flat color profile.");
                _collectParams = grade.Params;
                break;
            }
            case ToolId.BulletTime:
            {
                var bullet = new BulletSlot();
                // Bullet time pairs a slow-motion dropdown with two toggles that both start on.
                bullet.speed = AddDropdown(host, "Slow motion", "25% freezes the spin dramatically; 50% is gentler.",
                    new[] { "25% speed (dramatic)", "50% speed (gentle)" }, "25% speed (dramatic)");
                bullet.smooth = AddToggle(host, "Buttery smoothing", "Invent in-between frames for glassy 60 fps motion (slower render).", true);
                bullet.track = AddToggle(host, "AI subject tracking", "The AI finds your subject and keeps the camera glued to it for the entire shot. Off = fixed camera direction.", true);
                // Zoom is a field-of-view angle from 40 to 120 degrees, default 75.
                bullet.fov = AddSlider(host, "Zoom", "Punch in on the action.", 40, 120, 1, 75, "0°");
                bullet.yaw = AddSlider(host, "Look direction (left ↔ right)", "Which way the virtual camera points.", -180, 180, 1, 0, "0°");
                bullet.pitch = AddSlider(host, "Look up / down", "Tilt the virtual camera up or down.", -90, 90, 1, 0, "0°");
                bullet.size = AddDropdown(host, "Output size", "4K is sharper; Full HD renders faster.", new[] { "4K (3840×2160)", "Full HD (1920×1080)" }, "Full HD (1920×1080)");
                bullet.codec = AddCodecDropdown(host);
                AddNote(host, "Shoot at 120 or 240 fps, swing the camera around your subject on a selfie stick, and this freezes the orbit mid-spin.");
                _collectParams = bullet.Params;
                break;
            }
            case ToolId.NadirPatch:
            {
                var patch = new PatchSlot();
                // Four patch styles; Blur is the default.
                patch.mode = AddDropdown(host, "Patch style", "Blur melts the tripod away; Mirror reflects the ground over it; Darken fades it to black; AI Inpaint rebuilds the ground with LaMa (Apache-2.0) — best quality, much slower, downloads once (~208 MB).",
                    new[] { "Blur (soft)", "Mirror (reflect the ground)", "Darken (fade to black)", "AI Inpaint (LaMa, slow)" }, "Blur (soft)");
                // Patch size 10 to 35 percent of the frame height in whole steps, default 18,
                // shown as "18%" through the escaped percent sign.
                patch.size = AddSlider(host, "Patch size", "How tall the patched band at the bottom is. Bigger covers more, smaller looks more natural.", 10, 35, 1, 18, "0\\%");
                patch.codec = AddCodecDropdown(host);
                AddNote(host, "Works on the full 360° sphere — the patch sits at the very bottom (nadir), where the tripod lives.");
                _collectParams = patch.Params;
                break;
            }
            case ToolId.ShotOrbit:
            {
                var orbit = new OrbitSlot();
                // Spin count and direction are text items; defaults are one clockwise spin.
                orbit.turns = AddDropdown(host, "Spins", "How many full 360° rotations across the clip.", new[] { "1 spin", "2 spins" }, "1 spin");
                orbit.dir = AddDropdown(host, "Direction", "Which way the camera orbits.", new[] { "Clockwise", "Counter-clockwise" }, "Clockwise");
                orbit.fov = AddSlider(host, "Zoom", "Punch in on the action.", 40, 120, 1, 75, "0°");
                orbit.yaw = AddSlider(host, "Start direction (left ↔ right)", "Where the orbit begins.", -180, 180, 1, 0, "0°");
                orbit.pitch = AddSlider(host, "Look up / down", "Tilt the virtual camera up or down.", -90, 90, 1, 0, "0°");
                orbit.size = AddDropdown(host, "Output size", "4K is sharper; Full HD renders faster.", new[] { "4K (3840×2160)", "Full HD (1920×1080)" }, "Full HD (1920×1080)");
                orbit.codec = AddCodecDropdown(host);
                AddNote(host, "Best on a static 360° clip — the camera does the moving, not you.");
                _collectParams = orbit.Params;
                break;
            }
            case ToolId.ShotSkyFlip:
            {
                var flip = new FlipSlot();
                // Flip has no pitch slider, only yaw and zoom.
                flip.flip = AddDropdown(host, "Flip style", "Full flip spins the world 360° overhead; Up and back dives to the sky and returns.",
                    new[] { "Full 360° flip", "Up and back" }, "Full 360° flip");
                flip.fov = AddSlider(host, "Zoom", "Punch in on the action.", 40, 120, 1, 75, "0°");
                flip.yaw = AddSlider(host, "Look direction (left ↔ right)", "Which way the virtual camera points.", -180, 180, 1, 0, "0°");
                flip.size = AddDropdown(host, "Output size", "4K is sharper; Full HD renders faster.", new[] { "4K (3840×2160)", "Full HD (1920×1080)" }, "Full HD (1920×1080)");
                flip.codec = AddCodecDropdown(host);
                AddNote(host, "A vertical world-flip — great as an opener or transition shot.");
                _collectParams = flip.Params;
                break;
            }
            case ToolId.ShotCloneTrail:
            {
                var trail = new TrailSlot();
                // Trail length is one of three named steps, default Medium.
                trail.trail = AddDropdown(host, "Trail length", "Longer trails = dreamier, but needs movement in the shot.", new[] { "Short", "Medium", "Long" }, "Medium");
                trail.fov = AddSlider(host, "Zoom", "Punch in on the action.", 40, 120, 1, 75, "0°");
                trail.yaw = AddSlider(host, "Look direction (left ↔ right)", "Which way the virtual camera points.", -180, 180, 1, 0, "0°");
                trail.pitch = AddSlider(host, "Look up / down", "Tilt the virtual camera up or down.", -90, 90, 1, 0, "0°");
                trail.size = AddDropdown(host, "Output size", "4K is sharper; Full HD renders faster.", new[] { "4K (3840×2160)", "Full HD (1920×1080)" }, "Full HD (1920×1080)");
                trail.codec = AddCodecDropdown(host);
                AddNote(host, "Works best with a moving subject — dancers, skaters, dogs.");
                _collectParams = trail.Params;
                break;
            }
            case ToolId.ShotPlanetInvert:
            {
                var invert = new InvertSlot();
                // Planet size options are square, matching the tiny-planet tool.
                invert.size = AddDropdown(host, "Planet size", "Square video — the classic tiny-planet look, inverted.", new[] { "1080×1080", "2160×2160" }, "1080×1080");
                invert.yaw = AddSlider(host, "Spin the planet (left ↔ right)", "Rotate which part of the scene is centered.", -180, 180, 1, 0, "0°");
                invert.codec = AddCodecDropdown(host);
                AddNote(host, "The sky collapses into a floating planet — clouds and ceilings look unreal.");
                _collectParams = invert.Params;
                break;
            }
            case ToolId.MotionNd:
            {
                var nd = new NdSlot();
                // Blur strength is one of three named levels, default Cinematic.
                nd.strength = AddDropdown(host, "Blur strength", "Subtle smooths judder; Dreamy turns headlights into ribbons.", new[] { "Subtle", "Cinematic", "Dreamy" }, "Cinematic");
                nd.codec = AddCodecDropdown(host);
                AddNote(host, "Simulates the motion blur of an ND filter — made for biking, driving and action shots.");
                _collectParams = nd.Params;
                break;
            }
            case ToolId.SpeedRamp:
            {
                var ramp = new RampSlot();
                // Start and end speeds are separate lists; the defaults ramp from 4× down to
                // 0.25×.
                ramp.start = AddDropdown(host, "Start speed", "How fast the clip begins.", new[] { "4× (hyper)", "2× (fast)", "1× (normal)" }, "4× (hyper)");
                ramp.end = AddDropdown(host, "End speed", "How the clip lands.", new[] { "0.25× (dramatic slow)", "0.5× (gentle slow)", "1× (normal)", "2× (fast)" }, "0.25× (dramatic slow)");
                ramp.curve = AddDropdown(host, "Ramp feel", "Smooth eases in and out; Punch slams the brakes.", new[] { "Smooth", "Linear", "Punch" }, "Smooth");
                ramp.codec = AddCodecDropdown(host);
                AddNote(host, "The classic action-movie move: hyperspeed into frozen slow motion. Audio stays in sync.");
                _collectParams = ramp.Params;
                break;
            }
            case ToolId.AiGrade:
            {
                var aiGrade = new AiGradeSlot();
                // Size defaults to matching the source.
                aiGrade.strength = AddDropdown(host, "Grade strength", "How far to push the AI look. Subtle keeps it natural.", new[] { "Subtle", "Balanced", "Full AI look" }, "Balanced");
                aiGrade.size = AddDropdown(host, "Output size", "Match source keeps every pixel; smaller renders faster.", new[] { "Match source", "4K (3840×2160)", "Full HD (1920×1080)" }, "Match source");
                aiGrade.codec = AddCodecDropdown(host);
                AddNote(host, "A tiny neural network retouches every frame — exposure, contrast and color, learned from professional edits. Runs on your CPU; a minute of footage takes a few minutes.");
                _collectParams = aiGrade.Params;
                break;
            }
            case ToolId.AutoHighlights:
            {
                var highlight = new HighlightSlot();
                // Shot count and reel length are text items such as "6 shots" and "60 seconds".
                highlight.shots = AddDropdown(host, "Highlight shots", "How many of the best shots make the reel.", new[] { "4 shots", "6 shots", "8 shots", "10 shots" }, "6 shots");
                highlight.total = AddDropdown(host, "Reel length", "Maximum total length of the highlight reel.", new[] { "30 seconds", "60 seconds", "90 seconds" }, "60 seconds");
                highlight.codec = AddCodecDropdown(host);
                AddNote(host, "AI watches your footage, finds every cut, scores each shot (subject, motion, exposure) and stitches the winners into a crossfaded reel. Nothing is uploaded.");
                _collectParams = highlight.Params;
                break;
            }
        }

        // Runs for every tool, after the tool-specific rows.
        AddDetailRow(card);
    }

    /// <summary>
    /// Adds the shared Codec dropdown and wraps its string getter in one that returns a VideoCodec.
    /// </summary>
    private Func<VideoCodec> AddCodecDropdown(FlowLayoutPanel host)
    {
        var get = AddDropdown(host, "Codec", "H.265 files are about half the size; H.264 plays on everything.",
            new[] { "H.264", "H.265" }, "H.264");
        // Only the exact text "H.265" maps to H265; any other selection reads as H264.
        return () => get() == "H.265" ? VideoCodec.H265 : VideoCodec.H264;
    }
}
