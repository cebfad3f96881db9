using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using DordaRia.Controls;

namespace DordaRia.Sections;

/// <summary>
/// A custom thumbnail. Pulls evenly-spaced frames out of the chosen video with
/// ffmpeg and lets the user pick one, exporting it to a temporary JPEG.
/// </summary>
public static class ThumbPicker
{
    /// <summary>Evenly-spaced timestamps across the clip, one per filmstrip cell.</summary>
    public static double[] FilmstripTimestamps(TimeSpan duration, int count)
    {
        // A non-positive count gives an empty array. A zero or negative duration is treated as 0.1
        // s.
        if (count <= 0) return Array.Empty<double>();
        double total = Math.Max(duration.TotalSeconds, 0.1);
        var stamps = new double[count];
        // With 60 s and count 12 the stamps are 2.5, 7.5, … 57.5: 5 s apart, each centred in its
        // slot.
        for (int i = 0; i < count; i++)
            stamps[i] = total * (i + 0.5) / count; // mid-cell samples, never the very first/last frame
        return stamps;
    }

    public static async Task<TimeSpan> GetDurationAsync(string ffmpegPath, string videoPath,
        CancellationToken ct)
    {
        // ffmpeg -i without an output exits with an error; the stream info is on stderr.
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            ArgumentList = { "-hide_banner", "-i", videoPath },
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start ffmpeg.");
        // Stderr is drained before waiting for exit. The exit code is never checked, since ffmpeg
        // fails here by design.
        string stderr = await p.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
        await p.WaitForExitAsync(ct).ConfigureAwait(false);

        // "Duration: 00:01:30.50" gives 1 min 30.5 s, and "Duration: N/A" does not match. Seconds
        // are parsed with the invariant culture so the decimal point works in any locale.
        var m = Regex.Match(stderr, @"Duration:\s*(\d+):(\d+):([\d.]+)");
        if (m.Success
            && int.TryParse(m.Groups[1].Value, out int h)
            && int.TryParse(m.Groups[2].Value, out int min)
            && double.TryParse(m.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
            return TimeSpan.FromHours(h) + TimeSpan.FromMinutes(min) + TimeSpan.FromSeconds(s);
        return TimeSpan.FromSeconds(10); // unknown duration: a reasonable filmstrip span anyway
    }

    /// <summary>Extracts one small JPEG per timestamp and returns the paths in order.</summary>
    public static async Task<string[]> ExtractFilmstripAsync(string ffmpegPath, string videoPath,
        double[] timestamps, int thumbWidth, int thumbHeight, CancellationToken ct)
    {
        // A fresh directory per call so successive dialogs don't collide on filenames.
        string dir = Path.Combine(Path.GetTempPath(), "DordaRia",
            $"filmstrip_{Guid.NewGuid():N}");
        // The "DordaRia" temp folder is created along with it if missing.
        Directory.CreateDirectory(dir);

        // The span the fps filter spreads the frames over, taken from the last timestamp;
        // with no timestamps it falls back on 10 seconds.
        double total = timestamps.Length == 0 ? 10 : timestamps[^1] + timestamps[0];
        // With 12 stamps over 60 s the filter becomes "fps=12/60", one frame every 5 s. The 0.5 s
        // floor keeps the rate finite for very short clips.
        string rate = Math.Max(total, 0.5).ToString("0.###", CultureInfo.InvariantCulture);

        string pattern = Path.Combine(dir, "frame_%02d.jpg");
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            ArgumentList =
            {
                "-hide_banner", "-loglevel", "error",
                "-i", videoPath,
                "-vf", $"fps={timestamps.Length}/{rate},scale={thumbWidth}:{thumbHeight}",
                "-frames:v", timestamps.Length.ToString(CultureInfo.InvariantCulture), "-q:v", "5", pattern,
            },
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // -frames:v caps the output at one frame per timestamp.
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start ffmpeg.");
        string err;
        try
        {
            err = await p.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancel, ffmpeg is killed and the partial frames removed before rethrowing.
            try { p.Kill(); p.WaitForExit(); } catch { }
            try { Directory.Delete(dir, recursive: true); } catch { }
            throw;
        }
        if (p.ExitCode != 0)
            throw new InvalidOperationException("Could not extract preview frames: " + err.Trim());

        var paths = new string[timestamps.Length];
        // Paths are predicted, not checked. A frame ffmpeg did not write is missing on disk and
        // shows blank in the dialog.
        for (int i = 0; i < paths.Length; i++)
            paths[i] = Path.Combine(dir, $"frame_{i + 1:00}.jpg"); // ffmpeg numbers these from 1
        return paths;
    }

    /// <summary>Exports the chosen frame to a temporary JPEG and returns its path.</summary>
    public static async Task<string> ExportThumbnailAsync(string ffmpegPath, string videoPath,
        TimeSpan at, CancellationToken ct)
    {
        // Each export gets a unique name, so the caller owns the file and earlier exports are left
        // in place.
        string dest = Path.Combine(Path.GetTempPath(), "DordaRia", $"thumb_{Guid.NewGuid():N}.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        // -ss ahead of the input seeks by keyframe: fast and accurate enough for a thumbnail.
        string stampSecs = at.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            ArgumentList =
            {
                "-hide_banner", "-loglevel", "error", "-ss", stampSecs, "-i", videoPath,
                "-frames:v", "1", "-q:v", "3", dest,
            },
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start ffmpeg.");
        string err = await p.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
        await p.WaitForExitAsync(ct).ConfigureAwait(false);

        if (p.ExitCode != 0 || !File.Exists(dest))
            throw new InvalidOperationException("Could not export the thumbnail frame: " + err.Trim());
        return dest;
    }

    /// <summary>
    /// Shows the frame picker and returns the exported thumbnail path, or null when the
    /// user cancels.
    /// </summary>
    public static async Task<string?> PickAsync(System.Windows.Forms.IWin32Window owner,
        string videoPath, string ffmpegPath, CancellationToken ct)
    {
        // ConfigureAwait(true) keeps the UI context, because the dialog is shown after these
        // awaits.
        TimeSpan duration = await GetDurationAsync(ffmpegPath, videoPath, ct).ConfigureAwait(true);
        const int count = 12;
        double[] stamps = FilmstripTimestamps(duration, count);
        string[] frames = await ExtractFilmstripAsync(ffmpegPath, videoPath, stamps, 320, 180, ct)
            .ConfigureAwait(true);
        // If cancelled after extraction, the dialog that would delete the frames never opens, so
        // they are removed here. frames[0] exists because count is 12.
        try { if (ct.IsCancellationRequested) Directory.Delete(Path.GetDirectoryName(frames[0])!, recursive: true); } catch { }
        ct.ThrowIfCancellationRequested();

        int picked;
        using (var dlg = new ThumbPickerDialog(frames, stamps))
        {
            if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
            picked = dlg.SelectedIndex;
        }
        // Guards against an OK result with no valid selection.
        if (picked < 0 || picked >= stamps.Length) return null;

        return await ExportThumbnailAsync(ffmpegPath, videoPath,
            TimeSpan.FromSeconds(stamps[picked]), ct).ConfigureAwait(false);
    }

    /// <summary>Modal grid of the extracted frames; pick one and press Use this frame.</summary>
    private sealed class ThumbPickerDialog : System.Windows.Forms.Form
    {
        private readonly string[] _frames;
        private readonly double[] _timestamps;
        private readonly List<System.Windows.Forms.Panel> _cells = new();
        private readonly ModernButton _ok;

        /// <summary>The index of the chosen frame, or -1 if none was picked.</summary>
        public int SelectedIndex { get; private set; } = -1;

        public ThumbPickerDialog(string[] frames, double[] timestamps)
        {
            _frames = frames;
            _timestamps = timestamps;

            // The pixel sizes below are in 96-DPI units and scale with the display.
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Text = "Pick a thumbnail";
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(760, 470);
            MinimumSize = new Size(760, 470);

            // Header with the picking hint.
            var title = new System.Windows.Forms.Label
            {
                Text = "Pick a thumbnail", Font = Theme.Ui(14, FontStyle.Bold), ForeColor = Theme.Text,
                Dock = System.Windows.Forms.DockStyle.Top, Height = 44,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new System.Windows.Forms.Padding(16, 8, 16, 0),
            };
            var hint = new System.Windows.Forms.Label
            {
                Text = "Click a frame to select it, then press “Use this frame”.",
                Font = Theme.Ui(10), ForeColor = Theme.TextDim,
                Dock = System.Windows.Forms.DockStyle.Top, Height = 28,
                Padding = new System.Windows.Forms.Padding(18, 0, 16, 0),
            };

            var grid = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                BackColor = Theme.Bg,
                Padding = new System.Windows.Forms.Padding(14),
                AutoScroll = true,
            };

            for (int i = 0; i < frames.Length; i++)
            {
                // Copied per iteration so each click handler keeps its own index.
                int idx = i;
                var cell = new System.Windows.Forms.Panel
                {
                    Size = new Size(168, 104),
                    Padding = new System.Windows.Forms.Padding(4),
                    BackColor = System.Drawing.Color.Transparent,
                    Margin = new System.Windows.Forms.Padding(6),
                    Cursor = System.Windows.Forms.Cursors.Hand,
                };
                var pic = new System.Windows.Forms.PictureBox
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
                    BackColor = Theme.Bg2,
                    Cursor = System.Windows.Forms.Cursors.Hand,
                };
                try
                {
                    // Load into a MemoryStream rather than FromFile so the file isn't locked
                    // (the directory is deleted when the dialog closes).
                    var ms = new MemoryStream(File.ReadAllBytes(frames[i]));   // the image reads from it for its whole life
                    pic.Image = Image.FromStream(ms);
                }
                catch { /* a missing frame just shows blank; the rest still work */ }

                // Every cell uses the hour format once the last stamp reaches an hour, so all
                // labels share one format.
                var stamp = new System.Windows.Forms.Label
                {
                    Text = TimeSpan.FromSeconds(_timestamps[i]).ToString(_timestamps[^1] >= 3600 ? @"h\:mm\:ss" : @"m\:ss"),
                    Font = Theme.Ui(8), ForeColor = Theme.TextFaint,
                    Dock = System.Windows.Forms.DockStyle.Bottom, Height = 16,
                    TextAlign = ContentAlignment.MiddleCenter, BackColor = System.Drawing.Color.Transparent,
                    Cursor = System.Windows.Forms.Cursors.Hand,
                };

                // A click on the picture, label or cell margin selects. A double-click on the
                // picture also confirms.
                pic.Click += (_, _) => Select(idx);
                stamp.Click += (_, _) => Select(idx);
                pic.DoubleClick += (_, _) => { Select(idx); Confirm(); };
                cell.Controls.Add(pic);
                cell.Controls.Add(stamp);
                cell.Click += (_, _) => Select(idx);
                grid.Controls.Add(cell);
                _cells.Add(cell);
            }

            var actions = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Bottom, Height = 60,
                FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
                Padding = new System.Windows.Forms.Padding(16, 8, 16, 8),
                BackColor = System.Drawing.Color.Transparent,
            };
            var cancel = new ModernButton { Text = "Cancel", Style = ModernButtonStyle.Secondary, Size = new Size(120, 40) };
            cancel.Click += (_, _) => { DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); };
            // Stays disabled until Select runs, so OK cannot be pressed with nothing chosen.
            var ok = new ModernButton { Text = "Use this frame", Style = ModernButtonStyle.Primary, Size = new Size(170, 40), Enabled = false };
            ok.Click += (_, _) => Confirm();
            actions.Controls.Add(cancel);
            actions.Controls.Add(ok);
            _ok = ok;

            // Docking is laid out from the last-added control back, so the fill grid goes in
            // first and the title last.
            Controls.Add(grid);
            Controls.Add(actions);
            Controls.Add(hint);
            Controls.Add(title);

            // Each image keeps its stream, so it must be disposed before the folder of the first
            // frame can be deleted with all its frames.
            FormClosed += (_, _) =>
            {
                // Release the images so the temp frames can be removed.
                foreach (var cell in _cells)
                    foreach (System.Windows.Forms.Control c in cell.Controls)
                        if (c is System.Windows.Forms.PictureBox box) { box.Image?.Dispose(); box.Image = null; }
                try
                {
                    var dir = Path.GetDirectoryName(_frames.FirstOrDefault() ?? "");
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        Directory.Delete(dir, recursive: true);
                }
                catch { /* best-effort cleanup */ }
            };
        }

        /// <summary>
        /// Highlights only the chosen cell and clears the others.
        /// </summary>
        private void Select(int idx)
        {
            SelectedIndex = idx;
            for (int i = 0; i < _cells.Count; i++)
                _cells[i].BackColor = i == idx ? Theme.AccentDim : System.Drawing.Color.Transparent;
            _ok.Enabled = true;
        }

        /// <summary>
        /// Ignored until a frame has been selected.
        /// </summary>
        private void Confirm()
        {
            if (SelectedIndex < 0) return;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}
