/*
 * Lets the user pick videos, runs AI shot detection and scoring on each one, and pools every
 * scored shot into one queue sorted by descending score. The queue is shown one card at a time:
 * keep/skip (buttons or arrow keys) records a decision and advances a cursor, and Undo steps it
 * back. A per-shot thumbnail is grabbed with ffmpeg in the background after each move. The shared
 * state is `_queue` plus `_cursor`. `AnalyzeAsync` must fill the queue before `Decide`, `Undo` and
 * `SendToMixer` have anything to act on. Kept shots are finally handed, in score order, to the
 * hosting main form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DordaRia.Controls;

namespace DordaRia.Sections;

/// <summary>
/// "Sorter" — Tinder-style triage of shots. The AI splits every video into its
/// scored shots (highest score first); then ONE shot is on screen at a time with a
/// real thumbnail, and you keep (→ / ✓) or skip (← / ✕). When you're done, the
/// keepers get handed to the Movie Mixer in score order.
/// </summary>
public sealed class ClipSorterControl : UserControl
{
    /// <summary>
    /// One queue entry: the shot, its thumbnail path (null until a grab succeeds) and the decision
    /// (null = undecided, true = kept, false = skipped).
    /// </summary>
    private sealed class SortShot
    {
        public AiEdit.MixerShot Shot = null!;
        public string? ThumbPath;
        public bool? Kept;
    }

    /// <summary>
    /// Entries before `_cursor` carry a decision; `_cursor` equals `_queue.Count` once every shot
    /// is sorted, and then no card is shown.
    /// </summary>
    private readonly List<SortShot> _queue = new();
    private int _cursor;
    /// <summary>
    /// ffmpeg path, resolved at most once per control by `EnsureFfmpegAsync` and reused by analysis
    /// and thumbnail grabs.
    /// </summary>
    private string? _ffmpeg;
    /// <summary>
    /// True while `AnalyzeAsync` runs; it blocks a second analysis and makes the arrow keys fall
    /// through to normal handling.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Created anew for each analysis; the Cancel button only signals it, and the analysis loop and
    /// the probe/detect/score calls observe the token.
    /// </summary>
    private CancellationTokenSource? _cts;

    private readonly PictureBox _preview = new();
    private readonly Label _shotTitle = new();
    private readonly Label _shotMeta = new();
    private readonly Label _progressLabel = new();
    private readonly ListBox _keptList = new();
    private readonly Label _status = new();
    private readonly ModernProgressBar _progress = new();
    private readonly ModernButton _keepBtn = new();
    private readonly ModernButton _skipBtn = new();
    private readonly ModernButton _analyzeBtn = new();
    private readonly ModernButton _sendBtn = new();
    private readonly ModernButton _cancelBtn = new();

    public ClipSorterControl()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        Dock = DockStyle.Fill;
        Size = new Size(1148, 900);   // Mono anchors the 1100-wide rows to the size the panel has when they are added
        BackColor = Theme.Bg;
        Font = Theme.Ui(10F);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(24, 16, 24, 24) };
        Controls.Add(scroll);

        int y = 0;
        // Stacks controls vertically at a running y, 1100 wide and stretching right. AutoSize
        // controls get at least `h` and grow to their preferred height. Example: the header with
        // h=64 and a preferred height of 70 gets 70, and the next row starts at y=88 (70 plus the
        // 18px gap).
        void Add(Control c, int h)
        {
            c.Location = new Point(0, y);
            c.Width = 1100;
            c.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            scroll.Controls.Add(c);
            int ch = c.AutoSize ? Math.Max(h, c.PreferredSize.Height) : h;
            c.Height = ch;
            y += ch + 18;
        }

        // Header
        var titles = new Panel { AutoSize = true, BackColor = Color.Transparent };
        var title = new Label { Text = "🗂️  Clip Sorter", Font = Theme.Ui(20F, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true };
        var hint = new Label { Text = "One shot at a time. Keep the gold, skip the rest — then send the keepers to the Movie Mixer.", Font = Theme.Ui(10F), ForeColor = Theme.TextDim, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        // Docked controls are laid out from the last added, so the title (added last) takes the
        // top and the hint sits under it; the card below uses the same order.
        titles.Controls.Add(hint); titles.Controls.Add(title);
        Add(titles, 64);

        // Add + cancel + progress row
        var row = new Panel { Height = 52 };
        _analyzeBtn.Text = "＋ Add videos & find shots"; _analyzeBtn.Glyph = "＋";
        _analyzeBtn.Style = ModernButtonStyle.Primary; _analyzeBtn.Size = new Size(280, 48);
        // Exceptions are handled inside `AnalyzeAsync`, so awaiting it in the handler leaves
        // nothing unobserved.
        _analyzeBtn.Click += async (_, _) => await AnalyzeAsync();
        row.Controls.Add(_analyzeBtn);
        _cancelBtn.Text = "Cancel"; _cancelBtn.Size = new Size(120, 48); _cancelBtn.Location = new Point(292, 0);
        _cancelBtn.Enabled = false; _cancelBtn.Click += (_, _) => _cts?.Cancel();
        row.Controls.Add(_cancelBtn);
        _progressLabel.Font = Theme.Ui(10F, FontStyle.Bold); _progressLabel.ForeColor = Theme.TextDim;
        _progressLabel.Location = new Point(424, 14); _progressLabel.Size = new Size(600, 24);
        _progressLabel.Text = "Add a video to start sorting.";
        row.Controls.Add(_progressLabel);
        Add(row, 52);

        // Main area: the card + the keepers list, side by side
        var main = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0) };
        main.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Column 0 sizes to the card and column 1 takes all remaining width for the keepers list.
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // The card
        var card = new Panel { Location = new Point(0, 0), AutoSize = true, MinimumSize = new Size(640, 430), BackColor = Theme.Panel, Padding = new Padding(12) };
        // Draws a 1px rounded border just inside the card bounds (Width-1, Height-1) so the right
        // and bottom edges are not clipped.
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var bp = new Pen(Theme.Border, 1);
            e.Graphics.DrawPath(bp, Theme.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 12));
        };

        _preview.SizeMode = PictureBoxSizeMode.Zoom; _preview.BackColor = Theme.Bg0;
        _preview.Dock = DockStyle.Top; _preview.Height = 280; _preview.Margin = new Padding(0, 0, 0, 8);
        _shotTitle.Font = Theme.Ui(12F, FontStyle.Bold); _shotTitle.ForeColor = Theme.Text;
        _shotTitle.Dock = DockStyle.Top; _shotTitle.AutoSize = true; _shotTitle.MaximumSize = new Size(600, 0);
        _shotMeta.Font = Theme.Ui(10F); _shotMeta.ForeColor = Theme.TextDim;
        _shotMeta.Dock = DockStyle.Top; _shotMeta.AutoSize = true; _shotMeta.MaximumSize = new Size(600, 0);
        _shotMeta.Padding = new Padding(0, 4, 0, 0);

        _keepBtn.Text = "✓ Keep   (→)"; _keepBtn.Glyph = "✓"; _keepBtn.Style = ModernButtonStyle.Primary;
        _keepBtn.Size = new Size(200, 52); _keepBtn.Margin = new Padding(0, 0, 12, 0);
        _keepBtn.Click += (_, _) => Decide(true);
        _skipBtn.Text = "✕ Skip   (←)"; _skipBtn.Glyph = "✕"; _skipBtn.Style = ModernButtonStyle.Danger;
        _skipBtn.Size = new Size(200, 52); _skipBtn.Margin = new Padding(0, 0, 12, 0);
        _skipBtn.Click += (_, _) => Decide(false);
        var undo = new ModernButton { Text = "↩ Undo", Size = new Size(120, 52), Style = ModernButtonStyle.Secondary };
        undo.Click += (_, _) => Undo();
        var decide = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent };
        decide.Controls.Add(_keepBtn); decide.Controls.Add(_skipBtn); decide.Controls.Add(undo);

        card.Controls.Add(_shotMeta); card.Controls.Add(_shotTitle); card.Controls.Add(_preview);
        card.Controls.Add(decide);
        main.Controls.Add(card, 0, 0);

        // The keepers list
        var keepers = new Panel { Dock = DockStyle.Fill, MinimumSize = new Size(300, 430), BackColor = Color.Transparent };
        var klabel = new Label { Text = "Keepers", Font = Theme.Ui(12F, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 6) };
        _keptList.Font = Theme.Ui(10F); _keptList.BackColor = Theme.Bg2; _keptList.ForeColor = Theme.Text;
        _keptList.BorderStyle = BorderStyle.FixedSingle; _keptList.Dock = DockStyle.Fill;
        _sendBtn.Text = "🎬  Send keepers to Movie Mixer →"; _sendBtn.Glyph = "🎬";
        _sendBtn.Style = ModernButtonStyle.Primary; _sendBtn.Size = new Size(340, 52);
        _sendBtn.Click += (_, _) => SendToMixer();
        var send = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent };
        send.Controls.Add(_sendBtn);
        // `_keptList` is added first, so with Fill it is docked last and takes the space left
        // between the label on top and the send row at the bottom.
        keepers.Controls.Add(_keptList); keepers.Controls.Add(klabel); keepers.Controls.Add(send);
        main.Controls.Add(keepers, 1, 0);
        Add(main, 430);

        _progress.Dock = DockStyle.Top; _progress.Height = 12;
        var pbar = new Panel { Height = 16 };
        pbar.Controls.Add(_progress);
        Add(pbar, 16);
        _status.Font = Theme.Ui(10F); _status.ForeColor = Theme.TextDim; _status.Text = "Ready.";
        Add(_status, 26);

        // With an empty queue this shows the "No shots yet" text and disables Keep/Skip.
        UpdateCard();
    }

    /// <summary>
    /// Catches the arrow keys before the focused child (such as the keepers list) sees them;
    /// returning true consumes the key.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (!_busy)
        {
            if (keyData == Keys.Right) { Decide(true); return true; }
            if (keyData == Keys.Left) { Decide(false); return true; }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private async Task<string> EnsureFfmpegAsync(CancellationToken ct)
    {
        // On success the path is stored and later calls return at once; if resolution throws,
        // `_ffmpeg` stays null and the next call tries again. Tool progress text is discarded.
        _ffmpeg ??= await ToolPaths.EnsureFfmpegAsync(new Progress<string>(_ => { }), ct);
        return _ffmpeg;
    }

    private void SetStatus(string text, Color? color = null)
    {
        // This may be called off the UI thread, so it marshals itself with `BeginInvoke`; the
        // disposed check stops it touching a torn-down control.
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(() => SetStatus(text, color)); return; }
        _status.Text = text; _status.ForeColor = color ?? Theme.TextDim;
    }

    private async Task AnalyzeAsync()
    {
        if (_busy) return;
        using var dlg = new OpenFileDialog
        {
            Title = "Add videos to sort",
            Filter = "Videos|*.mp4;*.360;*.mov;*.mkv|All files|*.*",
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // The model check runs before any busy state is set, so a failure only shows the message
        // and leaves the buttons as they were.
        try { AiEdit.RequireModels(needsOnnx: true, needsFaceModels: false); }
        catch (Exception ex) { SetStatus(ex.Message, Theme.Danger); return; }

        _busy = true; _analyzeBtn.Enabled = false; _cancelBtn.Enabled = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Created on the UI thread, so each report is posted back there before it touches the bar.
        IProgress<double> prog = new Progress<double>(f => { if (!_progress.IsDisposed) _progress.Fraction = f; });
        try
        {
            var ffmpeg = await EnsureFfmpegAsync(ct);
            // The previous session, keepers list included, is dropped only after ffmpeg is
            // available; if resolving fails, the old queue stays intact.
            _queue.Clear(); _cursor = 0; _keptList.Items.Clear();
            var files = dlg.FileNames;
            for (int i = 0; i < files.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var src = files[i];
                int k = i;   // the progress callbacks run later, when i may have moved on
                SetStatus($"AI finding shots in {Path.GetFileName(src)}… ({i + 1}/{files.Length})");
                var info = await Converter.ProbeAsync(ffmpeg, src, ct);
                var p = new ToolParams
                {
                    SourceFormat = info.DetectedFormat, SourceVideoStreams = info.VideoStreams,
                    ClipDurationSec = info.Duration.TotalSeconds, HasAudio = info.AudioStreams > 0,
                };
                // Each file owns 1/files.Length of the bar: detection fills its first 80% and
                // scoring the last 20%. Example: two files, second file (k=1), detection at f=0.5
                // gives (1+0.4)/2 = 0.7.
                var det = await AiEdit.DetectShotsAsync(ffmpeg, src, info, p, null,
                    new Progress<double>(f => prog.Report((k + f * 0.8) / files.Length)), ct);
                // Scoring reuses the frames, frame count and fps from detection instead of
                // decoding the video again.
                var scored = await AiEdit.ScoreShotsAsync(ffmpeg, src, p, det.Shots, det.TinyFrames, det.FrameCount, det.Fps, null,
                    new Progress<double>(f => prog.Report((k + 0.8 + 0.2 * f) / files.Length)), ct);
                // Each scored shot is wrapped as a mixer shot tied to its source path, carrying
                // the score components shown on the card.
                foreach (var s in scored)
                    _queue.Add(new SortShot
                    {
                        Shot = new AiEdit.MixerShot(src, s.StartSec, s.EndSec, s.Score, s.Saliency, s.Motion, s.Exposure,
                            0, 0, false, null, ""),
                    });
            }
            // Queue in score order so the gold ones are first.
            _queue.Sort((a, b) => b.Shot.Score.CompareTo(a.Shot.Score));
            SetStatus(_queue.Count == 0 ? "No shots found." : $"{_queue.Count} shots — keep or skip each one.", Theme.Success);
            UpdateCard();
            // The first card's thumbnail is started without awaiting, so the busy state clears
            // right away.
            _ = ExtractThumbAsync();
        }
        catch (OperationCanceledException) { SetStatus("Cancelled."); _queue.Sort((a, b) => b.Shot.Score.CompareTo(a.Shot.Score)); UpdateCard(); _ = ExtractThumbAsync(); }
        catch (Exception ex) { SetStatus("Failed: " + ex.Message, Theme.Danger); _queue.Sort((a, b) => b.Shot.Score.CompareTo(a.Shot.Score)); UpdateCard(); _ = ExtractThumbAsync(); }
        finally { _busy = false; _analyzeBtn.Enabled = true; _cancelBtn.Enabled = false; _progress.Fraction = 0; }
    }

    private void Decide(bool keep)
    {
        // Past the end there is nothing to decide, and arrow keys then do nothing.
        if (_cursor >= _queue.Count) return;
        var item = _queue[_cursor];
        item.Kept = keep;
        // Labels are appended in decision order, which lets `Undo` remove a keep by dropping the
        // last list entry.
        if (keep) _keptList.Items.Add(item.Shot.Label);
        _cursor++;
        UpdateCard();
        // Requests the thumbnail for the card now showing; an already grabbed one returns
        // immediately.
        _ = ExtractThumbAsync();
    }

    private void Undo()
    {
        if (_cursor == 0) return;
        _cursor--;
        var item = _queue[_cursor];
        // Only an undone keep touches the list; undoing a skip just clears the decision so the
        // shot can be decided again.
        if (item.Kept == true && _keptList.Items.Count > 0)
            _keptList.Items.RemoveAt(_keptList.Items.Count - 1);
        item.Kept = null;
        UpdateCard();
    }

    private void UpdateCard()
    {
        int total = _queue.Count;
        // The count comes from the decision flags rather than from the list box.
        int keepers = _queue.Count(q => q.Kept == true);
        _progressLabel.Text = total == 0 ? "Add a video to start sorting."
            : $"Shot {Math.Min(_cursor + 1, total)} of {total} · {keepers} kept";

        if (_cursor < total)
        {
            var s = _queue[_cursor];
            var sh = s.Shot;
            _shotTitle.Text = sh.Label;
            _shotMeta.Text = $"★ score {sh.Score:0.00}   ·   {sh.DurationSec:0.#}s   ·   " +
                $"subject {sh.Saliency:0.0} · motion {sh.Motion:0.0} · light {sh.Exposure:0.0}";
            // Without a thumbnail the preview is blank; `ExtractThumbAsync` calls back into this
            // method once the image exists.
            if (s.ThumbPath is not null && File.Exists(s.ThumbPath))
            {
                // The previous image is disposed first to release its memory and its hold on its
                // file.
                try { _preview.Image?.Dispose(); _preview.Image = Image.FromFile(s.ThumbPath); }
                catch { }
            }
            else
            {
                _preview.Image?.Dispose(); _preview.Image = null;
            }
            _keepBtn.Enabled = _skipBtn.Enabled = true;
        }
        else
        {
            _preview.Image?.Dispose(); _preview.Image = null;
            if (total > 0)
            {
                _shotTitle.Text = "All sorted! 🎉";
                _shotMeta.Text = $"{keepers} keeper{(keepers == 1 ? "" : "s")} — send them to the Movie Mixer when you're ready.";
            }
            else
            {
                _shotTitle.Text = "No shots yet";
                _shotMeta.Text = "Add a video and the AI will find every shot for you to triage.";
            }
            _keepBtn.Enabled = _skipBtn.Enabled = false;
        }
    }

    /// <summary>ffmpeg frame-grab for the current shot (640px wide, for the preview card).</summary>
    private async Task ExtractThumbAsync()
    {
        // The shot is captured here because the cursor may move during the awaits below.
        if (_cursor >= _queue.Count) return;
        var cur = _queue[_cursor];
        // A shot that already has a thumbnail is not grabbed again.
        if (cur.ThumbPath is not null) return;
        string ffmpeg;
        try { ffmpeg = await EnsureFfmpegAsync(CancellationToken.None); }
        catch { return; }

        try
        {
            var s = cur.Shot;
            // The frame comes from the middle of the shot: a 10–14 s shot is grabbed at 12 s.
            double mid = (s.StartSec + s.EndSec) / 2;
            var dir = Path.Combine(ToolPaths.TempDir, "sortthumbs");
            Directory.CreateDirectory(dir);
            // The name is built from the source path's hash and the start/end seconds rounded to
            // whole numbers, and an existing file is reused instead of running ffmpeg again.
            var thumb = Path.Combine(dir, $"s{s.Source.GetHashCode():x}{s.StartSec:0}{s.EndSec:0}.jpg");
            if (!File.Exists(thumb))
            {
                var info = await Converter.ProbeAsync(ffmpeg, s.Source, CancellationToken.None);
                var p = new ToolParams { SourceFormat = info.DetectedFormat, SourceVideoStreams = info.VideoStreams };
                // The scale/format chain goes through `ToolRecipes.WithSourceUnwrap` together with
                // the probed source format, which returns the filter and stream-map text spliced
                // into the command.
                var (vf, vmap) = ToolRecipes.WithSourceUnwrap(p, "scale=640:320,format=yuv420p");
                // Seeking with -ss before -i jumps the input straight to the midpoint, and the
                // invariant culture keeps the decimal a dot whatever the locale, so 12.5 is
                // written as "12.5". One frame is written as a JPEG at quality level 4.
                var args = $"-hide_banner -y -ss {mid.ToString("0.###", Inv)} -i {ToolRecipes.Q(s.Source)} {vf}{vmap}" +
                           $"-frames:v 1 -q:v 4 {ToolRecipes.Q(thumb)}";
                // This runs with `CancellationToken.None`, so the Cancel button does not stop a
                // grab in progress.
                await FfmpegRunner.RunAsync(ffmpeg, args, 1, new Progress<double>(_ => { }), new Progress<string>(_ => { }), CancellationToken.None);
            }
            if (File.Exists(thumb))
            {
                cur.ThumbPath = thumb;
                // The card is refreshed only if this shot is still on screen; otherwise the stored
                // path is picked up when the user returns to it.
                if (ReferenceEquals(_queue[_cursor], cur)) UpdateCard();
            }
        }
        catch { }
    }

    /// <summary>Hand the keepers in score order to the Movie Mixer.</summary>
    private void SendToMixer()
    {
        // Keepers are taken in queue order, which is descending score after analysis.
        var shots = _queue.Where(q => q.Kept == true).Select(q => q.Shot).ToList();
        if (shots.Count == 0) { SetStatus("Keep at least one shot first.", Theme.Warning); return; }
        // The hand-off happens only when the control is hosted in a `MainForm`; otherwise nothing
        // is sent.
        if (FindForm() is MainForm main) main.SendToMovieMixer(shots);
    }

    /// <summary>
    /// Used to format numbers in ffmpeg arguments regardless of the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
