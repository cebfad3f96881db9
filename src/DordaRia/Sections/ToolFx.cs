/*
 * Builds the pieces the 360 tools use around video processing: turning packed base64 float data
 * into a 16-point .cube colour LUT, opening ONNX Runtime sessions, and drawing a GPS telemetry
 * overlay as a transparent PNG per output frame. RenderSequence is the overlay entry point. It
 * computes the route bounding box and top speed once, maps each frame time to a sample index, then
 * calls RenderFrame. RenderFrame stacks the enabled panels (speedometer, stats, compass, map) in
 * one screen corner. Every size is authored for a 1920-wide frame and multiplied by Width / 1920.
 */
namespace DordaRia.Sections;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

public static partial class LutData
{
    /// <summary>
    /// Reinterprets the decoded bytes four at a time as floats in machine byte order, so the result
    /// has raw.Length / 4 entries.
    /// </summary>
    public static float[] Decode(string b64)
    {
        var raw = Convert.FromBase64String(b64);
        var f = new float[raw.Length / 4];
        Buffer.BlockCopy(raw, 0, f, 0, raw.Length);
        return f;
    }

    /// <summary>
    /// Writes a text .cube LUT with a fixed 16-point 3D size over the 0–1 domain, one RGB triple
    /// per line.
    /// </summary>
    public static void WriteCube(string b64, string title, string path)
    {
        var f = Decode(b64);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"TITLE \"{title}\"");
        sb.AppendLine("LUT_3D_SIZE 16");
        sb.AppendLine("DOMAIN_MIN 0.0 0.0 0.0");
        sb.AppendLine("DOMAIN_MAX 1.0 1.0 1.0");
        sb.AppendLine();
        // Only complete triples are written, so one or two leftover floats at the end are dropped;
        // a full 16-point cube needs 4096 triples (12288 floats).
        for (int i = 0; i + 2 < f.Length; i += 3)
            sb.AppendLine(FormattableString.Invariant($"{f[i]:0.000000} {f[i + 1]:0.000000} {f[i + 2]:0.000000}"));
        File.WriteAllText(path, sb.ToString(), System.Text.Encoding.ASCII);
    }
}

public static class OnnxSessions
{
    /// <summary>
    /// Asks for the DirectML provider on adapter 0 first; any exception from setting that up or
    /// loading with it falls through to the plain constructor, whose own exceptions are not caught
    /// here.
    /// </summary>
    public static InferenceSession Create(string modelPath)
    {
        try
        {
            var so = new SessionOptions(); // DirectML preferred on GPUs
            so.AppendExecutionProvider_DML(0);
            return new InferenceSession(modelPath, so);
        }
        catch
        {
            return new InferenceSession(modelPath); // ORT picks CPU EP
        }
    }
}

// ─────────────────────────────────────────────────────────────────
// GPS data overlay (tiny 10fps PNG sequence)
// ─────────────────────────────────────────────────────────────────

public sealed class GpsOverlayOptions
{
    /// <summary>
    /// Corner is read by RenderFrame: an ending of "Right" (any case) selects the right edge, and a
    /// case-sensitive "Top" prefix selects the top edge, otherwise the bottom.
    /// </summary>
    public bool Imperial = true;
    public string Corner = "BottomRight";
    public bool ShowSpeed = true, ShowAlt = true, ShowDist = true,
        ShowCompass = true, ShowMap = true;
    /// <summary>
    /// Width also sets the overlay scale: 3840 doubles every authored 1920-wide size.
    /// </summary>
    public int Width = 1920, Height = 1080;
    public int Fps = 10;
}

public static class OverlayRenderer
{
    /// <summary>
    /// Falls back to the generic sans-serif family if building the named font throws.
    /// </summary>
    static Font FontOf(float size, FontStyle style = FontStyle.Regular)
    {
        try { return new Font("Segoe UI", size, style, GraphicsUnit.Point); }
        catch { return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Point); }
    }

    /// <summary>
    /// The radius is clamped to 1..min(w,h)/2, so r=14 on a 20×10 box becomes 5. The four quarter
    /// arcs run clockwise from the top-left corner, and closing the figure joins them with straight
    /// edges.
    /// </summary>
    static GraphicsPath Rounded(int x, int y, int w, int h, int r)
    {
        r = Math.Max(1, Math.Min(r, Math.Min(w, h) / 2));
        var p = new GraphicsPath();
        p.AddArc(x, y, r * 2, r * 2, 180, 90);
        p.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
        p.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
        p.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// <summary>
    /// The panel fill is about 59% opaque (alpha 150) so video shows through the overlay.
    /// </summary>
    static readonly Color Glass = Color.FromArgb(150, 10, 14, 22);
    static readonly Color GlassBorder = Color.FromArgb(70, 120, 150, 180);
    static readonly Color Ink = Color.FromArgb(242, 245, 250);
    static readonly Color InkDim = Color.FromArgb(167, 176, 197);
    static readonly Color Accent = Color.FromArgb(0, 212, 255);
    static readonly Color Danger = Color.FromArgb(255, 92, 108);

    static void GlassPanel(Graphics g, int x, int y, int w, int h)
    {
        using var path = Rounded(x, y, w, h, 14);
        using var fill = new SolidBrush(Glass);
        g.FillPath(fill, path);
        using var border = new Pen(GlassBorder, 1.5f);
        g.DrawPath(border, path);
    }

    static void CenterText(Graphics g, string text, Font font, Color color, float cx, float y)
    {
        using var br = new SolidBrush(color);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
        g.DrawString(text, font, br, cx, y, sf);
    }

    /// <summary>
    /// Lat/lon bounding box of the whole route; Valid stays false only when there were no samples.
    /// </summary>
    sealed class MapNorm
    {
        public double MinLat, MaxLat, MinLon, MaxLon;
        public bool Valid;
    }

    static MapNorm NormalizeRoute(List<GpsSample> samples)
    {
        var m = new MapNorm();
        if (samples.Count == 0) return m;
        m.MinLat = m.MaxLat = samples[0].Lat;
        m.MinLon = m.MaxLon = samples[0].Lon;
        foreach (var s in samples)
        {
            m.MinLat = Math.Min(m.MinLat, s.Lat); m.MaxLat = Math.Max(m.MaxLat, s.Lat);
            m.MinLon = Math.Min(m.MinLon, s.Lon); m.MaxLon = Math.Max(m.MaxLon, s.Lon);
        }
        // Widen very tight bounding boxes (static shots would
        // otherwise divide by ~zero in MapPoint).
        const double eps = 5e-8; // ~5 mm — keeps MapPoint finite
        // A stationary clip has zero span; it is widened to 1e-7 degrees so MapPoint's divisions
        // stay finite.
        if (m.MaxLat - m.MinLat < eps * 2) { m.MinLat -= eps; m.MaxLat += eps; }
        if (m.MaxLon - m.MinLon < eps * 2) { m.MinLon -= eps; m.MaxLon += eps; }
        m.Valid = true;
        return m;
    }

    /// <summary>
    /// Flat projection that shrinks longitude by the cosine of the mid latitude. One scale fits the
    /// route inside the box while keeping its shape, the unused space is split evenly on both
    /// sides, and y is inverted so north is up. Example: box 312×164 with spans 0.01 (corrected
    /// lon) and 0.005 lat gives scale min(31200, 32800)=31200, a 312×156 route and a 4 px top
    /// offset.
    /// </summary>
    static PointF MapPoint(GpsSample s, MapNorm m, Rectangle box)
    {
        double lat0 = (m.MinLat + m.MaxLat) / 2 * Math.PI / 180.0;
        double dLon = (m.MaxLon - m.MinLon) * Math.Cos(lat0);
        double dLat = m.MaxLat - m.MinLat;
        double scale = Math.Min(box.Width / dLon, box.Height / dLat);
        double x = (s.Lon - m.MinLon) * Math.Cos(lat0) * scale;
        double y = (m.MaxLat - s.Lat) * scale;
        double offX = box.X + (box.Width - dLon * scale) / 2;
        double offY = box.Y + (box.Height - dLat * scale) / 2;
        return new PointF((float)(offX + x), (float)(offY + y));
    }

    /// Render one PNG per output frame to framePath(i), synced to video duration.
    public static void RenderSequence(List<GpsSample> samples, double videoDurSec,
        GpsOverlayOptions opt, Func<int, string> framePath,
        IProgress<double>? progress, CancellationToken ct)
    {
        if (samples.Count == 0) throw new ArgumentException("No GPS samples.", nameof(samples));
        // At least one frame. 12.34 s at 10 fps gives ceil(123.4)=124 frames.
        int frameCount = Math.Max(1, (int)Math.Ceiling(videoDurSec * opt.Fps));
        var map = NormalizeRoute(samples);

        // Route-wide 0-max scale for the speedo redline.
        double maxSpeed = Math.Max(1, samples.Max(s => s.Speed3d));
        double speedFactor = opt.Imperial ? 2.23694 : 3.6;
        double maxDisplay = maxSpeed * speedFactor;

        for (int fi = 0; fi < frameCount; fi++)
        {
            ct.ThrowIfCancellationRequested();
            double t = fi / (double)opt.Fps;
            // Samples are treated as evenly spread over the clip, not matched by timestamp. With
            // 12 s and 101 samples, t=6 s maps to index 50. The clamp covers frame times past the
            // duration.
            int idx = videoDurSec > 0 ? (int)Math.Round(t / videoDurSec * (samples.Count - 1)) : 0;
            idx = Math.Clamp(idx, 0, samples.Count - 1);
            // Each bitmap is disposed right after saving, so only one frame is held in memory at a
            // time.
            using var bmp = RenderFrame(samples, idx, opt, map, maxDisplay);
            bmp.Save(framePath(fi), ImageFormat.Png);
            // Reports the fraction done after each saved frame, ending at exactly 1.
            progress?.Report((fi + 1) / (double)frameCount);
        }
    }

    static Bitmap RenderFrame(List<GpsSample> samples, int idx, GpsOverlayOptions opt,
        MapNorm map, double maxSpeedDisplay)
    {
        // Returned to the caller, who owns and disposes it; it is cleared to transparent so only
        // the panels are drawn over the video.
        var bmp = new Bitmap(opt.Width, opt.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.Clear(Color.Transparent);

        var s = samples[idx];
        double speedFactor = opt.Imperial ? 2.23694 : 3.6;
        // Metres are converted to feet (3.28084), and metres to miles (0.000621371) or km (0.001).
        double altFactor = opt.Imperial ? 3.28084 : 1.0;
        double distFactor = opt.Imperial ? 0.000621371 : 0.001;
        string unit = opt.Imperial ? "mph" : "km/h";
        string altUnit = opt.Imperial ? "ft" : "m";
        string distUnit = opt.Imperial ? "mi" : "km";

        double speedDisplay = s.Speed3d * speedFactor;
        string speedText = speedDisplay.ToString("0", CultureInfo.InvariantCulture);

        float scale = opt.Width / 1920f; // all widths authored at 1080p
        int margin = (int)(36 * scale);
        int panelW = (int)(340 * scale);

        // Build panel list in requested order.
        var panels = new List<string>();
        if (opt.ShowSpeed) panels.Add("speed");
        if (opt.ShowAlt || opt.ShowDist) panels.Add("stats");
        if (opt.ShowCompass) panels.Add("compass");
        if (opt.ShowMap) panels.Add("map");
        // With every panel disabled, the result is a fully transparent frame.
        if (panels.Count == 0) return bmp;

        bool right = opt.Corner.EndsWith("Right", StringComparison.OrdinalIgnoreCase);
        int baseX = right ? opt.Width - margin - panelW : margin;
        int speedoH = (int)(300 * scale);
        int statsH = (int)(96 * scale);
        int compassH = (int)(216 * scale);
        int mapH = (int)(210 * scale);
        int gap = (int)(14 * scale);

        int totalH = 0;
        foreach (var p in panels)
            totalH += (p == "speed" ? speedoH : p == "stats" ? statsH : p == "compass" ? compassH : mapH) + gap;
        totalH -= gap;

        int y = opt.Corner.StartsWith("Top", StringComparison.Ordinal) ? margin : opt.Height - margin - totalH;

        foreach (var p in panels)
        {
            // Panels are drawn top to bottom in list order, each advancing y by its height plus
            // the gap.
            switch (p)
            {
                case "speed":
                    DrawSpeedo(g, baseX, y, panelW, speedoH, speedDisplay, speedText, unit,
                        maxSpeedDisplay, scale);
                    y += speedoH + gap;
                    break;
                case "stats":
                    DrawStats(g, baseX, y, panelW, statsH, s, altFactor, distFactor, altUnit, distUnit, opt, scale);
                    y += statsH + gap;
                    break;
                case "compass":
                    DrawCompass(g, baseX, y, panelW, compassH, s.HeadingDeg, scale);
                    y += compassH + gap;
                    break;
                case "map":
                    DrawMap(g, baseX, y, panelW, mapH, samples, idx, map, scale);
                    y += mapH + gap;
                    break;
            }
        }
        return bmp;
    }

    static void DrawSpeedo(Graphics g, int x, int y, int w, int h,
        double speed, string speedText, string unit, double maxSpeed, float k)
    {
        GlassPanel(g, x, y, w, h);
        // GDI+ arc angles run clockwise from the +x axis with y pointing down, so a 135° start
        // with a 270° sweep leaves the opening at the bottom.
        float cx = x + w / 2f, cy = y + h * 0.44f;
        float r = Math.Min(w, h) * 0.36f;
        // 0-max scale: nice round number above the route's top speed.
        double[] nice = { 20, 40, 60, 80, 100, 120, 160, 200, 260, 320 };
        // Picks the first round value at least 15% above the top speed: 52 → 59.8 → 60. Above 320
        // it rounds up to a multiple of 50 instead: 300 → 345 → 350.
        double maxScale = nice.FirstOrDefault(s => s >= maxSpeed * 1.15);
        if (maxScale == 0) maxScale = Math.Ceiling(maxSpeed * 1.15 / 50) * 50;

        using (var trackPen = new Pen(Color.FromArgb(60, 167, 176, 197), 10f * k))
            g.DrawArc(trackPen, cx - r, cy - r, r * 2, r * 2, 135, 270);

        double frac = Math.Clamp(speed / maxScale, 0, 1);
        // The filled arc is skipped when speed is at or below 0.3% of the scale.
        if (frac > 0.003)
        {
            using var arcPen = new Pen(Accent, 10f * k) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(arcPen, cx - r, cy - r, r * 2, r * 2, 135, (float)(270 * frac));
        }

        using var tickPen = new Pen(InkDim, 2f * k);
        using var tickFont = FontOf(9f * k);
        // Thirteen ticks split the 270° sweep into twelve steps. Every third tick is labelled, so
        // a 60 scale reads 0, 15, 30, 45, 60.
        for (int i = 0; i <= 12; i++)
        {
            double a = (135 + 270.0 * i / 12) * Math.PI / 180;
            float x1 = cx + (float)Math.Cos(a) * (r - 14 * k), y1 = cy + (float)Math.Sin(a) * (r - 14 * k);
            float x2 = cx + (float)Math.Cos(a) * (r - 6 * k), y2 = cy + (float)Math.Sin(a) * (r - 6 * k);
            g.DrawLine(tickPen, x1, y1, x2, y2);
            if (i % 3 == 0)
            {
                float tx = cx + (float)Math.Cos(a) * (r - 30 * k), ty = cy + (float)Math.Sin(a) * (r - 30 * k);
                CenterText(g, ((int)Math.Round(maxScale * i / 12.0)).ToString(CultureInfo.InvariantCulture), tickFont, InkDim, tx, ty - 8 * k);
            }
        }

        // The needle uses the same clamped fraction as the filled arc, so both always point at the
        // same value.
        double needleAngle = (135 + 270.0 * frac) * Math.PI / 180;
        using (var needle = new Pen(Danger, 4f * k) { EndCap = LineCap.Round })
            g.DrawLine(needle, cx, cy, cx + (float)Math.Cos(needleAngle) * (r - 18 * k), cy + (float)Math.Sin(needleAngle) * (r - 18 * k));
        using (var hub = new SolidBrush(Ink))
            g.FillEllipse(hub, cx - 7 * k, cy - 7 * k, 14 * k, 14 * k);

        using (var digits = FontOf(34f * k, FontStyle.Bold))
        using (var unitFont = FontOf(11f * k))
        {
            CenterText(g, speedText, digits, Ink, cx, cy + r * 0.52f);
            CenterText(g, unit, unitFont, InkDim, cx, cy + r * 0.52f + 44 * k);
        }
    }

    static void DrawStats(Graphics g, int x, int y, int w, int h, GpsSample s,
        double altFactor, double distFactor, string altUnit, string distUnit,
        GpsOverlayOptions opt, float k)
    {
        var cells = new List<(string Label, string Value)>();
        if (opt.ShowAlt) cells.Add(("ALTITUDE", (s.Alt * altFactor).ToString("0", CultureInfo.InvariantCulture) + " " + altUnit));
        if (opt.ShowDist) cells.Add(("DISTANCE", (s.DistM * distFactor).ToString("0.00", CultureInfo.InvariantCulture) + " " + distUnit));
        if (cells.Count == 0) return;

        int pad = (int)(10 * k);
        // Cells share the panel width evenly after the gaps: two cells at scale 1 are (340−10)/2 =
        // 165 px each, and a single cell takes the full width.
        int cellW = (w - pad * (cells.Count - 1)) / cells.Count;
        using var labelFont = FontOf(9f * k, FontStyle.Bold);
        using var valueFont = FontOf(17f * k, FontStyle.Bold);

        for (int i = 0; i < cells.Count; i++)
        {
            int cx = x + i * (cellW + pad);
            GlassPanel(g, cx, y, cellW, h);
            using var labelBr = new SolidBrush(InkDim);
            using var valueBr = new SolidBrush(Ink);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
            g.DrawString(cells[i].Label, labelFont, labelBr, cx + cellW / 2f, y + 12 * k, sf);
            g.DrawString(cells[i].Value, valueFont, valueBr, cx + cellW / 2f, y + 32 * k, sf);
        }
    }

    static void DrawCompass(Graphics g, int x, int y, int w, int h, double headingDeg, float k)
    {
        GlassPanel(g, x, y, w, h);
        float cx = x + w / 2f, cy = y + h / 2f;
        float r = Math.Min(w, h) * 0.40f;
        using (var tickPen = new Pen(Color.FromArgb(60, 167, 176, 197), 2f * k))
            g.DrawEllipse(tickPen, cx - r, cy - r, r * 2, r * 2);

        string[] dirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        using var dirFont = FontOf(11f * k, FontStyle.Bold);
        for (int i = 0; i < 8; i++)
        {
            // The card turns against the heading, so the direction being travelled sits at the top
            // under the fixed triangle. Sin for x and −cos for y put 0° at the top, increasing
            // clockwise. At heading 90, E (i=2) gets angle 0 and lands at the top.
            double a = (i * 45 - headingDeg) * Math.PI / 180;
            float tx = cx + (float)Math.Sin(a) * (r - 20 * k), ty = cy - (float)Math.Cos(a) * (r - 20 * k);
            // N is drawn in the alert colour so north stays identifiable as the card turns.
            var c = i == 0 ? Danger : InkDim;
            CenterText(g, dirs[i], dirFont, c, tx, ty - 9 * k);
        }

        // Aircraft-style triangle at the top of the ring.
        var pts = new[] { new PointF(cx, cy - r + 8 * k), new PointF(cx - 7 * k, cy - r + 26 * k), new PointF(cx + 7 * k, cy - r + 26 * k) };
        using (var tri = new SolidBrush(Danger)) g.FillPolygon(tri, pts);

        using var headFont = FontOf(13f * k, FontStyle.Bold);
        // Rounded and zero-padded to three digits: 7.4 shows "007°", while 359.6 rounds to "360°".
        CenterText(g, ((int)Math.Round(headingDeg)).ToString("000", CultureInfo.InvariantCulture) + "°",
            headFont, Ink, cx, cy + r * 0.30f);
    }

    static void DrawMap(Graphics g, int x, int y, int w, int h, List<GpsSample> samples,
        int idx, MapNorm map, float k)
    {
        GlassPanel(g, x, y, w, h);
        using var title = FontOf(9f * k, FontStyle.Bold);
        using var titleBr = new SolidBrush(InkDim);
        using var tsf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near };
        g.DrawString("ROUTE", title, titleBr, x + 14 * k, y + 10 * k, tsf);
        // The drawing area sits inside the panel below the "ROUTE" title, inset 14 px each side,
        // 32 px top and 14 px bottom at scale 1.
        var inner = new Rectangle(x + (int)(14 * k), y + (int)(32 * k), w - (int)(28 * k), h - (int)(46 * k));
        // DrawLines needs at least two points, so with one sample only the empty panel and title
        // are drawn.
        if (!map.Valid || samples.Count < 2) return;
        var pts = new PointF[samples.Count];
        for (int i = 0; i < samples.Count; i++)
            pts[i] = MapPoint(samples[i], map, inner);

        // The whole route is drawn dim first. The part already travelled (samples 0..idx) is then
        // drawn over it in the accent colour, and a ring and dot mark the current sample.
        using (var trailPen = new Pen(Color.FromArgb(90, 167, 176, 197), 2.5f * k))
            g.DrawLines(trailPen, pts);
        if (idx > 0)
        {
            var seg = new PointF[idx + 1];
            Array.Copy(pts, seg, idx + 1);
            using var hotPen = new Pen(Accent, 3.5f * k) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLines(hotPen, seg);
        }
        var cur = pts[idx];
        using (var ring = new Pen(Accent, 2.5f * k))
            g.DrawEllipse(ring, cur.X - 7 * k, cur.Y - 7 * k, 14 * k, 14 * k);
        using var dot = new SolidBrush(Color.White);
        g.FillEllipse(dot, cur.X - 3.5f * k, cur.Y - 3.5f * k, 7 * k, 7 * k);
    }
}
