/*
 * Builds the run controls, the reframe keyframe editor and the GPS overlay options for the
 * utilities section, and holds the small helpers a run uses. The keyframe and GPS builders end by
 * setting _collectParams to a closure that reads its controls only when it is called, so the
 * values are taken at that moment rather than at build time. The Run button hands off to
 * OnRunClickedAsync and Cancel to CancelRun, which cancels _runCts. The log and status helpers do
 * nothing once their controls are gone, and EnsureFfmpegAsync resolves the ffmpeg path once and
 * caches it in _ffmpeg.
 */
using System.Drawing;
using System.Text.Json;
using DordaRia.Controls;

namespace DordaRia.Sections;

public sealed partial class UtilitiesControl : UserControl
{
    private void BuildRunRow(TableLayoutPanel d, ToolDef def)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0) };
        // The GPS overlay tool labels the same button "Render overlay"; every other tool shows
        // "Run".
        _runBtn = new ModernButton { Text = def.Id == ToolId.GpsOverlay ? "Render overlay" : "Run", Style = ModernButtonStyle.Primary, Width = 170, Height = 44, Glyph = "▶" };
        // Cancel starts disabled.
        _cancelBtn = new ModernButton { Text = "Cancel", Style = ModernButtonStyle.Danger, Width = 120, Height = 44, Enabled = false };
        // The async lambda runs as a void event handler; it awaits OnRunClickedAsync, so the click
        // returns to the message loop while the run continues.
        _runBtn.Click += async (_, _) => await OnRunClickedAsync();
        _cancelBtn.Click += (_, _) => CancelRun();
        row.Controls.Add(_runBtn); row.Controls.Add(_cancelBtn);
        AddDetailRow(row);

        _progress = new ModernProgressBar { Dock = DockStyle.Top, Height = 14 };
        AddDetailRow(_progress);

        _status = new Label { Text = "Ready.", Font = Theme.Ui(10f), ForeColor = Theme.TextDim, Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent };
        AddDetailRow(_status);

        var logLabel = new Label { Text = "Log", Font = Theme.Ui(10f, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent };
        AddDetailRow(logLabel);

        _log = new TextBox
        {
            Dock = DockStyle.Top, Height = 170, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9f),
            BackColor = Theme.Bg2, ForeColor = Theme.TextDim, BorderStyle = BorderStyle.FixedSingle,
        };
        // The log box is not added through AddDetailRow; it gets its own row of fixed 176 px, and
        // after the increment that new row is at index RowCount - 1. The null-forgiving operator
        // means _detail must already exist, or this line throws.
        _detail!.RowCount++; _detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 176));
        // Fill overrides the Top docking set above, so the box stretches to the 176 px row instead
        // of keeping its own 170 px height.
        _log.Dock = DockStyle.Fill;
        _detail.Controls.Add(_log, 0, _detail.RowCount - 1);
    }

    private void BuildKeyframeEditor(FlowLayoutPanel host)
    {
        AddNote(host, "Drop keyframes along the timeline — the camera eases smoothly between them. Output is 16:9 flat video.");
        // Any earlier keyframes are dropped and one default is seeded at 0 s with yaw 0, pitch 0
        // and FOV 90, so the list is never empty when the editor opens.
        _keys.Clear();
        _keys.Add(new ReframeKeyframe { TimeSec = 0, YawDeg = 0, PitchDeg = 0, FovDeg = 90 });

        _keyList = new ListView
        {
            Dock = DockStyle.Top, Height = 130, View = View.Details, FullRowSelect = true,
            GridLines = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
        };
        _keyList.Columns.Add("Time (s)", 80); _keyList.Columns.Add("Yaw °", 70);
        _keyList.Columns.Add("Pitch °", 70); _keyList.Columns.Add("FOV °", 70);
        host.Controls.Add(_keyList);

        var addRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0) };
        _kfTime = Num("Time s");
        _kfYaw = Num("Yaw");
        _kfPitch = Num("Pitch");
        _kfFov = Num("FOV");
        var addBtn = new ModernButton { Text = "Add", Width = 80, Height = 34 }; addBtn.Click += (_, _) => AddKeyframe();
        // RemoveKeyframe is attached directly, so it must have the EventHandler signature.
        var delBtn = new ModernButton { Text = "Delete", Width = 90, Height = 34 }; delBtn.Click += RemoveKeyframe;
        addRow.Controls.Add(_kfTime); addRow.Controls.Add(_kfYaw); addRow.Controls.Add(_kfPitch); addRow.Controls.Add(_kfFov);
        addRow.Controls.Add(addBtn); addRow.Controls.Add(delBtn);
        host.Controls.Add(addRow);

        // AddDropdown returns a reader for the current choice, not the choice itself.
        Func<string> size = AddDropdown(host, "Output size", "16:9 flat export.", new[] { "Full HD (1920×1080)", "4K (3840×2160)" }, "Full HD (1920×1080)");
        RefreshKeyList();
        // The size reader goes into KeyframeParams, so a dropdown change made after building still
        // reaches the collected parameters.
        _collectParams = KeyframeParams(size);
    }

    private void RefreshKeyList()
    {
        // Called before BuildKeyframeEditor has created the list, this returns without touching
        // _keys.
        if (_keyList == null) return;
        _keyList.Items.Clear();
        // Only the display is sorted; _keys keeps its own order. Keyframes added at 5 s and then 2
        // s show as 2 then 5, while _keys still holds 5 first.
        foreach (var k in _keys.OrderBy(k => k.TimeSec))
        {
            // "0.##" keeps up to two decimals and drops trailing zeros: 1.5 shows as "1.5", 2 as
            // "2", 1.234 as "1.23"; the other columns keep one decimal.
            var item = new ListViewItem(k.TimeSec.ToString("0.##", Inv));
            item.SubItems.Add(k.YawDeg.ToString("0.#", Inv));
            item.SubItems.Add(k.PitchDeg.ToString("0.#", Inv));
            item.SubItems.Add(k.FovDeg.ToString("0.#", Inv));
            _keyList.Items.Add(item);
        }
    }

    private void BuildGpsOptions(FlowLayoutPanel host)
    {
        AddNote(host, "Reads the GPS track your GoPro recorded, draws a dashboard (speed, " +
                      "altitude, distance, compass, route map), and burns it into the video.");

        var analyze = new ModernButton { Text = "Analyze GPS", Width = 170, Height = 40 };
        analyze.Click += async (_, _) => await OnAnalyzeGpsAsync();
        Theme.Tip(_tips, analyze, "Extract the GPS track and show distance, top speed and fix quality before rendering.");
        var actionRow = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.Transparent };
        actionRow.Controls.Add(analyze);
        host.Controls.Add(actionRow);

        // Stats line.
        _gpsStats = new Label
        {
            Text = "Pick a file, then Analyze GPS.",
            Font = Theme.Ui(10f),
            ForeColor = Theme.TextDim,
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = Color.Transparent,
            MaximumSize = new Size(520, 0),
            Padding = new Padding(0, 4, 0, 8),
        };
        host.Controls.Add(_gpsStats);

        // Telemetry source picker.
        var teleRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(0, 4, 0, 4) };
        var teleBtn = new ModernButton { Text = "Telemetry file…", Width = 170, Height = 32 };
        _gpsTeleLabel = new Label
        {
            Text = "Auto (from the video, or a matching .360 next to it)",
            Font = Theme.Ui(9f), ForeColor = Theme.TextFaint, AutoSize = true,
            MaximumSize = new Size(330, 0), BackColor = Color.Transparent,
            Margin = new Padding(10, 8, 0, 0),
        };
        teleBtn.Click += (_, _) =>
        {
            // The filter offers .360 and .mp4 first, with an all-files fallback.
            using var dlg = new OpenFileDialog { Filter = "GoPro files|*.360;*.mp4|All files|*.*", Title = "Choose the file with the GPS telemetry (usually the original .360)" };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _gpsTeleOverride = dlg.FileName;
                // Only the file name is shown, while the full path stays in _gpsTeleOverride.
                _gpsTeleLabel.Text = Path.GetFileName(dlg.FileName);
                _gpsTeleLabel.ForeColor = Theme.Text;
                _gpsSamples = null; // force re-analyze with the new source
            }
        };
        teleRow.Controls.Add(teleBtn); teleRow.Controls.Add(_gpsTeleLabel);
        host.Controls.Add(teleRow);
        Theme.Tip(_tips, teleBtn, "If the video's own GPS track is missing (e.g. an older converted MP4), point at the original .360 file.");

        Func<string> units = AddDropdown(host, "Units", "Miles/feet or kilometers/meters.",
            new[] { "Imperial (mph, ft)", "Metric (km/h, m)" }, "Imperial (mph, ft)");
        Func<string> corner = AddDropdown(host, "Dashboard position", "Which corner the dashboard sits in.",
            new[] { "Bottom right", "Bottom left", "Top right", "Top left" }, "Bottom right");
        Func<bool> tSpeed = AddToggle(host, "Speedometer", "Dial + digital speed readout.", true);
        Func<bool> tAlt = AddToggle(host, "Altitude", "Current altitude card.", true);
        Func<bool> tDist = AddToggle(host, "Distance", "Trip distance card.", true);
        Func<bool> tCompass = AddToggle(host, "Compass", "Heading dial.", true);
        Func<bool> tMap = AddToggle(host, "Route map", "Your path with a position dot.", true);

        // At collection time "Imperial (mph, ft)" gives GpsImperial true and any metric choice
        // false; the corner loses its spaces, so "Bottom right" becomes "BottomRight"; with no
        // chosen telemetry file the path is an empty string.
        _collectParams = () => new ToolParams
        {
            GpsImperial = units().StartsWith("Imperial"),
            GpsCorner = corner().Replace(" ", ""),
            GpsShowSpeed = tSpeed(), GpsShowAlt = tAlt(), GpsShowDist = tDist(),
            GpsShowCompass = tCompass(), GpsShowMap = tMap(),
            GpsTelemetryFile = _gpsTeleOverride ?? "",
        };
    }

    // --- Run lifecycle -----------------------------------------------------

    private void CancelRun()
    {
        // With no run in progress _runCts is null and nothing happens; any exception from Cancel,
        // such as on an already disposed source, is swallowed so the button never throws.
        try { _runCts?.Cancel(); } catch { /* ignore */ }
    }

    private void AppendLog(string s)
    {
        // When the log box is missing or disposed, the message is dropped entirely and
        // AppLog.Write is skipped too.
        if (_log == null || _log.IsDisposed) return;
        _log.AppendText(s + Environment.NewLine);
        AppLog.Write("utilities", s);
    }

    private void SetStatus(string text, Color? color = null)
    {
        if (_status == null || _status.IsDisposed) return;
        _status.Text = text;
        // Passing no color resets the text to the dim default, so a color from an earlier status
        // does not linger.
        _status.ForeColor = color ?? Theme.TextDim;
    }

    private async Task<string> EnsureFfmpegAsync(IProgress<string> log, CancellationToken ct)
    {
        // Only the first call asks ToolPaths for ffmpeg; later calls return the cached path, and
        // the engine label is updated only on that first resolution.
        if (_ffmpeg == null)
        {
            _ffmpeg = await ToolPaths.EnsureFfmpegAsync(log, ct);
            if (_engineLabel != null && !_engineLabel.IsDisposed)
                _engineLabel.Text = "Creator tools powered by the bundled video engine (ready).";
        }
        return _ffmpeg;
    }
}
