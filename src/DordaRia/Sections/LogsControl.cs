/*
 * Shows the app's own log files: a top bar with a status label and Refresh, Open folder and Clear
 * selected buttons, above a split view with the file list on the left and a read-only viewer on
 * the right. RefreshList reloads _files from AppLog.ListLogs and rebuilds the list from it, so
 * list index i and _files[i] always name the same file. Selecting a row fills the viewer through
 * ShowSelected. The list is rebuilt on construction, on Refresh, after a delete and each time the
 * section is shown.
 */
using DordaRia.Controls;
using WForms = System.Windows.Forms;

namespace DordaRia.Sections;

/// <summary>In-app viewer for the app's own log files (<see cref="AppLog"/>), so a failure is
/// diagnosable from inside the app.</summary>
public sealed class LogsControl : WForms.UserControl, ISectionLifecycle
{
    private WForms.ListBox _list = null!;
    private WForms.TextBox _viewer = null!;
    private WForms.Label _meta = null!;
    /// <summary>
    /// Kept in step with _list.Items by RefreshList; starts empty so index checks work before the
    /// first load.
    /// </summary>
    private IReadOnlyList<FileInfo> _files = Array.Empty<FileInfo>();

    public LogsControl()
    {
        AutoScaleMode = WForms.AutoScaleMode.Dpi;
        AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        Dock = WForms.DockStyle.Fill;
        BackColor = Theme.Bg;

        BuildUi();
        RefreshList();
    }

    private void BuildUi()
    {
        var top = new WForms.Panel { Dock = WForms.DockStyle.Top, Height = 68, Padding = new WForms.Padding(16, 12, 16, 12), BackColor = System.Drawing.Color.Transparent };

        var refreshBtn = new ModernButton { Style = ModernButtonStyle.Secondary, Glyph = "⟲", Text = "Refresh", Size = new System.Drawing.Size(120, 38), Dock = WForms.DockStyle.Right };
        refreshBtn.Click += (_, _) => RefreshList();

        var openFolder = new ModernButton { Style = ModernButtonStyle.Secondary, Glyph = "📂", Text = "Open folder", Size = new System.Drawing.Size(150, 38), Dock = WForms.DockStyle.Right };
        openFolder.Click += (_, _) => OpenFolder();

        var clearBtn = new ModernButton { Style = ModernButtonStyle.Secondary, Glyph = "🗑", Text = "Clear selected", Size = new System.Drawing.Size(160, 38), Dock = WForms.DockStyle.Right };
        clearBtn.Click += (_, _) => ClearSelected();

        _meta = new WForms.Label { Font = Theme.Ui(10f), ForeColor = Theme.TextDim, AutoSize = false, Dock = WForms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new WForms.Padding(16, 0, 0, 0) };
        // Docked controls lay out from the last added to the first, so Refresh sits rightmost,
        // then Open folder, then Clear selected, and the Fill label takes what is left.
        top.Controls.Add(_meta);
        top.Controls.Add(clearBtn);
        top.Controls.Add(openFolder);
        top.Controls.Add(refreshBtn);
        Controls.Add(top);

        var split = new WForms.SplitContainer
        {
            Dock = WForms.DockStyle.Fill,
            Orientation = WForms.Orientation.Vertical,
            SplitterWidth = 8,
            BackColor = Theme.Bg,
        };
        Controls.Add(split);
        // Brought to the front so it is docked last and fills only the space below the top bar
        // instead of running under it.
        split.BringToFront();

        _list = new WForms.ListBox
        {
            Dock = WForms.DockStyle.Fill,
            Font = Theme.Ui(11f),
            BackColor = Theme.Bg2,
            ForeColor = Theme.Text,
            BorderStyle = WForms.BorderStyle.None,
            IntegralHeight = false,
        };
        _list.SelectedIndexChanged += (_, _) => ShowSelected();
        var listCard = new ModernCard { Dock = WForms.DockStyle.Fill, Padding = new WForms.Padding(8) };
        listCard.Controls.Add(_list);
        split.Panel1.Controls.Add(listCard);

        _viewer = new WForms.TextBox
        {
            Dock = WForms.DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = WForms.ScrollBars.Both,
            WordWrap = false,
            Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 10f),
            BackColor = Theme.Bg2,
            ForeColor = Theme.Text,
            BorderStyle = WForms.BorderStyle.None,
        };
        var viewCard = new ModernCard { Dock = WForms.DockStyle.Fill, Padding = new WForms.Padding(8) };
        viewCard.Controls.Add(_viewer);
        split.Panel2.Controls.Add(viewCard);

        Load += (_, _) =>
        {
            try
            {
                // Setting SplitterDistance can throw if the value does not fit the current panel
                // sizes, so it is only tried on wide controls and any failure keeps the default
                // split.
                if (split.Width > 700) split.SplitterDistance = 300;
            }
            catch { }
        };
    }

    private void RefreshList()
    {
        _files = AppLog.ListLogs();
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var f in _files)
            _list.Items.Add($"{f.Name}  —  {f.Length / 1024} KB  —  {f.LastWriteTime:MM/dd HH:mm}");
        _list.EndUpdate();

        // Setting SelectedIndex raises SelectedIndexChanged, which calls ShowSelected; the else
        // branch calls it directly so an empty list still clears the viewer.
        if (_list.Items.Count > 0 && _list.SelectedIndex < 0)
            _list.SelectedIndex = 0;
        else
            ShowSelected();

        _meta.Text = _files.Count == 0
            ? "No log files yet — they appear here as the app runs."
            : $"{_files.Count} log file(s) in {ToolPaths.AppDataDir}";
    }

    private void ShowSelected()
    {
        var i = _list.SelectedIndex;
        // Also covers a selection that is out of step with _files.
        if (i < 0 || i >= _files.Count) { _viewer.Text = ""; return; }
        // Newest entries matter most: take the tail, then scroll to the end.
        _viewer.Text = AppLog.ReadTail(_files[i], 256 * 1024);
        // The caret moves to the end of the text so the view opens on the last lines.
        _viewer.SelectionStart = _viewer.TextLength;
        _viewer.ScrollToCaret();
    }

    private void OpenFolder()
    {
        try
        {
            // The folder is created first so the launcher is never handed a missing path.
            Directory.CreateDirectory(AppLog.LogsDir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.DirectorySeparatorChar == '/' ? "xdg-open" : "explorer.exe",
                Arguments = "\"" + AppLog.LogsDir + "\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            _meta.Text = "Couldn't open the folder: " + ex.Message;
        }
    }

    private void ClearSelected()
    {
        var i = _list.SelectedIndex;
        if (i < 0 || i >= _files.Count) return;
        // A failed delete is ignored, and the refresh below rebuilds the list from what is on
        // disk.
        try { File.Delete(_files[i].FullName); }
        catch { /* active file, or already gone */ }
        RefreshList();
    }

    /// <summary>
    /// Rebuilding here picks up files written while the section was hidden.
    /// </summary>
    public void OnShow()
    {
        RefreshList();
    }

    public void OnHide()
    {
    }
}
