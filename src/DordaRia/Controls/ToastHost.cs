/*
 * Shows brief notice panels on the form passed to Attach, stacked upward from the bottom-right of
 * its client area. Show moves itself onto the form's UI thread and builds a panel sized to the
 * measured message. It then adds the panel to the shared Shown list and reruns Layout. A WinForms
 * timer later removes and disposes the panel and lays out the rest again. Layout also runs on
 * every resize of the form, so the stack follows its corner.
 */
namespace DordaRia.Controls;

public enum ToastKind { Info, Success, Warning, Error }

/// <summary>Short notices stacked in the bottom-right corner of the main window; each hides itself.</summary>
public static class ToastHost
{
    static Form? _form;
    /// <summary>
    /// Oldest first; Layout walks the list from the end, so the newest toast sits lowest.
    /// </summary>
    static readonly List<Control> Shown = new();

    /// <summary>Call once, before the form's handle exists.</summary>
    public static void Attach(Form form)
    {
        _form = form;
        form.Resize += (_, _) => Layout();
    }

    /// <summary>Shows a toast for <paramref name="ms"/> milliseconds; safe from any thread.</summary>
    public static void Show(string message, ToastKind kind, int ms)
    {
        var form = _form;
        if (form is null || form.IsDisposed) return;
        if (form.InvokeRequired)
        {
            // BeginInvoke throws InvalidOperationException when the form has no handle or is
            // closing; the toast is then dropped silently.
            try { form.BeginInvoke(new Action(() => Show(message, kind, ms))); } catch (InvalidOperationException) { }
            return;
        }
        var color = kind switch
        {
            ToastKind.Success => Theme.Success,
            ToastKind.Warning => Theme.Warning,
            ToastKind.Error => Theme.Danger,
            _ => Theme.Accent
        };
        var font = Theme.Ui(10f);
        var text = TextRenderer.MeasureText(message, font, new Size(400, 0), TextFormatFlags.WordBreak);
        // The extra 34 and 22 px hold the 4 px colour bar, the 18 px left inset and the 11 px top
        // and bottom margins around the text.
        var toast = new Panel { Size = new Size(text.Width + 34, text.Height + 22), BackColor = Theme.Panel };
        toast.Paint += (_, e) =>
        {
            using var bar = new SolidBrush(color);
            using var pen = new Pen(Theme.Border);
            e.Graphics.FillRectangle(bar, 0, 0, 4, toast.Height);
            e.Graphics.DrawRectangle(pen, 0, 0, toast.Width - 1, toast.Height - 1);
            TextRenderer.DrawText(e.Graphics, message, font, new Rectangle(18, 11, text.Width + 4, text.Height), Theme.Text, TextFormatFlags.WordBreak);
        };
        form.Controls.Add(toast);
        toast.BringToFront();
        Shown.Add(toast);
        Layout();
        toast.Refresh();
        // Durations under 500 ms are raised to 500.
        var timer = new System.Windows.Forms.Timer { Interval = Math.Max(500, ms) };
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            Shown.Remove(toast);
            toast.Parent?.Controls.Remove(toast);
            toast.Dispose();
            font.Dispose();
            Layout();
        };
        timer.Start();
    }

    static void Layout()
    {
        if (_form is null) return;
        // The stack starts 40 px above the bottom edge and 24 px from the right, with 8 px gaps
        // between toasts.
        int y = _form.ClientSize.Height - 40;
        for (int i = Shown.Count - 1; i >= 0; i--)
        {
            var t = Shown[i];
            y -= t.Height;
            t.Location = new Point(_form.ClientSize.Width - t.Width - 24, y);
            y -= 8;
        }
    }
}
