/*
 * Edits an in-memory studio project through a WinForms editor and turns it into ffmpeg work: clip
 * probing, single-frame previews and a full multi-step render. The settings column, storyline list
 * and scrub bar write straight into the project. RefreshAll, RefreshClips and ShowClip copy the
 * project back into the controls, with `_loading` set so the controls' change handlers don't echo
 * those values back. A render first builds every ffmpeg job into a list and then runs the jobs in
 * order. While it runs, `_cts` is set, which blocks a second render and any reordering of clips.
 */
using System.Drawing.Imaging;
using DordaRia.Controls;

namespace DordaRia.Sections;

/// <summary>
/// Studio: a storyline of clips (in/out, speed, transition, camera keyframes on 360 clips),
/// title cards and music, saved as a project and rendered by ffmpeg into one MP4.
/// </summary>
public sealed class StudioControl : UserControl, ISectionLifecycle
{
    /// <summary>
    /// The combo shows these strings in this order, and a clip stores the chosen string. ShowClip
    /// maps an unknown stored string to index 0 ("fade") for display only; the clip keeps that
    /// string until the user edits it.
    /// </summary>
    private static readonly string[] TransitionKinds = { "fade", "dip", "wipe", "slide", "zoom", "blur", "whip", "barrel", "planet" };
    /// <summary>
    /// Output sizes offered in the Output combo. RefreshAll snaps a project whose size is not in
    /// this table to the first entry.
    /// </summary>
    private static readonly (string Text, int W, int H)[] Sizes =
        { ("3840 × 2160", 3840, 2160), ("1920 × 1080", 1920, 1080), ("1280 × 720", 1280, 720), ("640 × 360", 640, 360) };

    /// <summary>
    /// LoadProjectAsync replaces this object wholesale, so handlers must read it through the field
    /// each time rather than caching it.
    /// </summary>
    private StudioProject _project = new();
    private ListView _clips = null!, _keys = null!, _titles = null!;
    private NumericUpDown _in = null!, _out = null!, _speed = null!, _trSec = null!;
    private NumericUpDown _kTime = null!, _kYaw = null!, _kPitch = null!, _kFov = null!, _tStart = null!, _tEnd = null!;
    private ComboBox _trKind = null!, _tPos = null!, _size = null!;
    private TextBox _tText = null!, _music = null!, _log = null!;
    private TrackBar _volume = null!, _playhead = null!;
    private PictureBox _preview = null!;
    private Label _status = null!, _time = null!;
    private ModernProgressBar _bar = null!;
    private ModernButton _render = null!, _cancel = null!;
    private Control _camera = null!;
    private readonly ToolTip _tips = new();
    /// <summary>
    /// Non-null only while RenderAsync runs. The Cancel button cancels it, and MoveOrRemove and
    /// RenderAsync both test it to refuse work during a render.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while code is pushing project values into controls, so their ValueChanged/TextChanged
    /// handlers return without writing back or rebuilding the list.
    /// </summary>
    private bool _loading;

    public StudioControl()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        BuildLayout();
        Theme.ApplyDark(this);
        RefreshAll();
        // Cancelling here stops a render that is still running when the control goes away.
        Disposed += (_, _) => { _tips.Dispose(); try { _cts?.Cancel(); } catch { } };
    }

    public void OnShow() { }
    public void OnHide() { }

    /// <summary>
    /// The list is rebuilt from `_project.Clips` in the same order, so the selected row index is
    /// also the clip index.
    /// </summary>
    private StudioClip? Current => Sel(_clips) is var i && i >= 0 ? _project.Clips[i] : null;

    /// <summary>
    /// First selected row, or -1 when nothing is selected.
    /// </summary>
    private static int Sel(ListView lv) => lv.SelectedIndices.Cast<int>().DefaultIfEmpty(-1).First();

    // ───────────────────────── layout ───────────────────────────────────────

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(20, 10, 20, 12) };
        header.Controls.Add(new Label { Text = "Clips, camera moves, titles and music → one finished MP4", Font = Theme.Ui(10f), ForeColor = Theme.TextDim, Dock = DockStyle.Top, AutoSize = true });
        header.Controls.Add(new Label { Text = "Studio", Font = Theme.Ui(20f, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true });

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 84, BackColor = Theme.Panel, Padding = new Padding(16, 10, 16, 10) };
        _bar = new ModernProgressBar { Dock = DockStyle.Top, Height = 14 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 0, 0) };
        _render = Button("RENDER", 130, ModernButtonStyle.Primary, async () => await RenderDialogAsync());
        _cancel = Button("Cancel", 100, ModernButtonStyle.Danger, () => _cts?.Cancel());
        _cancel.Enabled = false;
        buttons.Controls.AddRange(new Control[] { _render, _cancel, Button("Save…", 90, ModernButtonStyle.Secondary, SaveDialog),
            Button("Open…", 90, ModernButtonStyle.Secondary, async () => await OpenDialogAsync()) });
        var edit = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        edit.Controls.AddRange(new Control[] { Button("＋ Add clips", 120, ModernButtonStyle.Secondary, async () => await AddDialogAsync()),
            Button("Remove", 90, ModernButtonStyle.Secondary, () => MoveOrRemove(0)),
            Button("▲", 44, ModernButtonStyle.Secondary, () => MoveOrRemove(-1)), Button("▼", 44, ModernButtonStyle.Secondary, () => MoveOrRemove(1)) });
        _status = new Label { Dock = DockStyle.Fill, ForeColor = Theme.TextDim, Font = Theme.Ui(9.5f, FontStyle.Italic), TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 6, 12, 0), Text = "Drop clips on the storyline to begin." };
        footer.Controls.Add(_status); footer.Controls.Add(edit); footer.Controls.Add(buttons); footer.Controls.Add(_bar);

        // settings column
        var side = new Panel { Dock = DockStyle.Right, Width = 340, AutoScroll = true };
        // Each Card call returns the y just below the card, so the cards stack top to bottom in
        // the scrolling side panel.
        int y = Card(side, "Clip", 0, (c, cy) =>
        {
            cy = Field(c, cy, "In (s)", _in = Num(0, 36000, 2));
            cy = Field(c, cy, "Out (s)", _out = Num(0, 36000, 2));
            cy = Field(c, cy, "Speed", _speed = Num(0.25m, 4, 2));
            _speed.Value = 1;
            cy = Field(c, cy, "Transition", _trKind = Combo(TransitionKinds));
            cy = Field(c, cy, "Transition (s)", _trSec = Num(0, 10, 2));
            // An Out of 0, or any Out not past In, is shown as "end" in the storyline and sent to
            // the audio step as length 0.
            Theme.Tip(_tips, _out, "0 = to the end of the source.");
            _in.ValueChanged += (_, _) => Edit(c => c.InSec = (double)_in.Value);
            _out.ValueChanged += (_, _) => Edit(c => c.OutSec = (double)_out.Value);
            _speed.ValueChanged += (_, _) => Edit(c => c.Speed = (double)_speed.Value);
            _trSec.ValueChanged += (_, _) => Edit(c => c.TransitionSec = (double)_trSec.Value);
            // SelectedIndex can be -1 while the combo is being reset, so it is clamped to the
            // first kind.
            _trKind.SelectedIndexChanged += (_, _) => Edit(c => c.Transition = TransitionKinds[Math.Max(0, _trKind.SelectedIndex)]);
            return cy;
        });
        y = Card(side, "Camera keyframes (360 clips)", y, (c, cy) =>
        {
            _camera = c;
            // The list is 90 px tall, and 96 leaves a 6 px gap before the first field.
            _keys = List(c, cy, 90, "Time", "Yaw", "Pitch", "FOV");
            cy += 96;
            cy = Field(c, cy, "Time (s)", _kTime = Num(0, 36000, 2));
            cy = Field(c, cy, "Yaw °", _kYaw = Num(-180, 180, 0));
            cy = Field(c, cy, "Pitch °", _kPitch = Num(-90, 90, 0));
            cy = Field(c, cy, "FOV °", _kFov = Num(30, 150, 0));
            _kFov.Value = 90;
            // Current is null with no selection, and RemoveAt then returns without doing anything.
            return Pair(c, cy, "Add key", AddKey, "Remove key", () => RemoveAt(Current?.Keys, _keys));
        });
        y = Card(side, "Titles", y, (c, cy) =>
        {
            _titles = List(c, cy, 70, "Text", "From", "To", "Where");
            cy += 76;
            cy = Field(c, cy, "Text", _tText = new TextBox());
            cy = Field(c, cy, "From (s)", _tStart = Num(0, 36000, 2));
            cy = Field(c, cy, "To (s)", _tEnd = Num(0, 36000, 2));
            cy = Field(c, cy, "Where", _tPos = Combo(new[] { "bottom", "center", "top" }));
            _tEnd.Value = 3;
            return Pair(c, cy, "Add title", AddTitle, "Remove title", () => RemoveAt(_project.Titles, _titles));
        });
        y = Card(side, "Music", y, (c, cy) =>
        {
            cy = Field(c, cy, "File", _music = new TextBox());
            var browse = Button("…", 40, ModernButtonStyle.Secondary, () =>
            {
                using var dlg = new OpenFileDialog { Filter = "Audio (*.mp3;*.m4a;*.wav;*.aac;*.flac)|*.mp3;*.m4a;*.wav;*.aac;*.flac|All files (*.*)|*.*" };
                if (dlg.ShowDialog(this) == DialogResult.OK) _music.Text = dlg.FileName;
            });
            // Field already advanced cy by 32, so cy - 32 puts the button on the File row. The
            // text box is narrowed by 48 to make room for it.
            browse.Size = new Size(40, 26); browse.Location = new Point(c.Width - 56, cy - 32); browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _music.Width -= 48;
            c.Controls.Add(browse);
            cy = Field(c, cy, "Volume", _volume = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 10, AutoSize = false, Height = 30 });
            // Music and volume belong to the project, not a clip, so they bypass Edit and only
            // honour `_loading`.
            _music.TextChanged += (_, _) => { if (!_loading) _project.MusicFile = _music.Text.Trim(); };
            _volume.ValueChanged += (_, _) => { if (!_loading) _project.MusicVolume = _volume.Value / 100.0; };
            return cy;
        });
        Card(side, "Output", y, (c, cy) =>
        {
            cy = Field(c, cy, "Size", _size = Combo(Sizes.Select(s => s.Text).ToArray()));
            _size.SelectedIndexChanged += (_, _) => { if (!_loading) (_project.OutWidth, _project.OutHeight) = (Sizes[_size.SelectedIndex].W, Sizes[_size.SelectedIndex].H); };
            return cy;
        });

        // storyline, preview and log
        var main = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 12, 12) };
        var drop = new DropZone { Dock = DockStyle.Fill, AllowDrop = true, Padding = new Padding(8) };
        _clips = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            AllowDrop = true, BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        foreach (var (h, w) in new[] { ("#", 34), ("Clip", 200), ("In", 60), ("Out", 60), ("Speed", 60), ("Transition", 110), ("Length", 70), ("Source", 150) })
            _clips.Columns.Add(h, w);
        _clips.SelectedIndexChanged += (_, _) => ShowClip();
        // The list and the zone behind it take the same handlers, so files can be dropped on rows
        // or on empty space. Only file drops get the Copy effect.
        foreach (Control t in new Control[] { _clips, drop })
        {
            t.DragEnter += (_, e) => { if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) { e.Effect = DragDropEffects.Copy; drop.DragHighlight = true; } };
            t.DragLeave += (_, _) => drop.DragHighlight = false;
            t.DragDrop += async (_, e) => { drop.DragHighlight = false; if (e.Data?.GetData(DataFormats.FileDrop) is string[] p) await AddClipsAsync(p); };
        }
        drop.Controls.Add(_clips);

        var view = new Panel { Dock = DockStyle.Bottom, Height = 300, Padding = new Padding(0, 8, 0, 0) };
        _preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg0 };
        var scrub = new Panel { Dock = DockStyle.Bottom, Height = 40 };
        _playhead = new TrackBar { Dock = DockStyle.Fill, TickStyle = TickStyle.None, AutoSize = false, Height = 32 };
        _time = new Label { Dock = DockStyle.Left, Width = 150, ForeColor = Theme.TextDim, TextAlign = ContentAlignment.MiddleLeft };
        // The playhead counts tenths of a second (see RefreshClips and ShowTime).
        _playhead.ValueChanged += (_, _) => ShowTime();
        scrub.Controls.Add(_playhead); scrub.Controls.Add(_time);
        var frame = Button("Preview frame", 130, ModernButtonStyle.Secondary, async () => await PreviewAsync());
        frame.Dock = DockStyle.Right;
        scrub.Controls.Add(frame);
        _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Right, Width = 300,
            BorderStyle = BorderStyle.None, BackColor = Theme.Bg0, ForeColor = Theme.TextDim, Font = new Font(FontFamily.GenericMonospace, 8.5f) };
        view.Controls.Add(_preview); view.Controls.Add(_log); view.Controls.Add(scrub);
        main.Controls.Add(drop); main.Controls.Add(view);

        Controls.Add(main); Controls.Add(side); Controls.Add(footer); Controls.Add(header);
    }

    /// <summary>
    /// build receives the card and y 38, the first row below the title, and returns the y under its
    /// last row. The card is sized to that plus 10, and the next card starts 10 px lower.
    /// </summary>
    private int Card(Panel parent, string title, int y, Func<ModernCard, int, int> build)
    {
        var card = new ModernCard { Location = new Point(0, y), Width = parent.ClientSize.Width - 4, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        card.Controls.Add(new Label { Text = title, Font = Theme.Ui(10.5f, FontStyle.Bold), ForeColor = Theme.Accent, Location = new Point(16, 10), AutoSize = true });
        card.Height = build(card, 38) + 10;
        parent.Controls.Add(card);
        return y + card.Height + 10;
    }

    /// <summary>
    /// Places a label at x 16 and the input at x 126 on the same row, then returns the next row 32
    /// px down. The input's Name is set to the label text.
    /// </summary>
    private static int Field(ModernCard card, int y, string label, Control input)
    {
        card.Controls.Add(new Label { Text = label, Font = Theme.Ui(9.5f), ForeColor = Theme.TextDim, Location = new Point(16, y + 4), AutoSize = true });
        input.Name = label;
        input.Location = new Point(126, y);
        input.Width = card.Width - 142;
        input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(input);
        return y + 32;
    }

    /// <summary>
    /// Two side-by-side buttons on one row. Returns the y below them (38 px).
    /// </summary>
    private static int Pair(ModernCard card, int y, string a, Action actA, string b, Action actB)
    {
        var one = Button(a, 120, ModernButtonStyle.Secondary, actA);
        var two = Button(b, 120, ModernButtonStyle.Secondary, actB);
        one.Location = new Point(16, y + 2); two.Location = new Point(144, y + 2);
        one.Height = two.Height = 32;
        card.Controls.Add(one); card.Controls.Add(two);
        return y + 38;
    }

    private static ListView List(ModernCard card, int y, int height, params string[] columns)
    {
        var lv = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Location = new Point(16, y),
            Size = new Size(card.Width - 32, height), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        // The "Text" column gets extra width; every other column is 58 px.
        foreach (var c in columns) lv.Columns.Add(c, c == "Text" ? 110 : 58);
        card.Controls.Add(lv);
        return lv;
    }

    /// <summary>
    /// Fields with decimals step by 0.1 and whole-number fields step by 1.
    /// </summary>
    private static NumericUpDown Num(decimal min, decimal max, int places) =>
        new() { Minimum = min, Maximum = max, DecimalPlaces = places, Increment = places > 0 ? 0.1m : 1m };

    private static ComboBox Combo(string[] items)
    {
        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        cb.Items.AddRange(items);
        // Index 0 is set before any handler is attached, so the combo starts with an item and
        // fires nothing at build time.
        cb.SelectedIndex = 0;
        return cb;
    }

    private static ModernButton Button(string text, int width, ModernButtonStyle style, Action click)
    {
        var b = new ModernButton { Text = text, Style = style, Size = new Size(width, 36), Margin = new Padding(0, 0, 8, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    // ───────────────────────── project ↔ UI ──────────────────────────────────

    private void RefreshAll()
    {
        // Project-wide settings are loaded under `_loading`. The clip and title lists are rebuilt
        // afterwards, outside the flag, because RefreshClips and ShowClip manage it themselves.
        _loading = true;
        _music.Text = _project.MusicFile;
        _volume.Value = (int)Math.Round(Math.Clamp(_project.MusicVolume, 0, 1) * 100);
        int size = Array.FindIndex(Sizes, s => s.W == _project.OutWidth && s.H == _project.OutHeight);
        // `size = 0` inside the indexer both fixes the index used below and writes the fallback
        // size back into the project.
        if (size < 0) (_project.OutWidth, _project.OutHeight) = (Sizes[size = 0].W, Sizes[0].H);
        _size.SelectedIndex = size;
        _loading = false;
        RefreshClips();
        RefreshTitles();
    }

    /// <summary>
    /// With no explicit select, the current selection is kept. Callers that reorder or remove clips
    /// pass the new index.
    /// </summary>
    private void RefreshClips(int select = -1)
    {
        if (select < 0) select = Sel(_clips);
        _clips.BeginUpdate();
        _clips.Items.Clear();
        for (int i = 0; i < _project.Clips.Count; i++)
        {
            var c = _project.Clips[i];
            // The transition column is "—" on the last clip because nothing follows it.
            // RenderAsync likewise passes transition lengths for all but the last clip.
            _clips.Items.Add(new ListViewItem(new[] { (i + 1).ToString(), Path.GetFileName(c.Source), c.InSec.ToString("0.##"),
                c.OutSec > c.InSec ? c.OutSec.ToString("0.##") : "end", c.Speed.ToString("0.##") + "×",
                i < _project.Clips.Count - 1 ? $"{c.Transition} {c.TransitionSec:0.##}s" : "—",
                StudioProject.ClipOutDuration(c).ToString("0.0") + " s", $"{(c.Is360Source ? "360°" : "flat")} {c.SrcWidth}×{c.SrcHeight}" }));
        }
        _clips.EndUpdate();
        // Selecting a row raises SelectedIndexChanged and so ShowClip. When no row can be
        // selected, ShowClip is called directly so the fields are cleared and disabled.
        if (select >= 0 && select < _clips.Items.Count) _clips.Items[select].Selected = true;
        else ShowClip();
        // The maximum is in tenths of a second, rounded up and never below 1: a 12.34 s program
        // gives 124.
        _playhead.Maximum = Math.Max(1, (int)Math.Ceiling(StudioProject.TotalDuration(_project) * 10));
        ShowTime();
    }

    /// <summary>
    /// Copies the selected clip into the fields under `_loading`. Speed and transition length are
    /// clamped to the controls' ranges because a NumericUpDown throws when given a value outside
    /// Minimum..Maximum.
    /// </summary>
    private void ShowClip()
    {
        var c = Current;
        _loading = true;
        foreach (var n in new Control[] { _in, _out, _speed, _trKind, _trSec }) n.Enabled = c != null;
        if (c != null)
        {
            _in.Value = (decimal)c.InSec; _out.Value = (decimal)c.OutSec; _speed.Value = (decimal)Math.Clamp(c.Speed, 0.25, 4.0);
            _trSec.Value = (decimal)Math.Clamp(c.TransitionSec, 0, 10); _trKind.SelectedIndex = Math.Max(0, Array.IndexOf(TransitionKinds, c.Transition));
        }
        _loading = false;
        // Every child of the camera card, including its title, is enabled only when the selected
        // clip is a 360 source.
        foreach (Control k in _camera.Controls) k.Enabled = c?.Is360Source == true;
        _keys.Items.Clear();
        foreach (var k in c?.Keys ?? new List<ReframeKeyframe>())
            _keys.Items.Add(new ListViewItem(new[] { k.TimeSec.ToString("0.##"), k.YawDeg.ToString("0"), k.PitchDeg.ToString("0"), k.FovDeg.ToString("0") }));
    }

    /// <summary>
    /// Applies one field change to the selected clip, then rebuilds the storyline so the Length and
    /// Out columns show it.
    /// </summary>
    private void Edit(Action<StudioClip> set)
    {
        if (_loading || Current is not { } c) return;
        set(c);
        RefreshClips();
    }

    private void AddKey()
    {
        // Keys are only added to 360 clips. Sorting by time after each add keeps list order equal
        // to time order, so RemoveAt can remove by row index.
        if (Current is not { Is360Source: true } c) return;
        c.Keys.Add(new ReframeKeyframe { TimeSec = (double)_kTime.Value, YawDeg = (double)_kYaw.Value, PitchDeg = (double)_kPitch.Value, FovDeg = (double)_kFov.Value });
        c.Keys.Sort((a, b) => a.TimeSec.CompareTo(b.TimeSec));
        ShowClip();
    }

    private void AddTitle()
    {
        if (_tText.Text.Trim().Length == 0) return;
        // Titles with empty or blank text are skipped above; the stored text is trimmed.
        _project.Titles.Add(new StudioTitle { Text = _tText.Text.Trim(), StartSec = (double)_tStart.Value, EndSec = (double)_tEnd.Value, Position = (string)_tPos.SelectedItem });
        RefreshTitles();
    }

    private void RefreshTitles()
    {
        _titles.Items.Clear();
        foreach (var t in _project.Titles)
            _titles.Items.Add(new ListViewItem(new[] { t.Text, t.StartSec.ToString("0.##"), t.EndSec.ToString("0.##"), t.Position }));
    }

    /// <summary>
    /// Shared by the keyframe and title Remove buttons. The list view passed in decides which
    /// display is rebuilt.
    /// </summary>
    private void RemoveAt<T>(List<T>? list, ListView lv)
    {
        if (list == null || Sel(lv) < 0) return;
        list.RemoveAt(Sel(lv));
        if (lv == _keys) ShowClip(); else RefreshTitles();
    }

    /// <summary>
    /// Delta 0 removes the selected clip; -1 and +1 move it. The clip is taken out first and
    /// reinserted at j clamped to the shortened list. For example, with 3 clips and the last
    /// selected, ▼ gives j 3, which is clamped to 2, so the clip goes back where it was.
    /// </summary>
    private void MoveOrRemove(int delta)
    {
        int i = Sel(_clips), j = i + delta;
        if (_cts != null || i < 0) return;
        var c = _project.Clips[i];
        _project.Clips.RemoveAt(i);
        // After a removal the same row stays selected, or the new last row. With an empty list
        // this passes -1, and RefreshClips then clears the fields.
        if (delta == 0) { RefreshClips(Math.Min(i, _project.Clips.Count - 1)); return; }
        j = Math.Clamp(j, 0, _project.Clips.Count);
        _project.Clips.Insert(j, c);
        RefreshClips(j);
    }

    private void ShowTime()
    {
        // Converts the playhead's tenths to seconds. ClipAt gives -1 when no clip covers that
        // time, and the clip label is then omitted.
        double t = _playhead.Value / 10.0;
        int i = StudioProject.ClipAt(_project, t);
        _time.Text = $"{t:0.0} / {StudioProject.TotalDuration(_project):0.0} s" + (i >= 0 ? $"  · clip {i + 1}" : "");
    }

    private void Log(string msg)
    {
        // Each message goes both to the on-screen log with a clock time and to the app-wide log
        // under "studio".
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\r\n");
        AppLog.Write("studio", msg);
    }

    private void Status(string msg) { _status.Text = msg; Log(msg); }

    // ───────────────────────── clips, save, load ─────────────────────────────

    private async Task AddDialogAsync()
    {
        using var dlg = new OpenFileDialog { Multiselect = true, Filter = "Videos (*.360;*.mp4;*.mov;*.mkv)|*.360;*.mp4;*.mov;*.mkv|All files (*.*)|*.*" };
        if (dlg.ShowDialog(this) == DialogResult.OK) await AddClipsAsync(dlg.FileNames);
    }

    /// <summary>Appends each file as a clip, probed for its length, size, streams and projection.</summary>
    public async Task AddClipsAsync(IEnumerable<string> paths)
    {
        // Missing paths are dropped silently. Files that exist but fail probing are logged by
        // ProbeAllAsync and left out.
        var clips = paths.Where(File.Exists).Select(p => new StudioClip { Source = Path.GetFullPath(p) }).ToList();
        var ok = await ProbeAllAsync(clips);
        if (ok.Count == 0) return;
        _project.Clips.AddRange(ok);
        RefreshClips(_project.Clips.Count - 1);
        Status($"Added {ok.Count} clip(s) — {StudioProject.TotalDuration(_project):0.0} s on the storyline.");
    }

    /// <summary>
    /// Fills each clip's source facts in place and returns only those that probed. A failure on one
    /// file is logged and skipped. A failure to get ffmpeg itself is reported and gives an empty
    /// list.
    /// </summary>
    private async Task<List<StudioClip>> ProbeAllAsync(List<StudioClip> clips)
    {
        var ok = new List<StudioClip>();
        try
        {
            string ffmpeg = await ToolPaths.EnsureFfmpegAsync(new Progress<string>(Log), default);
            foreach (var c in clips)
            {
                try
                {
                    var p = await Converter.ProbeAsync(ffmpeg, c.Source, default);
                    c.SrcDurationSec = p.Duration.TotalSeconds; c.SrcWidth = p.Width; c.SrcHeight = p.Height; c.SrcAudioStreams = p.AudioStreams;
                    // A frame rate of 0 or less from the probe falls back to 30.
                    c.SourceFormat = p.DetectedFormat; c.SourceVideoStreams = p.VideoStreams; c.SrcFps = p.Fps > 0 ? p.Fps : 30;
                    c.Is360Source = ToolRecipes.InputIs360(p, c.Source);
                    ok.Add(c);
                }
                catch (Exception ex) { Log($"ERROR: {Path.GetFileName(c.Source)}: {ex.Message}"); }
            }
        }
        catch (Exception ex) { Status("ERROR: " + ex.Message); }
        return ok;
    }

    private void SaveDialog()
    {
        using var dlg = new SaveFileDialog { Filter = "Studio project (*.drstudio)|*.drstudio", FileName = _project.Name + ".drstudio" };
        if (dlg.ShowDialog(this) == DialogResult.OK) SaveProject(dlg.FileName);
    }

    public void SaveProject(string path)
    {
        // The project takes the saved file's name, which also becomes the default name offered for
        // the rendered MP4.
        _project.Name = Path.GetFileNameWithoutExtension(path);
        _project.Save(path);
        Status("Saved project → " + path);
    }

    private async Task OpenDialogAsync()
    {
        using var dlg = new OpenFileDialog { Filter = "Studio project (*.drstudio)|*.drstudio|All files (*.*)|*.*" };
        if (dlg.ShowDialog(this) == DialogResult.OK) await LoadProjectAsync(dlg.FileName);
    }

    /// <summary>Opens a saved project; sources are probed again (relative ones are read beside the project).</summary>
    public async Task LoadProjectAsync(string path)
    {
        StudioProject pr;
        // Load and the ffmpeg check come before any change to `_project`, so a failure leaves the
        // open project untouched.
        try { pr = StudioProject.Load(path); await ToolPaths.EnsureFfmpegAsync(new Progress<string>(Log), default); }   // unprobed, every clip would drop
        catch (Exception ex) { Status("Could not open the project: " + ex.Message); return; }
        // Path.Combine returns the second path unchanged when it is rooted. Absolute sources
        // therefore stay as they are, while relative ones resolve against the project's folder.
        foreach (var c in pr.Clips) c.Source = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, c.Source);
        int count = pr.Clips.Count;
        // Clips that fail probing are dropped here, and `count` lets the status report how many
        // went missing.
        pr.Clips = await ProbeAllAsync(pr.Clips);
        _project = pr;
        RefreshAll();
        Status($"Opened {pr.Name}: {pr.Clips.Count} clip(s)" + (pr.Clips.Count < count ? $", {count - pr.Clips.Count} missing" : "") + ".");
    }

    // ───────────────────────── preview ───────────────────────────────────────

    /// <summary>One frame of the program at the playhead, with the clip's camera at that moment.</summary>
    public async Task PreviewAsync()
    {
        double t = Math.Min(_playhead.Value / 10.0, StudioProject.TotalDuration(_project) - 0.05);   // the last frame at the end
        int i = StudioProject.ClipAt(_project, t);
        if (i < 0) { Status("Add clips to the storyline to preview them."); return; }
        var c = _project.Clips[i];
        // `local` is the time within the clip's output, and `src` is the matching source time.
        // With In 2 s, speed 2 and local 3 s, src is 2 + 3 × 2 = 8 s.
        double local = t - StudioProject.ClipStartTimes(_project)[i], src = c.InSec + local * Math.Clamp(c.Speed, 0.25, 4.0);
        // The width is fixed at 640, with height in the output's aspect, rounded down to an even
        // number by integer arithmetic: 1920×1080 gives 640 × 1080 / 1920 = 360.
        int w = 640, h = Math.Max(2, 640 * _project.OutHeight / _project.OutWidth / 2 * 2);
        string jpg = Path.Combine(ToolPaths.TempDir, "studio-preview.jpg");
        // The camera is evaluated at the clip-local time, on the same key list the render uses for
        // that clip's output length.
        var (yaw, pitch, roll, fov) = KeyframeReframe.Eval(local, StudioRenderer.ClipKeys(c, StudioProject.ClipOutDuration(c)));
        string args = c.Is360Source
            ? StudioRenderer.BuildPreviewArgs(c.Source, c.SourceFormat, c.SourceVideoStreams, c.SrcWidth, c.SrcHeight, src, yaw, pitch, roll, fov, w, h, jpg)
            : $"-hide_banner -y -ss {src.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{c.Source}\" -vf \"{Fit(w, h)}\" -frames:v 1 -q:v 4 \"{jpg}\"";
        try
        {
            string ffmpeg = await ToolPaths.EnsureFfmpegAsync(new Progress<string>(Log), default);
            await FfmpegRunner.RunAsync(ffmpeg, args, 1, new Progress<double>(), new Progress<string>(Log), default, jpg);
            var old = _preview.Image;
            // Reading the bytes into memory leaves the JPEG file unlocked, so the next preview can
            // overwrite it. The old image is disposed only after the new one is shown.
            _preview.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(jpg)));
            old?.Dispose();
            _status.Text = $"Preview at {t:0.0} s — clip {i + 1}, source {src:0.00} s" + (c.Is360Source ? $", yaw {yaw:0} pitch {pitch:0} FOV {fov:0}" : "");
        }
        catch (Exception ex) { Status("ERROR: " + ex.Message); }
    }

    /// <summary>
    /// Scales down to fit inside w×h keeping aspect, pads the rest centred, and sets square pixels
    /// and yuv420p.
    /// </summary>
    private static string Fit(int w, int h) => $"scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2,setsar=1,format=yuv420p";

    // ───────────────────────── render ────────────────────────────────────────

    private async Task RenderDialogAsync()
    {
        // With no clips, RenderAsync("") just reports that there is nothing to render, and no save
        // dialog is shown.
        if (_project.Clips.Count == 0) { await RenderAsync(""); return; }
        using var dlg = new SaveFileDialog { Filter = "MP4 video (*.mp4)|*.mp4", FileName = _project.Name + ".mp4" };
        if (dlg.ShowDialog(this) == DialogResult.OK) await RenderAsync(dlg.FileName);
    }

    /// <summary>Renders the project: per clip a prepass (in/out, speed), its camera slices or a fit to
    /// the output size, its audio; title cards as PNGs; then one assembly with transitions and music.</summary>
    public async Task RenderAsync(string output)
    {
        if (_project.Clips.Count == 0) { Status("Nothing to render — add clips to the storyline first."); return; }
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _render.Enabled = false; _cancel.Enabled = true; _bar.Fraction = 0;
        // Each render gets its own temp folder named from 8 hex digits of a GUID. The finally
        // block deletes it whether the render succeeds, fails or is cancelled.
        string work = Path.Combine(ToolPaths.TempDir, "studio-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string WorkFile(string name) => Path.Combine(work, name);
        try
        {
            Directory.CreateDirectory(work);
            string ffmpeg = await ToolPaths.EnsureFfmpegAsync(new Progress<string>(Log), ct);
            var pr = _project;
            int w = pr.OutWidth, h = pr.OutHeight;
            double total = StudioProject.TotalDuration(pr);
            // Each job is its ffmpeg arguments, the seconds of media it produces (used to scale
            // progress), and its output file.
            var jobs = new List<(string Args, double Sec, string Out)>();
            var videos = new List<string>(); var audios = new List<string>(); var durs = new List<double>();
            for (int i = 0; i < pr.Clips.Count; i++)
            {
                var c = pr.Clips[i];
                double dur = StudioProject.ClipOutDuration(c);
                string pre = WorkFile($"c{i}_pre.mp4"), vid = WorkFile($"c{i}.mp4"), aud = WorkFile($"c{i}.m4a");
                // Every clip first gets a prepass to `c{i}_pre.mp4`, and the later video steps
                // read that file, not the source.
                jobs.Add((StudioRenderer.BuildClipPrepassArgs(c.Source, pre, c, false), dur, pre));
                if (c.Is360Source)
                {
                    // A 360 clip is split into camera slices by its keys. Each slice is rendered
                    // to its own file, then the list file written here joins them into `c{i}.mp4`.
                    var slices = KeyframeReframe.BuildPlan(StudioRenderer.ClipKeys(c, dur), dur);
                    var files = slices.Select(s => WorkFile($"c{i}_s{s.Index}.mp4")).ToList();
                    jobs.AddRange(slices.Select(s => (StudioRenderer.BuildCameraSliceArgs(pre, files[s.Index], s, w, h, false), s.DurSec, files[s.Index])));
                    StudioRenderer.WriteConcatList(WorkFile($"c{i}.txt"), files);
                    jobs.Add((StudioRenderer.BuildSliceConcatArgs(WorkFile($"c{i}.txt"), vid), dur, vid));
                }
                else
                    jobs.Add(($"-hide_banner -y -i \"{pre}\" -vf \"{Fit(w, h)}\" -an {ToolRecipes.VideoEncArgs(VideoCodec.H264, false, 19)} -progress pipe:1 -nostats \"{vid}\"", dur, vid));
                // Clips without audio get silence of the same length, so the assembly always has
                // one audio file per video file.
                jobs.Add((c.SrcAudioStreams > 0
                    ? StudioRenderer.BuildClipAudioArgs(c.Source, aud, c.InSec, c.OutSec > c.InSec ? c.OutSec - c.InSec : 0, c.Speed)
                    : StudioRenderer.BuildSilenceArgs(aud, dur), dur, aud));
                videos.Add(vid); audios.Add(aud); durs.Add(dur);
            }
            // Title cards are drawn to PNG at once, before any ffmpeg job runs, so the assembly
            // job can reference them.
            var titles = pr.Titles.Select((t, k) => (file: DrawTitle(t, w, h, WorkFile($"title{k}.png")), start: t.StartSec, end: t.EndSec)).ToList();
            // The assembly job runs last and writes the chosen output. It receives n-1 transition
            // lengths for the n-1 joins, while the kinds list covers all clips.
            jobs.Add((StudioRenderer.BuildAssemblyArgs(videos, durs, audios, pr.Clips.Take(pr.Clips.Count - 1).Select(c => c.TransitionSec).ToList(),
                pr.Clips.Select(c => c.Transition).ToList(), titles, pr.MusicFile, pr.MusicVolume, total, VideoCodec.H264, false, w, h, output), total, output));

            Log($"Rendering {pr.Clips.Count} clip(s), {total:0.0} s at {w}×{h} in {jobs.Count} steps…");
            for (int k = 0; k < jobs.Count; k++)
            {
                // The loop variable is copied because Progress callbacks run later on the UI
                // thread, after `k` may have advanced. Overall progress is (step + fraction) /
                // jobs: step 3 at 0.5 of 10 jobs shows 0.35.
                int step = k;
                _status.Text = $"Rendering — step {k + 1} of {jobs.Count}…";
                await FfmpegRunner.RunAsync(ffmpeg, jobs[k].Args, jobs[k].Sec, new Progress<double>(f => _bar.Fraction = (step + f) / jobs.Count),
                    new Progress<string>(Log), ct, jobs[k].Out);
            }
            _bar.Fraction = 1;
            Status($"Rendered {total:0.0} s → {output}");
        }
        catch (OperationCanceledException) { Status("Render cancelled."); }
        catch (Exception ex) { Status("ERROR: " + ex.Message); }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
            // Clearing `_cts` re-enables rendering and clip reordering.
            _cts.Dispose(); _cts = null;
            _render.Enabled = true; _cancel.Enabled = false;
        }
    }

    /// <summary>A title card: the text on a transparent frame of the output size.</summary>
    private static string DrawTitle(StudioTitle t, int w, int h, string png)
    {
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // Font size scales from a 1080-line reference with a floor of 6 px: FontSize 60 at 720
        // lines gives 40 px.
        using var font = new Font(FontFamily.GenericSansSerif, Math.Max(6f, t.FontSize * h / 1080f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var shadow = new SolidBrush(Color.FromArgb(160, 0, 0, 0));
        using var brush = new SolidBrush(ColorTranslator.FromHtml(t.Color));
        // "top" and "center" pick those placements; any other position, "bottom" included, sits at
        // the bottom.
        using var fmt = new StringFormat { Alignment = StringAlignment.Center,
            LineAlignment = t.Position == "top" ? StringAlignment.Near : t.Position == "center" ? StringAlignment.Center : StringAlignment.Far };
        // The text area leaves 6 % of the height free at the top and bottom.
        var box = new RectangleF(0, h * 0.06f, w, h * 0.88f);
        // The shadow is the same text drawn first in translucent black, offset by h/200 + 1 px
        // (6.4 px at 1080 lines) right and down.
        g.DrawString(t.Text, font, shadow, new RectangleF(box.X + h / 200f + 1, box.Y + h / 200f + 1, box.Width, box.Height), fmt);
        g.DrawString(t.Text, font, brush, box, fmt);
        bmp.Save(png, ImageFormat.Png);
        return png;
    }
}
