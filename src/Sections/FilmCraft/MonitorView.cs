/*
 * Displays engine frames or a text message on a black, double-buffered panel. ShowFrame converts
 * RGBA pixels into a new GDI bitmap that replaces the previous one, and ShowMessage drops the
 * bitmap. Both invalidate, so OnPaint either scales the bitmap to fit and adds a size caption, or
 * centres the message. The control also repaints on theme changes and detaches that handler when
 * disposed.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DordaRia.Controls;

namespace DordaRia.Sections.FilmCraft;

/// <summary>
/// The monitor. Frames arrive as RGBA8 pixels; this view copies them into a
/// BGRA bitmap for display, preserving aspect.
/// </summary>
public sealed class MonitorView : UserControl
{
    private Bitmap? _frame;
    private string _overlay = "No frame";

    public MonitorView()
    {
        DoubleBuffered = true;
        BackColor = Color.Black;
        // The handler is removed in Dispose so the event stops invalidating a disposed control.
        ThemeManager.Changed += Invalidate;
    }

    /// <summary>Display RGBA8 pixels of size w×h.</summary>
    public void ShowFrame(byte[]? rgba, int w, int h)
    {
        // The old bitmap is released before validation, so invalid input also blanks the display.
        _frame?.Dispose();
        _frame = null;
        // The buffer must hold at least w*h*4 bytes. Null data, a short buffer or a non-positive
        // size shows "No frame" instead.
        if (rgba != null && w > 0 && h > 0 && rgba.Length >= w * h * 4)
        {
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                int stride = data.Stride;
                // One row buffer is reused and copied to Scan0 + y*stride, because the bitmap's
                // stride may be wider than w*4.
                var row = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    int srcRow = y * w * 4;
                    // RGBA → BGRA (GDI's Argb byte order)
                    for (int x = 0; x < w; x++)
                    {
                        int s = srcRow + x * 4;
                        int d = x * 4;
                        // Red and blue swap places, and alpha is forced to 255, so source alpha is
                        // ignored.
                        row[d]     = rgba[s + 2];
                        row[d + 1] = rgba[s + 1];
                        row[d + 2] = rgba[s];
                        row[d + 3] = 255;
                    }
                    Marshal.Copy(row, 0, data.Scan0 + y * stride, row.Length);
                }
            }
            finally { bmp.UnlockBits(data); }
            _frame = bmp;
            // The caption shows the pixel size, for example "320×180".
            _overlay = $"{w}×{h}";
        }
        else
        {
            _overlay = "No frame";
        }
        Invalidate();
    }

    public void ShowMessage(string msg)
    {
        _frame?.Dispose();
        _frame = null;
        _overlay = msg;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.Black);
        if (_frame != null)
        {
            // contain-fit, preserving aspect
            float scale = Math.Min((float)ClientSize.Width / _frame.Width,
                                   (float)ClientSize.Height / _frame.Height);
            // Example: a 640×480 client with a 320×180 frame gives scale min(2, 2.67) = 2, so the
            // frame is drawn at 640×360 with a 60-pixel top offset.
            int dw = (int)(_frame.Width * scale), dh = (int)(_frame.Height * scale);
            int x = (ClientSize.Width - dw) / 2, y = (ClientSize.Height - dh) / 2;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(_frame, x, y, dw, dh);
            using var f = Theme.Ui(9);
            // The size caption is drawn at the bottom-left, over the image.
            g.DrawString(_overlay, f, Brushes.Gray, 8, ClientSize.Height - 22);
        }
        else
        {
            using var f = Theme.Ui(11);
            // Without a frame, the overlay text is centred on one line.
            TextRenderer.DrawText(g, _overlay, f, ClientRectangle,
                Color.DimGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _frame?.Dispose(); ThemeManager.Changed -= Invalidate; }
        base.Dispose(disposing);
    }
}
