namespace DordaRia.Sections;

/// <summary>Picture quality of one RGB frame: sharpness, exposure and noise measured on its luminance.</summary>
public static class QualityScorer
{
    /// <summary>0–100: 45 % sharpness, 35 % exposure, 20 % freedom from noise.</summary>
    public static double Score(byte[] rgb24, int w, int h)
    {
        var s = Measure(rgb24, w, h);
        return Math.Round(100 * Math.Clamp(0.45 * s.Sharp + 0.35 * s.Exposure + 0.20 * (1 - s.Noise), 0, 1), 1);
    }

    /// <summary>The score as text and its band: excellent (75+), good (55+), fair (35+), poor.</summary>
    public static (string ScoreText, string Band) Badge(double score) =>
        (Math.Round(score).ToString("0"), score >= 75 ? "excellent" : score >= 55 ? "good" : score >= 35 ? "fair" : "poor");

    /// <summary>Each measure in 0..1 for the frame at <paramref name="offset"/> bytes: sharpness (mean Laplacian),
    /// exposure (mid-grey mean, few clipped pixels), noise (Immerkær's estimate), saliency (how far the most
    /// different of 4×4 cells stands from the frame's mean luminance).</summary>
    internal static (double Sharp, double Exposure, double Noise, double Saliency, double Luma) Measure(byte[] rgb, int w, int h, int offset = 0)
    {
        var y = Luma(rgb, w, h, offset);
        double lap = 0, noise = 0, mean = 0; int clipped = 0;
        foreach (var v in y) { mean += v; if (v < 8 || v > 247) clipped++; }
        mean /= y.Length;
        for (int r = 1; r < h - 1; r++)
            for (int c = 1; c < w - 1; c++)
            {
                int i = r * w + c;
                lap += Math.Abs(4 * y[i] - y[i - 1] - y[i + 1] - y[i - w] - y[i + w]);
                noise += Math.Abs(4 * y[i] - 2 * (y[i - 1] + y[i + 1] + y[i - w] + y[i + w])
                                  + y[i - w - 1] + y[i - w + 1] + y[i + w - 1] + y[i + w + 1]);
            }
        int inner = Math.Max(1, (w - 2) * (h - 2));
        double sigma = Math.Sqrt(Math.PI / 2) * noise / (6.0 * inner);
        double sal = 0;
        for (int gy = 0; gy < 4; gy++)
            for (int gx = 0; gx < 4; gx++)
            {
                double sum = 0; int n = 0;
                for (int r = gy * h / 4; r < (gy + 1) * h / 4; r++)
                    for (int c = gx * w / 4; c < (gx + 1) * w / 4; c++) { sum += y[r * w + c]; n++; }
                if (n > 0) sal = Math.Max(sal, Math.Abs(sum / n - mean));
            }
        double m = mean / 255;
        return (Math.Clamp((lap / inner - Math.Sqrt(40 / Math.PI) * sigma) / 40.0, 0, 1),   // less the Laplacian noise alone gives
                Math.Clamp(1 - Math.Abs(m - 0.5) * 1.6 - 2.0 * clipped / y.Length, 0, 1),
                Math.Clamp(sigma / 12.0, 0, 1),
                Math.Clamp(sal / 80.0, 0, 1),
                m);
    }

    internal static float[] Luma(byte[] rgb, int w, int h, int offset = 0)
    {
        var y = new float[w * h];
        for (int i = 0; i < y.Length; i++)
        {
            int p = offset + i * 3;
            y[i] = 0.299f * rgb[p] + 0.587f * rgb[p + 1] + 0.114f * rgb[p + 2];
        }
        return y;
    }
}

/// <summary>One paragraph saying what a clip shows, from the captions of points along it.</summary>
public static class SceneSummary
{
    public static string Build(List<(string Caption, double DurSec)> captions, string fileName, double durSec)
    {
        var seen = captions.Where(c => !string.IsNullOrWhiteSpace(c.Caption))
            .GroupBy(c => c.Caption.Trim().TrimEnd('.'), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Text: g.Key, Dur: g.Sum(c => c.DurSec))).ToList();
        string len = durSec >= 60 ? $"{(int)Math.Round(durSec) / 60} min {(int)Math.Round(durSec) % 60} s" : $"{durSec:0} s";
        if (seen.Count == 0) return $"{fileName} ({len}): the scene AI found nothing to describe.";
        if (seen.Count == 1) return $"{fileName} ({len}) shows {seen[0].Text} throughout.";
        var main = seen.OrderByDescending(s => s.Dur).First();
        return $"{fileName} ({len}) opens on {seen[0].Text}, then " +
               string.Join(", then ", seen.Skip(1).Select(s => s.Text)) +
               (main.Dur > seen.Sum(s => s.Dur) / 2 ? $"; mostly {main.Text}." : ".");
    }
}
