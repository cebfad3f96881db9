/*
 * Keeps a queue of video files and turns each into an equirectangular MP4 at a chosen size, codec,
 * encoder and quality by handing it to Converter, which runs FFmpeg. Files arrive by
 * drag-and-drop, the add dialogs or EnqueueFiles, and all of them pass through AddPaths into
 * _queue. RefreshList then rebuilds the ListView from _queue in the same order, so a row index is
 * also a queue index, and it starts a background pass that loads thumbnails. RunConversionAsync
 * works through the queue one item at a time: it prepares FFmpeg, probes each file, builds options
 * from the current settings, converts, and reports progress into the item, its row and the overall
 * bar. A 30-second timer can start that run at a scheduled time, and Windows power calls keep the
 * PC awake during a run and can put it to sleep afterwards.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DordaRia.Controls;

namespace DordaRia.Sections;

/// <summary>
/// GoPro Max 2 (.360) → standard equirectangular MP4 converter.
///
/// Drop files, pick options, press Convert. FFmpeg does the work (the
/// video engine is prepared on first use).
/// </summary>
public sealed class ConvertControl : UserControl, ISectionLifecycle
{
    // ───────────────────────── queue model ──────────────────────────────────

    private sealed class QueueItem
    {
        /// <summary>
        /// Source path; AddPaths compares it case-insensitively to keep a path from being queued
        /// twice, and it also serves as the thumbnail key.
        /// </summary>
        public string Input = "";
        public string Output = "";
        /// <summary>
        /// Shown as-is in the Status column; UpdateRow colours the row red when it starts with
        /// "Failed" and green when it starts with "Done".
        /// </summary>
        public string Status = "Queued";
        /// <summary>
        /// Progress from 0 to 1, set from conversion reports and forced to 1 on success; rows show
        /// it only when above zero, and UpdateTotal averages it across the queue.
        /// </summary>
        public double Fraction;
        /// <summary>
        /// Null until the file is probed at the start of its conversion; while null the format and
        /// duration columns show a dash.
        /// </summary>
        public ProbeInfo? Probe;
    }

    /// <summary>
    /// The queue model; ListView rows are rebuilt from it in order, so row i always describes
    /// _queue[i], which RemoveSelected and UpdateRow rely on.
    /// </summary>
    private readonly List<QueueItem> _queue = new();

    /// <summary>
    /// Lower-case extensions kept when a folder is added; callers lower-case each extension before
    /// comparing, and files added one by one are not filtered by this list.
    /// </summary>
    private static readonly string[] VideoExtensions =
        { ".360", ".mp4", ".mov", ".mkv" };

    // ───────────────────────── UI ───────────────────────────────────────────

    private DordaRia.Controls.DropZone _dropZone = null!;
    private ListView _lv = null!;
    private ImageList _thumbs = null!;
    /// <summary>
    /// Cancels the current thumbnail pass; replaced each time EnsureThumbnailsAsync starts a pass
    /// and cancelled when the section is hidden.
    /// </summary>
    private CancellationTokenSource? _thumbCts;
    private Control _emptyState = null!;
    private TextBox _txtOutput = null!;
    private ComboBox _cmbEncoder = null!;
    private ComboBox _cmbResolution = null!;
    private ComboBox _cmbCodec = null!;
    private ComboBox _cmbFormat = null!;
    private ComboBox _cmbPreset = null!;
    private TrackBar _trkQuality = null!;
    private Label _lblQuality = null!;
    private ToggleSwitch _tglMetadata = null!;
    private ToggleSwitch _tglOpenFolder = null!;
    private ToggleSwitch _tglPreventSleep = null!;
    private ToggleSwitch _tglSleepWhenDone = null!;
    private ToggleSwitch _tglSchedule = null!;
    private System.Windows.Forms.DateTimePicker _dtpStart = null!;
    private TextBox _txtLog = null!;
    private ModernProgressBar _totalBar = null!;
    private Label _lblStatus = null!;
    private ModernButton _btnConvert = null!;
    private ModernButton _btnCancel = null!;
    private ModernButton _btnAdd = null!;
    private ModernButton _btnAddFolder = null!;
    private ModernButton _btnRemove = null!;
    private ModernButton _btnClear = null!;
    /// <summary>
    /// Polls every 30 seconds for a scheduled start; see OnScheduleTick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _scheduleTimer;
    private readonly ToolTip _tips = new();
    /// <summary>
    /// Cancellation for the run underway; null between runs, so the Cancel button does nothing
    /// then.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while a run is underway; blocks Clear, Remove and a second scheduled start.
    /// </summary>
    private bool _converting;

    /// <summary>
    /// Flags for SetThreadExecutionState: the continuous flag makes the request stick until
    /// changed, and together with system-required it keeps Windows from sleeping; passing the
    /// continuous flag alone clears the request.
    /// </summary>
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>
    /// Called once after a finished queue when the user asked for sleep; the first argument chooses
    /// hibernate over sleep.
    /// </summary>
    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    /// <summary>
    /// Used when the output box is empty; EffectiveOutputDir creates the folder when it is needed.
    /// </summary>
    private static string DefaultOutputDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "DordaRia");

    public ConvertControl()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;

        // Converter holds a single static callback, so the most recently built ConvertControl owns
        // it. GPU status text is forwarded to the main form, and any error raised there is
        // swallowed rather than passed back to the converter.
        Converter.GpuStatusCallback = text =>
        {
            try { (ParentForm as MainForm)?.SetGpuStatus(text); } catch { }
        };

        BuildLayout();
        Theme.ApplyDark(this);

        // Started here whatever the schedule toggle says; OnHide stops it when no schedule is set,
        // and OnShow restarts it only when one is.
        _scheduleTimer = new System.Windows.Forms.Timer { Interval = 30_000 };
        _scheduleTimer.Tick += OnScheduleTick;
        _scheduleTimer.Start();

        // Shows the empty-state panel and fills in the quality label before the section is first
        // shown.
        RefreshList();
        UpdateQualityLabel();

        // Tears down the timer, tooltips and any run's cancellation source when the control goes
        // away; the token is cancelled before disposal so a run in progress is signalled to stop.
        Disposed += (_, _) =>
        {
            _scheduleTimer.Stop();
            _scheduleTimer.Dispose();
            _tips.Dispose();
            try { _cts?.Cancel(); } catch { }
            _cts?.Dispose();
        };
    }

    /// <summary>
    /// Files handed over from elsewhere in the app. Idempotent —
    /// paths already queued are ignored.
    /// </summary>
    public void EnqueueFiles(IEnumerable<string> paths)
    {
        // Calls from other threads are re-posted to the UI thread because AddPaths touches _queue
        // and the ListView; the paths are enumerated only when the posted call runs.
        if (InvokeRequired) { BeginInvoke(() => EnqueueFiles(paths)); return; }
        AddPaths(paths);
    }

    public void OnShow()
    {
        if (_tglSchedule.Checked) _scheduleTimer.Start();
    }

    public void OnHide()
    {
        if (!_tglSchedule.Checked) _scheduleTimer.Stop();   // a scheduled start must fire while another section is shown
        // Hiding stops the thumbnail pass; the next RefreshList starts a new pass for whatever is
        // still missing.
        _thumbCts?.Cancel();
    }

    // ───────────────────────── layout ───────────────────────────────────────

    private void BuildLayout()
    {
        // Header
        var header = new Panel
        {
            Dock = DockStyle.Top, AutoSize = true,
            BackColor = Theme.Bg, Padding = new Padding(20, 10, 20, 12)
        };
        var sub = new Label
        {
            Text = "GoPro Max 2 (.360)  →  full 8K equirectangular MP4, ready to edit in Insta360 Studio",
            Font = Theme.Ui(10f), ForeColor = Theme.TextDim,
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(2, 6, 0, 0)
        };
        var title = new Label
        {
            Text = "Convert", Font = Theme.Ui(20f, FontStyle.Bold),
            ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true
        };
        // Both labels dock to the top, and the one added later is docked first, so the title ends
        // up above the subtitle.
        header.Controls.Add(sub);
        header.Controls.Add(title);
        Controls.Add(header);

        // Bottom action bar (total progress on top)
        var footer = new Panel
        {
            Dock = DockStyle.Bottom, Height = 118, BackColor = Theme.Panel,
            Padding = new Padding(16, 10, 16, 10)
        };
        _totalBar = new ModernProgressBar { Dock = DockStyle.Top, Height = 16 };
        Theme.Tip(_tips, _totalBar, "Overall progress across the whole queue.");

        var row = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 10, 0, 0) };
        var left = new FlowLayoutPanel
        {
            Dock = DockStyle.Left, FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true, BackColor = Color.Transparent
        };
        var right = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true, BackColor = Color.Transparent
        };
        _lblStatus = new Label
        {
            Dock = DockStyle.Fill, ForeColor = Theme.TextDim, Font = Theme.Ui(9.5f, FontStyle.Italic),
            Text = "Drop .360 files onto the queue to begin.", TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 12, 0)
        };
        _btnAdd = MakeButton("＋ Add files", 130, ModernButtonStyle.Secondary);
        _btnAddFolder = MakeButton("＋ Add folder", 130, ModernButtonStyle.Secondary);
        _btnRemove = MakeButton("Remove", 100, ModernButtonStyle.Secondary);
        _btnClear = MakeButton("Clear", 90, ModernButtonStyle.Secondary);
        _btnConvert = MakeButton("CONVERT", 170, ModernButtonStyle.Primary);
        _btnConvert.Font = Theme.Ui(11f, FontStyle.Bold);
        _btnCancel = MakeButton("Cancel", 110, ModernButtonStyle.Danger);
        // Cancel is enabled only by SetBusy, while a run is underway.
        _btnCancel.Enabled = false;

        _btnAdd.Click += (_, _) => AddFilesDialog();
        _btnAddFolder.Click += (_, _) => AddFolderDialog();
        _btnRemove.Click += (_, _) => RemoveSelected();
        // Ignored during a run because the running loop indexes into _queue.
        _btnClear.Click += (_, _) => { if (!_converting) { _queue.Clear(); RefreshList(); } };
        _btnConvert.Click += async (_, _) => await RunConversionAsync();
        // Only signals the token; the run notices it between files or inside the probe and
        // conversion calls that receive it.
        _btnCancel.Click += (_, _) => _cts?.Cancel();

        Theme.Tip(_tips, _btnAdd, "Add .360 / MP4 / MOV / MKV files to the queue.");
        Theme.Tip(_tips, _btnAddFolder, "Add every video file in a folder (including subfolders).");
        Theme.Tip(_tips, _btnRemove, "Remove the selected files from the queue.");
        Theme.Tip(_tips, _btnClear, "Clear the whole queue.");
        Theme.Tip(_tips, _btnConvert, "Start converting the queue with the settings on the right.");
        Theme.Tip(_tips, _btnCancel, "Stop the current conversion.");

        left.Controls.Add(_btnAdd);
        left.Controls.Add(_btnAddFolder);
        left.Controls.Add(_btnRemove);
        left.Controls.Add(_btnClear);
        right.Controls.Add(_btnConvert);
        right.Controls.Add(_btnCancel);
        // The fill label is added first so it is docked last, taking the space left between the
        // left and right button rows.
        row.Controls.Add(_lblStatus);
        row.Controls.Add(left);
        row.Controls.Add(right);
        footer.Controls.Add(row);
        // Added after the row so it docks first and sits above the buttons.
        footer.Controls.Add(_totalBar);
        Controls.Add(footer);

        // Main area
        var main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(16, 4, 16, 12) };

        // Settings column
        var side = new Panel { Dock = DockStyle.Right, Width = 340, BackColor = Theme.Bg };
        // Scrolls when the stacked cards are taller than the window.
        side.AutoScroll = true;

        // Each AddCard call returns the y where the next card starts, so the cards stack in call
        // order.
        int y = AddCard(side, "Output", 0, card =>
        {
            // 36 leaves room for the card title, which sits at y 10.
            int cy = 36;
            var lbl = new Label
            {
                Text = "Output folder", Font = Theme.Ui(9.5f), ForeColor = Theme.TextDim,
                Location = new Point(16, cy), AutoSize = true
            };
            // Leaves 58 px on the right for the 48 px browse button and the gap before it.
            _txtOutput = new TextBox
            {
                Location = new Point(16, cy + 20), Width = card.Width - 32 - 58,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                PlaceholderText = DefaultOutputDir
            };
            var browse = MakeButton("…", 48, ModernButtonStyle.Secondary);
            browse.Size = new Size(48, 30);
            browse.Location = new Point(card.Width - 16 - 48, cy + 18);
            browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            browse.Click += (_, _) =>
            {
                using var dlg = new FolderBrowserDialog { Description = "Choose the output folder" };
                if (dlg.ShowDialog(this) == DialogResult.OK) _txtOutput.Text = dlg.SelectedPath;
            };
            var hint = new Label
            {
                Text = "Files are saved as Name_8K_360.mp4 (or _4K_360). Leave empty to use Videos\\DordaRia.",
                Font = Theme.Ui(8.5f), ForeColor = Theme.TextFaint, AutoSize = true,
                Location = new Point(16, cy + 48), MaximumSize = new Size(card.Width - 32, 0)
            };
            card.Controls.Add(lbl); card.Controls.Add(_txtOutput); card.Controls.Add(browse); card.Controls.Add(hint);
            Theme.Tip(_tips, _txtOutput, "Where converted files are saved. Empty = Videos\\DordaRia.");
            // The hint wraps to the card width, so its measured height sets the card's height.
            return cy + 48 + hint.Height;
        });

        y = AddCard(side, "Video", y, card =>
        {
            int cy = 36;
            cy = AddLabeledCombo(card, "Encoder", new[]
            {
                "Auto — use NVIDIA GPU if available (recommended)",
                "NVIDIA GPU (NVENC)",
                "CPU only (libx264 / libx265)"
            }, 0, cy, out _cmbEncoder,
                "Auto tries the NVIDIA GPU first and falls back to the CPU if it isn't available. Never fails the conversion.");
            cy = AddLabeledCombo(card, "Resolution", new[]
            {
                "8K — 7680 × 3840 (recommended)",
                "4K — 3840 × 1920"
            }, 0, cy, out _cmbResolution,
                "8K keeps the full GoPro Max 2 detail. Files are large — 4K is faster.");
            cy = AddLabeledCombo(card, "Codec", new[]
            {
                "H.264 — best compatibility (recommended)",
                "H.265 / HEVC — smaller files"
            }, 0, cy, out _cmbCodec,
                "H.264 plays everywhere. H.265 makes smaller files but needs a newer player/editor.");

            var qLbl = new Label
            {
                Text = "Quality", Font = Theme.Ui(9.5f), ForeColor = Theme.TextDim,
                Location = new Point(16, cy), AutoSize = true
            };
            _lblQuality = new Label
            {
                Text = "", Font = Theme.Ui(9.5f, FontStyle.Bold), ForeColor = Theme.Accent,
                Location = new Point(120, cy), AutoSize = true
            };
            // The default of 92 maps to CRF 17 and is labelled Maximum.
            _trkQuality = new TrackBar
            {
                Minimum = 0, Maximum = 100, Value = 92, TickFrequency = 10,
                Location = new Point(8, cy + 20), Width = card.Width - 16,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _trkQuality.ValueChanged += (_, _) => UpdateQualityLabel();
            card.Controls.Add(qLbl); card.Controls.Add(_lblQuality); card.Controls.Add(_trkQuality);
            Theme.Tip(_tips, _trkQuality, "Constant quality (CRF 16–28). Left = smaller file, right = maximum quality.");
            Theme.Tip(_tips, _lblQuality, "Constant quality (CRF 16–28). Left = smaller file, right = maximum quality.");
            // Moves past the quality label row and the trackbar before the next combo.
            cy += 64;

            // Index 4 selects "fast"; BuildOptions passes the selected text straight through as
            // the preset.
            cy = AddLabeledCombo(card, "Encoding speed", new[]
            {
                "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow"
            }, 4, cy, out _cmbPreset,
                "CPU only. Slower = slightly better quality, much slower. \"fast\" is the sweet spot for 8K.");

            var note = new Label
            {
                Text = "8K files are big and slow to encode. NVENC on the GPU is dramatically faster.",
                Font = Theme.Ui(8.5f), ForeColor = Theme.TextFaint, AutoSize = true,
                Location = new Point(16, cy + 2), MaximumSize = new Size(card.Width - 32, 0)
            };
            card.Controls.Add(note);
            return cy + 2 + note.Height;
        });

        y = AddCard(side, "Source format", y, card =>
        {
            int cy = 36;
            // Index 0 lets the probe decide; 1 and 2 force a projection, both in the conversion
            // options and in the format column.
            cy = AddLabeledCombo(card, "Projection", new[]
            {
                "Auto-detect (recommended)",
                "GoPro .360 — EAC projection",
                "Already equirectangular (no reprojection)"
            }, 0, cy, out _cmbFormat,
                "Auto-detect reads the file: .360 is GoPro EAC, anything else passes through as equirectangular.");
            return cy;
        });

        y = AddCard(side, "Overnight", y, card =>
        {
            int cy = 36;
            cy = AddToggleRow(card, "Scheduled start",
                "Start the queue automatically when the time below arrives (checked every 30 seconds).",
                false, cy, out _tglSchedule);
            // Defaults to 1:00 AM tomorrow and stays disabled until the schedule toggle is on.
            _dtpStart = new System.Windows.Forms.DateTimePicker
            {
                Format = System.Windows.Forms.DateTimePickerFormat.Custom,
                CustomFormat = "ddd MMM d, yyyy   h:mm tt",
                ShowUpDown = false,
                Location = new Point(16, cy),
                Width = card.Width - 32,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Value = DateTime.Today.AddDays(1).AddHours(1),
                Enabled = false
            };
            // Turning the schedule on also restarts the timer, which OnHide may have stopped;
            // turning it off leaves the timer ticking, and its ticks then return early.
            _tglSchedule.CheckedChanged += (_, _) => { _dtpStart.Enabled = _tglSchedule.Checked; if (_tglSchedule.Checked) _scheduleTimer.Start(); };
            card.Controls.Add(_dtpStart);
            Theme.Tip(_tips, _dtpStart, "The queue starts when this time arrives. Defaults to tomorrow at 1:00 AM.");
            cy += 34;
            cy = AddToggleRow(card, "Prevent sleep during conversion",
                "Keeps Windows awake while converting — safe for overnight runs.",
                true, cy, out _tglPreventSleep);
            cy = AddToggleRow(card, "Put PC to sleep when done",
                "Puts the PC to sleep after the queue finishes.",
                false, cy, out _tglSleepWhenDone);
            return cy;
        });

        y = AddCard(side, "360° metadata", y, card =>
        {
            int cy = 36;
            cy = AddToggleRow(card, "Inject 360° spherical metadata",
                "Writes the 360° tags Insta360 Studio, YouTube and VLC look for. Recommended.",
                true, cy, out _tglMetadata);
            cy = AddToggleRow(card, "Open output folder when finished", "Opens the output folder in Explorer after converting.",
                true, cy, out _tglOpenFolder);
            return cy;
        });

        // Placed below the last card by using the running y.
        var help = new Label
        {
            Text = "How to use\r\n① Drop your GoPro Max 2 .360 files on the queue\r\n② Press CONVERT\r\n③ In Insta360 Studio: File → Import the *_8K_360.mp4",
            Font = Theme.Ui(9f), ForeColor = Theme.TextDim, AutoSize = true,
            Location = new Point(4, y + 4), MaximumSize = new Size(side.Width - 8, 0)
        };
        side.Controls.Add(help);

        main.Controls.Add(side);

        // Queue column
        var queuePanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(0, 0, 12, 0) };

        // The list and the drop zone around it share the same drag handlers, so files can be
        // dropped on either one.
        _dropZone = new DordaRia.Controls.DropZone { Dock = DockStyle.Fill, AllowDrop = true };
        _lv = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
            GridLines = false, AllowDrop = true, BorderStyle = BorderStyle.None,
            HeaderStyle = ColumnHeaderStyle.Nonclickable
        };
        _lv.Columns.Add("File", 300);
        _lv.Columns.Add("Source format", 180);
        _lv.Columns.Add("Duration", 90);
        _lv.Columns.Add("Status", 200);
        _lv.Columns.Add("Progress", 80);

        // A 16:9 thumbnail size; the background loader scales every image to exactly 96×54.
        _thumbs = new ImageList { ImageSize = new Size(96, 54), ColorDepth = ColorDepth.Depth32Bit };
        _lv.SmallImageList = _thumbs;

        _lv.DragEnter += OnDragEnter;
        _lv.DragLeave += (_, _) => _dropZone.DragHighlight = false;
        _lv.DragDrop += OnDragDrop;
        _dropZone.DragEnter += OnDragEnter;
        _dropZone.DragLeave += (_, _) => _dropZone.DragHighlight = false;
        _dropZone.DragDrop += OnDragDrop;

        // Shown in place of the list only while the queue is empty; RefreshList toggles it.
        _emptyState = Theme.EmptyState(
            "🎬", "Queue is empty",
            "Drop .360 / MP4 / MOV / MKV files here —\r\nor press “＋ Add files”.");
        _dropZone.Controls.Add(_lv);
        _dropZone.Controls.Add(_emptyState);
        queuePanel.Controls.Add(_dropZone);

        // Log at the bottom of the queue panel
        var logCard = new ModernCard { Dock = DockStyle.Bottom, Height = 148 };
        var logTitle = new Label
        {
            Text = "Log", Font = Theme.Ui(9.5f, FontStyle.Bold), ForeColor = Theme.TextDim,
            Dock = DockStyle.Top, Height = 20
        };
        _txtLog = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9f), BorderStyle = BorderStyle.None,
            BackColor = Theme.Bg0, ForeColor = Color.FromArgb(190, 200, 215)
        };
        // The fill text box is added before the title so that the title docks first, at the top.
        logCard.Controls.Add(_txtLog);
        logCard.Controls.Add(logTitle);
        queuePanel.Controls.Add(logCard);

        main.Controls.Add(queuePanel);
        // Index 0 makes the queue panel dock last, filling whatever the 340 px settings column
        // leaves.
        main.Controls.SetChildIndex(queuePanel, 0);

        Controls.Add(main);
        Controls.SetChildIndex(main, 0); // fill area docks above the top header
        Controls.SetChildIndex(footer, 1);
        Controls.SetChildIndex(header, 2);
    }

    /// <summary>
    /// Builds one settings card at y. The builder adds its controls and returns the bottom of its
    /// content; that value plus 14 becomes the card height, and the return value is the next card's
    /// top, 12 px lower. For example, a builder returning 124 gives a 138 px card, and the next
    /// card starts at y + 150.
    /// </summary>
    private int AddCard(Panel parent, string title, int y, Func<ModernCard, int> build)
    {
        // Width is taken from the parent at creation; the anchors keep it in step afterwards.
        var card = new ModernCard { Location = new Point(0, y), Width = parent.ClientSize.Width, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        var titleLabel = new Label
        {
            Text = title, Font = Theme.Ui(10.5f, FontStyle.Bold),
            ForeColor = Theme.Accent, Location = new Point(16, 10), AutoSize = true
        };
        card.Controls.Add(titleLabel);
        card.Height = build(card) + 14;
        parent.Controls.Add(card);
        return y + card.Height + 12;
    }

    /// <summary>
    /// Adds a label with a read-only drop-down 20 px below it and selects the given index. The same
    /// tooltip goes on both, and the return value is y advanced by 52 for the next row.
    /// </summary>
    private int AddLabeledCombo(ModernCard card, string label, string[] items, int selected, int y,
        out ComboBox cmb, string tip)
    {
        var lbl = new Label
        {
            Text = label, Font = Theme.Ui(9.5f), ForeColor = Theme.TextDim,
            Location = new Point(16, y), AutoSize = true
        };
        cmb = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(16, y + 20), Width = card.Width - 32,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        cmb.Items.AddRange(items);
        cmb.SelectedIndex = selected;
        card.Controls.Add(lbl);
        card.Controls.Add(cmb);
        Theme.Tip(_tips, cmb, tip);
        Theme.Tip(_tips, lbl, tip);
        return y + 52;
    }

    /// <summary>
    /// Adds a switch with a wrapping label beside it and returns the next row's y, at least 36 px
    /// lower and more when the label wraps. For example, a 40 px two-line label pushes the next row
    /// 52 px down.
    /// </summary>
    private int AddToggleRow(ModernCard card, string text, string tip, bool def, int y, out ToggleSwitch tgl)
    {
        tgl = new ToggleSwitch { Location = new Point(16, y + 2), Size = new Size(46, 24), Checked = def };
        var lbl = new Label
        {
            Text = text, Font = Theme.Ui(9.5f), ForeColor = Theme.Text,
            Location = new Point(70, y), AutoSize = true,
            MaximumSize = new Size(card.Width - 86, 0)
        };
        card.Controls.Add(tgl); card.Controls.Add(lbl);
        Theme.Tip(_tips, tgl, tip);
        Theme.Tip(_tips, lbl, tip);
        return y + Math.Max(36, lbl.Height + 12);
    }

    /// <summary>
    /// Fixed 40 px height; the right margin spaces the buttons inside the flow panels.
    /// </summary>
    private static ModernButton MakeButton(string text, int width, ModernButtonStyle style) =>
        new ModernButton
        {
            Text = text, Style = style,
            Size = new Size(width, 40), Margin = new Padding(0, 0, 8, 0)
        };

    /// <summary>
    /// Labels the slider with a tier by slider position (80 and up Maximum, 60 High, 40 Balanced,
    /// 20 Smaller file, else Draft) and with the CRF from CurrentCrf. For example, slider 92 gives
    /// 28 − round(11.04) = 17 and reads "Maximum  (CRF 17)", while slider 50 gives CRF 22.
    /// </summary>
    private void UpdateQualityLabel()
    {
        if (_trkQuality == null || _lblQuality == null) return;
        int crf = CurrentCrf();
        string tier = _trkQuality.Value >= 80 ? "Maximum"
            : _trkQuality.Value >= 60 ? "High"
            : _trkQuality.Value >= 40 ? "Balanced"
            : _trkQuality.Value >= 20 ? "Smaller file"
            : "Draft";
        _lblQuality.Text = $"{tier}  (CRF {crf})";
    }

    /// <summary>Slider 0..100 → CRF 28..16 (higher slider = higher quality).</summary>
    private int CurrentCrf()
    {
        // slider 100 → CRF 16 ; slider 0 → CRF 28, linear in between
        return 28 - (int)Math.Round(_trkQuality.Value / 100.0 * 12.0);
    }

    // ───────────────────────── drag & drop ──────────────────────────────────

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        // Only file drops are accepted; anything else keeps the default no-drop effect and no
        // highlight.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
        {
            e.Effect = DragDropEffects.Copy;
            _dropZone.DragHighlight = true;
        }
    }

    private void OnDragDrop(object? sender, DragEventArgs e)
    {
        _dropZone.DragHighlight = false;
        // Folders in the drop are expanded by AddPaths.
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths)
            AddPaths(paths);
    }

    private void AddFilesDialog()
    {
        using var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "GoPro 360 video (*.360)|*.360|Video files (*.mp4;*.mov;*.mkv)|*.mp4;*.mov;*.mkv|All files (*.*)|*.*",
            Title = "Add GoPro Max 2 videos"
        };
        // The dialog's filter only narrows the view; AddPaths still accepts any existing file it
        // is given.
        if (dlg.ShowDialog(this) == DialogResult.OK)
            AddPaths(dlg.FileNames);
    }

    private void AddFolderDialog()
    {
        using var dlg = new FolderBrowserDialog { Description = "Add every .360 / video file in a folder" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Keeps only files with a listed extension, from the folder and all of its subfolders.
        var files = FilesUnder(dlg.SelectedPath)
                             .Where(f => VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        AddPaths(files);
    }

    /// <summary>
    /// Adds each existing file once, comparing paths case-insensitively against the queue.
    /// Directories recurse with only listed extensions kept, and missing paths are skipped quietly.
    /// The count and log line cover only files added at this level, so a dropped folder logs its
    /// own count from the nested call.
    /// </summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        int added = 0;
        foreach (var p in paths)
        {
            if (Directory.Exists(p))
            {
                AddPaths(FilesUnder(p)
                    .Where(f => VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())));
                continue;
            }
            if (!File.Exists(p)) continue;
            if (_queue.Any(q => q.Input.Equals(p, StringComparison.OrdinalIgnoreCase))) continue;
            _queue.Add(new QueueItem { Input = p });
            added++;
        }
        // The list is rebuilt only when something was added, which also starts loading thumbnails
        // for the new entries.
        if (added > 0) { RefreshList(); Log($"Added {added} file(s)."); }
    }

    /// <summary>Every file in <paramref name="folder"/> and its subfolders, less those of a folder that can't be read.</summary>
    private static IEnumerable<string> FilesUnder(string folder)
    {
        // If either listing of this folder is refused, the folder contributes nothing; other I/O
        // errors are not caught. Subfolders are listed lazily, as the result is enumerated.
        string[] files, dirs;
        try { files = Directory.GetFiles(folder); dirs = Directory.GetDirectories(folder); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
        return files.Concat(dirs.SelectMany(FilesUnder));
    }

    private void RemoveSelected()
    {
        if (_converting) return;
        // Items are removed highest index first, so each removal leaves the lower indices still to
        // be removed pointing at the same items.
        foreach (int i in _lv.SelectedIndices.Cast<int>().OrderByDescending(i => i))
            _queue.RemoveAt(i);
        RefreshList();
    }

    // ───────────────────────── queue UI ─────────────────────────────────────

    private void RefreshList()
    {
        // Rows are rebuilt from scratch inside Begin/EndUpdate so the list repaints only once.
        _lv.BeginUpdate();
        _lv.Items.Clear();
        foreach (var q in _queue)
        {
            var item = new ListViewItem(Path.GetFileName(q.Input));
            item.SubItems.Add(q.Probe == null ? "—" : $"{Converter.FormatName(DetectedOrForced(q))}  {q.Probe.Width}×{q.Probe.Height}");
            item.SubItems.Add(q.Probe == null ? "—" : q.Probe.Duration.ToString(@"hh\:mm\:ss"));
            item.SubItems.Add(q.Status);
            item.SubItems.Add(q.Fraction > 0 ? $"{q.Fraction:P0}" : "");
            item.Tag = q;
            // Full source path is the thumbnail key; thumbnails are fetched
            // off-thread afterwards, one at a time, so the UI thread never waits
            // on them.
            item.ImageKey = q.Input;
            _lv.Items.Add(item);
        }
        _lv.EndUpdate();
        _emptyState.Visible = _queue.Count == 0;
        EnsureThumbnailsAsync();
    }

    /// <summary>
    /// Loads missing thumbnails on a background task (one at a time) and posts
    /// each ready one back to the UI thread. Safe to call repeatedly: cancels
    /// any pass still underway.
    /// </summary>
    private void EnsureThumbnailsAsync()
    {
        // Cancelling the previous pass stops it at its next check; an image it still posts for a
        // key that is already filled gets disposed.
        _thumbCts?.Cancel();
        _thumbCts = new CancellationTokenSource();
        var ct = _thumbCts.Token;
        // The work list is taken on the UI thread: one entry for each distinct path, ignoring
        // case, that has no image yet.
        var missing = _queue
            .Select(q => q.Input)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => !_thumbs.Images.ContainsKey(p))
            .ToList();
        if (missing.Count == 0) return;

        // Passing ct means the task never starts if a newer pass cancels it first.
        _ = Task.Run(async () =>
        {
            string ffmpeg = ToolPaths.FfmpegPath;
            // Without FFmpeg on disk no thumbnails are made; they stay missing until a later pass
            // finds it.
            if (!File.Exists(ffmpeg)) return;
            foreach (var path in missing)
            {
                // Checked once per file, so cancellation or disposal stops the pass between files.
                if (ct.IsCancellationRequested || IsDisposed) break;
                string? thumb;
                // A failure to get a frame skips only this file.
                try { thumb = await ThumbCache.GetAsync(ffmpeg, path, ct).ConfigureAwait(false); }
                catch { continue; }

                // Decode and scale to 96x54 — the image list size — on this
                // background thread, so BeginInvoke only carries a small Bitmap.
                Bitmap? bmp = null;
                try
                {
                    using var fs = File.OpenRead(thumb);
                    using var src = Image.FromStream(fs);
                    bmp = new Bitmap(96, 54);
                    using var g = Graphics.FromImage(bmp);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // The larger of the two ratios fills the whole 96×54 box and crops the centred
                    // overflow. For example, a 200×100 frame scales by 0.54 to 108×54 and is drawn
                    // at x = −6, losing 6 px on each side.
                    float scale = Math.Max(96f / src.Width, 54f / src.Height);
                    float nw = src.Width * scale, nh = src.Height * scale;
                    g.DrawImage(src, (96 - nw) / 2f, (54 - nh) / 2f, nw, nh);
                }
                catch { bmp?.Dispose(); continue; }

                // BeginInvoke can throw once the window handle is gone; the bitmap is disposed in
                // that case.
                try
                {
                    // The image list is changed only on the UI thread; the bitmap is disposed
                    // there if the control is gone or another pass has already added that key.
                    BeginInvoke(() =>
                    {
                        if (IsDisposed) { bmp.Dispose(); return; }
                        if (!_thumbs.Images.ContainsKey(path))
                            _thumbs.Images.Add(path, bmp);
                        else
                            bmp.Dispose();
                    });
                }
                catch { bmp.Dispose(); }
            }
        }, ct);
    }

    /// <summary>
    /// Gives the projection shown in the Source format column: a forced setting wins, otherwise the
    /// probe's detection, defaulting to Eac360 before probing. BuildOptions instead passes Auto for
    /// index 0, so Converter decides on its own.
    /// </summary>
    private InputFormat DetectedOrForced(QueueItem q)
    {
        return _cmbFormat.SelectedIndex switch
        {
            1 => InputFormat.Eac360,
            2 => InputFormat.EquirectPassthrough,
            _ => q.Probe?.DetectedFormat ?? InputFormat.Eac360
        };
    }

    /// <summary>
    /// Updates one row in place from _queue[index]; the bounds check covers a list that is shorter
    /// than the index.
    /// </summary>
    private void UpdateRow(int index)
    {
        if (index < 0 || index >= _lv.Items.Count) return;
        var q = _queue[index];
        var item = _lv.Items[index];
        item.SubItems[1].Text = q.Probe == null ? "—" : $"{Converter.FormatName(DetectedOrForced(q))}  {q.Probe.Width}×{q.Probe.Height}";
        item.SubItems[2].Text = q.Probe == null ? "—" : q.Probe.Duration.ToString(@"hh\:mm\:ss");
        item.SubItems[3].Text = q.Status;
        item.SubItems[4].Text = q.Fraction > 0 ? $"{q.Fraction:P0}" : "";
        item.ForeColor = q.Status.StartsWith("Failed", StringComparison.Ordinal) ? Theme.Danger
            : q.Status.StartsWith("Done", StringComparison.Ordinal) ? Theme.Success : Theme.Text;
    }

    /// <summary>
    /// Overall progress is the plain mean of the item fractions. With four files, one done and one
    /// at 50 %, the bar shows (1 + 0.5) / 4 = 0.375.
    /// </summary>
    private void UpdateTotal()
    {
        if (_queue.Count == 0) { _totalBar.Fraction = 0; return; }
        _totalBar.Fraction = _queue.Average(q => q.Fraction);
    }

    /// <summary>
    /// Writes to both the on-screen log and the app-wide log. It touches the text box, so it must
    /// run on the UI thread; the Progress&lt;string&gt; in RunConversionAsync arranges that for
    /// converter messages.
    /// </summary>
    private void Log(string msg)
    {
        _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\r\n");
        AppLog.Write("convert", msg);
    }

    /// <summary>
    /// Locks only the queue buttons and the schedule toggle; the setting controls stay live.
    /// Because options are read again for each file, changes made during a run apply to the files
    /// not yet started.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _converting = busy;
        _btnConvert.Enabled = !busy;
        _btnCancel.Enabled = busy;
        _btnAdd.Enabled = _btnAddFolder.Enabled = _btnRemove.Enabled = _btnClear.Enabled = !busy;
        _tglSchedule.Enabled = !busy;
    }

    // ───────────────────────── conversion ───────────────────────────────────

    private async void OnScheduleTick(object? sender, EventArgs e)
    {
        // Fires at most once per arming because the toggle is cleared before the run starts. An
        // empty queue or a running conversion makes it wait for a later tick with the schedule
        // still set.
        if (!_tglSchedule.Checked || _converting || _queue.Count == 0) return;
        if (DateTime.Now < _dtpStart.Value) return;
        _tglSchedule.Checked = false;
        Log($"Scheduled start reached ({_dtpStart.Value:g}) — starting the queue.");
        await RunConversionAsync();
    }

    private string EffectiveOutputDir()
    {
        // The text is trimmed, so whitespace counts as empty. The folder is created on every call,
        // so an invalid path surfaces here as an exception to the caller.
        string dir = _txtOutput.Text.Trim();
        if (string.IsNullOrEmpty(dir)) dir = DefaultOutputDir;
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Reads every setting fresh. Resolution index 1 gives 3840×1920 and anything else 7680×3840,
    /// and the preset falls back to "fast". Calling this also creates the output folder.
    /// </summary>
    private ConvertOptions BuildOptions(string ffmpegPath)
    {
        return new ConvertOptions
        {
            Format = _cmbFormat.SelectedIndex switch
            {
                1 => InputFormat.Eac360,
                2 => InputFormat.EquirectPassthrough,
                _ => InputFormat.Auto
            },
            OutWidth = _cmbResolution.SelectedIndex == 1 ? 3840 : 7680,
            OutHeight = _cmbResolution.SelectedIndex == 1 ? 1920 : 3840,
            Codec = _cmbCodec.SelectedIndex == 1 ? VideoCodec.H265 : VideoCodec.H264,
            Encoder = _cmbEncoder.SelectedIndex switch
            {
                1 => EncoderMode.Nvenc,
                2 => EncoderMode.Cpu,
                _ => EncoderMode.Auto
            },
            Crf = CurrentCrf(),
            Preset = _cmbPreset.SelectedItem?.ToString() ?? "fast",
            InjectMetadata = _tglMetadata.Checked,
            OutputDir = EffectiveOutputDir(),
            FfmpegPath = ffmpegPath
        };
    }

    /// <summary>
    /// Runs the whole queue in order, taking each item from probe to saved file; each run processes
    /// every item, including ones finished before. A cancel ends the run at the current item, and
    /// an error on one item marks it Failed and moves on. An error outside the items, such as while
    /// preparing FFmpeg, ends the run.
    /// </summary>
    private async Task RunConversionAsync()
    {
        if (_queue.Count == 0)
        {
            MessageBox.Show(this, "Drop some GoPro Max 2 .360 files onto the queue first.",
                "Nothing to convert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        SetBusy(true);
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Created on the UI thread, so log lines from the converter are marshalled back to it.
        var log = new Progress<string>(Log);

        int ok = 0, failed = 0;
        bool keepAwake = _tglPreventSleep.Checked;
        if (keepAwake)
        {
            // If this call fails, the run goes on without holding the PC awake.
            try { SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED); } catch { /* best effort */ }
            Log("Preventing sleep during conversion.");
        }

        try
        {
            _lblStatus.Text = "Preparing video engine…";
            // Resolves the FFmpeg path, preparing it if needed, before any file is touched; a
            // failure here lands in the outer catch.
            string ffmpeg = await ToolPaths.EnsureFfmpegAsync(log, ct);

            for (int i = 0; i < _queue.Count; i++)
            {
                // Checked before each file, so a cancel between files stops the run before the
                // next probe.
                ct.ThrowIfCancellationRequested();
                var q = _queue[i];
                q.Status = "Probing…";
                UpdateRow(i);
                _lblStatus.Text = $"Working on {Path.GetFileName(q.Input)} ({i + 1}/{_queue.Count})…";

                try
                {
                    var probe = await Converter.ProbeAsync(ffmpeg, q.Input, ct);
                    q.Probe = probe;
                    // Options are rebuilt for each item, so settings and the output folder are
                    // read as they stand when this file starts.
                    var opts = BuildOptions(ffmpeg);
                    q.Output = Converter.BuildOutputPath(opts, q.Input);

                    // Progress callbacks arrive on the UI thread and update this item's fraction,
                    // its row and the overall bar.
                    var prog = new Progress<ConversionProgress>(p =>
                    {
                        q.Fraction = p.Fraction;
                        q.Status = $"{p.Phase}  {p.Fraction:P0}";
                        UpdateRow(i);
                        UpdateTotal();
                    });

                    Log($"── {Path.GetFileName(q.Input)} ──");
                    await Converter.ConvertAsync(q.Input, q.Output, probe, opts, prog, log, ct);
                    // Forced to 1 so this file counts in full toward the total even if its last
                    // report was lower.
                    q.Fraction = 1;
                    q.Status = "Done ✓";
                    ok++;
                    Log("Saved → " + q.Output);
                }
                catch (OperationCanceledException)
                {
                    q.Status = "Cancelled";
                    // Rethrown so the outer catch ends the whole run instead of moving to the next
                    // file; the finally below still refreshes this row first.
                    throw;
                }
                catch (Exception ex)
                {
                    q.Status = "Failed";
                    failed++;
                    // The failure affects only this file, and the loop continues with the next
                    // one.
                    Log("ERROR: " + ex.Message);
                }
                finally { UpdateRow(i); UpdateTotal(); }
            }

            _lblStatus.Text = failed == 0
                ? $"All done — {ok} file(s) converted. Import the *_360.mp4 files into Insta360 Studio."
                : $"Finished with {failed} failure(s) — {ok} converted. See the log.";
            Log(_lblStatus.Text);

            if (ok > 0 && _tglOpenFolder.Checked)
            {
                // Uses xdg-open when the path separator is '/'; otherwise it shell-executes the
                // folder path, which opens it in Explorer. Failures are ignored.
                try { Process.Start(Path.DirectorySeparatorChar == '/' ? new ProcessStartInfo("xdg-open", "\"" + EffectiveOutputDir() + "\"") : new ProcessStartInfo(EffectiveOutputDir()) { UseShellExecute = true }); }
                catch { /* ignore */ }
            }

            if (_tglSleepWhenDone.Checked)
            {
                Log("Queue finished — putting the PC to sleep.");
                // Passing false as the first argument requests sleep rather than hibernate; any
                // failure is ignored.
                try { SetSuspendState(false, false, false); } catch { /* ignore */ }
            }
        }
        catch (OperationCanceledException)
        {
            // Reached from the per-item rethrow or from a cancel while FFmpeg is being prepared.
            _lblStatus.Text = "Cancelled.";
            Log("Conversion cancelled.");
        }
        catch (Exception ex)
        {
            _lblStatus.Text = "Something went wrong — see the log.";
            Log("ERROR: " + ex.Message);
        }
        finally
        {
            // Passing only the continuous flag drops the keep-awake request made at the start.
            if (keepAwake)
                try { SetThreadExecutionState(ES_CONTINUOUS); } catch { /* ignore */ }
            SetBusy(false);
            _cts?.Dispose();
            // Setting it to null makes the Cancel button a no-op until the next run creates a new
            // source.
            _cts = null;
        }
    }
}
