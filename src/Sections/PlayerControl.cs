/*
 * Plays a video file inside a Windows Forms section, painting each decoded frame either into a
 * flat PictureBox or into an interactive 360° viewer. A bottom transport row drives play/pause,
 * seeking, volume, fullscreen, snapshots and chapter markers. LoadVideoAsync cancels any earlier
 * load, closes the previous engine, opens a new PlayerEngine, subscribes to its frame, end and
 * error events, then starts a 250 ms timer that keeps the time label and seek bar in step. Engine
 * callbacks post their UI work through BeginInvoke. Hiding the section closes the engine, any
 * fullscreen window and the 360° viewer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DordaRia.Controls;
using DordaRia.Engine;
using DordaRia.Sections.Player;

namespace DordaRia.Sections;

/// <summary>Built-in media player — full controls plus 360° preview of 360° files.</summary>
public sealed class PlayerControl : UserControl, ISectionLifecycle
{
    private readonly PictureBox _video;
    private readonly Video360Viewer _viewer360;
    private readonly Label _title;
    /// <summary>
    /// _btnViewMode is only made visible when the open file is a 360° file.
    /// </summary>
    private readonly ModernButton _btnPlay, _btnViewMode, _btnSnap, _btnChapter;

    // The full path of the open video (for snapshot/chapter output).
    private string _mediaPath;
    private readonly TrackBar _seek, _volume;
    private readonly Label _time;
    private readonly ModernButton _btnFull, _btnBrowse;
    private readonly Control _emptyState;
    private readonly Panel _transport;
    private readonly System.Windows.Forms.Timer _uiTimer;
    private PlayerEngine _engine;
    /// <summary>
    /// _playing records what this control last asked the engine to do; _wasPlayingBeforeSeek is
    /// captured when a seek drag starts; _flatMode is the user's choice to show a 360° file as a
    /// flat panorama.
    /// </summary>
    private bool _playing, _seekDragging, _wasPlayingBeforeSeek, _flatMode;
    /// <summary>
    /// Each LoadVideoAsync call replaces this source, so an older open that is still running sees
    /// its token cancelled.
    /// </summary>
    private CancellationTokenSource _loadCts;
    /// <summary>
    /// Non-null while the fullscreen window is open; ToggleFullscreen uses it as its on/off state.
    /// </summary>
    private Form _fsForm;

    public PlayerControl()
    {
        BackColor = Theme.Bg0;
        Dock = DockStyle.Fill;

        _title = new Label { Text = "Player", Font = Theme.Ui(13f, FontStyle.Bold), ForeColor = Theme.Text,
            Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0),
            BackColor = Theme.Bg };

        _video = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.Black, SizeMode = PictureBoxSizeMode.Zoom };
        _video.DoubleClick += (_, _) => ToggleFullscreen();

        // Interactive 360° viewer (drag to look around) — shown instead of the flat frame for 360 files.
        _viewer360 = new Video360Viewer { Dock = DockStyle.Fill, Visible = false };
        _viewer360.DoubleClick += (_, _) => ToggleFullscreen();
        // If the 3D view can't be used, drop back to the flat panorama automatically.
        _viewer360.ViewFailed += () => { try { BeginInvoke(new Action(ApplyViewMode)); } catch { } };
        Theme.Tip(new ToolTip(), _viewer360, "Drag to look around • Scroll to zoom • Double-click for fullscreen");

        _emptyState = Theme.EmptyState("▶", "No video loaded",
            "Double-click a video in the Library — or drop one here.");
        _emptyState.Dock = DockStyle.Fill;
        // The empty-state panel is a child of the PictureBox, so it covers the frame area until a
        // load begins.
        _video.Controls.Add(_emptyState);

        // Both the PictureBox and the control itself accept drops, so a file dropped anywhere in
        // the section is handled.
        _video.AllowDrop = true;
        _video.DragEnter += OnDragEnter;
        _video.DragDrop += OnDragDrop;
        AllowDrop = true;
        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;

        // transport
        _transport = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Theme.Bg, Padding = new Padding(12, 8, 12, 8) };
        _btnPlay = new ModernButton { Text = "▶  Play", Width = 104, Height = 44, Font = Theme.Ui(11f, FontStyle.Bold) };
        _btnPlay.Click += async (_, _) => await TogglePlayAsync();

        _btnViewMode = new ModernButton { Text = "🌐 3D", Width = 64, Height = 40, Visible = false };
        _btnViewMode.Click += (_, _) => ToggleViewMode();
        Theme.Tip(new ToolTip(), _btnViewMode, "Switch between the interactive 3D view and the flat panorama");

        // The slider works in thousandths of the duration: 0 is the start and 1000 is the end.
        _seek = new TrackBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 1000, TickStyle = TickStyle.None, Height = 40 };
        // While the thumb is held, RefreshTransport skips its update so the timer does not drag
        // the thumb back to the playhead.
        _seek.MouseDown += (_, _) => { _seekDragging = true; _wasPlayingBeforeSeek = _playing; };
        // On release it seeks to the thumb, then restarts playback if it was playing when the drag
        // began but has since stopped.
        _seek.MouseUp += async (_, _) => { _seekDragging = false; await SeekToSliderAsync(); if (_wasPlayingBeforeSeek && !_playing) await TogglePlayAsync(); };

        _time = new Label { Text = "0:00 / 0:00", Font = Theme.Ui(9f), ForeColor = Theme.TextDim, AutoSize = true,
            TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(8, 0, 8, 0) };

        _volume = new TrackBar { Minimum = 0, Maximum = 100, Value = 80, TickStyle = TickStyle.None, Width = 100, Height = 40 };
        // The 0–100 slider maps to 0.0–1.0. With no engine the change is ignored; LoadVideoAsync
        // applies the current value when a file opens.
        _volume.ValueChanged += (_, _) => _engine?.SetVolume(_volume.Value / 100f);
        Theme.Tip(new ToolTip(), _volume, "Volume");

        _btnFull = new ModernButton { Text = "⛶", Width = 48, Height = 40 };
        _btnFull.Click += (_, _) => ToggleFullscreen();
        Theme.Tip(new ToolTip(), _btnFull, "Fullscreen");

        _btnSnap = new ModernButton { Text = "📷", Width = 48, Height = 40 };
        _btnSnap.Click += async (_, _) => await SnapshotAsync();
        Theme.Tip(new ToolTip(), _btnSnap, "Save a snapshot of this frame (S)");

        _btnChapter = new ModernButton { Text = "📑+", Width = 56, Height = 40 };
        _btnChapter.Click += (_, _) => AddChapterAtPlayhead();
        Theme.Tip(new ToolTip(), _btnChapter, "Add a chapter marker here (C)");

        _btnBrowse = new ModernButton { Text = "Open…", Width = 80, Height = 40 };
        _btnBrowse.Click += (_, _) =>
        {
            using var d = new OpenFileDialog
            {
                Title = "Open a video",
                Filter = "Videos|*.mp4;*.mov;*.mkv;*.360;*.avi;*.webm|All files|*.*"
            };
            // The load is not awaited; LoadVideoAsync shows its own message box when opening
            // fails.
            if (d.ShowDialog(this) == DialogResult.OK) LoadVideoAsync(d.FileName);
        };

        // The order of the Add calls below is the left-to-right order of the transport row.
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = false };
        row.Controls.Add(_btnPlay);
        row.Controls.Add(_btnViewMode);
        row.Controls.Add(_seek);
        row.Controls.Add(_time);
        row.Controls.Add(_volume);
        row.Controls.Add(_btnFull);
        row.Controls.Add(_btnSnap);
        row.Controls.Add(_btnChapter);
        row.Controls.Add(_btnBrowse);
        _transport.Controls.Add(row);

        // Docking is laid out in reverse order of addition. The title and transport, added last,
        // claim their edges first, and the two Fill views share the space that remains.
        Controls.Add(_viewer360);
        Controls.Add(_video);
        Controls.Add(_transport);
        Controls.Add(_title);

        _uiTimer = new System.Windows.Forms.Timer { Interval = 250 };
        _uiTimer.Tick += (_, _) => RefreshTransport();

        Theme.ApplyDark(this);
    }

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        // Only file drops get the Copy effect; anything else keeps None, so the drop is refused.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
    }

    private void OnDragDrop(object sender, DragEventArgs e)
    {
        var files = e.Data?.GetData(DataFormats.FileDrop) as string[];
        // Uses the first dropped file with a known video extension and ignores the rest.
        var path = files?.FirstOrDefault(IsVideo);
        if (path != null) LoadVideoAsync(path);
    }

    /// <summary>
    /// The extension is lower-cased before the check, so "CLIP.MP4" matches; a path with no
    /// extension matches nothing.
    /// </summary>
    private static bool IsVideo(string p) =>
        new[] { ".mp4", ".mov", ".mkv", ".360", ".avi", ".webm" }.Contains(Path.GetExtension(p).ToLowerInvariant());

    public async Task LoadVideoAsync(string path)
    {
        // Cancelling the previous load means only the newest call goes on to install its engine.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;
        _mediaPath = path;

        // ConfigureAwait(true) keeps each continuation on the UI thread, which the label and
        // control updates after it require.
        await CloseEngineAsync().ConfigureAwait(true);
        _title.Text = "Loading " + Path.GetFileName(path) + "…";
        _emptyState.Visible = false;

        try
        {
            var engine = await PlayerEngine.OpenAsync(ToolPaths.FfmpegPath, path, ct).ConfigureAwait(true);
            ct.ThrowIfCancellationRequested(); // a newer open has taken over
            _engine = engine;
            _engine.FrameReady += OnFrame;
            _engine.PlaybackEnded += OnEnded;
            _engine.PlaybackError += OnError;
            _engine.SetVolume(_volume.Value / 100f);
            _title.Text = Path.GetFileName(path) + (_engine.Is360 ? "  •  360°" : "") + $"  •  {_engine.FrameWidth}×{_engine.FrameHeight}";
            // Each newly opened file starts in the 3D view rather than keeping the last file's
            // flat setting.
            _flatMode = false;
            _btnViewMode.Visible = _engine.Is360;
            ApplyViewMode();
            _viewer360.ResetView();
            _playing = false;
            if (Visible) await TogglePlayAsync().ConfigureAwait(true); // left while loading: it waits for Play
            _uiTimer.Start();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _title.Text = "Player";
            _emptyState.Visible = true;
            MessageBox.Show(this, "Couldn't play this video:\n" + ex.Message, "Player", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ToggleViewMode()
    {
        if (_engine == null || !_engine.Is360) return;
        _flatMode = !_flatMode;
        ApplyViewMode();
    }

    private void ApplyViewMode()
    {
        // The 3D viewer is shown only when an engine is open, the file is 360°, flat mode is off
        // and the viewer reports it is available; otherwise the PictureBox is shown.
        bool view360 = _engine != null && _engine.Is360 && !_flatMode && _viewer360.ViewAvailable;
        _viewer360.Visible = view360;
        _video.Visible = !view360;
        _btnViewMode.Text = _flatMode ? "🖼 Flat" : "🌐 3D";
    }

    private async Task TogglePlayAsync()
    {
        if (_engine == null) return;
        // _playing and the button text change only after the engine call completes, so an
        // exception leaves the old state in place.
        if (_playing)
        {
            await _engine.PauseAsync().ConfigureAwait(true);
            _playing = false;
            _btnPlay.Text = "▶  Play";
        }
        else
        {
            await _engine.PlayAsync().ConfigureAwait(true);
            _playing = true;
            _btnPlay.Text = "⏸  Pause";
        }
    }

    private async Task SeekToSliderAsync()
    {
        if (_engine == null || _engine.Duration <= TimeSpan.Zero) return;
        // Example: with a 10-minute duration and the slider at 250, the target is 2.5 minutes.
        var target = TimeSpan.FromTicks((long)(_engine.Duration.Ticks * (_seek.Value / 1000.0)));
        bool resume = _playing;
        // Playback is paused around the seek and resumed afterwards only if it was playing before.
        if (_playing) await _engine.PauseAsync().ConfigureAwait(true);
        _playing = false;
        await _engine.SeekAsync(target).ConfigureAwait(true);
        if (resume) { await _engine.PlayAsync().ConfigureAwait(true); _playing = true; _btnPlay.Text = "⏸  Pause"; }
        else _btnPlay.Text = "▶  Play";
    }

    private void RefreshTransport()
    {
        if (_engine == null || _seekDragging) return;
        var pos = _engine.Position;
        var dur = _engine.Duration;
        // Files of an hour or more show h:mm:ss, shorter ones m:ss; the backslashes escape the
        // colons in the TimeSpan format. Example: 75 s into a 2-minute file gives "1:15 / 2:00".
        var fmt = dur.TotalHours >= 1 ? "h\\:mm\\:ss" : "m\\:ss";
        _time.Text = $"{pos.ToString(fmt)} / {dur.ToString(fmt)}";
        if (dur > TimeSpan.Zero)
        {
            // The long multiply avoids int overflow. Example: 30 s of 120 s gives 250; the clamp
            // keeps a position past the duration inside the slider range.
            int v = (int)(1000L * pos.Ticks / dur.Ticks);
            _seek.Value = Math.Clamp(v, 0, 1000);
        }
    }

    /// <summary>Paints the decoded frame into the preview.</summary>
    private void OnFrame(byte[] bgr24)
    {
        // Frames that arrive after disposal or after the engine was closed are dropped.
        if (IsDisposed || _engine == null) return;
        // 360° files get the interactive 3D viewer; everything else paints to the flat PictureBox.
        if (_viewer360.Visible && _viewer360.ViewAvailable)
        {
            try
            {
                // Width and height are read now, before the posted action runs.
                int w = _engine.FrameWidth, h = _engine.FrameHeight;
                BeginInvoke(new Action(() =>
                {
                    // The engine can be closed between posting and running, so it is checked
                    // again.
                    if (_engine == null) return;
                    _viewer360.ShowFrame(bgr24, w, h);
                    // If showing the frame made the viewer unavailable, the view switches to the
                    // flat PictureBox.
                    if (!_viewer360.ViewAvailable) ApplyViewMode();
                }));
            }
            catch { }
            return;
        }
        try { BeginInvoke(new Action(() => PaintFrame(bgr24))); } catch { }
    }

    private void PaintFrame(byte[] bgr24)
    {
        if (_engine == null) return;
        int w = _engine.FrameWidth, h = _engine.FrameHeight;
        // A new bitmap is built for each frame. GDI+ keeps 24bpp pixels in B,G,R byte order, so
        // the BGR rows copy across unchanged.
        var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        int srcStride = w * 3;
        // Bitmap rows are padded to a multiple of 4 bytes, so rows are copied one by one. Example:
        // width 1001 gives a 3003-byte source row and a 3004-byte destination row.
        int dstStride = bd.Stride;
        unsafe
        {
            byte* dst = (byte*)bd.Scan0;
            fixed (byte* src = bgr24)
            {
                for (int y = 0; y < h; y++)
                    Buffer.MemoryCopy(src + y * srcStride, dst + y * dstStride, srcStride, srcStride);
            }
        }
        bmp.UnlockBits(bd);
        // The new image is set before the old one is disposed, so the PictureBox never holds a
        // disposed image.
        var old = _video.Image;
        _video.Image = bmp;
        old?.Dispose();
    }

    private void OnEnded()
    {
        // When playback ends the controls return to their stopped state, with the seek bar at the
        // start.
        try { BeginInvoke(new Action(() => { _playing = false; _btnPlay.Text = "▶  Play"; _seek.Value = 0; })); } catch { }
    }

    private void OnError(Exception ex)
    {
        // The error message replaces the title text.
        try { BeginInvoke(new Action(() => { _playing = false; _btnPlay.Text = "▶  Play"; _title.Text = "Playback error: " + ex.Message; })); } catch { }
    }

    private void ToggleFullscreen()
    {
        // A second call closes the window; the FormClosed handler then restores the layout.
        if (_fsForm != null) { _fsForm.Close(); _fsForm = null; return; }
        // Use whichever view is currently active (flat panorama or the 3D sphere).
        Control content = _viewer360.Visible ? _viewer360 : _video;
        _fsForm = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            WindowState = FormWindowState.Maximized,
            BackColor = Color.Black,
            TopMost = false
        };
        // The views are re-added in the constructor's order, so the moved view returns here and
        // docking is laid out as before.
        _fsForm.FormClosed += (_, _) =>
        {
            // Put the view back in its place.
            Controls.Add(_viewer360);
            Controls.Add(_video);
            Controls.Add(_transport);
            Controls.Add(_title);
            ApplyViewMode();
            _fsForm = null;
        };
        _fsForm.Controls.Add(content);
        content.Dock = DockStyle.Fill;
        // Esc exits fullscreen
        _fsForm.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) _fsForm.Close(); };
        _fsForm.Show(this);
    }

    private async Task CloseEngineAsync()
    {
        // The timer is stopped and the handlers are removed before disposal, so a closing engine
        // does not reach this control.
        _uiTimer.Stop();
        _playing = false;
        if (_engine != null)
        {
            _engine.FrameReady -= OnFrame;
            _engine.PlaybackEnded -= OnEnded;
            _engine.PlaybackError -= OnError;
            await _engine.DisposeAsync().ConfigureAwait(true);
            _engine = null;
        }
        // Disposes the last painted frame and clears the preview.
        if (_video.Image != null) { _video.Image.Dispose(); _video.Image = null; }
    }

    public void OnShow() { }
    /// <summary>
    /// The close is fire-and-forget, and errors from shutting down the viewer are ignored.
    /// </summary>
    public void OnHide() { CloseEngineAsync(); if (_fsForm != null) { _fsForm.Close(); _fsForm = null; } try { _viewer360.Shutdown(); } catch { } }

    /// <summary>Accelerators handed over while the Player section is active.</summary>
    public void HandlePlayerKey(Keys key)
    {
        // Not awaited; SnapshotAsync reports its own failures through a toast.
        if (key == Keys.S) { _ = SnapshotAsync(); return; }
        if (key == Keys.C) { AddChapterAtPlayhead(); return; }
        if (key == Keys.F) { ToggleFullscreen(); return; }
    }

    // ------------------------------------------------------------------
    // Player → Snapshot / Chapter
    // ------------------------------------------------------------------

    // Grab a JPG of whatever frame is showing right now.
    private async Task SnapshotAsync()
    {
        if (_engine == null || _mediaPath == null)
        {
            ToastHost.Show("Open a video first.", ToastKind.Warning, 3200);
            return;
        }
        try
        {
            var ffmpeg = await ToolPaths.EnsureFfmpegAsync(null, CancellationToken.None);
            double sec = _engine.Position.TotalSeconds;
            // The invariant culture keeps a decimal point in the ffmpeg argument. Example: 12.6 s
            // gives "12.6".
            string seekArg = sec.ToString("0.###", CultureInfo.InvariantCulture);
            var dir = Path.Combine(ToolPaths.AppDataDir, "snapshots");
            Directory.CreateDirectory(dir);
            // The name is the file stem plus rounded seconds, so "trip.mp4" at 12.6 s becomes
            // "trip_13s.jpg". A second snapshot in the same second overwrites it because of -y.
            var outPath = Path.Combine(dir,
                Path.GetFileNameWithoutExtension(_mediaPath) + $"_{sec:0}s.jpg");

            // Placing -ss before -i seeks the input. One frame is written, scaled to 1920 wide
            // with the height kept in proportion and rounded to an even number.
            await FfmpegRunner.RunAsync(ffmpeg,
                $"-hide_banner -y -ss {seekArg} -i \"{_mediaPath}\" -frames:v 1 " +
                $"-vf \"scale=1920:-2\" -q:v 3 \"{outPath}\"",
                3, new Progress<double>(_ => { }), new Progress<string>(_ => { }), CancellationToken.None, outPath);

            ToastHost.Show("📷 Snapshot saved to the gallery.", ToastKind.Success, 3200);
        }
        catch (Exception ex)
        {
            // Only the first line of the error message is shown.
            ToastHost.Show("Snapshot failed: " + ex.Message.Split('\n')[0], ToastKind.Error, 3200);
        }
    }

    // Drop a chapter marker at the current playhead. This only stores it for the file — writing it into
    // the video is done from the Toolbox.
    private void AddChapterAtPlayhead()
    {
        if (_engine == null || _mediaPath == null)
        {
            ToastHost.Show("Open a video first.", ToastKind.Warning, 3200);
            return;
        }
        try
        {
            double sec = _engine.Position.TotalSeconds;
            // The stored chapters are copied and the new one is appended. The whole list is then
            // saved back; with two existing chapters the new one is named "Chapter 3".
            var list = AiMetaStore.Get(_mediaPath).Chapters.ToList();
            list.Add(new Chapter(sec, $"Chapter {list.Count + 1}"));
            AiMetaStore.SetChapters(_mediaPath, list);
            ToastHost.Show($"📑 Chapter {list.Count} added at {sec:0.0}s. Write them to the file from the Toolbox.",
                ToastKind.Success, 3200);
        }
        catch (Exception ex)
        {
            ToastHost.Show("Couldn't add chapter: " + ex.Message.Split('\n')[0], ToastKind.Error, 3200);
        }
    }
}
