using System.Drawing.Drawing2D;
using System.Reflection;

namespace DordaRia.Controls;

/// <summary>Full-area "drop here" veil over a drop target; hidden until shown, drag events go on to its parent.</summary>
public class DropOverlay : Control
{
    public DropOverlay(string message)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Text = message; Visible = false; AllowDrop = true; BackColor = Theme.Bg;
    }

    // Covers the parent's visible area (also over a scrolled grid), in front of its other children.
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible && Parent != null) { Bounds = Parent.ClientRectangle; BringToFront(); }
    }

    void Forward(string name, EventArgs e) =>
        typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(Parent, new object[] { e });
    protected override void OnDragEnter(DragEventArgs e) { if (Parent != null) Forward(nameof(OnDragEnter), e); }
    protected override void OnDragOver(DragEventArgs e) { e.Effect = DragDropEffects.Copy; }
    protected override void OnDragLeave(EventArgs e) { if (Parent != null) Forward(nameof(OnDragLeave), e); }
    protected override void OnDragDrop(DragEventArgs e) { if (Parent != null) Forward(nameof(OnDragDrop), e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var bg = new SolidBrush(Theme.AccentDim);
        e.Graphics.FillRectangle(bg, ClientRectangle);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Theme.Accent, 2) { DashStyle = DashStyle.Dash };
        using var path = Theme.RoundedRect(new Rectangle(12, 12, Width - 25, Height - 25), 16);
        e.Graphics.DrawPath(pen, path);
        using var font = Theme.Ui(14f, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, "⬇  " + Text, font, ClientRectangle, Theme.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}

/// <summary>"All media › Folder" path bar; clicking a crumb raises CrumbClicked with its path.</summary>
public class BreadcrumbBar : FlowLayoutPanel
{
    public event Action<string>? CrumbClicked;

    public BreadcrumbBar()
    {
        Dock = DockStyle.Top; Height = 32; WrapContents = false; BackColor = Color.Transparent; Padding = new Padding(12, 4, 12, 0);
    }

    public void SetCrumbs(IEnumerable<(string Text, string Path)> crumbs)
    {
        foreach (Control c in Controls.Cast<Control>().ToList()) c.Dispose();
        var list = crumbs.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            bool last = i == list.Count - 1;
            var (text, path) = list[i];
            var crumb = new Label
            {
                Text = text, AutoSize = true, Font = Theme.Ui(9.5f, last ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = last ? Theme.Text : Theme.Accent, Cursor = last ? Cursors.Default : Cursors.Hand, Margin = new Padding(0, 4, 0, 0),
            };
            if (!last) crumb.Click += (_, _) => CrumbClicked?.Invoke(path);
            Controls.Add(crumb);
            if (!last) Controls.Add(new Label { Text = "›", AutoSize = true, ForeColor = Theme.TextFaint, Font = Theme.Ui(9.5f), Margin = new Padding(4, 4, 4, 0) });
        }
    }
}

/// <summary>Grey card shapes that stand in for the grid while a scan runs.</summary>
public class SkeletonPanel : Control
{
    public SkeletonPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Bg;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var card = new SolidBrush(Theme.Panel);
        using var bar = new SolidBrush(Theme.Bg2);
        for (int y = 16; y < Height; y += 206)
            for (int x = 16; x + 192 <= Math.Max(Width, 208); x += 208)
            {
                using (var p = Theme.RoundedRect(new Rectangle(x, y, 192, 190), 10)) e.Graphics.FillPath(card, p);
                e.Graphics.FillRectangle(bar, x + 8, y + 8, 176, 100);
                e.Graphics.FillRectangle(bar, x + 8, y + 120, 120, 12);
            }
    }
}

/// <summary>A borderless window showing a larger thumbnail next to the pointer.</summary>
public sealed class HoverPreview : IDisposable
{
    sealed class PreviewForm : Form
    {
        protected override bool ShowWithoutActivation => true;
    }

    PreviewForm? _form;
    PictureBox? _pic;

    public void Show(Image image, Point screen)
    {
        if (_form == null || _form.IsDisposed)
        {
            _form = new PreviewForm { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true, StartPosition = FormStartPosition.Manual, BackColor = Theme.Border, Padding = new Padding(2) };
            _pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg };
            _form.Controls.Add(_pic);
        }
        _pic!.Image = image;
        int w = 384, h = Math.Max(60, (int)(w * image.Height / (double)Math.Max(1, image.Width)));
        _form.Bounds = new Rectangle(screen.X + 16, screen.Y + 16, w + 4, h + 4);
        if (!_form.Visible) _form.Show();
    }

    public void HideNow()
    {
        if (_form == null || _form.IsDisposed) return;
        _form.Hide();
        _pic!.Image = null;   // the card owns the image
    }

    public void Dispose()
    {
        if (_pic != null) _pic.Image = null;
        _form?.Dispose();
    }
}

/// <summary>Five clickable stars (0–5); clicking the current value clears it.</summary>
public class StarRating : Control
{
    int _value;
    public event Action<int>? ValueChanged;

    public StarRating()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(150, 30); Cursor = Cursors.Hand; BackColor = Theme.Bg2;
    }

    public int Value { get => _value; set { _value = Math.Clamp(value, 0, 5); Invalidate(); } }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int star = Math.Clamp(e.X / 26 + 1, 1, 5);
        Value = star == _value ? 0 : star;
        ValueChanged?.Invoke(_value);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using var font = Theme.Ui(15f);
        for (int i = 0; i < 5; i++)
            TextRenderer.DrawText(e.Graphics, i < _value ? "★" : "☆", font, new Rectangle(i * 26, 0, 26, Height),
                i < _value ? Theme.Warning : Theme.TextFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
