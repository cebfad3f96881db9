/*
 * Shows a borderless, searchable list of entries and runs the one the user picks. Each text change
 * reruns PaletteFilter.Filter over the full entry list, refills the list box and selects the first
 * row. Up and Down in the text box move that selection, Enter or a double-click closes the form
 * and runs the selected entry, and Escape closes without running anything. The second form is a
 * static table of shortcut descriptions with a Close button; it only displays the text and binds
 * no keys itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DordaRia.Controls;

/// <summary>Searchable command palette (Ctrl+K): fuzzy filter over navigation + actions.</summary>
public sealed class CommandPalette : Form
{
    private readonly TextBox _box = new();
    private readonly ListBox _list = new();
    /// <summary>
    /// _all is copied from the constructor argument once; _shown holds the current filter result in
    /// the same order as the list items, so a list index is also an index into _shown.
    /// </summary>
    private List<PaletteEntry> _all = new();
    private List<PaletteEntry> _shown = new();

    public CommandPalette(IEnumerable<PaletteEntry> entries)
    {
        _all = entries.ToList();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(560, 380);
        BackColor = Theme.Bg2;
        ShowInTaskbar = false;
        _box.Dock = DockStyle.Top;
        _box.Height = 44;
        _box.Font = Theme.Ui(12f);
        _box.BackColor = Theme.Bg;
        _box.ForeColor = Theme.Text;
        _box.BorderStyle = BorderStyle.FixedSingle;
        _box.Margin = new Padding(12);
        // Filtering runs again on every keystroke, replacing both _shown and the list contents.
        _box.TextChanged += (_, _) => RefreshList();
        _box.KeyDown += (_, e) =>
        {
            // The new index is clamped to the ends of the list: with 3 rows and row 2 selected,
            // Down computes Min(2, 3) and stays on 2; Up from row 0 stays on 0.
            if (e.KeyCode == Keys.Down && _list.Items.Count > 0) { _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1); e.Handled = true; }
            else if (e.KeyCode == Keys.Up && _list.Items.Count > 0) { _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1); e.Handled = true; }
            else if (e.KeyCode == Keys.Enter) { ActivateSelected(); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; }
        };
        _list.Dock = DockStyle.Fill;
        _list.Font = Theme.Ui(11f);
        _list.BackColor = Theme.Bg2;
        _list.ForeColor = Theme.Text;
        _list.BorderStyle = BorderStyle.None;
        // Owner drawing with a fixed 40 px row leaves room for a glyph column and two text lines,
        // which DrawItem paints.
        _list.DrawMode = DrawMode.OwnerDrawFixed;
        _list.ItemHeight = 40;
        _list.DrawItem += DrawItem;
        _list.DoubleClick += (_, _) => ActivateSelected();
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Theme.Bg2 };
        // The fill-docked list is added before the top-docked box so that the box takes the top
        // strip and the list fills the rest.
        panel.Controls.Add(_list);
        panel.Controls.Add(_box);
        Controls.Add(panel);
        // This fills the list before the form is shown, filtering with the box's still-empty text.
        RefreshList();
        // Focus moves to the box once the form is visible, so typing goes straight into the
        // filter.
        Shown += (_, _) => _box.Focus();
    }

    private void RefreshList()
    {
        _shown = PaletteFilter.Filter(_all, _box.Text);
        _list.Items.Clear();
        foreach (var e in _shown) _list.Items.Add(e);
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private void DrawItem(object? s, DrawItemEventArgs e)
    {
        // The list can ask to draw an index outside the current rows, for example -1 when it is
        // empty, so those calls draw nothing.
        if (e.Index < 0 || e.Index >= _shown.Count) return;
        var entry = _shown[e.Index];
        bool sel = (e.State & DrawItemState.Selected) != 0;
        // Brushes and fonts are created for each row and disposed when this method returns.
        using var bg = new SolidBrush(sel ? Theme.AccentDim : Theme.Bg2);
        e.Graphics.FillRectangle(bg, e.Bounds);
        using var glyph = new SolidBrush(sel ? Theme.Accent : Theme.TextDim);
        using var glyphFont = Theme.Ui(14f);
        using var middle = new System.Drawing.StringFormat { LineAlignment = System.Drawing.StringAlignment.Center };
        // The glyph sits in a 30 px column starting 10 px in and is centred vertically. Text
        // starts at x+44 with a 10 px right margin, hence the width minus 54. In a 40 px row the
        // title spans y+2 to y+24 and the hint spans y+21 to y+37.
        e.Graphics.DrawString(entry.Glyph, glyphFont, glyph, new RectangleF(e.Bounds.X + 10, e.Bounds.Y, 30, e.Bounds.Height), middle);
        using var title = new SolidBrush(Theme.Text);
        using var titleFont = Theme.Ui(11f, FontStyle.Bold);
        e.Graphics.DrawString(entry.Title, titleFont, title, new RectangleF(e.Bounds.X + 44, e.Bounds.Y + 2, e.Bounds.Width - 54, 22));
        using var hint = new SolidBrush(Theme.TextFaint);
        using var hintFont = Theme.Ui(9f);
        e.Graphics.DrawString(entry.Hint, hintFont, hint, new RectangleF(e.Bounds.X + 44, e.Bounds.Y + 21, e.Bounds.Width - 54, 16));
    }

    private void ActivateSelected()
    {
        if (_list.SelectedIndex >= 0 && _list.SelectedIndex < _shown.Count)
        {
            // The entry is read before Close and run after it, so its action starts once the
            // palette is closed.
            var entry = _shown[_list.SelectedIndex];
            Close();
            entry.Run();
        }
    }
}

/// <summary>Keyboard-shortcuts reference dialog (F1).</summary>
public sealed class ShortcutHelpDialog : Form
{
    public ShortcutHelpDialog()
    {
        Text = "Keyboard shortcuts";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(480, 420);
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BackColor = Theme.Bg, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.None };
        list.Columns.Add("Keys", 170);
        list.Columns.Add("Does", 280);
        var rows = new[]
        {
            new[] { "Ctrl+K", "Command palette — jump anywhere" },
            new[] { "F1", "This shortcut list" },
            new[] { "Ctrl+,", "Appearance settings" },
            new[] { "Ctrl+1 … Ctrl+9", "Jump to Library … Movie Mixer" },
            new[] { "Space", "Play / pause (Player, Studio)" },
            new[] { "← / →", "Seek 5 s (Player)" },
            new[] { "F", "Fullscreen (Player, View)" },
            new[] { "S", "Snapshot (Player)" },
            new[] { "C", "Add chapter at playhead (Player)" },
            new[] { "Esc", "Close dialog / exit fullscreen" },
        };
        foreach (var row in rows)
            list.Items.Add(new ListViewItem(new[] { row[0], row[1] }));
        var close = new ModernButton { Style = ModernButtonStyle.Primary, Text = "Close", Dock = DockStyle.Bottom, Height = 40, Margin = new Padding(12) };
        close.Click += (_, _) => Close();
        Controls.Add(list);
        Controls.Add(close);
    }
}
