/*
 * Shows a settings-and-status screen for a QuestShareServer that serves a chosen folder on a
 * chosen port. Settings are loaded once into _settings, and each edit to the folder, port or
 * autostart option is saved at once; a folder or port change also restarts a running server. A
 * non-null _server is the running flag, and RefreshAll turns it into button text, colours and
 * status. While running, an 800 ms UI timer polls the server's active transfers. Log lines can
 * arrive off the UI thread, so AddLog posts them back before touching the list.
 */
using System.Diagnostics;
using DordaRia.Controls;

namespace DordaRia.Sections;

public sealed class QuestShareControl : UserControl, ISectionLifecycle
{
    /// <summary>
    /// Null means stopped. The control owns the instance and disposes it in StopServer or Dispose.
    /// </summary>
    QuestShareServer? _server;
    /// <summary>
    /// Field initializers run before the constructor body, so BuildUi can already read Port and
    /// Autostart for the initial control values.
    /// </summary>
    QuestShareSettings _settings = QuestShareSettings.Load();
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so RefreshTransfers can touch the list directly. It
    /// runs only between a successful StartServer and StopServer.
    /// </summary>
    readonly System.Windows.Forms.Timer _refreshTimer = new();

    public QuestShareControl()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        // BuildUi must come before RefreshAll, because RefreshAll writes to the labels and buttons
        // that BuildUi assigns into the null! fields.
        BuildUi();
        RefreshAll();
    }

    void BuildUi()
    {
        var pad = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(12) };
        Controls.Add(pad);

        // These cards are not reordered, so the last-added folder card docks topmost and the
        // activity card sits lowest.
        pad.Controls.Add(BuildActivityCard());
        pad.Controls.Add(BuildServerCard());
        pad.Controls.Add(BuildFolderCard());

        _refreshTimer.Interval = 800;
        _refreshTimer.Tick += (_, _) => RefreshTransfers();
    }

    ModernCard BuildFolderCard()
    {
        var card = new ModernCard { Dock = DockStyle.Top, Height = 170, Margin = new Padding(0, 0, 0, 16), Padding = new Padding(20, 14, 20, 14) };

        var title = new Label { Text = "📁  Shared folder", Font = Theme.Ui(13, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true };
        card.Controls.Add(title);

        _folderLabel = new Label { Font = Theme.Ui(10), ForeColor = Theme.TextDim, Dock = DockStyle.Top, Height = 26, AutoEllipsis = true };
        card.Controls.Add(_folderLabel);

        var btnRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        var chooseBtn = new ModernButton { Text = "Choose folder…", Style = ModernButtonStyle.Secondary, Width = 150, Height = 38 };
        chooseBtn.Click += (_, _) => ChooseFolder();
        btnRow.Controls.Add(chooseBtn);
        var openBtn = new ModernButton { Text = "Open folder", Style = ModernButtonStyle.Secondary, Width = 130, Height = 38 };
        openBtn.Click += (_, _) => OpenFolder();
        btnRow.Controls.Add(openBtn);
        card.Controls.Add(btnRow);

        var hint = new Label
        {
            Text = "Tip: right-click any file in the Library → “Send to Quest folder” to copy it here.",
            Font = Theme.Ui(9, FontStyle.Italic),
            ForeColor = Theme.TextFaint,
            Dock = DockStyle.Top,
            Height = 24
        };
        card.Controls.Add(hint);
        // ToList takes a snapshot first, because BringToFront reorders the Controls collection
        // being walked.
        foreach (var c in card.Controls.Cast<Control>().ToList()) c.BringToFront(); // docked Top: the first added must be last in z-order to sit on top
        return card;
    }

    ModernCard BuildServerCard()
    {
        var card = new ModernCard { Dock = DockStyle.Top, Height = 330, Margin = new Padding(0, 0, 0, 16), Padding = new Padding(20, 14, 20, 14) };

        var title = new Label { Text = "🥽  Stream to Quest 3", Font = Theme.Ui(13, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true };
        card.Controls.Add(title);

        _urlCaption = new Label { Text = "On your Quest, enter:", Font = Theme.Ui(10), ForeColor = Theme.TextDim, Dock = DockStyle.Top, Height = 24 };
        card.Controls.Add(_urlCaption);

        _urlBig = new Label { Font = Theme.Ui(22, FontStyle.Bold), ForeColor = Theme.Accent, Dock = DockStyle.Top, Height = 46, AutoEllipsis = true };
        card.Controls.Add(_urlBig);

        _lanLabel = new Label { Font = Theme.Ui(9.5f), ForeColor = Theme.TextFaint, Dock = DockStyle.Top, Height = 22 };
        card.Controls.Add(_lanLabel);

        var btnRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        _startStopBtn = new ModernButton { Text = "▶  Start server", Style = ModernButtonStyle.Primary, Width = 190, Height = 44, Font = Theme.Ui(11.5f, FontStyle.Bold) };
        _startStopBtn.Click += (_, _) => ToggleServer();
        btnRow.Controls.Add(_startStopBtn);

        var portLabel = new Label { Text = "Port:", Font = Theme.Ui(10), ForeColor = Theme.TextDim, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(18, 12, 6, 0) };
        btnRow.Controls.Add(portLabel);
        // Minimum and Maximum are set before Value, so a saved Port outside 1024–65535 makes this
        // initializer throw.
        _portBox = new NumericUpDown
        {
            Minimum = 1024, Maximum = 65535, Value = _settings.Port,
            Width = 90, Height = 30, Margin = new Padding(0, 8, 0, 0),
            BackColor = Theme.Bg2, ForeColor = Theme.Text,
        };
        // Every step of the spinner saves, redraws the URL and restarts a running server. For
        // example, clicking 8080 up to 8082 restarts it twice.
        _portBox.ValueChanged += (_, _) =>
        {
            _settings.Port = (int)_portBox.Value;
            _settings.Save();
            RefreshUrl();
            if (_server != null) RestartServer();
        };
        btnRow.Controls.Add(_portBox);
        card.Controls.Add(btnRow);

        _statusLabel = new Label { Font = Theme.Ui(10.5f, FontStyle.Bold), Dock = DockStyle.Top, Height = 28 };
        card.Controls.Add(_statusLabel);

        var autoRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        _autostartToggle = new ToggleSwitch { Checked = _settings.Autostart, Width = 52, Height = 28, Margin = new Padding(0, 6, 10, 0) };
        // This only persists the choice. It takes effect the next time OnShow runs while the
        // server is stopped.
        _autostartToggle.CheckedChanged += (_, _) => { _settings.Autostart = _autostartToggle.Checked; _settings.Save(); };
        autoRow.Controls.Add(_autostartToggle);
        var autoLabel = new Label { Text = "Start the server automatically when DordaRia launches", Font = Theme.Ui(10), ForeColor = Theme.TextDim, AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
        autoRow.Controls.Add(autoLabel);
        card.Controls.Add(autoRow);
        foreach (var c in card.Controls.Cast<Control>().ToList()) c.BringToFront(); // docked Top: the first added must be last in z-order to sit on top

        return card;
    }

    ModernCard BuildActivityCard()
    {
        var card = new ModernCard { Dock = DockStyle.Top, Height = 380, Margin = new Padding(0, 0, 0, 16), Padding = new Padding(20, 14, 20, 14) };

        var title = new Label { Text = "📡  Activity", Font = Theme.Ui(13, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true };
        card.Controls.Add(title);

        var transfersLabel = new Label { Text = "Now streaming:", Font = Theme.Ui(10), ForeColor = Theme.TextDim, Dock = DockStyle.Top, Height = 22 };
        card.Controls.Add(transfersLabel);

        _transfersList = new ListBox { Dock = DockStyle.Top, Height = 80, BackColor = Theme.Bg0, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Font = Theme.Ui(9.5f) };
        card.Controls.Add(_transfersList);

        var logLabel = new Label { Text = "Log:", Font = Theme.Ui(10), ForeColor = Theme.TextDim, Dock = DockStyle.Top, Height = 22 };
        card.Controls.Add(logLabel);

        // Fill docking plus the reordering below puts the log last in layout, so it takes whatever
        // height the Top-docked controls leave.
        _logList = new ListBox { Dock = DockStyle.Fill, BackColor = Theme.Bg0, ForeColor = Theme.TextDim, BorderStyle = BorderStyle.None, Font = Theme.Ui(9.5f) };
        card.Controls.Add(_logList);
        foreach (var c in card.Controls.Cast<Control>().ToList()) c.BringToFront(); // docked Top: the first added must be last in z-order to sit on top

        return card;
    }

    void ChooseFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Choose the folder to share with your Quest 3",
            SelectedPath = _settings.SharedFolder,
            ShowNewFolderButton = true,
        };
        // Cancelling leaves the settings and the server untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        _settings.SharedFolder = dlg.SelectedPath;
        _settings.Save();
        RefreshAll();
        // The folder is passed to Start, so a running server must restart to serve the new path.
        if (_server != null) RestartServer();
    }

    void OpenFolder()
    {
        try
        {
            // Creates the folder if it is missing, so the shell has something to open. It does
            // nothing if the folder exists.
            Directory.CreateDirectory(_settings.SharedFolder);
            // A '/' separator selects xdg-open, otherwise explorer.exe. The path is quoted so that
            // spaces survive, and any failure lands in the message box.
            Process.Start(new ProcessStartInfo(Path.DirectorySeparatorChar == '/' ? "xdg-open" : "explorer.exe", $"\"{_settings.SharedFolder}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Couldn't open the folder: {ex.Message}", "Quest Share", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void ToggleServer()
    {
        if (_server == null) StartServer();
        else StopServer();
    }

    void StartServer()
    {
        try
        {
            // The handler is attached before Start so startup messages reach the log. _server is
            // set only after Start returns, so a throw leaves the control stopped.
            var s = new QuestShareServer(ToolPaths.FfmpegPath);
            s.Log += OnServerLog;
            s.Start(_settings.SharedFolder, _settings.Port);
            _server = s;
            AddLog($"Sharing “{_settings.SharedFolder}”");

            // Kick off the video engine download/locate in the background so durations and thumbnails are ready.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The Progress is created on a pool thread with no sync context, so reports
                    // arrive off the UI thread and rely on AddLog marshalling. A failure here is
                    // only logged and does not stop the server.
                    await ToolPaths.EnsureFfmpegAsync(new Progress<string>(m => AddLog(m)), CancellationToken.None);
                    AddLog("Video engine ready — durations and thumbnails enabled.");
                }
                catch (Exception ex)
                {
                    AddLog($"Video engine unavailable: {ex.Message} (file list still works; durations will show 0).");
                }
            });
        }
        catch (Exception ex)
        {
            _server = null;
            MessageBox.Show(this, ex.Message, "Couldn't start the Quest server", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Returning here skips the timer and RefreshAll, so the button keeps showing Start.
            return;
        }
        // Polling begins only once the server has actually started.
        _refreshTimer.Start();
        RefreshAll();
    }

    void RestartServer()
    {
        // silent suppresses the "Server stopped." line. If the following start fails, the control
        // is left stopped.
        StopServer(silent: true);
        StartServer();
    }

    void StopServer(bool silent = false)
    {
        _refreshTimer.Stop();
        // The field is cleared before disposal so the RefreshAll below reports stopped. Unhooking
        // Log stops late lines from a disposed server reaching the list.
        var s = _server;
        _server = null;
        if (s != null)
        {
            s.Log -= OnServerLog;
            s.Dispose();
            if (!silent) AddLog("Server stopped.");
        }
        RefreshAll();
    }

    void OnServerLog(string line) => AddLog(line);

    void AddLog(string message)
    {
        // BeginInvoke posts the call without waiting, so background callers never block on the UI
        // thread.
        if (InvokeRequired) { BeginInvoke(new Action(() => AddLog(message))); return; }
        // Drops messages posted after the control was disposed.
        if (_disposed) return;
        // The log is capped at 500 entries, dropping the oldest first, and then scrolled to the
        // newest.
        _logList.Items.Add(message);
        while (_logList.Items.Count > 500) _logList.Items.RemoveAt(0);
        _logList.TopIndex = _logList.Items.Count - 1;
    }

    void RefreshTransfers()
    {
        if (_disposed || _server == null) return;
        // P0 formats the fraction as a whole percentage, for example 0.456 becomes 46 percent,
        // with the sign placed per the current culture.
        var active = _server.ActiveTransfers.Select(t => $"{t.Name} — {t.Fraction:P0}").ToList();
        // The placeholder keeps the list non-empty, and it compares like any other content, so it
        // is not redrawn every tick.
        if (active.Count == 0) active.Add("(idle — nothing streaming right now)");
        // Rebuild only if the content actually changed to avoid flicker
        if (!_transfersList.Items.Cast<string>().SequenceEqual(active))
        {
            _transfersList.Items.Clear();
            _transfersList.Items.AddRange(active.ToArray());
        }
    }

    void RefreshAll()
    {
        // All visual state that depends on running or stopped is derived here from _server alone.
        _folderLabel.Text = _settings.SharedFolder;
        RefreshUrl();
        var running = _server != null;
        _startStopBtn.Text = running ? "⏹  Stop server" : "▶  Start server";
        _startStopBtn.Style = running ? ModernButtonStyle.Danger : ModernButtonStyle.Primary;
        _statusLabel.Text = running ? "●  Running — your Quest can connect now." : "○  Stopped.";
        _statusLabel.ForeColor = running ? Theme.Success : Theme.TextFaint;
        // The check skips an empty list, so the list stays empty at construction and shows
        // "(server stopped)" only after something has been displayed.
        if (!running && _transfersList.Items.Count > 0)
        {
            _transfersList.Items.Clear();
            _transfersList.Items.Add("(server stopped)");
        }
    }

    void RefreshUrl()
    {
        var ip = QuestShareServer.GetLanIPv4();
        _urlBig.Text = $"http://{ip}:{_settings.Port}";
        _lanLabel.Text = $"This PC's network address: {ip}   •   port {_settings.Port}";
    }

    public void OnShow()
    {
        RefreshUrl();
        // This runs on every show, so with Autostart on, a server stopped by hand starts again
        // when the section is shown next.
        if (_settings.Autostart && _server == null) StartServer();
    }

    /// <summary>
    /// Hiding the section leaves the server and the timer running.
    /// </summary>
    public void OnHide() { }

    bool _disposed;
    protected override void Dispose(bool disposing)
    {
        // The _disposed flag makes repeated Dispose calls do nothing. Exceptions from the server's
        // Dispose are swallowed so that base.Dispose still runs.
        if (!_disposed && disposing)
        {
            _disposed = true;
            _refreshTimer.Stop();
            _refreshTimer.Dispose();
            try { _server?.Dispose(); } catch { }
            _server = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// These are assigned in BuildUi. null! only silences nullable warnings, so they are valid only
    /// after the constructor has called BuildUi.
    /// </summary>
    ModernButton _startStopBtn = null!;
    Label _folderLabel = null!;
    Label _urlBig = null!;
    Label _urlCaption = null!;
    Label _lanLabel = null!;
    Label _statusLabel = null!;
    NumericUpDown _portBox = null!;
    ToggleSwitch _autostartToggle = null!;
    ListBox _transfersList = null!;
    ListBox _logList = null!;
}
