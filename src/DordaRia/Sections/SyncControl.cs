/*
 * Builds a scrollable page of cards for offloading footage from a removable drive, a picked folder
 * or an MTP camera, and runs the scan, sync and delete steps from its buttons. Choosing a source
 * sets _sourceKind and clears that kind's file list. ScanAsync fills _localFiles or _mtpFiles, and
 * UpdateButtons enables Sync only once the list for the current kind is non-empty. OnSyncClicked
 * builds a SyncRequest for SyncEngine.RunAsync, first downloading camera files into a temporary
 * staging folder when the source is MTP. Deletions the engine asks for are only collected, and
 * they run after the sync only if the user confirms in ConfirmDeleteDialog.
 */
using DordaRia.Controls;
using DordaRia.Sections.Sync;

namespace DordaRia.Sections;

/// <summary>Offload camera footage with hashing, organization, and resume.</summary>
public sealed class SyncControl : UserControl
{
    /// <summary>
    /// One tooltip owner is shared by every control passed to Theme.Tip, and it is disposed with
    /// this control.
    /// </summary>
    private readonly ToolTip _tips = new();

    /// <summary>
    /// Drive and Folder both read their files from _localFiles. Only Mtp uses _mtpFiles and the
    /// device id and name fields.
    /// </summary>
    private enum SourceKind { None, Drive, Folder, Mtp }

    private SourceKind _sourceKind = SourceKind.None;
    /// <summary>
    /// Holds a drive root such as "E:\" or a chosen folder path. It is not read when the source is
    /// Mtp.
    /// </summary>
    private string _sourcePath = "";
    private string _mtpDeviceId = "";
    private string _mtpDeviceName = "";
    /// <summary>
    /// Holds the last local scan. It is replaced with an empty list whenever the source changes, so
    /// files from an old source can't be synced.
    /// </summary>
    private List<string> _localFiles = new();
    private List<MtpFile> _mtpFiles = new();
    /// <summary>
    /// Exists only while a sync runs. The Cancel button signals it, and OnSyncClicked disposes it
    /// and sets it to null in its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Guards against re-entry: connect, scan and sync all return at once while it is true.
    /// </summary>
    private bool _running;

    /// <summary>
    /// These controls are assigned by the BuildLayout helpers. The constructor calls those helpers
    /// before anything reads these fields, which is why null! is safe to start with.
    /// </summary>
    private ComboBox _driveBox = null!;
    private Label _sourceLabel = null!;
    private TextBox _destBox = null!;
    private ToggleSwitch _optDates = null!;
    private ToggleSwitch _optProxies = null!;
    private ToggleSwitch _optDelete = null!;
    private ModernButton _scanBtn = null!;
    private Label _filesLabel = null!;
    private Control _emptyState = null!;
    private Label _fileLabel = null!;
    private ModernProgressBar _fileBar = null!;
    private Label _totalLabel = null!;
    private ModernProgressBar _totalBar = null!;
    private TextBox _logBox = null!;
    private ModernButton _syncBtn = null!;
    private ModernButton _cancelBtn = null!;

    public SyncControl()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        BackColor = Theme.Bg;
        // BuildLayout must come first: RefreshDrives fills _driveBox and may log to _logBox, and
        // UpdateButtons reads the three buttons.
        BuildLayout();
        RefreshDrives();
        Theme.ApplyDark(this);
        UpdateButtons();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes a token source left over if the control is torn down mid-sync; errors from
            // it are ignored.
            try { _cts?.Dispose(); } catch { }
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }

    private void BuildLayout()
    {
        // AutoScroll lets the page scroll when the stacked cards are taller than the visible area.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(22), BackColor = Color.Transparent };
        Controls.Add(scroll);

        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, BackColor = Color.Transparent
        };

        // Appends one auto-sized, fill-docked row per card with a 16px gap below it.
        void AddCard(Control card)
        {
            // RowCount++ yields the old count as the new row's index: the first card lands in row
            // 0 and leaves RowCount at 1, so the next card goes to row 1.
            int row = stack.RowCount++;
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0, 0, 0, 16);
            stack.Controls.Add(card, 0, row);
        }

        scroll.Controls.Add(stack);
        var header = new Label
        {
            Text = "Sync — offload footage", Font = Theme.Ui(16, FontStyle.Bold),
            ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(2, 2, 0, 4)
        };
        var sub = new Label
        {
            Text = "Copy everything off your GoPro or SD card, verified byte-for-byte.",
            Font = Theme.Ui(10), ForeColor = Theme.TextDim, AutoSize = true, Margin = new Padding(2, 0, 0, 16)
        };
        var headerWrap = new Panel { Dock = DockStyle.Fill, AutoSize = true, BackColor = Color.Transparent };
        // Add the subordinate label first so it lands below the header in Dock.Top layout.
        headerWrap.Controls.Add(sub);
        headerWrap.Controls.Add(header);
        sub.Dock = DockStyle.Top;
        header.Dock = DockStyle.Top;
        AddCard(headerWrap);

        AddCard(BuildSourceCard());
        AddCard(BuildDestCard());
        AddCard(BuildOptionsCard());
        AddCard(BuildFilesCard());
        AddCard(BuildProgressCard());
        AddCard(BuildLogCard());
        AddCard(BuildActionsRow());
    }

    /// <summary>
    /// Creates a single-column table inside the card with the title in row 0; AddRow appends the
    /// card's content after it.
    /// </summary>
    private static TableLayoutPanel CardBody(ModernCard card, string title)
    {
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, BackColor = Color.Transparent
        };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var t = new Label
        {
            Text = title, Font = Theme.Ui(12, FontStyle.Bold), ForeColor = Theme.Text,
            AutoSize = true, Margin = new Padding(0, 0, 0, 12)
        };
        body.Controls.Add(t, 0, 0);
        card.Controls.Add(body);
        return body;
    }

    /// <summary>
    /// Appends one auto-sized row holding a fill-docked control with an 8px bottom gap.
    /// </summary>
    private static void AddRow(TableLayoutPanel body, Control c)
    {
        int r = body.RowCount++;
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        c.Dock = DockStyle.Fill;
        c.Margin = new Padding(0, 0, 0, 8);
        body.Controls.Add(c, 0, r);
    }

    /// <summary>
    /// Offers the drive list plus three buttons for choosing a source; _sourceLabel shows whatever
    /// source is currently chosen.
    /// </summary>
    private ModernCard BuildSourceCard()
    {
        var card = new ModernCard { Padding = new Padding(18) };
        var body = CardBody(card, "Source");

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, BackColor = Color.Transparent
        };
        _driveBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 300,
            Margin = new Padding(0, 0, 8, 0)
        };
        // Picking a real drive entry makes that drive the source; OnDriveSelected ignores the
        // placeholder entry.
        _driveBox.SelectedIndexChanged += OnDriveSelected;
        Theme.Tip(_tips, _driveBox, "USB drives and SD card readers show up here automatically.");

        var rescan = new ModernButton
        {
            Text = "⟳ Rescan", Style = ModernButtonStyle.Secondary,
            Size = new Size(110, 34), Margin = new Padding(0, 0, 8, 0)
        };
        rescan.Click += (_, _) => RefreshDrives();
        Theme.Tip(_tips, rescan, "Look for newly plugged-in drives again.");

        var browse = new ModernButton
        {
            Text = "📁 Browse folder…", Style = ModernButtonStyle.Secondary,
            Size = new Size(150, 34), Margin = new Padding(0, 0, 8, 0)
        };
        browse.Click += OnBrowseFolder;
        Theme.Tip(_tips, browse, "Pick any folder on your PC — for example files you already copied off the card.");

        var connect = new ModernButton
        {
            Text = "📷 Camera (MTP)", Style = ModernButtonStyle.Secondary,
            Size = new Size(160, 34)
        };
        connect.Click += OnMtpConnect;
        Theme.Tip(_tips, connect, "Connect to the GoPro directly over USB. Falls back to the card reader if it fails.");

        // Add order sets the left-to-right order in the flow panel.
        buttons.Controls.Add(_driveBox);
        buttons.Controls.Add(rescan);
        buttons.Controls.Add(browse);
        buttons.Controls.Add(connect);
        AddRow(body, buttons);

        _sourceLabel = new Label
        {
            Text = "No source selected.", Font = Theme.Ui(10), ForeColor = Theme.TextDim,
            AutoSize = true
        };
        AddRow(body, _sourceLabel);
        return card;
    }

    private ModernCard BuildDestCard()
    {
        var card = new ModernCard { Padding = new Padding(18) };
        var body = CardBody(card, "Destination");

        // The 100% column stretches the path box, and the AutoSize column fits the button.
        var wrap = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, BackColor = Color.Transparent
        };
        wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        wrap.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The box is read-only, so the Change dialog is the only way to edit the path. It defaults
        // to a folder under the user's Videos folder.
        _destBox = new TextBox
        {
            ReadOnly = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0),
            Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "DordaRia", "imports")
        };
        Theme.Tip(_tips, _destBox, "Every synced file lands somewhere under this folder.");
        var change = new ModernButton
        {
            Text = "Change…", Style = ModernButtonStyle.Secondary,
            Size = new Size(110, 34)
        };
        change.Click += (_, _) =>
        {
            // The dialog opens at the current destination; cancelling it leaves the path
            // unchanged.
            using var dlg = new FolderBrowserDialog { Description = "Where should synced footage go?", SelectedPath = _destBox.Text };
            if (dlg.ShowDialog(this) == DialogResult.OK) _destBox.Text = dlg.SelectedPath;
        };
        wrap.Controls.Add(_destBox, 0, 0);
        wrap.Controls.Add(change, 1, 0);
        AddRow(body, wrap);
        return card;
    }

    private ModernCard BuildOptionsCard()
    {
        var card = new ModernCard { Padding = new Padding(18) };
        var body = CardBody(card, "Options");

        // All three options start switched on. The delete toggle only controls whether deletions
        // are collected; nothing is removed without the confirmation dialog.
        _optDates = OptionRow(body, "Organize into dated folders",
            "Files are copied into YYYY-MM-DD subfolders based on each file's date.", true);
        _optProxies = OptionRow(body, "Skip GoPro proxy files (.THM/.LRV)",
            "Skips the small preview files GoPro saves next to each video. The full-quality files still copy.", true);
        _optDelete = OptionRow(body, "Delete from camera after verified copy",
            "Originals are deleted only after the copy is verified byte-for-byte (SHA-256), and only after you confirm.", true);
        return card;
    }

    /// <summary>
    /// Adds one toggle-and-label row to the card and returns the toggle so the caller can read
    /// Checked later. Both the toggle and its label show the same tooltip.
    /// </summary>
    private ToggleSwitch OptionRow(TableLayoutPanel body, string label, string tip, bool @default)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2,
            BackColor = Color.Transparent
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var toggle = new ToggleSwitch { Checked = @default, Margin = new Padding(0, 2, 12, 0) };
        var text = new Label
        {
            Text = label, Font = Theme.Ui(10), ForeColor = Theme.Text,
            AutoSize = true, Margin = new Padding(0, 4, 0, 0)
        };
        Theme.Tip(_tips, toggle, tip);
        Theme.Tip(_tips, text, tip);
        row.Controls.Add(toggle, 0, 0);
        row.Controls.Add(text, 1, 0);
        AddRow(body, row);
        return toggle;
    }

    private ModernCard BuildFilesCard()
    {
        var card = new ModernCard { Padding = new Padding(18) };
        var body = CardBody(card, "Files");

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent
        };
        _scanBtn = new ModernButton
        {
            Text = "🔍 Scan", Style = ModernButtonStyle.Secondary,
            Size = new Size(130, 38), Margin = new Padding(0, 0, 12, 0)
        };
        // The async lambda awaits ScanAsync, which logs its own failures instead of throwing.
        _scanBtn.Click += async (_, _) => await ScanAsync();
        Theme.Tip(_tips, _scanBtn, "List everything available to sync before you start.");
        _filesLabel = new Label
        {
            Text = "", Font = Theme.Ui(10), ForeColor = Theme.TextDim,
            AutoSize = true, Margin = new Padding(0, 10, 0, 0), Visible = false
        };
        bar.Controls.Add(_scanBtn);
        bar.Controls.Add(_filesLabel);
        AddRow(body, bar);

        // MinimumSize keeps 130px of height for the empty-state placeholder until a scan hides it.
        var listHost = new Panel
        {
            Dock = DockStyle.Fill, AutoSize = true,
            MinimumSize = new Size(0, 130), BackColor = Color.Transparent
        };
        _emptyState = Theme.EmptyState("📷", "Nothing to scan yet",
            "Plug in your camera or SD card, then hit Scan.");
        listHost.Controls.Add(_emptyState);
        AddRow(body, listHost);
        // Stash the host panel so ShowScanSummary can hide it.
        _emptyState.Tag = listHost;

        return card;
    }

    private ModernCard BuildProgressCard()
    {
        var card = new ModernCard { Padding = new Padding(18) };
        var body = CardBody(card, "Progress");
        _fileLabel = new Label
        {
            Text = "Idle.", Font = Theme.Ui(10), ForeColor = Theme.TextDim, AutoSize = true
        };
        AddRow(body, _fileLabel);
        _fileBar = new ModernProgressBar { Dock = DockStyle.Fill, Height = 14 };
        AddRow(body, _fileBar);
        _totalLabel = new Label
        {
            Text = "0% overall", Font = Theme.Ui(10), ForeColor = Theme.TextDim, AutoSize = true
        };
        AddRow(body, _totalLabel);
        // The overall bar uses the success color so it stands apart from the per-file bar above
        // it.
        _totalBar = new ModernProgressBar { Dock = DockStyle.Fill, Height = 14, FillColor = Theme.Success };
        AddRow(body, _totalBar);
        return card;
    }

    private ModernCard BuildLogCard()
    {
        var card = new ModernCard { Padding = new Padding(18) };
        var body = CardBody(card, "Log");
        // Fixed 170px multiline box; AppendLog trims it when it grows large.
        _logBox = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Top, Height = 170, Font = Theme.Ui(9)
        };
        AddRow(body, _logBox);
        return card;
    }

    private Control BuildActionsRow()
    {
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent
        };
        // Starts in whatever state UpdateButtons sets at the end of the constructor, which is
        // disabled until a scan finds files.
        _syncBtn = new ModernButton
        {
            Text = "⬇ SYNC", Glyph = "",
            Style = ModernButtonStyle.Primary, Size = new Size(230, 54), Font = Theme.Ui(13, FontStyle.Bold),
            Margin = new Padding(2, 2, 12, 2)
        };
        _syncBtn.Click += OnSyncClicked;
        Theme.Tip(_tips, _syncBtn, "Copy everything with SHA-256 verification.");

        _cancelBtn = new ModernButton
        {
            Text = "Cancel", Style = ModernButtonStyle.Secondary,
            Size = new Size(130, 54), Margin = new Padding(2), Enabled = false
        };
        // Only requests cancellation. OnSyncClicked reports it when an OperationCanceledException
        // comes out of the awaited work.
        _cancelBtn.Click += (_, _) => { _cts?.Cancel(); AppendLog("Cancelling…"); };
        row.Controls.Add(_syncBtn);
        row.Controls.Add(_cancelBtn);
        return row;
    }

    // ---- Drive listing ------------------------------------------------------

    private readonly List<DriveInfo> _drives = new();

    /// <summary>
    /// Rebuilds _drives and the combo items together, so combo index i always matches _drives[i].
    /// Only removable drives that are ready are listed. The current source is left unchanged.
    /// </summary>
    private void RefreshDrives()
    {
        _drives.Clear();
        _driveBox.Items.Clear();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                bool ok;
                // Reading DriveType or IsReady can throw for a single drive; that drive is skipped
                // and the loop goes on.
                try { ok = d.DriveType == DriveType.Removable && d.IsReady; } catch { continue; }
                if (!ok) continue;
                _drives.Add(d);
                string label;
                try { label = string.IsNullOrEmpty(d.VolumeLabel) ? "USB drive" : d.VolumeLabel; }
                catch { label = "USB drive"; }
                string free;
                // If free space can't be read, the item still appears, with empty parentheses.
                try { free = SyncEngine.FormatBytes(d.AvailableFreeSpace) + " free"; } catch { free = ""; }
                _driveBox.Items.Add($"{d.Name}  {label}  ({free})".Trim());
            }
        }
        catch (Exception ex) { AppendLog("Could not list USB drives: " + ex.Message); }

        // With no drives, a placeholder is selected at index 0. OnDriveSelected ignores it because
        // 0 is not less than _drives.Count of 0. With drives present, index -1 leaves nothing
        // chosen until the user picks one.
        if (_drives.Count == 0)
            _driveBox.Items.Add("(no removable drives found)");
        _driveBox.SelectedIndex = _drives.Count == 0 ? 0 : -1;
    }

    private void OnDriveSelected(object? sender, EventArgs e)
    {
        // Rejects both -1 (no selection) and the placeholder entry.
        if (_driveBox.SelectedIndex < 0 || _driveBox.SelectedIndex >= _drives.Count) return;
        var d = _drives[_driveBox.SelectedIndex];
        _sourceKind = SourceKind.Drive;
        _sourcePath = d.Name;
        _localFiles = new();   // the last scan was of another source
        string label;
        try { label = string.IsNullOrEmpty(d.VolumeLabel) ? "USB drive" : d.VolumeLabel; } catch { label = "USB drive"; }
        _sourceLabel.Text = "Source: " + d.Name + " — " + label;
        _sourceLabel.ForeColor = Theme.Text;
        AppendLog($"Source set to {d.Name} ({label}). Hit Scan when ready.");
        UpdateButtons();
    }

    private void OnBrowseFolder(object? sender, EventArgs e)
    {
        using var dlg = new FolderBrowserDialog { Description = "Pick the folder with your GoPro files." };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _sourceKind = SourceKind.Folder;
        _sourcePath = dlg.SelectedPath;
        _localFiles = new();   // the last scan was of another source
        _sourceLabel.Text = "Source: " + dlg.SelectedPath;
        _sourceLabel.ForeColor = Theme.Text;
        AppendLog("Source set to folder: " + dlg.SelectedPath + ". Hit Scan when ready.");
        UpdateButtons();
    }

    /// <summary>
    /// This is an async void event handler, so every failure after the availability check is caught
    /// and logged here.
    /// </summary>
    private async void OnMtpConnect(object? sender, EventArgs e)
    {
        // Switching to a camera is ignored while a sync is running.
        if (_running) return;
        AppendLog("Looking for a camera over USB (MTP)…");
        if (!WpdMtp.IsAvailable)
        {
            AppendLog("Direct camera connection isn't available on this PC. Use an SD card reader or copy the files to a folder and use “Browse folder”.");
            return;
        }
        try
        {
            var devices = await WpdMtp.ListDevicesAsync().ConfigureAwait(true);
            if (devices.Count == 0)
            {
                AppendLog("No camera found over USB. Make sure it's connected and unlocked, or use the SD card reader instead.");
                return;
            }
            // Prefers a device whose name contains "GoPro", matched case-insensitively, and
            // otherwise takes the first device found.
            var pick = devices.FirstOrDefault(d => d.FriendlyName.Contains("GoPro", StringComparison.OrdinalIgnoreCase))
                       ?? devices[0];
            if (devices.Count > 1) AppendLog($"Found {devices.Count} devices; using “{pick.FriendlyName}”.");
            _sourceKind = SourceKind.Mtp;
            _mtpDeviceId = pick.DeviceId;
            _mtpFiles = new();   // the last scan was of another source
            _mtpDeviceName = pick.FriendlyName;
            _sourceLabel.Text = "Source: " + pick.FriendlyName + " (USB camera)";
            _sourceLabel.ForeColor = Theme.Text;
            AppendLog("Connected to " + pick.FriendlyName + ". Scanning…");
            UpdateButtons();
            // Connecting scans straight away, so the user doesn't need to press Scan.
            await ScanAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { AppendLog("Camera (MTP): " + ex.Message); }
    }

    // ---- Scan / sync --------------------------------------------------------

    private async Task ScanAsync()
    {
        // Lists MTP files from the device, or walks the local source on a worker thread. It then
        // totals the sizes, counts proxy files and shows a summary.
        if (_running) return;
        if (_sourceKind == SourceKind.None)
        {
            AppendLog("Pick a source first — a USB drive, a folder, or your camera.");
            return;
        }
        // Scan is disabled for the duration; the finally block's UpdateButtons re-enables it based
        // on the current state.
        _scanBtn.Enabled = false;
        try
        {
            if (_sourceKind == SourceKind.Mtp)
            {
                AppendLog("Reading " + _mtpDeviceName + "'s file list…");
                // Passes CancellationToken.None, so the Cancel button can't stop a camera listing.
                _mtpFiles = await WpdMtp.ListFilesAsync(_mtpDeviceId, CancellationToken.None).ConfigureAwait(true);
                long total = 0; int proxies = 0;
                // Negative sizes count as 0, so a missing size never lowers the total.
                foreach (var f in _mtpFiles) { total += Math.Max(0, f.Size); if (SyncEngine.IsProxyFile(f.Name)) proxies++; }
                ShowScanSummary(_mtpFiles.Count, total, proxies);
                return;
            }

            AppendLog("Scanning " + _sourcePath + "…");
            // Task.Run keeps the directory walk off the UI thread. ConfigureAwait(true) resumes on
            // the UI thread before any control is touched.
            _localFiles = await Task.Run(() => EnumerateSafe(_sourcePath)).ConfigureAwait(true);
            long bytes = 0; int prox = 0;
            foreach (var f in _localFiles)
            {
                // A file whose length can't be read still counts toward the file total but adds no
                // bytes.
                try { bytes += new FileInfo(f).Length; } catch { }
                if (SyncEngine.IsProxyFile(Path.GetFileName(f))) prox++;
            }
            ShowScanSummary(_localFiles.Count, bytes, prox);
        }
        catch (Exception ex) { AppendLog("Scan failed: " + ex.Message); }
        finally { UpdateButtons(); }
    }

    /// <summary>
    /// The count and bytes include proxy files even when they will be skipped. The skip notice is
    /// logged only when the proxy option is on.
    /// </summary>
    private void ShowScanSummary(int count, long bytes, int proxies)
    {
        if (_emptyState.Tag is Control host)
            host.Visible = false;
        _filesLabel.Visible = true;
        // The plural is chosen from the count: 1 gives "1 file · …", and 3 gives "3 files · …".
        _filesLabel.Text = count == 0
            ? "No files found. Hit Scan again after copying files to the source."
            : $"{count} file{(count == 1 ? "" : "s")} · {SyncEngine.FormatBytes(bytes)} ready to sync.";
        AppendLog(count == 0
            ? "Scan found no files."
            : $"Scan found {count} files ({SyncEngine.FormatBytes(bytes)}).");
        if (proxies > 0 && _optProxies.Checked)
            AppendLog($"{proxies} proxy files will be skipped (toggle in Options to include them).");
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion. If either listing of a directory
    /// throws, that directory's files and all of its subdirectories are skipped. Because the stack
    /// is last-in-first-out, the last subdirectory listed is visited next, and the result is not
    /// sorted.
    /// </summary>
    private static List<string> EnumerateSafe(string root)
    {
        var result = new List<string>();
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            string[] dirs;
            try { dirs = Directory.GetDirectories(current); } catch { continue; }
            string[] files;
            try { files = Directory.GetFiles(current); } catch { continue; }
            result.AddRange(files);
            foreach (var d in dirs) stack.Push(d);
        }
        return result;
    }

    private async void OnSyncClicked(object? sender, EventArgs e)
    {
        if (_running) return;
        if (_sourceKind == SourceKind.None)
        {
            AppendLog("Pick a source first — a USB drive, a folder, or your camera.");
            return;
        }
        // Checks the list that belongs to the current source kind, matching the rule in
        // UpdateButtons.
        if ((_sourceKind == SourceKind.Mtp ? _mtpFiles.Count : _localFiles.Count) == 0)
        {
            AppendLog("Nothing to sync — hit Scan first.");
            return;
        }
        string dest = _destBox.Text.Trim();
        if (dest.Length == 0) { AppendLog("Pick a destination folder first."); return; }

        // _running and the new token source are set before UpdateButtons, so Cancel becomes
        // enabled and Sync and Scan become disabled.
        _running = true;
        _cts = new CancellationTokenSource();
        // Filled by the engine's DeleteSourceAsync callback; it is only read after the sync has
        // finished.
        var pendingDeletes = new List<string>();
        bool cancelled = false;
        SyncResult? result = null;
        UpdateButtons();
        _fileBar.Fraction = 0;
        _totalBar.Fraction = 0;

        try
        {
            // Camera data has to cross USB to a local staging folder first.
            List<string> sourceFiles = _sourceKind == SourceKind.Mtp
                ? await DownloadStagingAsync(_cts.Token).ConfigureAwait(true)
                : _localFiles.ToList();

            // For MTP, the source files are staging paths, so the paths the engine hands back for
            // deletion are staging paths too.
            var request = new SyncRequest
            {
                SourceFiles = sourceFiles,
                DestDir = dest,
                OrganizeByDate = _optDates.Checked,
                SkipProxies = _optProxies.Checked,
                DeleteAfterVerify = _optDelete.Checked,
                DeleteSourceAsync = src =>
                {
                    // Only collect here; originals are deleted after the user confirms.
                    lock (pendingDeletes) pendingDeletes.Add(src);
                    // Returns a completed task, so recording a path does no I/O and never holds up
                    // the engine.
                    return Task.CompletedTask;
                }
            };

            // Progress<T> created on the UI thread posts its callbacks there, so this lambda can
            // set control properties directly. For example, a TotalFraction of 0.42 shows as about
            // "42% overall", with spacing depending on culture.
            var progress = new Progress<SyncProgress>(p =>
            {
                _fileLabel.Text = string.IsNullOrEmpty(p.CurrentFile) ? "Working…" : "Copying " + p.CurrentFile;
                _fileBar.Fraction = p.FileFraction;
                _totalBar.Fraction = p.TotalFraction;
                _totalLabel.Text = $"{p.TotalFraction:P0} overall";
            });
            var log = new Progress<string>(AppendLog);

            result = await SyncEngine.RunAsync(request, progress, log, _cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Marks the run as cancelled, which blocks the delete step below.
            cancelled = true;
            AppendLog("Sync cancelled. Partial files were cleaned up; nothing was deleted from the source.");
        }
        catch (Exception ex)
        {
            AppendLog("Sync failed: " + ex.Message);
        }
        finally
        {
            // Runs on every outcome: it clears _running, releases the token source and removes the
            // staging folder.
            _running = false;
            try { _cts?.Dispose(); } catch { }
            _cts = null;
            // Also runs for local sources; TryCleanDir does nothing when the folder is missing.
            // Later camera deletions use object ids, not staged files, so removing staging here
            // does not affect them.
            TryCleanDir(StagingRoot);
            _fileLabel.Text = cancelled ? "Cancelled." : "Idle.";
            UpdateButtons();
        }

        // Deletion needs a sync that was not cancelled and did not throw, the delete toggle still
        // on when read again at this point, and at least one path collected from the engine.
        if (!cancelled && result != null && _optDelete.Checked && pendingDeletes.Count > 0)
            await ConfirmAndDeleteAsync(result, pendingDeletes).ConfigureAwait(true);
    }

    /// <summary>
    /// Temporary folder under the system temp path that holds camera downloads for one sync.
    /// </summary>
    private static readonly string StagingRoot = Path.Combine(Path.GetTempPath(), "DordaRia", "mtp-staging");
    /// <summary>
    /// Maps each staged file path to the camera object it came from, so a confirmed delete targets
    /// the object on the device.
    /// </summary>
    private readonly Dictionary<string, string> _stagedToObjectId = new();

    /// <summary>Download every wanted camera file into local staging so the
    /// SD-path engine can hash, copy and verify it normally.</summary>
    private async Task<List<string>> DownloadStagingAsync(CancellationToken ct)
    {
        var staged = new List<string>();
        _stagedToObjectId.Clear();
        // Removes leftovers from an earlier run before recreating the folder.
        TryCleanDir(StagingRoot);
        Directory.CreateDirectory(StagingRoot);

        var wanted = new List<MtpFile>();
        int proxiesSkipped = 0;
        foreach (var f in _mtpFiles)
        {
            // Proxy files are filtered out here, so skipped files are never downloaded.
            if (_optProxies.Checked && SyncEngine.IsProxyFile(f.Name)) { proxiesSkipped++; continue; }
            wanted.Add(f);
        }
        if (proxiesSkipped > 0)
            AppendLog($"Skipped {proxiesSkipped} proxy files (not downloaded).");

        int index = 0;
        foreach (var obj in wanted)
        {
            // Checks for cancellation between files; DownloadAsync gets the same token for the
            // file in progress.
            ct.ThrowIfCancellationRequested();
            index++;
            // Each file gets its own numbered subfolder, so the third file goes to
            // StagingRoot\0003\<name>. Two camera files with the same name therefore never
            // overwrite each other.
            string dest = Path.Combine(Directory.CreateDirectory(Path.Combine(StagingRoot, $"{index:0000}")).FullName, SanitizeFileName(obj.Name));
            // Per-iteration copies captured by the progress lambda, so each callback reports its
            // own file's position.
            int i = index, count = wanted.Count;
            // Negative values leave the file bar unchanged. The overall bar counts only finished
            // files: while the 2nd of 4 downloads, it shows 1/4, which is 25%.
            var p = new Progress<double>(v =>
            {
                _fileLabel.Text = $"Downloading {obj.Name} ({i} of {count})";
                if (v >= 0) _fileBar.Fraction = v;
                _totalBar.Fraction = count == 0 ? 1 : (double)(i - 1) / count;
                _totalLabel.Text = $"{(count == 0 ? 1 : (double)(i - 1) / count):P0} overall";
            });
            await WpdMtp.DownloadAsync(obj.DeviceId, obj.ObjectId, dest, p, ct).ConfigureAwait(true);
            // The camera's date is copied onto the staged file only when its year is 1980 or
            // later; otherwise the file keeps the time it was downloaded.
            if (obj.Date.Year >= 1980) { File.SetCreationTime(dest, obj.Date); File.SetLastWriteTime(dest, obj.Date); }
            staged.Add(dest);
            _stagedToObjectId[dest] = obj.ObjectId;
            _fileBar.Fraction = 1;
            // After the 2nd of 4 files finishes, the overall bar moves to 2/4, which is 50%.
            _totalBar.Fraction = (double)i / count;
            _totalLabel.Text = $"{(double)i / count:P0} overall";
        }

        AppendLog($"Downloaded {staged.Count} files from the camera. Verifying copies…");
        return staged;
    }

    /// <summary>Friendly bulk delete: ask once, remove every verified file.</summary>
    private async Task ConfirmAndDeleteAsync(SyncResult result, List<string> pendingDeletes)
    {
        // The same wording is used in the dialog and in every log line below.
        string where = _sourceKind == SourceKind.Mtp ? "the camera" : "the source";
        using var dlg = new ConfirmDeleteDialog(result.Copied, result.SkippedDuplicate, result.Failed,
            pendingDeletes.Count, where);
        // Any result other than Yes keeps the files. That covers Keep, Escape and closing the
        // window.
        if (dlg.ShowDialog(this) != DialogResult.Yes)
        {
            AppendLog("Kept the originals on " + where + " — nothing was deleted.");
            return;
        }

        int ok = 0;
        foreach (var src in pendingDeletes)
        {
            try
            {
                // For a camera source, a staged path is resolved to its object id and deleted on
                // the device. Local sources, and any path without a mapping, go to File.Delete.
                if (_sourceKind == SourceKind.Mtp && _stagedToObjectId.TryGetValue(src, out var objId))
                    await WpdMtp.DeleteAsync(_mtpDeviceId, objId).ConfigureAwait(true);
                else
                    File.Delete(src);
                // Counts only successful deletions; a failure is logged and the loop moves on to
                // the next file.
                ok++;
            }
            catch (Exception dex)
            {
                AppendLog($"Could not delete {Path.GetFileName(src)} from {where}: {dex.Message}");
            }
        }
        AppendLog($"Deleted {ok} of {pendingDeletes.Count} verified files from {where}.");
        if (ok != pendingDeletes.Count)
            AppendLog("The rest are still on the source — delete them by hand when you're ready.");
    }

    /// <summary>
    /// Replaces each character not allowed in file names with '_', so "a:b" becomes "a_b"; an empty
    /// name becomes "file".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        return name.Length == 0 ? "file" : name;
    }

    /// <summary>
    /// Errors are ignored; any leftovers are removed by the clean-up at the start of the next
    /// download.
    /// </summary>
    private static void TryCleanDir(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { }
    }

    /// <summary>
    /// Sync needs a source, files in that source's list and no run in progress. Scan needs a source
    /// and no run in progress. Cancel is enabled only during a run.
    /// </summary>
    private void UpdateButtons()
    {
        var count = _sourceKind == SourceKind.Mtp ? _mtpFiles.Count : _localFiles.Count;
        bool hasFiles = _sourceKind != SourceKind.None && count > 0;
        _syncBtn.Enabled = !_running && hasFiles;
        _cancelBtn.Enabled = _running;
        _scanBtn.Enabled = !_running && _sourceKind != SourceKind.None;
    }

    private void AppendLog(string message)
    {
        // Clear the log once it grows large to keep the TextBox responsive.
        if (_logBox.TextLength > 200_000) _logBox.Clear();
        // Each line is prefixed with the local time, for example "[14:05:09] Scan found 3 files
        // (…)".
        _logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        // Each message is also sent to AppLog under the "sync" category.
        AppLog.Write("sync", message);
    }

    /// <summary>Modal confirmation. Keep is the default and owns both the 'Esc'
    /// key and the close button — destroying footage takes a deliberate click.</summary>
    private sealed class ConfirmDeleteDialog : Form
    {
        /// <summary>
        /// The dialog's own tooltip owner, disposed together with the dialog.
        /// </summary>
        private readonly ToolTip _tips = new();

        public ConfirmDeleteDialog(int copied, int duplicates, int failed, int toDelete, string where)
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = "Delete originals?";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Theme.Bg;
            // A fixed dialog border with an equal minimum size keeps the layout at 490×215.
            ClientSize = new Size(490, 215);
            MinimumSize = new Size(490, 215);
            Font = Theme.Ui(10);

            var summary = new Label
            {
                Text = $"{copied} copied + verified, {duplicates} already backed up, {failed} failed." +
                       $"\r\n\r\nDelete the {toDelete} verified files from {where}?",
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(22, 20, 22, 12),
                ForeColor = Theme.Text,
                Font = Theme.Ui(10)
            };

            // TabIndex puts Keep first in the tab order and Delete second.
            var yes = new ModernButton
            {
                Text = "Delete",
                Style = ModernButtonStyle.Danger,
                Size = new Size(140, 44),
                TabIndex = 1
            };
            var no = new ModernButton
            {
                Text = "Keep",
                Style = ModernButtonStyle.Secondary,
                Size = new Size(140, 44),
                TabIndex = 0
            };
            // DialogResult is set before Close, so ShowDialog returns that value to
            // ConfirmAndDeleteAsync.
            yes.Click += (_, _) => { DialogResult = DialogResult.Yes; Close(); };
            no.Click += (_, _) => { DialogResult = DialogResult.No; Close(); };

            // KeyPreview lets the form receive Escape even while a button has focus.
            KeyPreview = true;
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.No; Close(); } };

            Theme.Tip(_tips, yes, "Permanently removes the verified originals from the source.");
            Theme.Tip(_tips, no, "Leaves everything on the source untouched.");

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 68,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(16),
                BackColor = Color.Transparent
            };
            footer.Controls.Add(no);   // RightToLeft: added first, sits rightmost
            footer.Controls.Add(yes);

            // The summary docks to the top and the footer with both buttons docks to the bottom.
            Controls.Add(summary);
            Controls.Add(footer);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _tips.Dispose();
            base.Dispose(disposing);
        }
    }
}
