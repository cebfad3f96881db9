/*
 * Export form that gathers format, preset, hardware-encoding, audio and output-path choices, turns
 * them into a JSON parameter map and starts one export job on the supplied engine. When the engine
 * returns a job id, a 250 ms UI timer polls the engine and updates the progress bar and status
 * line until the job leaves the Running state. The _exporting flag is the shared state. It blocks
 * a second start, turns the Close button into a cancel button, and makes closing the form cancel
 * the running job first.
 */
using DordaRia.Controls;
using System.Drawing;
using System.Windows.Forms;

namespace DordaRia.Sections.FilmCraft
{
    /// <summary>
    /// Simple export dialog: codec / preset / output path / progress / cancel.
    /// </summary>
    public sealed class FilmCraftExportDialog : Form
    {
        /// <summary>
        /// Engine that receives the start, poll and cancel calls; the same instance supplies the
        /// LastError text for failed starts and failed jobs.
        /// </summary>
        readonly IFilmCraftEngine _engine;
        readonly ComboBox _format = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox _preset = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox _hw = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly CheckBox _audio = new() { Text = "Include audio", Checked = true };
        readonly TextBox _path = new();
        /// <summary>
        /// The 0–1000 range gives tenth-of-a-percent resolution for the engine's 0–1 progress
        /// value.
        /// </summary>
        readonly ProgressBar _bar = new() { Minimum = 0, Maximum = 1000 };
        readonly Label _status = new();
        readonly Button _go;
        readonly Button _cancel;
        readonly System.Windows.Forms.Timer _poll = new() { Interval = 250 };
        /// <summary>
        /// Id returned by ExportStart; zero means the start failed, and the same value is used by
        /// every poll and by the cancel call.
        /// </summary>
        ulong _jobId;
        /// <summary>
        /// True from a successful start until a poll sees a non-Running status or the job is
        /// cancelled.
        /// </summary>
        bool _exporting;

        public FilmCraftExportDialog(IFilmCraftEngine engine, string suggestedPath)
        {
            _engine = engine;
            Text = "Export — FilmCraft";
            Size = new Size(520, 380);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Theme.Bg;

            // Eight rows: four option rows, the output path, progress, status and the button bar,
            // filled in that order by the running row index r.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 8, ColumnCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _format.Items.AddRange(new object[] { "H.264 (.mp4)", "H.265 (.mp4)", "ProRes (.mov)", "WAV audio only" });
            _format.SelectedIndex = 0;
            _preset.Items.AddRange(new object[] { "Match sequence", "1080p YouTube", "4K YouTube", "720p draft (fast)" });
            _preset.SelectedIndex = 0;
            _hw.Items.AddRange(new object[] { "Auto (NVENC if available)", "Off (software)" });
            _hw.SelectedIndex = 0;

            int r = 0;
            // Puts a dim label in column 0 and the themed, fill-docked control in column 1 of the
            // current row, then advances r so the next call lands one row lower.
            void addRow(string label, Control c)
            {
                var l = new Label { Text = label, ForeColor = Theme.TextDim, Font = Theme.Ui(10f), Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
                layout.Controls.Add(l, 0, r);
                c.Dock = DockStyle.Fill;
                Theme.ApplyDark(c);
                layout.Controls.Add(c, 1, r);
                r++;
            }
            addRow("Format", _format);
            addRow("Preset", _preset);
            addRow("Hardware encoding", _hw);
            addRow("Audio", _audio);

            // Path row with browse button.
            var pathPanel = new Panel { Dock = DockStyle.Fill, Height = 30 };
            _path.Text = suggestedPath;
            _path.Dock = DockStyle.Fill;
            // Docked right, the browse button keeps a fixed width while the text box fills the
            // rest of the panel.
            var browse = new Button { Text = "…", Width = 36, Dock = DockStyle.Right };
            browse.Click += (_, __) =>
            {
                // The picker opens on the current path text, and only a confirmed choice replaces
                // it, so cancelling the picker leaves a typed path intact.
                using var sfd = new SaveFileDialog { FileName = _path.Text, Filter = "MP4 video|*.mp4|MOV video|*.mov|WAV audio|*.wav|All|*.*" };
                if (sfd.ShowDialog(this) == DialogResult.OK) _path.Text = sfd.FileName;
            };
            pathPanel.Controls.Add(_path);
            pathPanel.Controls.Add(browse);
            addRow("Output file", pathPanel);

            _bar.Dock = DockStyle.Fill;
            layout.Controls.Add(new Label { Text = "Progress", ForeColor = Theme.TextDim, Font = Theme.Ui(10f) }, 0, r);
            layout.Controls.Add(_bar, 1, r);
            r++;
            _status.ForeColor = Theme.TextDim;
            _status.Font = Theme.Ui(10f);
            _status.Dock = DockStyle.Fill;
            layout.Controls.Add(new Label(), 0, r);
            layout.Controls.Add(_status, 1, r);
            r++;

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            // DialogResult.None keeps either button from closing the form when clicked; the form
            // closes only through the Close handler.
            _go = new Button { Text = "Export", Width = 110, DialogResult = DialogResult.None };
            _cancel = new Button { Text = "Close", Width = 110, DialogResult = DialogResult.None };
            _go.Click += (_, __) => StartExport();
            // The same button cancels while a job runs and closes the form otherwise; StartExport,
            // PollExport and CancelExport switch its caption between the two roles.
            _cancel.Click += (_, __) => { if (_exporting) CancelExport(); else Close(); };
            // RightToLeft flow puts the first added control on the far right, so Close sits to the
            // right of Export.
            bottom.Controls.Add(_cancel);
            bottom.Controls.Add(_go);
            layout.Controls.Add(new Label(), 0, r);
            layout.Controls.Add(bottom, 1, r);
            Controls.Add(layout);

            _poll.Tick += (_, __) => PollExport();
            // The handler captures this form, so it is removed on Disposed to keep the theme event
            // from holding on to a closed dialog.
            Action themed = () => BackColor = Theme.Bg;
            ThemeManager.Changed += themed;
            Disposed += (_, __) => ThemeManager.Changed -= themed;
        }

        /// <summary>
        /// Maps the format list index to the engine's codec code; any index other than 1–3,
        /// including 0 or -1, falls back to "h264".
        /// </summary>
        string FormatCode() => _format.SelectedIndex switch
        {
            1 => "hevc",
            2 => "prores",
            3 => "wav",
            _ => "h264",
        };

        void StartExport()
        {
            if (_exporting) return;
            string outPath = _path.Text;
            // An empty or whitespace path stops here with a hint, and the engine is not called.
            if (string.IsNullOrWhiteSpace(outPath)) { _status.Text = "Pick an output file first."; return; }
            // An exception from parameter encoding or from the engine call lands in the catch
            // below and is shown as a start failure without entering the running state.
            try
            {
                // The preset index picks a scale factor: "4K YouTube" gives 2.0 and "720p draft"
                // gives 0.5, while both "Match sequence" and "1080p YouTube" give 1.0.
                double scale = _preset.SelectedIndex switch
                {
                    1 => 1.0,
                    2 => 2.0,
                    3 => 0.5, // 720p draft
                    _ => 1.0,
                };
                // Audio is forced off for the WAV format even when the box is ticked, so WAV with
                // the box ticked sends false; hardware index 0 sends "auto" and any other index
                // sends "off".
                var exportParams = new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["path"] = outPath,
                    ["format"] = FormatCode(),
                    ["audio"] = _audio.Checked && FormatCode() != "wav",
                    ["scale"] = scale,
                    ["hardwareEncoding"] = _hw.SelectedIndex == 0 ? "auto" : "off",
                };
                _jobId = _engine.ExportStart(FilmCraftJson.Encode(exportParams));
                // A zero id is the engine's failure signal; the form stays idle and shows the
                // engine's last error.
                if (_jobId == 0) { _status.Text = "Export failed to start: " + _engine.LastError; return; }
                _exporting = true;
                _go.Enabled = false;
                _cancel.Text = "Cancel export";
                _status.Text = "Exporting…";
                // The controls switch into the running state only after a non-zero id, so a failed
                // start leaves Export enabled.
                _poll.Start();
            }
            catch (System.Exception ex) { _status.Text = "Export failed to start: " + ex.Message; }
        }

        void PollExport()
        {
            // Ticks already queued after the timer stops are ignored by this guard.
            if (!_exporting) return;
            var s = _engine.ExportPoll(_jobId, out float progress, out double eta);
            // Progress is scaled to the bar's 0–1000 range and clamped: 0.4237 becomes 423, 1.2
            // becomes 1000 and a negative value becomes 0.
            _bar.Value = System.Math.Clamp((int)(progress * 1000), 0, 1000);
            // Running shows the percent with no decimals, plus an ETA only when the ETA is
            // positive; Unknown and Failed both fall to the error branch.
            _status.Text = s switch
            {
                FilmCraftJobStatus.Running => $"Exporting… {progress:P0}" + (eta > 0 ? $" — ~{eta:F0}s left" : ""),
                FilmCraftJobStatus.Done => "Done — " + _path.Text,
                FilmCraftJobStatus.Cancelled => "Cancelled.",
                _ => "Failed: " + _engine.LastError,
            };
            // Any final status (Done, Failed, Cancelled or Unknown) stops polling and restores the
            // idle controls, so another export can start.
            if (s != FilmCraftJobStatus.Running)
            {
                _poll.Stop();
                _exporting = false;
                _go.Enabled = true;
                _cancel.Text = "Close";
            }
        }

        /// <summary>
        /// Sends the cancel request and returns the form to idle at once, without waiting for the
        /// engine to confirm; because the poll timer stops, the status stays at "Cancelling…".
        /// </summary>
        void CancelExport()
        {
            if (_exporting)
            {
                _engine.ExportCancel(_jobId);
                _poll.Stop();
                _exporting = false;
                _go.Enabled = true;
                _cancel.Text = "Close";
                _status.Text = "Cancelling…";
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing by any route, including the window's close box, cancels a running job before
            // the form goes away.
            if (_exporting) CancelExport();
            base.OnFormClosing(e);
        }
    }
}
