/*
 * Draws one sequence's tracks, clips, markers and playhead against a seconds axis, and turns mouse
 * input into events instead of editing the sequence itself. XOf and SecOf convert between seconds
 * and pixels using the scroll start, the zoom and the fixed header column. ClampView keeps the
 * scrollbar, whose units are tenths of a second, in step whenever the sequence, zoom, size or
 * scroll changes. A mouse press hit-tests to choose seeking, razor, selection, a move or a roll.
 * Moves only update a pending delta that painting can show, and the release raises MoveClip or
 * RollEdit once with the final value.
 */
using DordaRia.Controls;

namespace DordaRia.Sections.FilmCraft;

/// <summary>
/// Multi-track timeline: video lanes on top, audio lanes below, shared time
/// ruler, playhead and drag-and-drop clip placement. Double-buffered GDI+.
/// </summary>
public sealed class TimelineView : UserControl
{
    /// <summary>
    /// Pixel layout: tracks stack below the ruler starting at RulerH + 4, and the first HeaderW
    /// pixels of every row hold the track header rather than time.
    /// </summary>
    private const int RulerH = 26, HeaderW = 92, VideoTrackH = 46, AudioTrackH = 34;
    private FcSequenceInfo? _seq;
    private double _viewStartSec;   // scroll position
    private double _pxPerSec = 60;  // zoom
    private double _playheadSec;
    /// <summary>
    /// Selection is kept by ClipId, so it stays valid across repaints.
    /// </summary>
    private readonly HashSet<ulong> _selected = new();
    private readonly HScrollBar _hscroll = new() { Dock = DockStyle.Bottom };

    public event Action<double>? Seek;                       // ruler/playhead scrub → seconds
    public event Action<ulong>? ClipSelected;                // clip id
    public event Action<double>? RazorAt;                    // razor mode click → seconds
    public event Action<ulong, double>? MoveClip;            // clip id → new start sec
    /// <summary>
    /// A positive delta moves the shared cut between the left and right clip later in time.
    /// </summary>
    public event Action<ulong, ulong, double>? RollEdit;     // adjacent pair → delta seconds

    public FcSequenceInfo? Sequence
    {
        get => _seq;
        set { _seq = value; ClampView(); Invalidate(); }
    }

    public double PixelsPerSecond
    {
        get => _pxPerSec;
        set { _pxPerSec = Math.Clamp(value, 8, 600); ClampView(); Invalidate(); }
    }

    public double PlayheadSec
    {
        get => _playheadSec;
        set { _playheadSec = value; Invalidate(); }
    }

    private bool _razorMode;
    public bool RazorMode
    {
        get => _razorMode;
        set { _razorMode = value; Cursor = value ? Cursors.Cross : Cursors.Default; Invalidate(); }
    }

    public IReadOnlyCollection<ulong> SelectedClipIds => _selected;

    /// <summary>Clear the clip selection (e.g. when the active sequence changes).</summary>
    public void ClearSelection()
    {
        _selected.Clear();
        Invalidate();
    }

    public TimelineView()
    {
        DoubleBuffered = true;
        BackColor = Color.Transparent;
        // Scrollbar units are tenths of a second, so Value 125 puts the view start at 12.5 s.
        _hscroll.Scroll += (_, _) => { _viewStartSec = _hscroll.Value / 10.0; Invalidate(); };
        Controls.Add(_hscroll);
        Action themed = () => Invalidate(true);
        ThemeManager.Changed += themed;
        // Unsubscribing from the static event on dispose stops it from keeping this control alive.
        Disposed += (_, _) => ThemeManager.Changed -= themed;
        MouseWheel += OnWheel;
    }

    /// <summary>
    /// Visible span in seconds plus one second of slack, never below 1; e.g. width 692 at 60 px/s
    /// gives 600 / 60 + 1 = 11 s.
    /// </summary>
    private double ViewSeconds => Math.Max(1, (ClientSize.Width - HeaderW) / _pxPerSec + 1);

    private void ClampView()
    {
        // Scroll range covers at least 60 s, so an empty or short sequence still scrolls a minute.
        double total = Math.Max(_seq?.DurationSec ?? 60, 60);
        _hscroll.Minimum = 0;
        _hscroll.Maximum = (int)(total * 10) + 100;
        _hscroll.LargeChange = Math.Max(1, (int)(ViewSeconds * 10));
        // The view start may reach 2 s past the end; e.g. total 120 s with an 11 s view allows
        // starts up to 111 s.
        _viewStartSec = Math.Clamp(_viewStartSec, 0, Math.Max(0, total - ViewSeconds + 2));
        // A WinForms scrollbar's reachable top is Maximum - LargeChange + 1, and assigning a Value
        // outside Minimum..Maximum throws, hence the clamp.
        _hscroll.Value = Math.Clamp((int)(_viewStartSec * 10), _hscroll.Minimum, _hscroll.Maximum - _hscroll.LargeChange + 1);
    }

    /// <summary>
    /// E.g. view start 10 s at 60 px/s puts 12 s at 92 + 2 * 60 = 212 px.
    /// </summary>
    private float XOf(double sec) => HeaderW + (float)((sec - _viewStartSec) * _pxPerSec);
    private double SecOf(float x) => _viewStartSec + (x - HeaderW) / _pxPerSec;

    /// <summary>
    /// Tracks stack in AllTracks order with video rows taller; a track not found gets the y just
    /// below the last track.
    /// </summary>
    private int TrackTop(FcTrack t)
    {
        if (_seq is null) return RulerH + 4;
        int y = RulerH + 4;
        foreach (var tr in _seq.AllTracks)
        {
            if (ReferenceEquals(tr, t)) return y;
            y += tr.IsVideo ? VideoTrackH : AudioTrackH;
        }
        return y;
    }

    private int TrackHeight(FcTrack t) => t.IsVideo ? VideoTrackH : AudioTrackH;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Bg0);
        int w = ClientSize.Width;
        int h = ClientSize.Height - _hscroll.Height;

        if (_seq is null)
        {
            using var hint = Theme.Ui(11);
            TextRenderer.DrawText(g, "No sequence — create or open one to start editing.", hint,
                new Rectangle(HeaderW + 16, 56, w - HeaderW - 32, 40), Theme.TextFaint, TextFormatFlags.WordBreak);
            return;
        }

        // Ruler
        using (var ruler = new SolidBrush(Theme.Bg2)) g.FillRectangle(ruler, 0, 0, w, RulerH);
        // Tick spacing comes from PickStep so labels stay at least 70 px apart; the first tick is
        // the first multiple of the step at or after the view start.
        double step = PickStep();
        double first = Math.Ceiling(_viewStartSec / step) * step;
        using var tickPen = new Pen(Theme.BorderLight);
        using var tickFont = Theme.Ui(8);
        using var tickText = new SolidBrush(Theme.TextDim);
        for (double s = first; s < _viewStartSec + ViewSeconds + step; s += step)
        {
            float x = XOf(s);
            g.DrawLine(tickPen, x, RulerH - 8, x, RulerH);
            var tc = Timecode(s);
            var sz = g.MeasureString(tc, tickFont);
            g.DrawString(tc, tickFont, tickText, x + 3, RulerH - 8 - sz.Height);
        }

        // Tracks
        foreach (var t in _seq.AllTracks)
        {
            int y = TrackTop(t);
            int th = TrackHeight(t);
            using (var lane = new SolidBrush(t.IsVideo ? Theme.Bg : Theme.Bg2)) g.FillRectangle(lane, HeaderW, y, w - HeaderW, th);
            using (var head = new SolidBrush(Theme.Panel)) g.FillRectangle(head, 0, y, HeaderW, th);
            using (var edge = new Pen(Theme.Border)) g.DrawRectangle(edge, 0, y, HeaderW - 1, th - 1);
            string glyph = t.IsVideo ? "🎬" : "🔊";
            using (var name = Theme.Ui(9, FontStyle.Bold)) TextRenderer.DrawText(g, glyph + " " + t.Name, name, new Rectangle(6, y + 4, HeaderW - 10, 22), Theme.TextDim, TextFormatFlags.EndEllipsis);
            if (t.Muted)
                using (var small = Theme.Ui(8)) TextRenderer.DrawText(g, "muted", small, new Rectangle(6, y + 22, HeaderW - 10, 16), Theme.Warning);

            foreach (var clip in t.Clips)
            {
                float x1 = XOf(clip.StartSec), x2 = XOf(clip.EndSec);
                // Clips wholly off screen are skipped, and very short clips still draw 4 px wide.
                if (x2 < HeaderW || x1 > w) continue;
                var rect = new Rectangle((int)x1, y + 3, Math.Max(4, (int)(x2 - x1)), th - 6);
                bool sel = _selected.Contains(clip.ClipId);
                var fill = sel ? Theme.AccentDim : (t.IsVideo ? Theme.Panel : Color.FromArgb(38, 42, 58));
                using (var path = Theme.RoundedRect(rect, 5))
                {
                    using (var body = new SolidBrush(fill)) g.FillPath(body, path);
                    using (var outline = new Pen(sel ? Theme.Accent : Theme.BorderLight)) g.DrawPath(outline, path);
                    // Names are drawn only when the clip is wide enough to hold some text.
                    if (rect.Width > 26)
                        using (var label = Theme.Ui(9)) TextRenderer.DrawText(g, clip.Name, label, new Rectangle(rect.X + 6, rect.Y + 4, rect.Width - 12, rect.Height - 8), sel ? Theme.Text : Theme.TextDim, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
            }
        }

        // Markers
        foreach (var m in _seq.Markers)
        {
            float x = XOf(m.Seconds);
            if (x < HeaderW || x > w) continue;
            using (var flag = new SolidBrush(Theme.Success)) g.FillPolygon(flag, new[] { new PointF(x - 5, 2), new PointF(x + 5, 2), new PointF(x, 10) });
        }

        // Playhead
        float px = XOf(_playheadSec);
        // The playhead is drawn only inside the lanes area, never over the headers.
        if (px >= HeaderW && px <= w)
        {
            using var phPen = new Pen(Theme.Danger, 2f);
            g.DrawLine(phPen, px, 0, px, h);
            using (var head = new SolidBrush(Theme.Danger)) g.FillPolygon(head, new[] { new PointF(px - 6, 0), new PointF(px + 6, 0), new PointF(px, 9) });
        }

        // Roll-edit position guide between the two clips being dragged.
        if (_dragRoll is { } roll)
        {
            // The guide sits where the cut would land: the left clip's current end plus the
            // pending delta.
            float rx = XOf(roll.Left.EndSec + _dragDeltaSec);
            using var rollGuide = new Pen(Theme.Warning, 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawLine(rollGuide, rx, RulerH, rx, h);
        }
    }

    private double PickStep()
    {
        // Smallest step at least 70 px wide; at 60 px/s, 1 s gives only 60 px, so 2 s is chosen,
        // and anything beyond 300 s falls back to 300.
        double[] steps = { 0.5, 1, 2, 5, 10, 15, 30, 60, 300 };
        foreach (var s in steps)
            if (s * _pxPerSec >= 70) return s;
        return 300;
    }

    private static string Timecode(double sec)
    {
        // Minutes:seconds with fractions truncated; minutes do not wrap into hours, so 3725 s
        // shows "62:05".
        int m = (int)(sec / 60), s = (int)(sec % 60);
        return $"{m:D2}:{s:D2}";
    }

    private (FcTrack? Track, FcClip? Clip, bool OnEdge, FcClip? EdgeNeighbor) HitTest(Point p)
    {
        // Clicks on the header column or the ruler never hit a clip.
        if (_seq is null || p.X < HeaderW || p.Y < RulerH) return (null, null, false, null);
        foreach (var t in _seq.AllTracks)
        {
            int y = TrackTop(t), th = TrackHeight(t);
            // The first track whose band contains Y decides the result; a point in that band but
            // over no clip returns the track with a null clip.
            if (p.Y < y || p.Y >= y + th) continue;
            foreach (var c in t.Clips)
            {
                float x1 = XOf(c.StartSec), x2 = XOf(c.EndSec);
                if (p.X < x1 || p.X > x2) continue;
                const int EdgeZone = 7;
                // Within 7 px of the right edge counts as an edge only if another clip on the same
                // track starts where this one ends, within 1e-6 s; otherwise the click falls
                // through to a plain clip hit.
                if (Math.Abs(p.X - x2) <= EdgeZone)
                {
                    var next = t.Clips.FirstOrDefault(n => Math.Abs(n.StartSec - c.EndSec) < 1e-6);
                    if (next != null) return (t, c, true, next);
                }
                if (Math.Abs(p.X - x1) <= EdgeZone)
                {
                    var prev = t.Clips.FirstOrDefault(n => Math.Abs(n.EndSec - c.StartSec) < 1e-6);
                    if (prev != null) return (t, c, true, prev);
                }
                return (t, c, false, null);
            }
            return (t, null, false, null);
        }
        return (null, null, false, null);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        _downAt = e.Location;
        if (_seq is null) return;

        // A ruler press starts a scrub that OnMouseMove continues until the button is released.
        if (e.Y < RulerH && e.X >= HeaderW) { _seeking = true; Seek?.Invoke(Math.Max(0, SecOf(e.X))); return; }

        var (track, clip, onEdge, neighbor) = HitTest(e.Location);
        // In razor mode the cut happens only over a clip, at the unsnapped pointer time.
        if (_razorMode && clip is not null) { RazorAt?.Invoke(Math.Max(0, SecOf(e.X))); return; }
        if (clip is not null)
        {
            // Without Ctrl, clicking an unselected clip replaces the selection; clicking a clip
            // already selected keeps the others.
            if (!_selected.Contains(clip.ClipId) && (ModifierKeys & Keys.Control) == 0) _selected.Clear();
            _selected.Add(clip.ClipId);
            ClipSelected?.Invoke(clip.ClipId);
            // An edge press starts a roll; any other clip press starts a move that records how far
            // the pointer is from the clip's start.
            if (onEdge && neighbor is not null)
            {
                // Ordering by start makes Left the clip whose end is the cut being rolled.
                var (left, right) = clip.StartSec < neighbor.StartSec ? (clip, neighbor) : (neighbor, clip);
                _dragRoll = (left, right, e.X);
                _dragDeltaSec = 0;
            }
            else
                _dragMove = (clip, SecOf(e.X) - clip.StartSec);
            Invalidate();
        }
        else
        {
            _selected.Clear();
            Invalidate();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_seq is null) return;
        if (_seeking) { Seek?.Invoke(Math.Max(0, SecOf(e.X))); return; }
        if (_dragMove is { } drag)
        {
            // The new start keeps the grab offset and never goes below 0; the delta is measured
            // from the clip's unchanged start.
            double target = Math.Max(0, SecOf(e.X) - drag.GrabOffset);
            _dragDeltaSec = target - drag.Clip.StartSec;
            Invalidate();
        }
        else if (_dragRoll is { } roll)
        {
            _dragDeltaSec = SecOf(e.X) - roll.Left.EndSec;
            // Both clips keep at least 1/30 s; e.g. a 2 s left clip and a 3 s right clip limit the
            // delta to between about -1.967 and +2.967 s.
            _dragDeltaSec = Math.Max(-(roll.Left.EndSec - roll.Left.StartSec) + 1.0 / 30, _dragDeltaSec);
            _dragDeltaSec = Math.Min(roll.Right.EndSec - roll.Right.StartSec - 1.0 / 30, _dragDeltaSec);
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A delta of 1e-9 s or less counts as a plain click and raises nothing.
        if (_dragMove is { } drag && Math.Abs(_dragDeltaSec) > 1e-9)
        {
            double target = Math.Max(0, drag.Clip.StartSec + _dragDeltaSec);
            MoveClip?.Invoke(drag.Clip.ClipId, target);
        }
        else if (_dragRoll is { } roll && Math.Abs(_dragDeltaSec) > 1e-9)
        {
            RollEdit?.Invoke(roll.Left.ClipId, roll.Right.ClipId, _dragDeltaSec);
        }
        // Every button release resets all drag and scrub state, whichever gesture was active.
        _dragMove = null; _dragRoll = null; _dragDeltaSec = 0; _seeking = false;
        Invalidate();
    }

    private (FcClip Clip, double GrabOffset)? _dragMove;
    private (FcClip Left, FcClip Right, double StartX)? _dragRoll;
    private double _dragDeltaSec;
    private Point _downAt;
    private bool _seeking;

    private void OnWheel(object? sender, MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Control) != 0)
        {
            double anchor = SecOf(e.X);
            // Ctrl+wheel zooms by 1.25 or its inverse 0.8; the setter clamps the result.
            PixelsPerSecond *= e.Delta > 0 ? 1.25 : 0.8;
            // Keeps the second under the pointer fixed: 20 s at x 392 with the new zoom 75 px/s
            // gives a start of 20 - 300 / 75 = 16 s.
            _viewStartSec = Math.Max(0, anchor - (e.X - HeaderW) / _pxPerSec);
            ClampView(); Invalidate();
        }
        else
        {
            // A plain wheel scrolls by a tenth of the visible span; a positive delta moves earlier
            // in time.
            _viewStartSec = Math.Max(0, _viewStartSec - Math.Sign(e.Delta) * ViewSeconds * 0.1);
            ClampView(); Invalidate();
        }
    }

    /// <summary>
    /// Resizing changes ViewSeconds, so the scroll range and view start are recomputed.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); ClampView(); }
}
