// AI enhancement jobs: RIFE frame interpolation (2× / 4× frame rate), Real-ESRGAN
// 4× upscaling, DeJPG denoising and LaMa nadir inpainting. Each export decodes to
// RAW via ffmpeg, processes the frames with an ONNX model and re-encodes.
//
// The cancellation token is passed into every ffmpeg run and long loop.

using System.Globalization;

namespace DordaRia.Sections;

/// <summary>AI enhancement exports: RIFE frame interpolation, Real-ESRGAN upscaling, DeJPG denoising and LaMa nadir inpainting.</summary>
public static class AiEnhance
{
    public const int LamaSize = 512;

    /// <summary>Frames in an N-frame clip after interpolation: originals plus (factor-1) inserted frames between consecutive pairs.</summary>
    public static int InterpFrameCount(int n, int factor)
        => n <= 0 ? 0 : n + (n - 1) * (factor - 1); // each of (n-1) gaps gets (factor-1) inserted frames


    /// <summary>
    /// Build the interleaved [N,7,H,W] RIFE input: img0 RGB (3) + img1 RGB (3) + timestep t (1) per pixel. img0/img1 are packed RGB bytes (w*h*3).
    /// </summary>
    public static Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float> BuildRifeInput(byte[] a, byte[] b, int w, int h, float t)
    {
        // Shape is [1,7,h,w]. Channels 0–2 hold the first frame and channels 3–5 the second, each
        // byte divided by 255 into 0..1. Channel 6 holds the timestep, so the model sees both
        // frames and t at every pixel.
        var x = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(new[] { 1, 7, h, w });
        for (int y = 0; y < h; y++)
            for (int px = 0; px < w; px++)
            {
                // Offset of the pixel in the packed RGB source, found as (y*w+px)*3. Example: w=4,
                // y=1, px=2 gives i=18.
                int i = (y * w + px) * 3;
                for (int c = 0; c < 3; c++)
                {
                    x[0, c,     y, px] = a[i + c] / 255f;
                    x[0, 3 + c, y, px] = b[i + c] / 255f;
                }
                // Every pixel carries the same t. RunRife always passes 0.5.
                x[0, 6, y, px] = t;
            }
        return x;
    }

    /// <summary>Synthesise intermediate frames: each pass inserts a RIFE frame at t=0.5 between every consecutive pair, doubling the frame count; 4× runs two passes. Owns its session.</summary>
    public static async Task<List<byte[]>> InterpolateFramesAsync(List<byte[]> frames, int w, int h, int factor, IProgress<string>? log, IProgress<double>? progress, CancellationToken ct)
    {
        // Only 2 and 4 map onto whole doubling passes. Any other factor throws before the model is
        // fetched.
        if (factor != 2 && factor != 4) throw new ArgumentOutOfRangeException(nameof(factor), "Only 2× and 4× are supported.");
        // The RIFE model is resolved through AiModels.EnsureAsync, and a session is built from it.
        // The session is disposed when this method returns.
        var rife = await AiModels.EnsureAsync(AiModels.Rife426, log, ct);
        using var session = OnnxSessions.Create(rife);
        // The input and output names are read from the model's metadata, taking the first entry of
        // each. The code therefore does not hard-code the graph's tensor names.
        var inName = session.InputMetadata.Keys.First();
        var outName = session.OutputMetadata.Keys.First();

        // Each pass builds a fresh list, so the caller's list is read but never modified.
        var current = frames;
        // One pass turns n frames into 2n−1. Example: 10 frames become 19 after one pass and 37
        // after two. This matches InterpFrameCount(10,4) = 10+9*3.
        int passes = factor == 4 ? 2 : 1;
        for (int pass = 0; pass < passes; pass++)
        {
            // Capacity 2n−1 is exact: n originals plus n−1 inserted frames. InterpolateAsync
            // always passes at least two frames.
            var next = new List<byte[]>(current.Count * 2 - 1);
            for (int i = 0; i < current.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                next.Add(current[i]);
                // The last frame has no successor, so nothing is inserted after it.
                if (i + 1 < current.Count)
                    next.Add(RunRife(session, inName, outName, current[i], current[i + 1], w, h));
                // Each pass reports progress over 0..0.9, never past 0.9. Example: at the end of
                // pass 0 of 2 this is (0+1)/2*0.9 = 0.45.
                progress?.Report(((pass + (double)(i + 1) / current.Count) / passes) * 0.9);
            }
            current = next;
            // After the first of two passes a distinct message is logged; every other pass end
            // logs the generic one.
            log?.Report(pass == 0 && passes == 2 ? "AI interpolation: pass 1/2 done." : "AI interpolation: pass done.");
        }
        return current;
    }

    private static byte[] RunRife(Microsoft.ML.OnnxRuntime.InferenceSession session, string inputName, string outputName, byte[] a, byte[] b, int w, int h)
    {
        // t is always 0.5, so each generated frame is the midpoint of its pair. For 4×, the
        // quarter positions come from the second pass halving each gap again.
        var input = BuildRifeInput(a, b, w, h, 0.5f);
        using var r = session.Run(new[] { Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor(inputName, input) });
        // The output tensor is picked by the name resolved from metadata. Its layout is [1,3,H,W]
        // planar RGB in 0..1.
        var outTensor = r.First(x => x.Name == outputName).AsTensor<float>(); // [1,3,H,W]
        int[] dims = outTensor.Dimensions.ToArray();
        int oh = dims[2], ow = dims[3];
        var frame = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int px = 0; px < w; px++)
                for (int c = 0; c < 3; c++)
                {
                    float v = outTensor[0, c, y, px];
                    // Model values outside 0..1 are clamped before the byte conversion.
                    v = v < 0 ? 0 : v > 1 ? 1 : v;
                    // Adding 0.5 before truncating rounds to the nearest value. Example: 0.5 →
                    // 127.5+0.5 → 128. The clamp above keeps the result inside 0..255.
                    frame[(y * w + px) * 3 + c] = (byte)(v * 255f + 0.5f);
                }
        return frame;
    }

    /// <summary>AI interpolation export: decodes to RAW at the processing width, interpolates with RIFE, then re-encodes at factor × the source frame rate, scaled back to the source size with the source audio. Two ffmpeg passes; cancellable throughout.</summary>
    public static async Task InterpolateAsync(string ffmpeg, string input, string output, ToolParams p, ProbeInfo probe, int factor, int procW, bool useNvenc, IProgress<string>? log, IProgress<double>? progress, CancellationToken ct)
    {
        // fps is floored at 1 so the frame-count cap and the output rate below never become zero.
        double fps = Math.Max(1, probe.Fps);
        double dur = probe.Duration.TotalSeconds;
        // Dimensions are floored at 2 so the aspect division and the even-height rounding stay
        // valid.
        int srcW = Math.Max(2, probe.Width), srcH = Math.Max(2, probe.Height);
        // Processing width stays between 640 and 3840 and never exceeds the source width. Example:
        // a 4000-wide source with procW 5000 gives 3840. A 500-wide source gives 500 whatever was
        // requested, because both bounds collapse to 500.
        procW = Math.Clamp(procW, Math.Min(640, srcW), Math.Min(3840, srcW));
        // Height follows the source aspect ratio, and & ~1 clears the low bit to keep it even.
        // Example: 3840 for a 4000×2000 source gives 1920; a rounded 1081 would become 1080.
        int procH = Math.Max(2, (int)Math.Round(procW * srcH / (double)srcW) & ~1);
        // A unique temp folder per run keeps concurrent exports from sharing RAW files. The
        // finally block deletes it and ignores any delete error.
        string work = Path.Combine(ToolPaths.TempDir, "aiinterp_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string inRaw = Path.Combine(work, "in.raw"), outRaw = Path.Combine(work, "out.raw");
            log?.Report("AI interpolation: preparing frames…");
            // WithSourceUnwrap returns the filter argument, combining the scale/rgb24 chain with
            // any projection unwrap the params require, plus a matching stream map. Both are
            // spliced into the decode command.
            var (vf, vmap) = ToolRecipes.WithSourceUnwrap(p, $"scale={procW}:{procH}:flags=lanczos,format=rgb24");
            // This first ffmpeg pass writes headerless packed rgb24 frames at procW×procH. That
            // fixed layout is what lets the frame count be derived from byte length. It covers
            // 0..0.08 of the progress bar.
            await FfmpegRunner.RunAsync(ffmpeg, $"-hide_banner -y -i {Q(input)} {vf}{vmap}-f rawvideo -pix_fmt rgb24 {Q(inRaw)}",
                dur, Slice(progress, 0, 0.08), log ?? new Progress<string>(_ => { }), ct);

            // The whole RAW file is loaded at once because interpolation needs every frame as its
            // own array.
            byte[] all = await File.ReadAllBytesAsync(inRaw, ct);
            int frameBytes = procW * procH * 3;
            // Integer division drops any partial trailing frame.
            int n = all.Length / frameBytes;
            if (n < 2) throw new InvalidOperationException("Couldn't decode enough frames to interpolate.");
            // The count is capped at the duration-based expectation plus one, but kept at 2 or
            // more. Example: 2 s at 30 fps allows 61 frames even if ffmpeg wrote 62.
            n = Math.Min(Math.Max(2, (int)Math.Round(dur * fps) + 1), n);
            var frames = new List<byte[]>(n);
            // Each frame is copied into its own array at offset i*frameBytes.
            for (int i = 0; i < n; i++) { var f = new byte[frameBytes]; Buffer.BlockCopy(all, i * frameBytes, f, 0, frameBytes); frames.Add(f); }
            // Dropping the reference to the large buffer lets it be collected while the model
            // runs.
            all = Array.Empty<byte>();
            log?.Report($"AI interpolating {n} frames → {InterpFrameCount(n, factor)} ({factor}×)…");
            // Interpolation maps into 0.08..0.9 of the overall bar. Because its own output tops
            // out at 0.9, it ends at 0.08+0.82*0.9 = 0.818.
            var outFrames = await InterpolateFramesAsync(frames, procW, procH, factor, log, Slice(progress, 0.08, 0.9), ct);
            // Only the input list is cleared. The original arrays stay reachable through
            // outFrames, which includes them.
            frames.Clear();

            log?.Report("AI interpolation: encoding…");
            // Multiplying the rate by the factor keeps the longer sequence at the source duration.
            // Example: 30 fps at 2× becomes 60 fps.
            double outFps = fps * factor;
            // Frames are written back to back in order, matching the rawvideo layout the encode
            // pass expects.
            using (var fs = new FileStream(outRaw, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                foreach (var f in outFrames) await fs.WriteAsync(f, ct);
                await fs.FlushAsync(ct);
            }
            // The graph scales the interpolated frames back to the probed source size and converts
            // them to yuv420p for H.264.
            string post = $"[0:v]scale={probe.Width}:{probe.Height}:flags=lanczos,format=yuv420p[v]";
            // RAW has no header, so input 0 is described by rate, pixel format and size. Input 1
            // is the source, mapped only for audio; "1:a?" lets silent sources still encode. The
            // rate is formatted with the invariant culture so the decimal separator is a dot, e.g.
            // 59.94.
            string args = $"-hide_banner -y -framerate {outFps.ToString("0.##", Inv)} " + $"-f rawvideo -pix_fmt rgb24 -video_size {procW}x{procH} -i {Q(outRaw)} " +
                          $"-i {Q(input)} " +
                          $"-filter_complex {Q(post)} " +
                          $"-map \"[v]\" -map 1:a? -c:a copy {ToolRecipes.VideoEncArgs(VideoCodec.H264, useNvenc, 19)} -movflags +faststart -shortest " +
                          Q(output);
            // The encode pass covers the last 0.9..1 of the progress bar.
            await FfmpegRunner.RunAsync(ffmpeg, args, dur, Slice(progress, 0.9, 1), log ?? new Progress<string>(_ => { }), ct, expectedOutput: output);
            log?.Report("Saved: " + output);
        }
        finally { try { Directory.Delete(work, true); } catch { } }
        // Full completion is reported only when no exception escaped the try block.
        progress?.Report(1);
    }

    /// <summary>Feathered tile blend: writes tile into canvas with a linear ramp over FEATHER px at every tile edge.</summary>
    public static void BlendTile(float[] canvas, int cw, int ch, float[] tile, int tw, int th, int dstX, int dstY, int feather)
    {
        // Blends in place: each canvas pixel becomes canvas*(1−wgt) + tile*wgt, so weight below 1
        // keeps part of what is already on the canvas.
        for (int ty = 0; ty < th; ty++)
            for (int tx = 0; tx < tw; tx++)
            {
                int px = dstX + tx, py = dstY + ty;
                // Pixels falling outside the canvas are skipped, so a tile may overhang the right
                // or bottom edge.
                if (px < 0 || py < 0 || px >= cw || py >= ch) continue;
                // Tiles land in raster order: ramp only over the left/top neighbour already written, never at the frame's edge.
                double rx = feather <= 0 || dstX <= 0 ? 1 : Math.Min(1.0, (tx + 1) / (double)feather);
                // Example with feather 32: ty=0 gives 1/32, ty=15 gives 0.5, and ty≥31 gives 1. A
                // tile whose dstY is 0 keeps full vertical weight.
                double ry = feather <= 0 || dstY <= 0 ? 1 : Math.Min(1.0, (ty + 1) / (double)feather);
                // Taking the smaller ramp makes an interior tile's top-left corner the faintest.
                // With feather 32, tx=ty=0 gives 1/32.
                double wgt = Math.Min(rx, ry);
                for (int c = 0; c < 3; c++)
                {
                    // Canvas and tile indices are computed separately because the tile's width tw
                    // differs from the canvas width cw.
                    int ci = (py * cw + px) * 3 + c, ti = (ty * tw + tx) * 3 + c;
                    canvas[ci] = (float)(canvas[ci] * (1.0 - wgt) + tile[ti] * wgt);
                }
            }
    }

    /// <summary>AI upscale of one RGB frame: w×h → 4w×4h via Real-ESRGAN x4plus, tiled with padding, batch-1 NCHW tensors, feathered tile blending. Owns its session.</summary>
    public static async Task<byte[]> UpscaleFrameAsync(byte[] rgb, int w, int h, bool wrapX, int tilePx, int padPx, IProgress<string>? log, CancellationToken ct)
    {
        // The model and a new session are prepared on every call, and UpscaleAsync calls this once
        // per frame.
        var model = await AiModels.EnsureAsync(AiModels.RealEsrgan4x, log, ct);
        using var session = OnnxSessions.Create(model);
        var inName = session.InputMetadata.Keys.First();
        var outName = session.OutputMetadata.Keys.First();
        // The output is fixed at four times the input in each direction, the model's scale.
        int outW = w * 4, outH = h * 4;
        // Blended tiles accumulate on a float canvas in 0..1, which starts at zero. It is
        // converted to bytes only once every tile is placed.
        var canvas = new float[outW * outH * 3];
        // PlanTiles supplies the tile rectangles. Each Tile carries SrcX, SrcY, SrcW and SrcH in
        // source pixels, and those values alone drive the crop and placement below.
        var tiles = AiModels.PlanTiles(w, h, tilePx, padPx);
        int done = 0;
        foreach (var tile in tiles)
        {
            ct.ThrowIfCancellationRequested();
            // With wrapX the crop comes from AiModels.ExtractTile. Without it, ExtractTileClamped
            // repeats edge pixels for any coordinate outside the frame.
            var src = wrapX ? AiModels.ExtractTile(rgb, w, h, tile) : ExtractTileClamped(rgb, w, h, tile);
            var input = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(new[] { 1, 3, tile.SrcH, tile.SrcW }); // batch 1 (NCHW)
            for (int y = 0; y < tile.SrcH; y++)
                for (int x = 0; x < tile.SrcW; x++)
                {
                    // Packed RGB is split into planar channels 0, 1 and 2, each scaled to 0..1.
                    int i = (y * tile.SrcW + x) * 3;
                    input[0, 0, y, x] = src[i] / 255f;
                    input[0, 1, y, x] = src[i + 1] / 255f;
                    input[0, 2, y, x] = src[i + 2] / 255f;
                }
            using var r = session.Run(new[] { Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor(inName, input) });
            var outTensor = r.First(x => x.Name == outName).AsTensor<float>(); // [1,3,(H+2p)*4,(W+2p)*4]
            int cropX = 0, cropY = 0;                                   // the padded tile overlaps its neighbours
            // The output tile is exactly four times the source tile in each dimension.
            int tw = tile.SrcW * 4, th = tile.SrcH * 4;
            var tileOut = new float[tw * th * 3];
            for (int y = 0; y < th; y++)
                for (int x = 0; x < tw; x++)
                    for (int c = 0; c < 3; c++)
                    {
                        float v = outTensor[0, c, cropY + y, cropX + x];
                        // Values are clamped to 0..1 before blending, so the canvas only ever
                        // receives in-range contributions.
                        tileOut[(y * tw + x) * 3 + c] = v < 0 ? 0 : v > 1 ? 1 : v;
                    }
            // The tile is placed at four times its source offset. The feather is padPx*8; with the
            // 16 px padding UpscaleAsync passes, the ramp spans 128 output pixels.
            BlendTile(canvas, outW, outH, tileOut, tw, th, tile.SrcX * 4, tile.SrcY * 4, padPx * 8);
            done++;
            // Per-tile progress goes only to the text log, not to the numeric bar.
            log?.Report($"AI upscaling… tile {done}/{tiles.Count}");
        }
        var final = new byte[outW * outH * 3];
        // The same clamp and +0.5 rounding as RunRife turns the canvas into packed RGB bytes.
        for (int i = 0; i < final.Length; i++) final[i] = (byte)(Math.Clamp(canvas[i], 0f, 1f) * 255f + 0.5f);
        return final;
    }

    /// <summary>Clamped (non-wrapping) tile crop — used when X is NOT wrapped.</summary>
    public static byte[] ExtractTileClamped(byte[] rgb, int w, int h, AiModels.Tile t)
    {
        // The destination is a packed RGB buffer holding exactly one tile.
        var dst = new byte[t.SrcW * t.SrcH * 3];
        for (int y = 0; y < t.SrcH; y++)
        {
            // Rows outside the frame repeat the nearest edge row. Example: SrcY = −16 with y = 0
            // reads row 0.
            int sy = Math.Clamp(t.SrcY + y, 0, h - 1);
            for (int x = 0; x < t.SrcW; x++)
            {
                // Columns clamp the same way, so a tile reaching past the right edge repeats the
                // last column instead of wrapping.
                int sx = Math.Clamp(t.SrcX + x, 0, w - 1);
                int s = (sy * w + sx) * 3, d = (y * t.SrcW + x) * 3;
                dst[d] = rgb[s]; dst[d + 1] = rgb[s + 1]; dst[d + 2] = rgb[s + 2];
            }
        }
        return dst;
    }

    /// <summary>AI upscale export: decodes to RAW, runs Real-ESRGAN x4plus over every frame at 4×, then re-encodes with the source audio. Cancellable throughout.</summary>
    public static async Task UpscaleAsync(string ffmpeg, string input, string output, ToolParams p, ProbeInfo probe, bool useNvenc, IProgress<string>? log, IProgress<double>? progress, CancellationToken ct)
    {
        double fps = Math.Max(1, probe.Fps);
        double dur = probe.Duration.TotalSeconds;
        // The 360 check decides whether tiles wrap horizontally across the frame seam.
        bool is360 = AiEdit.Is360Source((p.SourceFormat, p.SourceVideoStreams, probe.Width, probe.Height));
        int srcW = Math.Max(2, probe.Width), srcH = Math.Max(2, probe.Height);
        // Width is capped at 1920 before upscaling, so the output is at most 7680 wide.
        int procW = Math.Min(1920, srcW);
        int procH = Math.Max(2, (int)Math.Round(procW * srcH / (double)srcW) & ~1);
        string work = Path.Combine(ToolPaths.TempDir, "aiup_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string inRaw = Path.Combine(work, "in.raw"), outRaw = Path.Combine(work, "out.raw");
            log?.Report("AI upscale: preparing frames…");
            var (vf, vmap) = ToolRecipes.WithSourceUnwrap(p, $"scale={procW}:{procH}:flags=lanczos,format=rgb24");
            await FfmpegRunner.RunAsync(ffmpeg,
                $"-hide_banner -y -i {Q(input)} {vf}{vmap}-f rawvideo -pix_fmt rgb24 {Q(inRaw)}",
                dur, Slice(progress, 0, 0.05), log ?? new Progress<string>(_ => { }), ct);

            int frameBytes = procW * procH * 3;
            int outW = procW * 4, outH = procH * 4;
            // The frame count comes from the RAW size with any partial frame dropped. It is used
            // only for the empty check and progress.
            long have = new FileInfo(inRaw).Length / frameBytes;
            if (have == 0) throw new InvalidOperationException("Couldn't decode frames for AI upscaling.");
            log?.Report($"AI upscaling {have} frames 4× (Real-ESRGAN x4plus)…");

            using (var fin = new FileStream(inRaw, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var fout = new FileStream(outRaw, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                // One buffer is reused for every frame. UpscaleFrameAsync returns a new array, so
                // refilling the buffer does not disturb the result being written.
                var inBuf = new byte[frameBytes];
                long frame = 0;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    int read = 0;
                    // ReadAsync may return fewer bytes than requested, so reading repeats until a
                    // whole frame is in or the stream ends.
                    while (read < frameBytes)
                    {
                        int n = await fin.ReadAsync(inBuf.AsMemory(read, frameBytes - read), ct);
                        if (n == 0) break;
                        read += n;
                    }
                    // A short or empty read ends the loop, so a trailing partial frame is never
                    // processed.
                    if (read < frameBytes) break;
                    // Tiles are 256 px with 16 px padding, and wrapping is enabled for 360
                    // sources.
                    var up = await UpscaleFrameAsync(inBuf, procW, procH, is360, 256, 16, log, ct);
                    await fout.WriteAsync(up, ct);
                    // Progress is reported every fifth frame and on the last, spanning 0.05..0.85.
                    // Example: frame 50 of 100 gives 0.45.
                    if (++frame % 5 == 0 || frame == have) progress?.Report(0.05 + 0.8 * frame / have);
                }
                await fout.FlushAsync(ct);
            }

            log?.Report("AI upscale: encoding…");
            // No scale filter here: the output keeps the 4× processing size rather than returning
            // to the source size.
            string post = $"[0:v]format=yuv420p[v]";
            // The rawvideo size is outW×outH, the upscaled frame size. The rate is the source
            // rate, since upscaling adds no frames.
            string args = $"-hide_banner -y -framerate {fps.ToString("0.##", Inv)} " + $"-f rawvideo -pix_fmt rgb24 -video_size {outW}x{outH} -i {Q(outRaw)} " +
                          $"-i {Q(input)} " +
                          $"-filter_complex {Q(post)} " +
                          $"-map \"[v]\" -map 1:a? -c:a copy {ToolRecipes.VideoEncArgs(VideoCodec.H264, useNvenc, 18)} -movflags +faststart -shortest " +
                          Q(output);
            await FfmpegRunner.RunAsync(ffmpeg, args, dur, Slice(progress, 0.85, 1), log ?? new Progress<string>(_ => { }), ct, expectedOutput: output);
            log?.Report("Saved: " + output);
        }
        finally { try { Directory.Delete(work, true); } catch { } }
        progress?.Report(1);
    }
    /// <summary>AI DeJPG denoise for a single RGB frame: 256 px tiles with 16 px padding through the DeJPG SRFormer model, batch-1 NCHW tensors, feathered tile blending. Owns its session.</summary>
    public static async Task<byte[]> DenoiseFrameAsync(byte[] rgb, int w, int h, bool wrapX, IProgress<string>? log, CancellationToken ct)
    {
        // As with upscaling, the model and a fresh session are prepared on each call. DenoiseAsync
        // calls this once per frame.
        var model = await AiModels.EnsureAsync(AiModels.DejpgSrformer, log, ct);
        using var session = OnnxSessions.Create(model);
        var inName = session.InputMetadata.Keys.First();
        var outName = session.OutputMetadata.Keys.First();
        // The canvas matches the input size because this model does not change resolution.
        var canvas = new float[w * h * 3];
        // Tile (256) and padding (16) are fixed here rather than passed in.
        var tiles = AiModels.PlanTiles(w, h, 256, 16);
        int done = 0;
        foreach (var tile in tiles)
        {
            ct.ThrowIfCancellationRequested();
            var src = wrapX
                ? AiModels.ExtractTile(rgb, w, h, tile)
                : ExtractTileClamped(rgb, w, h, tile);
            var input = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(new[] { 1, 3, tile.SrcH, tile.SrcW });
            for (int y = 0; y < tile.SrcH; y++)
                for (int x = 0; x < tile.SrcW; x++)
                {
                    int i = (y * tile.SrcW + x) * 3;
                    input[0, 0, y, x] = src[i] / 255f;
                    input[0, 1, y, x] = src[i + 1] / 255f;
                    input[0, 2, y, x] = src[i + 2] / 255f;
                }
            using var r = session.Run(new[] { Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor(inName, input) });
            var outTensor = r.First(x => x.Name == outName).AsTensor<float>();
            int cropX = 0;
            int cropY = 0;
            // The output tile is read at the input tile's size.
            int tw = tile.SrcW, th = tile.SrcH;
            var tileOut = new float[tw * th * 3];
            for (int y = 0; y < th; y++)
                for (int x = 0; x < tw; x++)
                    for (int c = 0; c < 3; c++)
                    {
                        float v = outTensor[0, c, cropY + y, cropX + x];
                        tileOut[(y * tw + x) * 3 + c] = v < 0 ? 0 : v > 1 ? 1 : v;
                    }
            // Tiles are blended at their source offsets with a 32 px feather.
            BlendTile(canvas, w, h, tileOut, tw, th, tile.SrcX, tile.SrcY, 32);
            done++;
        }
        var final = new byte[w * h * 3];
        // Bytes come from the clamped canvas with +0.5 rounding, the same conversion as the
        // upscale path.
        for (int i = 0; i < final.Length; i++) final[i] = (byte)(Math.Clamp(canvas[i], 0f, 1f) * 255f + 0.5f);
        return final;
    }

    /// <summary>Inpaint mask: 1.0 on the bottom bandFrac (clamped to 0.05..0.5) of the equirect frame (tripod band), 0 elsewhere.</summary>
    public static float[] NadirMask(int w, int h, double bandFrac)
    {
        // Each element is one pixel's weight, and the array starts all zero.
        var m = new float[w * h];
        // bandFrac is clamped to 0.05..0.5 and the band starts at that fraction from the bottom.
        // Example: h=960 and bandFrac 0.25 give bandTop = round(960*0.75) = 720, so rows 720..959
        // are masked. A bandFrac of 0.9 is treated as 0.5.
        int bandTop = (int)Math.Round(h * (1 - Math.Clamp(bandFrac, 0.05, 0.5)));
        // Every row from bandTop to the bottom is set to 1, spanning the full width.
        for (int y = bandTop; y < h; y++) for (int x = 0; x < w; x++) m[y * w + x] = 1f;
        return m;
    }

    /// <summary>Single-frame inpaint: repaints the masked pixels with the LaMa model in 512×512 windows (128 px overlap, optional wrap-X). Inputs are NCHW float (image [1,3,512,512] in 0..1, mask [1,1,512,512]); windows without masked pixels are skipped; results are mixed with the original by the mask and feather-blended into the frame.</summary>
    public static async Task<byte[]> InpaintFrameAsync(byte[] rgb, int w, int h, float[] mask, bool wrapX, IProgress<string>? log, CancellationToken ct)
    {
        // The LaMa model and a session are prepared on each call. InpaintNadirAsync calls this
        // once per frame.
        var model = await AiModels.EnsureAsync(AiModels.Lama, log, ct);
        using var session = OnnxSessions.Create(model);
        // Resolve actual input names from metadata instead of hardcoding "image"/"mask".
        var inputs = session.InputMetadata;
        // Each input is the first whose name contains the word, matched case-insensitively. First
        // throws if no input name matches.
        var imageName = inputs.Keys.First(k => k.Contains("image", StringComparison.OrdinalIgnoreCase));
        var maskName = inputs.Keys.First(k => k.Contains("mask", StringComparison.OrdinalIgnoreCase));
        var outputName = session.OutputMetadata.Keys.First();

        // The canvas is seeded with the frame itself, so skipped windows and unmasked pixels keep
        // the source values.
        var canvas = new float[w * h * 3];
        // Copy authored RGB as the background baseline (only masked area overwritten).
        for (int i = 0; i < rgb.Length; i++) canvas[i] = rgb[i] / 255f;

        // Flat 512×512 windows (128 px overlap for seams); repaint the masked pixels in each.
        const int TileSize = LamaSize;
        // These counts only feed the log line after the loop.
        int repainted = 0, scanned = 0;
        // Windows step by 384 px. Example: for w=1920 the left edges are 0, 384, 768, 1152 and
        // 1536.
        for (int ty = 0; ty < h; ty += TileSize - 128)
            for (int tx = 0; tx < w; tx += TileSize - 128)
            {
                ct.ThrowIfCancellationRequested();
                // tw and th clip each window to the frame. Example: the window at tx 1536 in a
                // 1920-wide frame covers 384 columns.
                int tw = Math.Min(TileSize, w - tx), th = Math.Min(TileSize, h - ty);
                // Build tile + mask into a 512×512 window (edge-replicate at partial tiles).
                var tile = new byte[TileSize * TileSize * 3];
                var tileMask = new float[TileSize * TileSize];
                float ms = 0;
                for (int y = 0; y < TileSize; y++)
                {
                    // Rows below the frame repeat the last row.
                    int sy = ty + y < h ? ty + y : h - 1;
                    for (int x = 0; x < TileSize; x++)
                    {
                        // With wrapX, columns past the right edge come from the left. Example:
                        // w=1920, tx 1536, x 500 gives 2036 → 116. Without wrapX the column clamps
                        // to w−1.
                        int sx = wrapX ? ((tx + x) % w + w) % w : Math.Min(tx + x, w - 1);
                        int s = (sy * w + sx) * 3, d = (y * TileSize + x) * 3;
                        tile[d] = rgb[s]; tile[d + 1] = rgb[s + 1]; tile[d + 2] = rgb[s + 2];
                        float m = mask[sy * w + sx];   // padded pixels take the mask of the pixel they copy
                        tileMask[y * TileSize + x] = m; ms += m;
                    }
                }
                scanned++;
                // ms totals the window's mask. Under 1 means, for the 0/1 mask from NadirMask, no
                // masked pixel at all, so the model run is skipped.
                if (ms < 1f) continue; // untouched tile → keep RGB background
                // The image and mask are passed to the model as two separate planar tensors: 3
                // channels for the image and 1 for the mask.
                var image = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(new[] { 1, 3, TileSize, TileSize });
                var mt = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(new[] { 1, 1, TileSize, TileSize });
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int i = (y * TileSize + x) * 3;
                        image[0, 0, y, x] = tile[i] / 255f; image[0, 1, y, x] = tile[i + 1] / 255f; image[0, 2, y, x] = tile[i + 2] / 255f;
                        mt[0, 0, y, x] = tileMask[y * TileSize + x];
                    }
                using var r = session.Run(new[] {
                    Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor(imageName, image),
                    Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor(maskName, mt),
                });
                var outT = r.First(x => x.Name == outputName).AsTensor<float>(); // [1,3,TILE,TILE]
                // Only the tw×th part inside the frame is kept; output for padded pixels is
                // discarded.
                var blended = new float[tw * th * 3];
                for (int y = 0; y < th; y++)
                    for (int x = 0; x < tw; x++)
                    {
                        float m = tileMask[y * TileSize + x];
                        for (int c = 0; c < 3; c++)
                        {
                            float genv = outT[0, c, y, x] / 255f; // model output is 0..255
                            genv = genv < 0 ? 0 : genv > 1 ? 1 : genv;
                            float orig = tile[(y * TileSize + x) * 3 + c] / 255f;
                            // The mask weights the mix. m=0 keeps the original exactly; m=1 takes
                            // the model's pixel.
                            blended[(y * tw + x) * 3 + c] = orig * (1f - m) + genv * m;
                        }
                    }
                // The window is feathered into the canvas over 64 px. Unmasked pixels equal the
                // canvas seed, so blending them changes nothing.
                BlendTile(canvas, w, h, blended, tw, th, tx, ty, 64);
                repainted++;
            }
        log?.Report($"AI inpaint: {repainted} tiles repainted ({scanned} scanned).");
        var final = new byte[w * h * 3];
        // The canvas is converted to bytes with the same clamp and rounding as the other frame
        // methods.
        for (int i = 0; i < final.Length; i++) final[i] = (byte)(Math.Clamp(canvas[i], 0f, 1f) * 255f + 0.5f);
        return final;
    }

    /// <summary>AI nadir inpaint export — removes a baked-in tripod from equirect 360/180 video: the bottom band is repainted with the LaMa model while the rest of the footage passes through unchanged. Decodes to RAW, inpaints every frame (wrap-X for 360 sources), then re-encodes at the source size with the source audio. Cancellable throughout.</summary>
    public static async Task InpaintNadirAsync(string ffmpeg, string input, string output, ToolParams p, ProbeInfo probe, double bandFrac, bool useNvenc, IProgress<string>? log, IProgress<double>? progress, CancellationToken ct)
    {
        double fps = Math.Max(1, probe.Fps);
        double dur = probe.Duration.TotalSeconds;
        // Source dimensions are floored at 2. They feed the 360 check, the aspect-ratio height and
        // the scale back to source size in the encode pass.
        int srcW = Math.Max(2, probe.Width), srcH = Math.Max(2, probe.Height);
        int procW = Math.Min(1920, srcW);
        int procH = Math.Max(2, (int)Math.Round(procW * srcH / (double)srcW) & ~1);
        // For 360 sources the windows wrap across the left/right seam.
        bool is360 = AiEdit.Is360Source((p.SourceFormat, p.SourceVideoStreams, srcW, srcH));

        // Nadir mask built from bandFrac at the decode scale (≤1920 px wide).
        float[] mask = NadirMask(procW, procH, bandFrac);

        string work = Path.Combine(ToolPaths.TempDir, "aiinp_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string inRaw = Path.Combine(work, "in.raw"), outRaw = Path.Combine(work, "out.raw");
            log?.Report("AI inpaint: preparing frames…");
            // Unwrap the source projection before feeding the AI model.
            var (vf, vmap) = ToolRecipes.WithSourceUnwrap(p, $"scale={procW}:{procH}:flags=lanczos,format=rgb24");
            await FfmpegRunner.RunAsync(ffmpeg,
                $"-hide_banner -y -i {Q(input)} {vf}{vmap}-f rawvideo -pix_fmt rgb24 {Q(inRaw)}",
                dur, Slice(progress, 0, 0.05), log ?? new Progress<string>(_ => { }), ct);

            int frameBytes = procW * procH * 3;
            // The frame count is derived from the RAW file length, ignoring any partial frame.
            long have = new FileInfo(inRaw).Length / frameBytes;
            if (have == 0) throw new InvalidOperationException("Couldn't decode frames for AI inpainting.");
            log?.Report($"AI inpainting the tripod band on {have} frames (LaMa)…");
            // Streams use 1 MiB buffers, and one frame is handled at a time.
            using (var fin = new FileStream(inRaw, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var fout = new FileStream(outRaw, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                var inBuf = new byte[frameBytes];
                long frame = 0;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    int read = 0;
                    while (read < frameBytes)
                    {
                        int n = await fin.ReadAsync(inBuf.AsMemory(read, frameBytes - read), ct);
                        if (n == 0) break;
                        read += n;
                    }
                    if (read < frameBytes) break;
                    // The same mask array is shared by every frame; InpaintFrameAsync only reads
                    // it.
                    var outFrame = await InpaintFrameAsync(inBuf, procW, procH, mask, wrapX: is360, log, ct);
                    await fout.WriteAsync(outFrame, ct);
                    // Progress is reported every fifth frame and on the last, mapped onto
                    // 0.05..0.85.
                    if (++frame % 5 == 0 || frame == have) progress?.Report(0.05 + 0.8 * frame / have);
                }
                await fout.FlushAsync(ct);
            }

            log?.Report("AI inpaint: encoding…");
            // The inpainted frames are scaled back to the source size before H.264 encoding.
            string post = $"[0:v]scale={srcW}:{srcH}:flags=lanczos,format=yuv420p[v]";
            // The RAW input is declared at the processing size and the source frame rate.
            string args = $"-hide_banner -y -framerate {fps.ToString("0.##", Inv)} " + $"-f rawvideo -pix_fmt rgb24 -video_size {procW}x{procH} -i {Q(outRaw)} " +
                          $"-i {Q(input)} " +
                          $"-filter_complex {Q(post)} " +
                          $"-map \"[v]\" -map 1:a? -c:a copy {ToolRecipes.VideoEncArgs(VideoCodec.H264, useNvenc, 19)} -movflags +faststart -shortest " +
                          Q(output);
            // The encode pass covers the last 0.85..1 of the bar.
            await FfmpegRunner.RunAsync(ffmpeg, args, dur, Slice(progress, 0.85, 1), log ?? new Progress<string>(_ => { }), ct, expectedOutput: output);
            log?.Report("Saved: " + output);
        }
        finally { try { Directory.Delete(work, true); } catch { } }
        progress?.Report(1);
    }

    /// <summary>AI DeJPG denoise export: decodes to RAW, removes JPEG blocking from every frame with the DeJPG SRFormer model, then re-encodes at the source size with the source audio. Cancellable throughout.</summary>
    public static async Task DenoiseAsync(string ffmpeg, string input, string output, ToolParams p, ProbeInfo probe, bool useNvenc, IProgress<string>? log, IProgress<double>? progress, CancellationToken ct)
    {
        double fps = Math.Max(1, probe.Fps);
        double dur = probe.Duration.TotalSeconds;
        // The 360 result sets the wrapX flag passed to DenoiseFrameAsync.
        bool is360 = AiEdit.Is360Source((p.SourceFormat, p.SourceVideoStreams, probe.Width, probe.Height));
        int srcW = Math.Max(2, probe.Width), srcH = Math.Max(2, probe.Height);
        // Cap at 1920 wide like UpscaleAsync.
        int procW = Math.Min(1920, srcW);
        // The even height keeps the same aspect ratio as the source.
        int procH = Math.Max(2, (int)Math.Round(procW * srcH / (double)srcW) & ~1);
        string work = Path.Combine(ToolPaths.TempDir, "aiden_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string inRaw = Path.Combine(work, "in.raw"), outRaw = Path.Combine(work, "out.raw");
            log?.Report("AI denoise: preparing frames…");
            // Unwrap the source projection before feeding the AI model.
            var (vf, vmap) = ToolRecipes.WithSourceUnwrap(p, $"scale={procW}:{procH}:flags=lanczos,format=rgb24");
            await FfmpegRunner.RunAsync(ffmpeg,
                $"-hide_banner -y -i {Q(input)} {vf}{vmap}-f rawvideo -pix_fmt rgb24 {Q(inRaw)}",
                dur, Slice(progress, 0, 0.05), log ?? new Progress<string>(_ => { }), ct);
            int frameBytes = procW * procH * 3;
            // Integer division ignores any incomplete trailing frame.
            long have = new FileInfo(inRaw).Length / frameBytes;
            if (have == 0) throw new InvalidOperationException("Couldn't decode frames for AI denoising.");
            log?.Report($"AI denoising {have} frames (DeJPG SRFormer)…");
            using (var fin = new FileStream(inRaw, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var fout = new FileStream(outRaw, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                // One buffer is reused per frame. DenoiseFrameAsync returns a new array for each
                // result.
                var inBuf = new byte[frameBytes];
                long frame = 0;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    int read = 0;
                    // Reading repeats until a full frame is in, because one ReadAsync call may
                    // return fewer bytes.
                    while (read < frameBytes)
                    {
                        int n = await fin.ReadAsync(inBuf.AsMemory(read, frameBytes - read), ct);
                        if (n == 0) break;
                        read += n;
                    }
                    if (read < frameBytes) break;
                    var outFrame = await DenoiseFrameAsync(inBuf, procW, procH, is360, log, ct);
                    await fout.WriteAsync(outFrame, ct);
                    // Progress is reported every tenth frame and on the last, mapped onto
                    // 0.05..0.85.
                    if (++frame % 10 == 0 || frame == have) progress?.Report(0.05 + 0.8 * frame / have);
                }
                await fout.FlushAsync(ct);
            }
            log?.Report("AI denoise: encoding…");
            // Unlike the upscale export, the denoised frames are scaled back to the source size.
            string post = $"[0:v]scale={srcW}:{srcH}:flags=lanczos,format=yuv420p[v]";
            string args = $"-hide_banner -y -framerate {fps.ToString("0.##", Inv)} " + $"-f rawvideo -pix_fmt rgb24 -video_size {procW}x{procH} -i {Q(outRaw)} " +
                          $"-i {Q(input)} " +
                          $"-filter_complex {Q(post)} " +
                          $"-map \"[v]\" -map 1:a? -c:a copy {ToolRecipes.VideoEncArgs(VideoCodec.H264, useNvenc, 19)} -movflags +faststart -shortest " +
                          Q(output);
            await FfmpegRunner.RunAsync(ffmpeg, args, dur, Slice(progress, 0.85, 1), log ?? new Progress<string>(_ => { }), ct, expectedOutput: output);
            log?.Report("Saved: " + output);
        }
        finally { try { Directory.Delete(work, true); } catch { } }
        progress?.Report(1);
    }
    /// <summary>
    /// Invariant culture keeps the decimal separator a dot in ffmpeg frame-rate arguments.
    /// </summary>
    private static CultureInfo Inv => CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps a 0..1 sub-progress onto [from,to] of the outer bar, clamping first. Example: from
    /// 0.08, to 0.9, f=0.5 gives 0.49. A null outer bar makes reports no-ops.
    /// </summary>
    private static IProgress<double> Slice(IProgress<double>? outer, double from, double to) =>
        new Progress<double>(f => outer?.Report(from + (to - from) * Math.Clamp(f, 0, 1)));
    /// <summary>
    /// Quotes a path or filter argument through ToolRecipes.Q for the ffmpeg command line.
    /// </summary>
    private static string Q(string s) => ToolRecipes.Q(s);
}
