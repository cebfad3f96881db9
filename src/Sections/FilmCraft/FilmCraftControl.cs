/*
 * Edits a video sequence by sending named commands to an engine and redrawing from the JSON it
 * answers. The engine is picked once in the constructor: the native one, or a mock when creating
 * it throws. Buttons, a bin double-click and timeline events each call a method that goes through
 * Run. When the engine accepts, most of them re-read the whole sequence with sequence.inspect for
 * the timeline view. Moving the playhead fetches a frame for the monitor, and playback repeats
 * that from a timer.
 */
using System.Text.Json.Nodes;
using DordaRia.Controls;

namespace DordaRia.Sections.FilmCraft;

/// <summary>FilmCraft editor section: media bin, program monitor and timeline over the FilmCraft engine.
/// Without filmcraft_orbit_ffi the in-process engine runs it, shown as preview mode.</summary>
public sealed class FilmCraftControl : UserControl, ISectionLifecycle
{
    /// <summary>
    /// Fixed for the control's life, and released in Dispose when it implements IDisposable.
    /// </summary>
    private readonly IFilmCraftEngine _engine;
    /// <summary>
    /// Kept parallel to _bin.Items by index, since Place reads _items[_bin.SelectedIndex]; Import
    /// rebuilds both together.
    /// </summary>
    private readonly List<FcMediaItem> _items = new();
    private readonly ListBox _bin = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None };
    private readonly MonitorView _monitor = new() { Dock = DockStyle.Fill };
    private readonly TimelineView _timeline = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// About 25 ticks a second, raised on the UI thread, so PlayTick may touch controls.
    /// </summary>
    private readonly System.Windows.Forms.Timer _play = new() { Interval = 40 };
    private readonly System.Diagnostics.Stopwatch _clock = new();
    private ModernButton _playBtn = null!, _razorBtn = null!;
    /// <summary>
    /// _playFrom is where playback began. Each tick adds stopwatch time to it rather than summing
    /// intervals, so late ticks do not drift: started at 12.0 s, a tick 1.6 s later sets 13.6 s.
    /// </summary>
    private double _playhead, _playFrom;

    public FilmCraftControl()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        // Any exception here, not only a missing library, selects the mock.
        try { _engine = NativeFilmCraftEngine.Create(); }
        catch (Exception ex)
        {
            AppLog.Write("filmcraft", "Native engine not loaded, preview mode: " + ex.Message);
            _engine = new MockFilmCraftEngine();
        }
        BuildUi();
        _play.Tick += (_, _) => PlayTick();
        Say(_engine.IsAvailable ? "FilmCraft engine " + _engine.EngineVersion
            : "Preview mode — the FilmCraft engine (filmcraft_orbit_ffi) is not installed; " + _engine.EngineVersion);
        _monitor.ShowMessage(_engine.IsAvailable ? "No sequence" : "Preview mode — no sequence");
    }

    private void BuildUi()
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, BackColor = Color.Transparent, WrapContents = false };
        ModernButton Add(string glyph, string text, Action run, ModernButtonStyle style = ModernButtonStyle.Secondary)
        {
            var b = new ModernButton { Glyph = glyph, Text = text, Style = style, Size = new Size(102, 36) };
            b.Click += (_, _) => run();
            bar.Controls.Add(b);
            return b;
        }
        Add("⇩", "Import", ImportWithDialog);
        Add("▤", "New seq", NewSequence);
        Add("⊕", "Place", () => Place());
        // The lambda reads _razorBtn only at click time, after it is assigned, and keeps the
        // button's Selected look equal to the timeline's mode.
        _razorBtn = Add("✂", "Razor", () => { _timeline.RazorMode = !_timeline.RazorMode; _razorBtn.Selected = _timeline.RazorMode; });
        Add("⌫", "Ripple", RippleDelete);
        Add("⚑", "Marker", AddMarker);
        Add("↶", "Undo", () => UndoRedo(redo: false));
        Add("↷", "Redo", () => UndoRedo(redo: true));
        _playBtn = Add("▶", "Play", TogglePlay);
        Add("⇪", "Export", Export, ModernButtonStyle.Primary);

        _status.Font = Theme.Ui(10f);
        _bin.Font = Theme.Ui(10f);
        _bin.BackColor = Theme.Bg2;
        _bin.ForeColor = Theme.Text;
        _bin.DoubleClick += (_, _) => Place();
        var binCard = new ModernCard { Dock = DockStyle.Left, Width = 220, Padding = new Padding(8) };
        binCard.Controls.Add(_bin);
        binCard.Controls.Add(new Label { Text = "Media bin", Dock = DockStyle.Top, Height = 22, Font = Theme.Ui(10f, FontStyle.Bold), ForeColor = Theme.TextDim });

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6, BackColor = Theme.Bg };
        split.Panel1.Controls.Add(_monitor);
        split.Panel2.Controls.Add(_timeline);
        // Run on Load, when the real height is known: 11/20 goes to the monitor, so 600 px gives
        // 330. A value SplitContainer rejects leaves its default.
        Load += (_, _) => { try { split.SplitterDistance = split.Height * 11 / 20; } catch { } };

        // WinForms docks from the end of Controls, so bar takes the top first, the status line
        // goes under it, the bin card takes the left, and split fills the rest.
        Controls.Add(split);
        Controls.Add(binCard);
        Controls.Add(_status);
        Controls.Add(bar);

        _timeline.Seek += SetPlayhead;
        _timeline.RazorAt += Razor;
        // Move and roll re-read the sequence even when refused, so the view is redrawn from the
        // engine's state either way.
        _timeline.MoveClip += (clip, seconds) => { Run("timeline.move", new { clip, seconds }); RefreshSequence(); };
        _timeline.RollEdit += (left, right, delta) => { Run("timeline.roll", new { left, right, delta }); RefreshSequence(); };
    }

    /// <summary>Runs one engine command; a refusal (ok:false, no answer, an exception) is shown and gives null.</summary>
    private JsonObject? Run(string command, object? args)
    {
        string? error;
        try
        {
            var node = JsonNode.Parse(_engine.Exec(command, args));
            // A reply is accepted when it is an object whose ok is not false, so a missing ok
            // passes; {"ok":false,"error":"locked"} yields locked.
            if (node is JsonObject o && o["ok"]?.GetValue<bool>() != false) return o;
            error = (node as JsonObject)?["error"]?.ToString();
        }
        catch (Exception ex) { error = ex is System.Text.Json.JsonException ? null : ex.Message; }
        if (string.IsNullOrEmpty(error)) error = _engine.LastError;
        Say($"{command} refused: {(string.IsNullOrEmpty(error) ? "no answer from the engine" : error)}", error: true);
        return null;
    }

    private void Say(string message, bool error = false)
    {
        _status.Text = message;
        _status.ForeColor = error ? Theme.Danger : Theme.TextDim;
        if (error) AppLog.Write("filmcraft", message);
    }

    /// <summary>
    /// hh is the TimeSpan's hours part, so whole days drop out: 75.5 gives 00:01:15.50 and 90061.25
    /// gives 01:01:01.25.
    /// </summary>
    private static string Tc(double s) => TimeSpan.FromSeconds(s).ToString(@"hh\:mm\:ss\.ff");

    private void ImportWithDialog()
    {
        using var dlg = new OpenFileDialog { Multiselect = true, Title = "Import media", Filter = "Media|*.mp4;*.mov;*.mkv;*.wav;*.mp3;*.m4a|All|*.*" };
        if (dlg.ShowDialog(this) == DialogResult.OK) Import(dlg.FileNames);
    }

    public void Import(IEnumerable<string> paths)
    {
        var res = Run("file.import", new { paths = paths.ToArray() });
        if (res is null) return;
        // Per-file failures come back in errors while the call is still accepted; no array gives
        // an empty list.
        var errors = res["errors"]?.AsArray().Select(e => e?.ToString()).ToList() ?? new();
        var bin = Run("project.inspect", null);
        // The bin is rebuilt from the whole project listing; if project.inspect is refused, an
        // empty object is parsed instead.
        _items.Clear();
        _items.AddRange(FilmCraftTimeline.ParseProjectInspect(bin?.ToJsonString() ?? "{}"));
        _bin.Items.Clear();
        foreach (var it in _items) _bin.Items.Add(it.Name);
        if (_bin.Items.Count > 0) _bin.SelectedIndex = _bin.Items.Count - 1;
        Say(errors.Count > 0 ? "Import: " + string.Join("; ", errors) : $"Imported {res["assets"]?.AsArray().Count ?? 0} item(s).", error: errors.Count > 0);
    }

    public void NewSequence()
    {
        if (Run("file.newSequence", new { name = "Sequence 1" }) is null) return;
        _timeline.ClearSelection();
        RefreshSequence();
        // Must come after RefreshSequence, because SetPlayhead does nothing while the timeline has
        // no sequence.
        SetPlayhead(0);
        Say("New sequence.");
    }

    public void Place()
    {
        if (_timeline.Sequence is null) { Say("Create a sequence first."); return; }
        if (_bin.SelectedIndex < 0) { Say("Import media and pick it in the bin first."); return; }
        var item = _items[_bin.SelectedIndex];
        // Captured first because the playhead moves below, while the message reports where the
        // clip went.
        double at = _playhead;
        var res = Run("timeline.place", new { item = item.Id, seconds = at });
        if (res is null) return;
        RefreshSequence();
        // like an overwrite edit, the playhead moves to the placed clip's end
        var id = res["clips"]?.AsArray().FirstOrDefault()?.GetValue<ulong>();
        // Searches every track of the just-refreshed sequence for the first returned id; with no
        // id or no match the playhead stays.
        var clip = _timeline.Sequence?.AllTracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.ClipId == id);
        if (clip is not null) SetPlayhead(clip.EndSec);
        Say($"Placed {item.Name} at {Tc(at)}.");
    }

    public void SetPlayhead(double seconds)
    {
        // The local playhead, timeline and monitor change only after the engine accepts the time.
        if (_timeline.Sequence is null || Run("playhead.set", new { seconds }) is null) return;
        _playhead = seconds;
        _timeline.PlayheadSec = seconds;
        var px = _engine.RenderFrame(seconds, 0.5f, out int w, out int h);
        _monitor.ShowFrame(px, w, h);
    }

    public void Razor(double seconds)
    {
        var res = Run("timeline.razor", new { seconds });
        if (res is null) return;
        RefreshSequence();
        // With hit missing, null > 0 is false and the message says nothing was cut.
        Say(res["hit"]?.GetValue<int>() > 0 ? $"Cut at {Tc(seconds)}." : $"No clip to cut at {Tc(seconds)}.");
    }

    public void RippleDelete()
    {
        var ids = _timeline.SelectedClipIds.ToArray();
        if (ids.Length == 0) { Say("Select clips to ripple-delete."); return; }
        var res = Run("edit.rippleDelete", new { clips = ids });
        if (res is null) return;
        _timeline.ClearSelection();
        RefreshSequence();
        Say($"Ripple-deleted {res["removed"]?.GetValue<int>() ?? 0} clip(s).");
    }

    public void AddMarker()
    {
        if (_timeline.Sequence is null) { Say("Create a sequence first."); return; }
        if (Run("markers.add", new { seconds = _playhead, name = "Marker" }) is null) return;
        RefreshSequence();
        Say($"Marker at {Tc(_playhead)}.");
    }

    public void UndoRedo(bool redo)
    {
        var res = Run(redo ? "edit.redo" : "edit.undo", null);
        if (res is null) return;
        // Undo reports under applied and redo under redone; an absent key means there was nothing
        // to do.
        var what = res[redo ? "redone" : "applied"]?.ToString();
        RefreshSequence();
        Say(what is null ? (redo ? "Nothing to redo." : "Nothing to undo.") : (redo ? "Redid " : "Undid ") + what + ".");
    }

    public void TogglePlay()
    {
        // This pause branch is also how PlayTick, Export and OnHide stop playback.
        if (_play.Enabled) { _play.Stop(); _playBtn.Text = "Play"; _playBtn.Glyph = "▶"; return; }
        if ((_timeline.Sequence?.DurationSec ?? 0) <= 0) { Say("Nothing to play: the sequence is empty."); return; }
        // At or past the end it rewinds: a 30 s sequence with the playhead at 30 starts from 0.
        if (_playhead >= _timeline.Sequence!.DurationSec) SetPlayhead(0);
        _playFrom = _playhead;
        _clock.Restart();
        _play.Start();
        _playBtn.Text = "Pause"; _playBtn.Glyph = "‖";
    }

    private void PlayTick()
    {
        double end = _timeline.Sequence?.DurationSec ?? 0;
        // Clamped to the end: from 28.0 s with 2.3 s elapsed on a 30 s sequence, min(30, 30.3)
        // gives 30 and the check below stops. With no sequence, end is 0, so a non-negative
        // playhead stops at once.
        SetPlayhead(Math.Min(end, _playFrom + _clock.Elapsed.TotalSeconds));
        if (_playhead >= end) TogglePlay();
    }

    public void Export()
    {
        if (_timeline.Sequence is null) { Say("Create a sequence first."); return; }
        // A WinForms timer keeps ticking under a modal dialog, so playback stops before the export
        // dialog opens.
        if (_play.Enabled) TogglePlay();
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), _timeline.Sequence.Name + ".mp4");
        using var dlg = new FilmCraftExportDialog(_engine, path);
        dlg.ShowDialog(this);
    }

    private void RefreshSequence()
    {
        var res = Run("sequence.inspect", null);
        // On refusal the timeline keeps its previous sequence.
        if (res is not null) _timeline.Sequence = FilmCraftTimeline.ParseSequenceInspect(res.ToJsonString());
    }

    public void OnShow() { }

    public void OnHide() { if (_play.Enabled) TogglePlay(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _play.Dispose(); (_engine as IDisposable)?.Dispose(); }
        base.Dispose(disposing);
    }
}
