/*
 * Builds a four-step movie editor page: a list of source videos, a vibe picker with an Auto-Mix
 * button, a storyboard of editable shot cards, and render options. AutoMixAsync probes and
 * analyses every source with ffmpeg and AiEdit, builds a draft for the chosen vibe, can move shots
 * with people to the front, auto-frames 360° shots, and then replaces the storyboard. The
 * storyboard is the _board list of BoardShot entries, and RebuildBoard regenerates every card from
 * it. Each card edit changes an entry and then rebuilds, and background thumbnail extraction also
 * rebuilds as each image appears. RenderAsync turns the included cards' trimmed ranges into one
 * ffmpeg run. The _busy flag keeps the mix and the render from overlapping, and each run replaces
 * _cts, which the Cancel button signals.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using DordaRia.Controls;
using DordaRia.Engine;

namespace DordaRia.Sections;

/// <summary>Editor: drop in footage, let the AI cut it, then
/// curate the draft as a grid of storyboard cards (tap keep/cut, reorder,
/// trim in/out) and render the final movie.</summary>
public sealed class MovieMixerControl : UserControl
{
    /// <summary>
    /// Lays the page out top to bottom inside one scrolling panel, using the local Place helper for
    /// every row, so the order of the Place calls is the visual order.
    /// </summary>
    public MovieMixerControl()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        Dock = DockStyle.Fill;
        Size = new Size(1148, 900);   // Mono anchors the 1100-wide rows to the size the panel has when they are added
        BackColor = Theme.Bg;
        Font = Theme.Ui(10f);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(24, 16, 24, 24) };
        Controls.Add(scroll);

        // Running vertical offset shared by every Place call; each placed row moves it down by its
        // height plus an 18-pixel gap.
        int y = 0;
        // Gives the control the fixed 1100 width, anchors it left and right so it stretches with
        // the panel, and adds it before sizing it. AutoSize controls get the larger of h and their
        // preferred height. For example, a header given h=64 that prefers 80 pixels becomes 80
        // tall, and the next row starts 98 pixels lower.
        void Place(Control c, int h)
        {
            c.Location = new Point(0, y);
            c.Width = 1100;
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            scroll.Controls.Add(c);
            int ah = c.AutoSize ? Math.Max(h, c.PreferredSize.Height) : h;
            c.Height = ah;
            y += ah + 18;
        }

        // Header.
        var head = new Panel { AutoSize = true, BackColor = Color.Transparent };
        var sub = new Label { Text = "Drop in a few videos, pick a vibe, and the AI cuts a first draft — no timeline. " +
            "Tap cards to keep or cut, drag the order, trim, then render.",
            Font = Theme.Ui(10f), ForeColor = Theme.TextDim, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        var heading = new Label { Text = "🎬  Movie Mixer", Font = Theme.Ui(20f, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true };
        // With Dock = Top, the control added last is docked first and ends up on top, so the
        // heading is added after the subtitle to sit above it.
        head.Controls.Add(sub);
        head.Controls.Add(heading);
        Place(head, 64);

        // Step 1: footage.
        Place(SectionTitle("1 · Footage", "The videos your movie is cut from."), 30);
        // The list is added before the right-docked button column so the buttons take their width
        // first and the Fill list gets whatever remains.
        var srcPanel = new Panel { Height = 150 };
        _sourceList.Font = Theme.Ui(10f);
        _sourceList.BackColor = Theme.Bg2; _sourceList.ForeColor = Theme.Text; _sourceList.BorderStyle = BorderStyle.FixedSingle;
        _sourceList.Dock = DockStyle.Fill; _sourceList.Margin = new Padding(0, 0, 12, 0);
        var srcBtns = new Panel { Dock = DockStyle.Right, Width = 170, BackColor = Color.Transparent };
        var addBtn = new ModernButton { Text = "＋ Add videos", Style = ModernButtonStyle.Primary, Dock = DockStyle.Top, Height = 44 };
        var clearBtn = new ModernButton { Text = "Clear", Style = ModernButtonStyle.Secondary, Dock = DockStyle.Top, Height = 44, Margin = new Padding(0, 8, 0, 0) };
        addBtn.Click += (_, _) => AddVideos();
        // Clear only empties the source list; cards already on the storyboard stay.
        clearBtn.Click += (_, _) => { _sources.Clear(); RefreshSources(); };
        // Same docking order rule: the Add button is added last so it sits above Clear.
        srcBtns.Controls.Add(clearBtn); srcBtns.Controls.Add(addBtn);
        srcPanel.Controls.Add(_sourceList);
        srcPanel.Controls.Add(srcBtns);
        Place(srcPanel, 150);

        // Step 2: vibes + auto mix.
        Place(SectionTitle("2 · Vibe", "How should it feel? The AI drafts the storyboard to match."), 30);
        _vibeRow.Height = 92;
        _vibeRow.FlowDirection = FlowDirection.LeftToRight; _vibeRow.WrapContents = false;
        _vibeRow.AutoScroll = true; _vibeRow.Padding = new Padding(0, 0, 0, 4);
        // One large button per vibe, in MixerVibes order, with the vibe's blurb as its tooltip.
        foreach (var vibe in AiEdit.MixerVibes)
        {
            var b = new ModernButton { Text = vibe.Name, Glyph = VibeGlyph(vibe.Name), Style = ModernButtonStyle.Secondary,
                Size = new Size(170, 84), Margin = new Padding(0, 0, 12, 0) };
            b.Click += (_, _) => SelectVibe(vibe, b);
            _vibeBtns.Add(b);
            _vibeRow.Controls.Add(b);
            var tip = new ToolTip();
            tip.SetToolTip(b, vibe.Blurb);
        }
        // _vibe starts as MixerVibes[0], and the buttons were created in that order, so index 0 is
        // that vibe's button and gets highlighted.
        SelectVibe(_vibe, _vibeBtns[0]);
        Place(_vibeRow, 92);

        var mixRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, BackColor = Color.Transparent };
        _mixBtn.Text = "✨  Auto-Mix my movie"; _mixBtn.Glyph = "✨";
        _mixBtn.Style = ModernButtonStyle.Primary;
        _mixBtn.Size = new Size(260, 48);
        _mixBtn.Margin = new Padding(0, 0, 12, 0);
        // AutoMixAsync handles its own errors and cancellation, so awaiting it here does not let
        // exceptions escape the click handler.
        _mixBtn.Click += async (_, _) => await AutoMixAsync();
        mixRow.Controls.Add(_mixBtn);
        var peopleWrap = new Panel { Width = 190, Height = 48, BackColor = Color.Transparent };
        var peopleToggle = new ToggleSwitch { Location = new Point(0, 11) };
        // The toggle only records the flag; it is read when Auto-Mix runs, so changing it
        // afterwards has no effect on an existing draft.
        peopleToggle.CheckedChanged += (_, _) => _peopleFirst = peopleToggle.Checked;
        var peopleLbl = new Label { Text = "👤 People first", Font = Theme.Ui(10f), ForeColor = Theme.TextDim,
            Location = new Point(56, 0), Size = new Size(130, 48), TextAlign = ContentAlignment.MiddleLeft };
        Theme.Tip(new ToolTip(), peopleWrap, "When on, the AI puts shots with people first and aims the virtual camera at them.");
        peopleWrap.Controls.Add(peopleToggle);
        peopleWrap.Controls.Add(peopleLbl);
        mixRow.Controls.Add(peopleWrap);
        var mixHint = new Label { Text = "The AI watches every video, scores every shot, and drafts the storyboard below.",
            ForeColor = Theme.TextFaint, Font = Theme.Ui(9.5f), AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(0, 14, 0, 0) };
        mixRow.Controls.Add(mixHint);
        Place(mixRow, 52);

        // Step 3: storyboard.
        Place(SectionTitle("3 · Storyboard", "Tap a card to keep or cut it. ← → reorders. Trim the edges. This is your movie."), 30);
        _boardCount.Font = Theme.Ui(10f, FontStyle.Bold);
        _boardCount.ForeColor = Theme.TextDim;
        _boardCount.Text = "No draft yet — add videos and hit Auto-Mix.";
        Place(_boardCount, 24);
        // Cards wrap left to right inside a fixed 340-pixel area that scrolls when there are more
        // cards than fit.
        _boardPanel.FlowDirection = FlowDirection.LeftToRight;
        _boardPanel.WrapContents = true;
        _boardPanel.AutoScroll = true;
        _boardPanel.AutoSize = false;
        _boardPanel.BackColor = Theme.Bg;
        Place(_boardPanel, 340);

        // Step 4: finish + render.
        Place(SectionTitle("4 · Finish & render", "Transitions, music, size — then make the movie."), 30);
        var opts = new Panel { Height = 120 };
        int ox = 0;
        // Small factories for labels and buttons placed at absolute positions inside the options
        // panel; ox moves 210 pixels per option column.
        Label Lbl(string tx, int x2, int y2) => new() { Text = tx, ForeColor = Theme.TextDim, Font = Theme.Ui(9.5f),
            Location = new Point(x2, y2), Size = new Size(200, 20) };
        ModernButton Btn(string tx, int x2, int y2, ModernButtonStyle st) => new() { Text = tx, Style = st,
            Location = new Point(x2, y2), Size = new Size(150, 44), Anchor = AnchorStyles.Top | AnchorStyles.Left };
        opts.Controls.Add(Lbl("Transition:", ox, 8));
        _transitionBox.Location = new Point(ox, 32); _transitionBox.Size = new Size(180, 28);
        _transitionBox.DropDownStyle = ComboBoxStyle.DropDownList;
        // RenderAsync maps index 1 to a hard cut and anything else to a crossfade, so the item
        // order here must stay in step with that switch.
        _transitionBox.Items.AddRange(new object[] { "Crossfade", "Hard cut" });
        _transitionBox.SelectedIndex = 0;
        _transitionBox.BackColor = Theme.Bg2; _transitionBox.ForeColor = Theme.Text;
        opts.Controls.Add(_transitionBox); ox += 210;
        opts.Controls.Add(Lbl("Size:", ox, 8));
        _sizeBox.Location = new Point(ox, 32); _sizeBox.Size = new Size(180, 28);
        _sizeBox.DropDownStyle = ComboBoxStyle.DropDownList;
        // RenderAsync maps index 1 to 3840×2160, index 2 to 1080×1920 and anything else to
        // 1920×1080; the labels must match that order.
        _sizeBox.Items.AddRange(new object[] { "1080p  (1920×1080)", "4K  (3840×2160)", "Vertical  (1080×1920)" });
        _sizeBox.SelectedIndex = 0;
        _sizeBox.BackColor = Theme.Bg2; _sizeBox.ForeColor = Theme.Text;
        opts.Controls.Add(_sizeBox); ox += 210;
        opts.Controls.Add(Lbl("Music (optional):", ox, 8));
        var musicBtn = Btn("🎵  Pick music…", ox, 30, ModernButtonStyle.Secondary); musicBtn.Size = new Size(170, 40);
        musicBtn.Click += (_, _) => PickMusic();
        opts.Controls.Add(musicBtn);
        _musicLabel.Text = "No music — just the pictures.";
        _musicLabel.ForeColor = Theme.TextFaint;
        _musicLabel.Font = Theme.Ui(9.5f);
        _musicLabel.Location = new Point(ox + 180, 40);
        _musicLabel.AutoSize = true; _musicLabel.MaximumSize = new Size(420, 0);
        opts.Controls.Add(_musicLabel);
        Place(opts, 120);

        var renderRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, BackColor = Color.Transparent };
        _renderBtn.Text = "🎬  Render movie"; _renderBtn.Glyph = "🎬";
        _renderBtn.Style = ModernButtonStyle.Primary;
        _renderBtn.Size = new Size(240, 48);
        _renderBtn.Margin = new Padding(0, 0, 12, 0);
        _renderBtn.Click += async (_, _) => await RenderAsync();
        renderRow.Controls.Add(_renderBtn);
        _cancelBtn.Text = "Cancel"; _cancelBtn.Size = new Size(120, 48); _cancelBtn.Enabled = false;
        // Only signals the token of the current run; with no run started yet, _cts is null and the
        // click does nothing.
        _cancelBtn.Click += (_, _) => _cts?.Cancel();
        renderRow.Controls.Add(_cancelBtn);
        Place(renderRow, 56);

        _progress.Dock = DockStyle.Top; _progress.Height = 12;
        var progWrap = new Panel { Height = 16 };
        progWrap.Controls.Add(_progress);
        Place(progWrap, 16);

        _status.Font = Theme.Ui(10f);
        _status.ForeColor = Theme.TextDim;
        _status.Text = "Ready.";
        Place(_status, 26);
        _log.Multiline = true; _log.ReadOnly = true; _log.ScrollBars = ScrollBars.Vertical;
        _log.BackColor = Theme.Bg0; _log.ForeColor = Theme.TextDim;
        // A monospace font keeps the logged ffmpeg output aligned.
        _log.Font = new Font(FontFamily.GenericMonospace, 9f);
        Place(_log, 130);

        // The subtitle is added before the title, so by the docking rule the title sits above it.
        Panel SectionTitle(string title, string sub)
        {
            var p = new Panel { AutoSize = true, BackColor = Color.Transparent };
            var s = new Label { Text = sub, Font = Theme.Ui(9.5f), ForeColor = Theme.TextFaint,
                Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var t = new Label { Text = title, Font = Theme.Ui(13f, FontStyle.Bold), ForeColor = Theme.Text,
                Dock = DockStyle.Top, AutoSize = true };
            p.Controls.Add(s); p.Controls.Add(t);
            return p;
        }
    }

    /// <summary>
    /// Known vibe names get their own glyph; any other name falls back to the sparkle.
    /// </summary>
    private static string VibeGlyph(string name) => name switch { "Epic" => "🏔️", "Action" => "⚡", "Chill" => "🌊", "Story" => "📖", _ => "✨" };

    // ---------- public API ----------

    /// <summary>Adds shots to the storyboard as board cards, ready for a
    /// quick manual pass.</summary>
    public void AddShots(IEnumerable<AiEdit.MixerShot> shots)
    {
        foreach (var s in shots)
        {
            if (!_sources.Contains(s.Source)) _sources.Add(s.Source);
            _board.Add(new BoardShot { Shot = s });
        }
        RefreshSources();
        RebuildBoard();
        // Fire-and-forget on purpose: thumbnails arrive later and each one triggers its own board
        // rebuild.
        _ = ExtractThumbsAsync();
        SetStatus($"{_board.Count} shots on the storyboard.");
    }

    // ---------- board state ----------

    private sealed class BoardShot
    {
        public AiEdit.MixerShot Shot = default!;
        public double TrimIn;
        public double TrimOut;
        public string? ThumbPath;
        public bool Included = true;

        /// <summary>
        /// Applies the trims to a copy of Shot; the stored Shot is never changed. If less than 0.2
        /// s would remain, the trims are ignored. Example: a shot from 10 to 14 s with trims of 2
        /// and 1.5 gives 12 to 12.5, but trims of 3 and 1 give 13 to 13, so the full 10 to 14 range
        /// is returned.
        /// </summary>
        public AiEdit.MixerShot Effective()
        {
            var s = Shot.StartSec + TrimIn;
            var e = Shot.EndSec - TrimOut;
            if (e <= s + 0.2) { s = Shot.StartSec; e = Shot.EndSec; }
            return Shot with { StartSec = s, EndSec = e };
        }
    }

    private void SelectVibe(AiEdit.MixerVibe vibe, ModernButton btn)
    {
        _vibe = vibe;
        // Highlight follows button identity, so exactly the clicked button shows as selected.
        foreach (var b in _vibeBtns) b.Selected = ReferenceEquals(b, btn);
    }

    private void AddVideos()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Add videos to the movie",
            Filter = "Videos|*.mp4;*.360;*.mov;*.mkv|All files|*.*",
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        foreach (var f in dlg.FileNames)
            if (!_sources.Contains(f)) _sources.Add(f);
        RefreshSources();
    }

    private void RefreshSources()
    {
        _sourceList.Items.Clear();
        // Only file names are shown; the full paths stay in _sources in the same order.
        foreach (var s in _sources) _sourceList.Items.Add(Path.GetFileName(s));
    }

    private void PickMusic()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Pick a music track",
            Filter = "Audio|*.mp3;*.m4a;*.wav;*.aac;*.flac|All files|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The chosen track is only stored here; it takes effect at render time.
        _music = dlg.FileName;
        _musicLabel.Text = "🎵 " + Path.GetFileName(_music);
        _musicLabel.ForeColor = Theme.Text;
    }

    /// <summary>
    /// The ffmpeg path is looked up once and cached in _ffmpeg for later calls.
    /// </summary>
    private async Task<string> EnsureFfmpegAsync(IProgress<string> log, CancellationToken ct)
        => _ffmpeg ??= await ToolPaths.EnsureFfmpegAsync(log, ct);

    // ---------- UI helpers ----------

    private void SetStatus(string text, Color? color = null)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(text, color));
            return;
        }
        _status.Text = text;
        _status.ForeColor = color ?? Theme.TextDim;
    }

    // ---------- auto-mix ----------

    private static string ShotKey(AiEdit.MixerShot s) => s.Source.ToLowerInvariant() + "|" + s.StartSec.ToString("0.##");

    /// <summary>Does this shot frame contain people? Headless detect pass on
    /// one downscaled mid-shot frame.</summary>
    private static async Task<double> ProbePeopleAsync(string ffmpeg, AiEdit.MixerShot shot,
        Microsoft.ML.OnnxRuntime.InferenceSession det, CancellationToken ct)
    {
        // A unique temp file per probe, so parallel or repeated probes never read each other's
        // frame.
        var raw = Path.Combine(Path.GetTempPath(), "mf_" + Guid.NewGuid().ToString("N") + ".raw");
        try
        {
            // Takes one frame from the middle of the shot, scaled to 320×320 raw RGB, so a
            // complete frame is 320×320×3 = 307200 bytes.
            double t = (shot.StartSec + shot.EndSec) / 2;
            var cmd = $"-hide_banner -y -ss {t.ToString("0.###", Inv)} -i \"{shot.Source}\" -frames:v 1 " +
                      $"-vf \"scale=320:320\" -an -f rawvideo -pix_fmt rgb24 \"{raw}\"";
            await FfmpegRunner.RunAsync(ffmpeg, cmd, 2, new Progress<double>(_ => { }),
                new Progress<string>(_ => { }), ct);
            var data = await File.ReadAllBytesAsync(raw, ct);
            // A short file means no usable frame and scores 0. Any failure also returns 0, and the
            // caller treats 0 as no people. The temp file is removed either way.
            return data.Length >= 320 * 320 * 3 ? AiAnalyzer.PersonPresence(det, data, 320, 320) : 0;
        }
        catch { return 0; }
        finally { try { File.Delete(raw); } catch { } }
    }

    /// <summary>
    /// Same UI-thread marshalling as SetStatus, so the Progress callbacks from background work can
    /// log safely.
    /// </summary>
    private void AppendLog(string line)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(() => AppendLog(line));
            return;
        }
        _log.AppendText(line + Environment.NewLine);
    }

    /// <summary>
    /// Analyses every source, builds a vibe draft, optionally puts shots with people first,
    /// auto-frames 360° shots, and then replaces the whole storyboard with the result.
    /// </summary>
    private async Task AutoMixAsync()
    {
        // _busy is shared with RenderAsync, so a mix cannot start while a render or another mix is
        // running.
        if (_busy) return;
        if (_sources.Count == 0) { SetStatus("Add some videos first.", Theme.Warning); return; }
        // RequireModels throws when the needed models are missing; its message becomes the status
        // and nothing else is started.
        try { AiEdit.RequireModels(needChat: true, needGrade: false); }
        catch (Exception ex) { SetStatus(ex.Message, Theme.Danger); return; }

        _busy = true;
        _mixBtn.Enabled = false;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var log = new Progress<string>(AppendLog);
        // Analysis fills only 0 to 0.9 of the bar. Each source owns an equal slice: detection
        // covers its first 70% and scoring the rest. Example: with 4 sources, source k=1 at
        // detection f=0.5 reports (1+0.35)/4 = 0.3375, shown as 0.30375.
        IProgress<double> prog = new Progress<double>(f => { if (!_progress.IsDisposed) _progress.Fraction = f * 0.9; });
        _log.Clear();
        try
        {
            var ffmpeg = await EnsureFfmpegAsync(log, ct);
            var perVideo = new List<(string Path, List<AiShot> Shots)>();
            // Probe results are kept per path, ignoring case, so the 360° check below can look up
            // a shot's source without probing again.
            var probes = new Dictionary<string, ProbeInfo>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _sources.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var src = _sources[i];
                // Copying i gives each progress lambda its own fixed index.
                int k = i;   // the progress callbacks run later, when i may have moved on
                SetStatus($"AI watching {Path.GetFileName(src)}… ({i + 1}/{_sources.Count})");
                var info = await Converter.ProbeAsync(ffmpeg, src, ct);
                probes[src] = info;
                var p = new ToolParams
                {
                    SourceFormat = info.DetectedFormat,
                    SourceVideoStreams = info.VideoStreams,
                    ClipDurationSec = info.Duration.TotalSeconds,
                    HasAudio = info.AudioStreams > 0,
                };
                var det = await AiEdit.DetectShotsAsync(ffmpeg, src, info, p, log,
                    new Progress<double>(f => prog.Report((k + f * 0.7) / _sources.Count)), ct);
                var scored = await AiEdit.ScoreShotsAsync(ffmpeg, src, p, det.Shots, det.TinyFrames,
                    det.FrameCount, det.Fps, log,
                    new Progress<double>(f => prog.Report((k + 0.7 + 0.3 * f) / _sources.Count)), ct);
                perVideo.Add((src, scored));
            }
            var draft = AiEdit.BuildDraft(perVideo, _vibe);

            // People-first: probe each shot for people, move the shots with
            // people to the front (otherwise keeping draft order) and mark them
            // for face-aware framing.
            var peopleShots = new HashSet<string>();
            // The people pass is skipped when it is off, when the draft has fewer than two shots,
            // or when the detector model is not ready.
            if (_peopleFirst && draft.Count > 1 && AiAnalyzer.DetectReady)
            {
                SetStatus("👤 People-first: checking shots for people…");
                try
                {
                    // One detector session is opened for the whole pass and disposed at the end of
                    // this block.
                    using var det = OnnxSessions.Create(AiAnalyzer.DetectPath);
                    var ranked = new List<(AiEdit.MixerShot Shot, int Order, double People)>();
                    for (int i = 0; i < draft.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var shot = draft[i];
                        double pr = await ProbePeopleAsync(ffmpeg, shot, det, ct);
                        ranked.Add((shot, i, pr));
                        if (pr > 0.5) peopleShots.Add(ShotKey(shot));
                    }
                    // Stable ordering: shots scoring above 0.5 come first, and ties keep their
                    // draft position. Example: A, B, C scoring 0.2, 0.9, 0.7 become B, C, A. If
                    // anything in this block throws, the draft keeps its original order and the
                    // error is only logged.
                    draft = ranked.OrderByDescending(r => r.People > 0.5).ThenBy(r => r.Order).Select(r => r.Shot).ToList();
                }
                catch (Exception ex) { AppendLog("People-first probe failed: " + ex.Message); }
            }

            // Auto-frame every 360° shot.
            var framed = new List<AiEdit.MixerShot>();
            for (int i = 0; i < draft.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var shot = draft[i];
                // Only shots whose source probe was recorded and classed as 360° are tracked; all
                // others pass through unchanged.
                if (probes.TryGetValue(shot.Source, out var info) &&
                    AiEdit.Is360Source((info.DetectedFormat, info.VideoStreams, info.Width, info.Height)))
                {
                    SetStatus($"AI framing shot {i + 1}/{draft.Count}…");
                    try
                    {
                        var p = new ToolParams
                        {
                            SourceFormat = info.DetectedFormat,
                            SourceVideoStreams = info.VideoStreams,
                            SourceWidth = info.Width,
                            SourceHeight = info.Height,
                        };
                        // The first keyframe sets the shot's static yaw and pitch. An empty key
                        // list throws here and falls into the catch below, which gives a static
                        // frame.
                        var res = await AiAnalyzer.TrackRangeAsync(ffmpeg, shot.Source, p, shot.StartSec, shot.DurationSec, log, ct);
                        var k0 = res.Keys[0];
                        var fmode = res.Mode;
                        // Shots found to contain people get a face-aware tag on their frame mode,
                        // unless the tracker already reported one.
                        if (peopleShots.Contains(ShotKey(shot)) && !fmode.Contains("face-aware")) fmode += " · 👤 face-aware";
                        shot = shot with { CamKeys = res.Keys, YawDeg = k0.YawDeg, PitchDeg = k0.PitchDeg, AutoFramed = true, FrameMode = fmode };
                        AppendLog($"Framed {Path.GetFileName(shot.Source)} {shot.StartSec:0.0}s–{shot.EndSec:0.0}s: {res.Mode}.");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        AppendLog("Auto-frame failed, using level view: " + ex.Message);
                        shot = shot with { AutoFramed = true, FrameMode = "static" };
                    }
                }
                framed.Add(shot);
            }

            // The new draft replaces every card, so any earlier trims, cuts and order changes are
            // lost.
            _board.Clear();
            foreach (var s in framed) _board.Add(new BoardShot { Shot = s });
            RebuildBoard();
            SetStatus(framed.Count == 0
                ? "The AI couldn't find keepers — try more footage."
                : $"Draft ready: {framed.Count} shots, {_vibe.Name} vibe. Tap cards to fine-tune.", Theme.Success);
            AppendLog($"Auto-Mix ({_vibe.Name}): {framed.Count} shots from {_sources.Count} videos.");
            _ = ExtractThumbsAsync();
        }
        catch (OperationCanceledException)
        {
            SetStatus("Cancelled.");
        }
        catch (Exception ex)
        {
            SetStatus("Auto-Mix failed: " + ex.Message, Theme.Danger);
            AppendLog("ERROR: " + ex);
        }
        finally
        {
            // Runs on every path, so the Mix button and progress bar always return to idle.
            _busy = false;
            _mixBtn.Enabled = true;
            _progress.Fraction = 0;
        }
    }

    // ---------- storyboard cards ----------

    private void RebuildBoard()
    {
        _boardPanel.SuspendLayout();
        var gone = _boardPanel.Controls.Cast<Control>().ToList();
        _boardPanel.Controls.Clear();
        // the old cards are let go once the event that asked for this rebuild, often one of their own, is done
        if (IsHandleCreated) BeginInvoke(new Action(() => gone.ForEach(c => c.Dispose()))); else gone.ForEach(c => c.Dispose());
        for (int i = 0; i < _board.Count; i++)
            _boardPanel.Controls.Add(BuildCard(_board[i], i));
        _boardPanel.ResumeLayout();
        int kept = _board.Count(b => b.Included);
        // The estimate is a plain sum of the included cards' trimmed durations. Example: kept
        // shots of 3 s and 4.5 s show "~7.5 s movie". Transitions do not enter this figure.
        double total = _board.Where(b => b.Included).Sum(b => b.Effective().DurationSec);
        _boardCount.Text = _board.Count == 0
            ? "No draft yet — add videos and hit Auto-Mix."
            : $"{kept}/{_board.Count} shots kept · ~{total:0.#} s movie";
    }

    /// <summary>
    /// Card handlers capture the BoardShot and its index at build time. The index stays correct
    /// because every reorder, removal or edit rebuilds all cards.
    /// </summary>
    private Panel BuildCard(BoardShot bs, int index)
    {
        var shot = bs.Effective();
        var card = new Panel
        {
            Size = new Size(228, 316),
            Margin = new Padding(0, 0, 12, 12),
            BackColor = bs.Included ? Theme.Panel : Theme.Bg2,
            Tag = bs,
        };
        card.Paint += (_, e) =>
        {
            // Included cards get a 2-pixel accent border, and cut cards a 1-pixel neutral one.
            var r = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
            using var pen = new Pen(bs.Included ? Theme.Accent : Theme.Border, bs.Included ? 2f : 1f);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.DrawPath(pen, Theme.RoundedRect(r, 10));
        };

        var pic = new PictureBox
        {
            Location = new Point(8, 8), Size = new Size(212, 106),
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg0,
        };
        if (bs.ThumbPath is not null && File.Exists(bs.ThumbPath))
        {
            // The loaded image is disposed together with its PictureBox. A file that fails to load
            // leaves the box blank, because the placeholder painter is only attached when no
            // thumbnail file exists.
            try { var img = Image.FromFile(bs.ThumbPath); pic.Image = img; pic.Disposed += (_, _) => img.Dispose(); } catch { }
        }
        else
        {
            pic.Paint += (_, e) =>
            {
                TextRenderer.DrawText(e.Graphics, "🎬", Theme.Ui(28f), new Rectangle(0, 0, 212, 106), Theme.TextFaint,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
        }
        card.Controls.Add(pic);

        var name = new Label
        {
            Text = shot.Label,
            Font = Theme.Ui(9f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new Point(8, 120), Size = new Size(212, 32),
        };
        card.Controls.Add(name);

        var score = new Label
        {
            Text = $"★ {shot.Score:0.00} · {shot.DurationSec:0.#}s",
            Font = Theme.Ui(9f),
            ForeColor = Theme.Warning,
            Location = new Point(8, 152), Size = new Size(212, 20),
        };
        card.Controls.Add(score);
        var tag = AiEdit.FrameBadge(shot);
        // When the shot has a frame badge, it takes the top text row and the name and score labels
        // move down.
        if (tag.Length > 0)   // top row taken by the frame badge
        {
            var frame = new Label { Text = tag, Font = Theme.Ui(8.5f, FontStyle.Bold), ForeColor = Theme.Success,
                Location = new Point(8, 120), Size = new Size(212, 18) };
            card.Controls.Add(frame);
            name.Location = new Point(8, 138); name.Size = new Size(212, 16);
            score.Location = new Point(8, 154);
        }

        var keep = new CheckBox
        {
            Text = "In the movie", Checked = bs.Included,
            ForeColor = Theme.Text, Font = Theme.Ui(9.5f),
            Location = new Point(8, 174), Size = new Size(120, 24),
            BackColor = Color.Transparent,
        };
        // Toggling rebuilds the whole board so the card colour, border, kept count and total
        // length all update.
        keep.CheckedChanged += (_, _) => { bs.Included = keep.Checked; RebuildBoard(); };
        card.Controls.Add(keep);

        var moveLeft = new ModernButton { Text = "←", Size = new Size(44, 32), Location = new Point(132, 172), Style = ModernButtonStyle.Secondary };
        var moveRight = new ModernButton { Text = "→", Size = new Size(44, 32), Location = new Point(180, 172), Style = ModernButtonStyle.Secondary };
        // MoveCard ignores moves past either end, so ← on the first card and → on the last do
        // nothing.
        moveLeft.Click += (_, _) => MoveCard(index, -1);
        moveRight.Click += (_, _) => MoveCard(index, 1);
        card.Controls.Add(moveLeft); card.Controls.Add(moveRight);

        var trimLbl = new Label { Text = "Trim start / end (s):", Font = Theme.Ui(9f), ForeColor = Theme.TextFaint,
            Location = new Point(8, 206), Size = new Size(212, 18) };
        card.Controls.Add(trimLbl);
        // Trims range from 0 to 60 s in 0.5 s steps. Effective ignores any pair of trims that
        // would leave 0.2 s or less.
        var numIn = new NumericUpDown
        {
            Minimum = 0, Maximum = 60, DecimalPlaces = 1, Increment = 0.5M, Value = (decimal)bs.TrimIn,
            Location = new Point(8, 226), Size = new Size(100, 24),
            BackColor = Theme.Bg2, ForeColor = Theme.Text,
        };
        var numOut = new NumericUpDown
        {
            Minimum = 0, Maximum = 60, DecimalPlaces = 1, Increment = 0.5M, Value = (decimal)bs.TrimOut,
            Location = new Point(120, 226), Size = new Size(100, 24),
            BackColor = Theme.Bg2, ForeColor = Theme.Text,
        };
        // Every trim step rebuilds the board so the card's duration and the total length reflect
        // the new range.
        numIn.ValueChanged += (_, _) => { bs.TrimIn = (double)numIn.Value; RebuildBoard(); };
        numOut.ValueChanged += (_, _) => { bs.TrimOut = (double)numOut.Value; RebuildBoard(); };
        card.Controls.Add(numIn); card.Controls.Add(numOut);

        var remove = new ModernButton { Text = "✕ Remove", Size = new Size(104, 32), Location = new Point(8, 262), Style = ModernButtonStyle.Danger };
        // Removes this entry by reference, so an identical shot elsewhere on the board stays.
        remove.Click += (_, _) => { _board.Remove(bs); RebuildBoard(); };
        card.Controls.Add(remove);

        var similar = new ModernButton { Text = "🔎 Similar", Size = new Size(100, 32), Location = new Point(120, 262), Style = ModernButtonStyle.Secondary };
        var tip = new ToolTip();
        tip.SetToolTip(similar, "Find library shots that look like this one and add them to the storyboard.");
        // The tooltip is tied to the button's lifetime, so rebuilding the board disposes it along
        // with the old card.
        similar.Disposed += (_, _) => tip.Dispose();
        similar.Click += (_, _) => FindSimilar(bs);
        card.Controls.Add(similar);

        return card;
    }

    /// <summary>
    /// Describes the card's trimmed shot from its stored scores, without re-analysing it, and opens
    /// the similar-shot search. A path FileInfo rejects ends this quietly, and a missing file is
    /// described with size 0 and the current time.
    /// </summary>
    private void FindSimilar(BoardShot bs)
    {
        var shot = bs.Effective();
        FileInfo fi;
        try { fi = new FileInfo(shot.Source); } catch { return; }
        // Descriptor from the card's already-chosen shot — no analysis re-run.
        var reference = SmartSearchItems.ForMixerShot(
            shot.Source, shot.StartSec, shot.EndSec, shot.Score, shot.Saliency,
            shot.Motion, shot.FrameMode, ThumbCache.IsPhoto(shot.Source), 0, 0,
            fi.Exists ? fi.Length : 0L, fi.Exists ? fi.LastWriteTimeUtc : DateTime.UtcNow);

        // A shot whose source is already on the board is not added again.
        using var dlg = new SmartSearchDialog(
            SmartSearchDialog.DialogMode.Similar,
            (ct, prog) => SmartSearchItems.BuildLibraryDescriptorsAsync(prog, null, ct),
            reference, shot.Label,
            onOpenFolder: null,
            onUseShot: (d, score) =>
            {
                // The check is by source file, ignoring case, so another range of a file already
                // on the board is also refused.
                if (_board.Any(b => b.Shot.Source.Equals(d.FilePath, StringComparison.OrdinalIgnoreCase)))
                {
                    SetStatus($"“{d.Title}” is already on the storyboard.", Theme.Warning);
                    return;
                }
                // A non-positive length falls back to 30 s. Example: a result from 5 to 5 s is
                // added as 5 to 35 s.
                double dur = d.EndSec - d.StartSec;
                AddShots(new[] { new AiEdit.MixerShot(d.FilePath, d.StartSec, d.StartSec + (dur > 0 ? dur : 30), score, 0, 0, 0, 0, 0, false, null, "") });
                SetStatus($"Added “{d.Title}” to the storyboard.", Theme.Success);
            });
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Swaps the card with its neighbour in direction dir (-1 or +1), then rebuilds so every card
    /// gets its new index.
    /// </summary>
    private void MoveCard(int index, int dir)
    {
        int j = index + dir;
        if (j < 0 || j >= _board.Count) return;
        (_board[index], _board[j]) = (_board[j], _board[index]);
        RebuildBoard();
    }

    // ---------- thumbnails ----------

    private async Task ExtractThumbsAsync()
    {
        string ffmpeg;
        try { ffmpeg = await EnsureFfmpegAsync(new Progress<string>(_ => { }), CancellationToken.None); }
        catch { return; }
        var dir = Path.Combine(ToolPaths.TempDir, "mixthumbs");
        Directory.CreateDirectory(dir);
        // Works on a copy because the user can edit _board between awaits, and changing a list
        // while enumerating it would throw.
        foreach (var bs in _board.ToList())
        {
            if (bs.ThumbPath is not null) continue;
            try
            {
                var shot = bs.Shot;
                double mid = (shot.StartSec + shot.EndSec) / 2;
                // Auto-framed shots aim the thumbnail at the saved yaw/pitch so the card shows
                // the perspective view rather than the equirectangular frame.
                double aimYaw = shot.YawDeg, aimPitch = shot.PitchDeg;
                // Keyframed shots take yaw and pitch from the camera path at the shot's midpoint,
                // with the offset clamped to the range 0 to the shot's duration.
                if (shot.CamKeys is { Count: > 0 })
                {
                    (aimYaw, aimPitch, _, _) = KeyframeReframe.Eval(
                        Math.Clamp(mid - shot.StartSec, 0, shot.DurationSec), shot.CamKeys);
                }
                // Names the file from the source's hash code, the start and end rounded to whole
                // seconds and, for framed shots, the aim angles. An existing file with the same
                // name is reused without running ffmpeg.
                var thumb = Path.Combine(dir, $"t{shot.Source.GetHashCode():x}{shot.StartSec:0}{shot.EndSec:0}" +
                                              (shot.AutoFramed ? $"f{aimYaw:0}{aimPitch:0}" : "") + ".jpg");
                if (!File.Exists(thumb))
                {
                    var info = await Converter.ProbeAsync(ffmpeg, shot.Source, CancellationToken.None);
                    var p = new ToolParams { SourceFormat = info.DetectedFormat, SourceVideoStreams = info.VideoStreams };
                    // Framed shots are rendered as a 90° flat view of 320×180 aimed at the chosen
                    // angles; other shots are simply scaled to 320×160. WithSourceUnwrap adds
                    // whatever the source format needs before this.
                    string proj = shot.AutoFramed
                        ? "scale=640:320," +
                          $"v360=equirect:flat:yaw={aimYaw.ToString("0.###", Inv)}:" +
                          $"pitch={aimPitch.ToString("0.###", Inv)}:h_fov=90:w=320:h=180,format=yuv420p"
                        : "scale=320:160,format=yuv420p";
                    var (vf, vmap) = ToolRecipes.WithSourceUnwrap(p, proj);
                    var args = $"-hide_banner -y -ss {mid.ToString("0.###", Inv)} -i {ToolRecipes.Q(shot.Source)} " +
                               $"{vf}{vmap}-frames:v 1 -q:v 4 {ToolRecipes.Q(thumb)}";
                    await FfmpegRunner.RunAsync(ffmpeg, args, 1, new Progress<double>(_ => { }),
                        new Progress<string>(_ => { }), CancellationToken.None);
                }
                // The card only takes the path once the file really exists, so a failed extraction
                // leaves the placeholder and is retried on the next pass.
                if (File.Exists(thumb))
                {
                    bs.ThumbPath = thumb;
                    RebuildBoard();
                }
            }
            catch { /* thumbnail is cosmetic */ }
        }
    }

    // ---------- render ----------

    /// <summary>Source format map for a shot list — the filter preamble needs it per input.</summary>
    private static async Task<Dictionary<string, (InputFormat Format, int VideoStreams, int Width, int Height)>> ProbeSourcesAsync(
        string ffmpeg, List<AiEdit.MixerShot> shots, CancellationToken ct)
    {
        var info = new Dictionary<string, (InputFormat, int, int, int)>(StringComparer.OrdinalIgnoreCase);
        foreach (var src in shots.Select(s => s.Source).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var p = await Converter.ProbeAsync(ffmpeg, src, ct);
                info[src] = (p.DetectedFormat, p.VideoStreams, p.Width, p.Height);
            }
            catch
            {
                info[src] = (InputFormat.EquirectPassthrough, 1, 0, 0);
            }
        }
        return info;
    }

    /// <summary>
    /// Renders the included cards, in board order and with trims applied, to one output file with
    /// the chosen transition, size and optional music.
    /// </summary>
    private async Task RenderAsync()
    {
        if (_busy) return;
        // Uses the trimmed ranges, so what is rendered matches what the cards show.
        var kept = _board.Where(b => b.Included).Select(b => b.Effective()).ToList();
        if (kept.Count == 0) { SetStatus("Nothing to render — keep at least one card.", Theme.Warning); return; }

        _busy = true;
        _renderBtn.Enabled = false;
        _cancelBtn.Enabled = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var log = new Progress<string>(AppendLog);
        var prog = new Progress<double>(f => { if (!_progress.IsDisposed) _progress.Fraction = f; });
        _log.Clear();
        try
        {
            var ffmpeg = await EnsureFfmpegAsync(log, ct);
            var trans = _transitionBox.SelectedIndex == 1 ? "cut" : "fade";
            (int w, int h) = _sizeBox.SelectedIndex switch
            {
                1 => (3840, 2160),
                2 => (1080, 1920),
                _ => (1920, 1080),
            };
            // The expected length drives both the status text and the runner's progress fraction.
            double total = AiEdit.MixerDuration(kept, trans);
            // The output file is named from the first kept shot's source.
            var output = ToolRecipes.OutputName(kept[0].Source, "moviemix", ".mp4");
            SetStatus($"Rendering your movie (~{total:0.#} s)…");
            AppendLog($"Render: {kept.Count} shots, {trans}, {w}×{h}" +
                      (_music is not null ? ", music " + Path.GetFileName(_music) : ""));
            var sources = await ProbeSourcesAsync(ffmpeg, kept, ct);
            var args = AiEdit.BuildMixerArgs(kept, output, 30, w, h, false, trans, _music, sources);
            // Unlike Auto-Mix, render progress uses the full 0 to 1 range of the bar.
            await FfmpegRunner.RunAsync(ffmpeg, args, total, prog, log, ct, output);
            SetStatus($"Done — saved {Path.GetFileName(output)}", Theme.Success);
            AppendLog($"Saved: {output}");
        }
        catch (OperationCanceledException)
        {
            SetStatus("Cancelled.");
        }
        catch (Exception ex)
        {
            SetStatus("Render failed: " + ex.Message, Theme.Danger);
            AppendLog("ERROR: " + ex);
        }
        finally
        {
            // Always re-enables Render and disables Cancel, whether the run finished, was
            // cancelled or failed.
            _busy = false;
            _renderBtn.Enabled = true;
            _cancelBtn.Enabled = false;
            _progress.Fraction = 0;
        }
    }

    // ---------- fields ----------

    private bool _peopleFirst;      // People-first framing pass

    /// <summary>
    /// Cached after the first successful lookup by EnsureFfmpegAsync.
    /// </summary>
    private string? _ffmpeg;
    private string? _music;
    /// <summary>
    /// Shared guard for Auto-Mix and render; only one long operation can run at a time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Replaced at the start of each mix or render, so Cancel always targets the latest run.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Numbers written into ffmpeg arguments use this culture, so decimals always use a dot
    /// whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Storyboard state in display order; render and the kept count both follow this order.
    /// </summary>
    private readonly List<BoardShot> _board = new();
    private AiEdit.MixerVibe _vibe = AiEdit.MixerVibes[0];
    private readonly ListBox _sourceList = new();
    private readonly FlowLayoutPanel _vibeRow = new();
    private readonly FlowLayoutPanel _boardPanel = new();
    private readonly Label _status = new(), _boardCount = new(), _musicLabel = new();
    private readonly ModernProgressBar _progress = new();
    private readonly TextBox _log = new();
    private readonly ComboBox _transitionBox = new(), _sizeBox = new();
    private readonly ModernButton _mixBtn = new(), _renderBtn = new(), _cancelBtn = new();
    private readonly List<ModernButton> _vibeBtns = new();
    /// <summary>
    /// Full source paths in the order they are analysed by Auto-Mix.
    /// </summary>
    private readonly List<string> _sources = new();
}
