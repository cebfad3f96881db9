/*
 * Owner-drawn WinForms controls that paint themselves from Theme colours and Theme.RoundedRect
 * paths instead of the system look. The painted controls turn on double-buffered user painting in
 * their constructors. They call Invalidate whenever a property or mouse state they draw from
 * changes, so OnPaint always redraws from the current fields. ModernButton and ToggleSwitch keep
 * hover, press, selection or checked state in private flags, and ModernProgressBar clamps its
 * fraction. ModernCard and ModernProgressBar fill their corners with the parent's colour before
 * drawing the rounded shape. EmptyStatePanel builds an auto-sized column of labels and an optional
 * ModernButton, and recentres it on every size change.
 */
using System.Drawing.Drawing2D;

namespace DordaRia.Controls;

/// <summary>
/// Danger and Destructive share one colour branch in OnPaint, while Secondary is drawn by the
/// switch's default case.
/// </summary>
public enum ModernButtonStyle { Primary, Secondary, Danger, Destructive, Nav }

/// <summary>Flat rounded button painted from the current Theme; Glyph is drawn before Text.</summary>
public class ModernButton : Control
{
    /// <summary>
    /// Secondary is the starting style, so a button with no Style set paints with the neutral
    /// default branch.
    /// </summary>
    ModernButtonStyle _style = ModernButtonStyle.Secondary;
    string _glyph = "";
    /// <summary>
    /// _hover follows enter and leave, and _pressed follows down and up. Leaving clears both, so a
    /// press dragged off the button stops looking pressed.
    /// </summary>
    bool _selected, _hover, _pressed;

    public ModernButton()
    {
        // ResizeRedraw repaints the whole rounded shape on every resize.
        // SupportsTransparentBackColor is required before the Transparent BackColor below can be
        // assigned, because a plain Control rejects it.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(140, 38);
        Font = Theme.Ui(10f, FontStyle.Bold);
    }

    public ModernButtonStyle Style { get => _style; set { _style = value; Invalidate(); } }
    /// <summary>
    /// Null is stored as an empty string, so OnPaint can test Length without a null check.
    /// </summary>
    public string Glyph { get => _glyph; set { _glyph = value ?? ""; Invalidate(); } }
    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color fill, fore, border;
        switch (_style)
        {
            case ModernButtonStyle.Primary:
                // Hover lightens the accent and pressing switches to AccentDark. The border takes
                // the fill colour, so no separate outline shows.
                fill = _pressed ? Theme.AccentDark : _hover ? ControlPaint.Light(Theme.Accent, 0.15f) : Theme.Accent;
                fore = Theme.Bg0; border = fill;
                break;
            case ModernButtonStyle.Danger:
            case ModernButtonStyle.Destructive:
                fill = _pressed ? ControlPaint.Dark(Theme.Danger, 0.1f) : _hover ? ControlPaint.Light(Theme.Danger, 0.15f) : Theme.Danger;
                fore = Color.White; border = fill;
                break;
            case ModernButtonStyle.Nav:
                // Nav buttons ignore _pressed. A selected one gets the dim accent fill with accent
                // text and an accent outline, so it stands out among its siblings.
                fill = _selected ? Theme.AccentDim : _hover ? Theme.PanelHover : Theme.Bg2;
                fore = _selected ? Theme.Accent : Theme.Text; border = _selected ? Theme.Accent : fill;
                break;
            default:
                // Selected lights a Secondary button like hover does, but a press still takes
                // priority for the fill.
                fill = _pressed ? Theme.Panel : _hover || _selected ? Theme.PanelHover : Theme.Bg2;
                fore = Theme.Text; border = _hover || _selected ? Theme.BorderLight : Theme.Border;
                break;
        }
        // Applied after the switch, so a disabled button looks the same whatever its style.
        if (!Enabled) { fill = Theme.Bg2; fore = Theme.TextFaint; border = Theme.Border; }
        // Width-1 and Height-1 keep the 1-pixel stroke inside the client area; a 140×38 button
        // outlines a 139×37 rectangle.
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = Theme.RoundedRect(r, 8))
        using (var b = new SolidBrush(fill))
        using (var p = new Pen(border))
        {
            g.FillPath(b, path);
            g.DrawPath(p, path);
        }
        // Two spaces separate glyph and caption, so Glyph "+" with Text "Add" draws "+  Add". With
        // an empty glyph, only Text is drawn.
        var text = _glyph.Length > 0 ? _glyph + "  " + Text : Text;
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine |
                    (_style == ModernButtonStyle.Nav ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter);
        // Nav text is left-aligned from 16 px in; other styles keep 6 px on each side and centre
        // the text. EndEllipsis trims it in both cases when it is too long.
        var tr = _style == ModernButtonStyle.Nav ? new Rectangle(16, 0, Width - 20, Height) : new Rectangle(6, 0, Width - 12, Height);
        TextRenderer.DrawText(g, text, Font, tr, fore, flags);
    }
}

/// <summary>Rounded, bordered surface.</summary>
public class ModernCard : Panel
{
    public ModernCard()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Panel;
        Padding = new Padding(16);
    }

    /// <summary>
    /// Virtual, so a subclass can change only the outline colour without repainting anything else.
    /// </summary>
    protected virtual Color BorderColor => Theme.Border;

    // A card in a table cell or an auto-sized panel sizes to its content (Mono measures only AutoSize children there);
    // tiles in a wrapping flow keep their own size.
    protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); if (Parent is TableLayoutPanel || Parent?.AutoSize == true && Parent is not FlowLayoutPanel { WrapContents: true }) AutoSize = true; }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The corners outside the rounded path take the parent's BackColor (Theme.Bg when there is
        // no parent), so the card looks rounded on its container.
        using var bg = new SolidBrush(Parent?.BackColor ?? Theme.Bg);
        e.Graphics.FillRectangle(bg, ClientRectangle);
        using var path = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 10);
        using var fill = new SolidBrush(BackColor);
        using var pen = new Pen(BorderColor);
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(pen, path);
    }
}

/// <summary>On/off switch; a click toggles it.</summary>
public class ToggleSwitch : Control
{
    bool _checked;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(46, 24);
        Cursor = Cursors.Hand;
    }

    public event EventHandler? CheckedChanged;

    public bool Checked
    {
        get => _checked;
        set
        {
            // Equal values return early, so CheckedChanged fires only on a real change, whether it
            // comes from a click or from code.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Toggles before base.OnClick, so CheckedChanged fires first and Click handlers already see
    /// the new value.
    /// </summary>
    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A radius of half the height makes both ends semicircles; the default 24 px height gives
        // a radius of 12.
        using var track = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2);
        using var fill = new SolidBrush(!Enabled ? Theme.Bg2 : _checked ? Theme.Accent : Theme.Panel);
        using var pen = new Pen(_checked ? Theme.Accent : Theme.BorderLight);
        g.FillPath(fill, track);
        g.DrawPath(pen, track);
        // The knob keeps a 3 px inset all round. At the default 46×24 it is 18 px across, drawn at
        // x=3 when off and x=46-18-3=25 when on.
        int d = Height - 6;
        using var knob = new SolidBrush(_checked ? Theme.Bg0 : Theme.TextDim);
        g.FillEllipse(knob, _checked ? Width - d - 3 : 3, 3, d, d);
    }
}

/// <summary>Thin rounded progress bar.</summary>
public class ModernProgressBar : Control
{
    double _fraction;
    Color _fill = Theme.Accent;

    public ModernProgressBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 10;
    }

    public double Fraction
    {
        get => _fraction;
        // NaN becomes 0 and other values are clamped to 0..1, so 1.4 gives 1 and -0.2 gives 0.
        set { _fraction = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value)); Invalidate(); }
    }

    public Color FillColor { get => _fill; set { _fill = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(Parent?.BackColor ?? Theme.Bg)) g.FillRectangle(bg, ClientRectangle);
        // Math.Max keeps the radius at least 1, so a bar only 1 px tall still builds a valid path.
        int radius = Math.Max(1, Height / 2);
        using (var track = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), radius))
        using (var b = new SolidBrush(Theme.Bg2))
            g.FillPath(b, track);
        // The fill scales the drawable width: a 201 px bar at 0.5 gives w = round(200×0.5) = 100.
        // Below 2 px nothing is drawn over the track.
        int w = (int)Math.Round((Width - 1) * _fraction);
        if (w < 2) return;
        using var bar = Theme.RoundedRect(new Rectangle(0, 0, w, Height - 1), radius);
        using var fb = new SolidBrush(_fill);
        g.FillPath(fb, bar);
    }
}

/// <summary>Container that draws a dashed drop target, lit while something is dragged over it.</summary>
public class DropZone : Panel
{
    bool _highlight;

    public DropZone()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Bg;
    }

    /// <summary>
    /// Set from outside while a drag is over the zone; the control itself handles no drag events.
    /// </summary>
    public bool DragHighlight { get => _highlight; set { _highlight = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var bg = new SolidBrush(_highlight ? Theme.AccentDim : BackColor);
        e.Graphics.FillRectangle(bg, ClientRectangle);
        using var pen = new Pen(_highlight ? Theme.Accent : Theme.BorderLight, 2) { DashStyle = DashStyle.Dash };
        // The dashed outline is inset 4 px on each side: the rectangle runs from 4 to Width-5,
        // drawn with a 2 px pen.
        using var path = Theme.RoundedRect(new Rectangle(4, 4, Width - 9, Height - 9), 12);
        e.Graphics.DrawPath(pen, path);
    }
}

/// <summary>Glyph, title, body and an optional action button, centred (Dock=Fill).</summary>
public class EmptyStatePanel : Panel
{
    public EmptyStatePanel(string glyph, string title, string body, string? actionText = null, Action? action = null)
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        // GrowAndShrink makes the column exactly as big as its contents, which Center relies on to
        // compute the offsets.
        var column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent
        };
        // A MaximumSize of 520 wide and 0 high wraps long text at 520 px while the label grows in
        // height. Anchor None centres each item across the column's width.
        Label Line(string text, Font font, Color color) => new()
        {
            Text = text, Font = font, ForeColor = color, AutoSize = true, MaximumSize = new Size(520, 0),
            TextAlign = ContentAlignment.MiddleCenter, Anchor = AnchorStyles.None, Margin = new Padding(0, 0, 0, 8)
        };
        column.Controls.Add(Line(glyph, Theme.Ui(36f), Theme.TextFaint));
        column.Controls.Add(Line(title, Theme.Ui(14f, FontStyle.Bold), Theme.Text));
        column.Controls.Add(Line(body, Theme.Ui(10f), Theme.TextDim));
        if (actionText != null)
        {
            var btn = new ModernButton { Style = ModernButtonStyle.Primary, Text = actionText, Width = 200, Height = 40, Anchor = AnchorStyles.None };
            // The button is still added when no action is given, and clicking it then does
            // nothing.
            if (action != null) btn.Click += (_, _) => action();
            column.Controls.Add(btn);
        }
        Controls.Add(column);
        // Offsets are clamped at 0, so a column larger than the panel is pinned to the top-left
        // instead of being pushed off-screen.
        void Center() => column.Location = new Point(Math.Max(0, (Width - column.Width) / 2), Math.Max(0, (Height - column.Height) / 2));
        Resize += (_, _) => Center();
        // Also recentres when the column itself changes size, for example once its labels are laid
        // out and wrapped.
        column.SizeChanged += (_, _) => Center();
    }
}
