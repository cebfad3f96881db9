namespace DordaRia.Sections;

/// <summary>The enhancement models (ONNX files in <see cref="AiAnalyzer.ModelDir"/>) and the tiling that feeds
/// large frames to them.</summary>
public static class AiModels
{
    public sealed record Model(string FileName, string Title);

    public static readonly Model RealEsrgan4x = new("realesrgan-x4plus.onnx", "Real-ESRGAN x4plus");
    public static readonly Model Rife426 = new("rife-4.26.onnx", "RIFE 4.26");
    public static readonly Model Lama = new("lama.onnx", "LaMa inpainting");
    public static readonly Model DejpgSrformer = new("dejpg-srformer.onnx", "DeJPG SRFormer");

    /// <summary>The model's file in the models folder; a plain message saying where to put it when it is not there
    /// (the app has no download address for them).</summary>
    public static async Task<string> EnsureAsync(Model model, IProgress<string>? log, CancellationToken ct)
    {
        await Task.Yield();   // progress lines the caller posted before land before this answer
        ct.ThrowIfCancellationRequested();
        var path = Path.Combine(AiAnalyzer.ModelDir, model.FileName);
        if (!File.Exists(path)) throw new FileNotFoundException(NotInstalled(model.Title, model.FileName), path);
        log?.Report($"{model.Title}: {model.FileName}");
        return path;
    }

    internal static string NotInstalled(string title, string file) =>
        $"{title} model not installed: put {file} in {AiAnalyzer.ModelDir}";

    /// <summary>A tile: Dst is the part of the frame it yields, Src the same grown by the pad on every side
    /// (it may reach outside the frame; ExtractTile wraps or clamps).</summary>
    public sealed class Tile
    {
        public int SrcX, SrcY, SrcW, SrcH, DstX, DstY, DstW, DstH;
    }

    /// <summary>Tiles of at most <paramref name="tilePx"/> square covering a w×h frame, row by row.</summary>
    public static List<Tile> PlanTiles(int w, int h, int tilePx, int padPx)
    {
        tilePx = Math.Max(1, tilePx); padPx = Math.Max(0, padPx);
        var tiles = new List<Tile>();
        for (int y = 0; y < h; y += tilePx)
            for (int x = 0; x < w; x += tilePx)
            {
                int dw = Math.Min(tilePx, w - x), dh = Math.Min(tilePx, h - y);
                tiles.Add(new Tile { DstX = x, DstY = y, DstW = dw, DstH = dh,
                    SrcX = x - padPx, SrcY = y - padPx, SrcW = dw + 2 * padPx, SrcH = dh + 2 * padPx });
            }
        return tiles;
    }

    /// <summary>The tile's Src pixels; X wraps around (a 360° frame's seam), Y clamps at the poles.</summary>
    public static byte[] ExtractTile(byte[] rgb, int w, int h, Tile t)
    {
        var dst = new byte[t.SrcW * t.SrcH * 3];
        for (int y = 0; y < t.SrcH; y++)
        {
            int sy = Math.Clamp(t.SrcY + y, 0, h - 1);
            for (int x = 0; x < t.SrcW; x++)
            {
                int sx = ((t.SrcX + x) % w + w) % w;
                Buffer.BlockCopy(rgb, (sy * w + sx) * 3, dst, (y * t.SrcW + x) * 3, 3);
            }
        }
        return dst;
    }
}
