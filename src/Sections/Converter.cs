using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DordaRia.Sections;

// ── Options & results ────────────────────────────────────────────────────────

/// <summary>
/// User-selected conversion settings. Keep this a plain data bag so it binds cleanly to WinForms
/// controls from the shell.
/// </summary>
public sealed class ConvertOptions
{
    /// <summary>
    /// Auto defers to ProbeInfo.DetectedFormat inside BuildArguments; any other value overrides
    /// detection.
    /// </summary>
    public InputFormat Format { get; set; } = InputFormat.Auto;
    public VideoCodec Codec { get; set; }
    public EncoderMode Encoder { get; set; }
    /// <summary>Output canvas. 7680×3840 = 8K (default), 3840×1920 = 4K.</summary>
    public int OutWidth { get; set; } = 7680;
    /// <summary>
    /// Both presets keep the 2:1 width-to-height ratio of an equirectangular frame.
    /// </summary>
    public int OutHeight { get; set; } = 3840;
    /// <summary>Quality in CRF/CQ units (lower = better quality, larger file).</summary>
    public int Crf { get; set; } = 17;
    /// <summary>
    /// Only the CPU encoders use this, after Token strips it; the NVENC path always passes -preset
    /// p5.
    /// </summary>
    public string Preset { get; set; } = "fast"; // libx264/libx265 speed/quality tradeoff
    /// <summary>Inject the spherical (360°) XMP metadata after encoding.</summary>
    public bool InjectMetadata { get; set; } = true;
    /// <summary>Folder for converted output. Required.</summary>
    public string OutputDir { get; set; } = "";
    /// <summary>Path or name of the bundled ffmpeg.exe.</summary>
    public string FfmpegPath { get; set; } = "ffmpeg";
}

public sealed class ProbeInfo
{
    public int VideoStreams { get; set; }
    public int AudioStreams { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double Fps { get; set; }
    public TimeSpan Duration { get; set; }
    /// <summary>
    /// Example: "bitrate: 60000 kb/s" becomes 60,000,000.
    /// </summary>
    public long Bitrate { get; set; }                  // bits per second, from ffmpeg's "bitrate: N kb/s"
    public string VideoCodecName { get; set; } = "";  // "h264" / "hevc"
    /// <summary>
    /// ProbeAsync always overwrites this from the file extension and spherical tag.
    /// </summary>
    public InputFormat DetectedFormat { get; set; } = InputFormat.Eac360;
    /// <summary>
    /// -1 means no gpmd stream. Otherwise it is the input-wide stream index that BuildArguments
    /// passes as "-map 0:N".
    /// </summary>
    public int GpmdStreamIndex { get; set; } = -1;     // embedded GoPro GPMD motion telemetry, if any
    /// <summary>True when the video is tagged equirectangular 360; false when
    /// we can't confirm, so Auto keeps the GoPro EAC-cube default.</summary>
    public bool SphericalEquirect { get; set; }
}

public sealed class ConversionProgress
{
    /// <summary>
    /// Both converters clamp this to 0..1 before reporting.
    /// </summary>
    public double Fraction { get; set; }      // 0..1
    public string Phase { get; set; } = "";   // "Converting", "Writing 360° metadata"
}

// ── Converter (headless engine — no UI, no threads of its own) ───────────────

/// <summary>
/// Shells out to the bundled ffmpeg.exe for unwrapping + encoding, then injects the 360 spatial-media
/// XMP so players treat the output as a spherical video. Pure engine: callers report progress
/// and log via <see cref="IProgress{T}"/>. GoPro <c>.360</c> sources carry EAC cube faces, so extraction
/// isn't a straight rescale — see <see cref="GoproEacUnwrapFilter"/>.
/// </summary>
public static class Converter
{
    // ── Process helpers ──────────────────────────────────────────────────────

    /// <summary>Quote a path for the ffmpeg command line.</summary>
    private static string Q(string s) => "\"" + s.Replace("\"", "") + "\"";

    /// <summary>Keep only characters valid in an encoder preset name.</summary>
    private static string Token(string? s) => Regex.Replace(s ?? "", @"[^A-Za-z0-9_\-]", "");

    /// <summary>Optional sink the shell sets to mirror GPU status into its log.</summary>
    public static System.Action<string>? GpuStatusCallback;

    private static void NotifyGpu(string text)
    {
        // A throwing callback must not abort a conversion that is already under way.
        try { GpuStatusCallback?.Invoke(text); } catch { /* status mirroring is best-effort */ }
    }

    /// <summary>Run ffmpeg with only <c>-i</c> (no output) and parse the stderr info it prints.</summary>
    public static async Task<ProbeInfo> ProbeAsync(string ffmpeg, string input, CancellationToken ct)
    {
        // With only -i, ffmpeg lists the streams on stderr and exits without encoding. The exit
        // code is therefore not checked; only stderr is parsed.
        var psi = new ProcessStartInfo(ffmpeg, $"-hide_banner -i {Q(input)}")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        string stderr;
        using (var proc = Process.Start(psi)!)
        {
            // Stdout is redirected but never read, so only stderr is drained before waiting.
            stderr = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
        }

        var info = new ProbeInfo();

        var dur = DurationRe.Match(stderr);
        // Hours and minutes are whole numbers and seconds may be fractional, e.g. "00:01:30.50"
        // gives 90.5 s. With no match, Duration stays zero and ConvertAsync reports no fractional
        // progress.
        if (dur.Success)
            info.Duration = new TimeSpan(0, int.Parse(dur.Groups[1].Value), int.Parse(dur.Groups[2].Value), 0)
                .Add(TimeSpan.FromSeconds(double.Parse(dur.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture)));

        var br = BitrateRe.Match(stderr);
        if (br.Success) info.Bitrate = long.Parse(br.Groups[1].Value) * 1000;

        var vmatches = VideoStreamRe.Matches(stderr);
        info.VideoStreams = vmatches.Count;
        // Codec, size and fps come from the first matching video stream only. A video line without
        // an "fps" figure is not counted.
        if (vmatches.Count > 0)
        {
            info.VideoCodecName = vmatches[0].Groups[1].Value;   // e.g. "hevc" / "h264"
            info.Width = int.Parse(vmatches[0].Groups[2].Value);
            info.Height = int.Parse(vmatches[0].Groups[3].Value);
            info.Fps = double.Parse(vmatches[0].Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
        info.AudioStreams = AudioStreamRe.Matches(stderr).Count;

        // GoPro motion telemetry (gpmd stream), carried through to the output when present.
        var gpmd = GpmdStreamRe.Match(stderr);
        // Only the first gpmd stream is kept.
        if (gpmd.Success) info.GpmdStreamIndex = int.Parse(gpmd.Groups[1].Value);

        if (info.VideoStreams == 0)
            throw new InvalidOperationException("No video stream found — is this a GoPro .360 / MP4 file?");

        string ext = Path.GetExtension(input).ToLowerInvariant();
        var spher = SphericalRe.Match(stderr);
        bool equirect = spher.Success && spher.Groups[1].Value.Equals("equirectangular", System.StringComparison.OrdinalIgnoreCase);
        info.SphericalEquirect = equirect;
        // Only a .360 file not tagged equirectangular is treated as EAC. Every other input,
        // including an untagged .mp4, is passed through as equirectangular.
        info.DetectedFormat = (ext == ".360" && !equirect)
            ? InputFormat.Eac360
            : InputFormat.EquirectPassthrough;
        return info;
    }

    /// <summary>
    /// Probe whether NVENC can encode this codec at the requested resolution and fall back to HEVC
    /// when H.264 hits the GPU's resolution limit. Cached per (codec, resolution) so the fallback is
    /// decided once and persists. Returns (usable, codecToUse).
    /// </summary>
    public static async Task<(bool Usable, VideoCodec Codec)> ProbeNvencAsync(string ffmpeg, VideoCodec codec,
        int width, int height, IProgress<string>? log, CancellationToken ct)
    {
        // The cache key is the requested codec plus size, e.g. "H264:7680x3840". A different size
        // probes again, baseline included.
        string key = $"{codec}:{width}x{height}";
        if (NvencProbeCache.TryGetValue(key, out var cached)) return cached;

        string enc = codec == VideoCodec.H264 ? "h264_nvenc" : "hevc_nvenc";

        // 1) Baseline: can this codec's NVENC encoder work at all (small 1280x720 frame)?
        var (baseOk, baseErr) = await RunNvencProbeAsync(ffmpeg, enc, 1280, 720, ct);
        // If the encoder fails even at 1280×720, no size will work, so the requested size is never
        // tried.
        if (!baseOk)
        {
            var fail = (false, codec);
            NvencProbeCache[key] = fail;
            log?.Report($"NVENC probe failed ({enc}): {NvencFailureReason(baseErr)}");
            return fail;
        }
        // Sizes up to the baseline frame are already proven by the baseline probe.
        if (width <= 1280 && height <= 720) { var ok = (true, codec); NvencProbeCache[key] = ok; return ok; }

        // 2) Same codec at the requested size
        var (sizeOk, sizeErr) = await RunNvencProbeAsync(ffmpeg, enc, width, height, ct);
        if (sizeOk) { var ok = (true, codec); NvencProbeCache[key] = ok; return ok; }

        // 3) H.264 refused the resolution — try HEVC at the same size.
        if (codec == VideoCodec.H264 && IsResolutionLimit(sizeErr))
        {
            var (hevcOk, hevcErr) = await RunNvencProbeAsync(ffmpeg, "hevc_nvenc", width, height, ct);
            if (hevcOk)
            {
                var ok = (true, VideoCodec.H265);
                NvencProbeCache[key] = ok;
                // The H.265 key is filled too, so a later H.265 request at this size skips
                // probing.
                NvencProbeCache[$"{VideoCodec.H265}:{width}x{height}"] = ok;
                log?.Report($"H.264 can't encode {width}×{height} on this GPU (4096px limit) — switched to H.265 for GPU encoding.");
                return ok;
            }
            log?.Report($"NVENC works, but not at {width}×{height}: {NvencFailureReason(sizeErr)} / HEVC: {NvencFailureReason(hevcErr)} — falling back to CPU for this size.");
        }
        else
        {
            log?.Report($"NVENC works, but not at {width}×{height}: {NvencFailureReason(sizeErr)} — falling back to CPU for this size.");
        }

        // A failure is cached, so this size stays on the CPU for the rest of the run.
        var none = (false, codec);
        NvencProbeCache[key] = none;
        return none;
    }

    /// <summary>True when stderr indicates the GPU's resolution ceiling for the codec (e.g. exceeds max size).</summary>
    internal static bool IsResolutionLimit(string stderr)
    {
        string e = stderr.ToLowerInvariant();
        // "not supported" counts only when "nvenc" appears somewhere in the same stderr, not
        // necessarily on the same line.
        return e.Contains("exceeds") || e.Contains("too large") || (e.Contains("not supported") && e.Contains("nvenc"));
    }

    /// <summary>Encode a tiny synthetic clip with the NVENC encoder; true on success.</summary>
    private static async Task<(bool Ok, string Stderr)> RunNvencProbeAsync(string ffmpeg, string enc, int width, int height, CancellationToken ct)
    {
        try
        {
            // One second of blank 30 fps frames is sent to the null muxer, so no file is written.
            var psi = new ProcessStartInfo(ffmpeg,
                $"-hide_banner -f lavfi -i nullsrc=s={width}x{height}:r=30 -t 1 " +
                $"-pix_fmt yuv420p -c:v {enc} -preset p5 -f null -")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return (false, "couldn't start ffmpeg");

            // Drain stderr concurrently — WaitForExit alone can deadlock when the pipe buffer fills.
            var stderrTask = proc.StandardError.ReadToEndAsync();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the probe after 90 s even when the caller never cancels.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(90));
            try { await proc.WaitForExitAsync(timeoutCts.Token); }
            catch (OperationCanceledException) { try { proc.Kill(true); } catch { } ct.ThrowIfCancellationRequested(); return (false, "probe timed out after 90s"); }
            string stderr = "";
            // A failed stderr read still yields a result keyed on the exit code, with empty text.
            try { stderr = await stderrTask; } catch { }
            return (proc.ExitCode == 0, stderr);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Pick the most informative NVENC/ffmpeg error line from probe stderr + an actionable fix.</summary>
    private static string NvencFailureReason(string stderr)
    {
        if (string.IsNullOrWhiteSpace(stderr))
            return "ffmpeg produced no output — the video engine may be blocked by antivirus";

        var candidates = new System.Collections.Generic.List<string>();
        foreach (var rawLine in stderr.Split('\n'))
        {
            string l = rawLine.Trim();
            // Generic summary lines are skipped so they can't crowd out the specific cause.
            if (l.Length == 0 || l.StartsWith("Conversion failed", System.StringComparison.OrdinalIgnoreCase)
                || l.StartsWith("Press [q]", System.StringComparison.OrdinalIgnoreCase)) continue;
            bool interesting =
                l.Contains("Unknown encoder", System.StringComparison.OrdinalIgnoreCase) ||
                l.Contains("No NVENC", System.StringComparison.OrdinalIgnoreCase) ||
                l.Contains("Cannot load", System.StringComparison.OrdinalIgnoreCase) ||
                l.Contains("not supported", System.StringComparison.OrdinalIgnoreCase) ||
                l.Contains("Error", System.StringComparison.Ordinal) ||
                l.Contains("error", System.StringComparison.OrdinalIgnoreCase) ||
                l.Contains("failed", System.StringComparison.OrdinalIgnoreCase) ||
                l.Contains("Invalid", System.StringComparison.OrdinalIgnoreCase) ||
                l.Contains("too large", System.StringComparison.OrdinalIgnoreCase) ||
                l.Contains("exceeds", System.StringComparison.OrdinalIgnoreCase) ||
                l.Contains("out of memory", System.StringComparison.OrdinalIgnoreCase);
            // Duplicate lines are kept once so the two picks differ.
            if (interesting && !candidates.Contains(l)) candidates.Add(l);
        }

        // The score is nvenc +4, an "Error" prefix +3, cuda +2 and nvidia +2. For example, "Error
        // initializing nvenc" scores 7. OrderByDescending is stable, so ties keep stderr order.
        var top = candidates
            .OrderByDescending(t => (t.Contains("nvenc", System.StringComparison.OrdinalIgnoreCase) ? 4 : 0)
                                  + (t.Contains("cuda", System.StringComparison.OrdinalIgnoreCase) ? 2 : 0)
                                  + (t.Contains("nvidia", System.StringComparison.OrdinalIgnoreCase) ? 2 : 0)
                                  + (t.StartsWith("Error", System.StringComparison.OrdinalIgnoreCase) ? 3 : 0))
            .Take(2)
            .ToList();

        string raw = top.Count > 0 ? string.Join(" / ", top) : "no error line found in ffmpeg output";
        // This caps the text at 300 characters plus an ellipsis.
        if (raw.Length > 300) raw = raw[..300] + "…";

        string lower = raw.ToLowerInvariant();
        string hint;
        // The checks run in order and the first match wins, so "unknown encoder" outranks every
        // later case.
        if (lower.Contains("unknown encoder"))
            hint = "this ffmpeg build has no NVENC support. Reinstall DordaRia so the bundled video engine is restored.";
        else if (lower.Contains("no nvenc"))
            hint = "no NVIDIA encoder device found. Try a reboot; if it persists, reinstall the NVIDIA driver (RTX 50-series needs a 2025+ driver).";
        else if (lower.Contains("driver") && (lower.Contains("too old") || lower.Contains("update")))
            hint = "the driver is reporting as too old — reinstall the latest NVIDIA driver from nvidia.com/drivers.";
        else if (lower.Contains("cuda") && (lower.Contains("fail") || lower.Contains("error")))
            hint = "the GPU didn't initialize. A reboot usually fixes this.";
        else if (lower.Contains("cannot load") && (lower.Contains("nvcuda") || lower.Contains("nvenc")))
            hint = "NVIDIA driver libraries missing. Reinstall the NVIDIA driver.";
        else if (lower.Contains("too large") || lower.Contains("exceeds") || lower.Contains("invalid")
                 || lower.Contains("not supported"))
            hint = "the GPU refused this resolution. Try 4K instead of 8K, or use the CPU encoder.";
        else
            hint = "try a reboot; if it persists, reinstall the NVIDIA driver from nvidia.com/drivers.";

        return $"{raw} — {hint}";
    }

    /// <summary>
    /// Decide whether to encode on NVIDIA NVENC:
    /// <list type="bullet">
    /// <item><see cref="EncoderMode.Cpu"/> → always false.</item>
    /// <item><see cref="EncoderMode.Nvenc"/> → require NVENC; false if the probe fails.</item>
    /// <item><see cref="EncoderMode.Auto"/> → try NVENC first, fall back to CPU.</item>
    /// </list>
    /// Any probe error yields false; a cancellation is thrown.
    /// </summary>
    public static async Task<bool> ResolveUseNvencAsync(string ffmpeg, ConvertOptions opt, IProgress<string>? log, CancellationToken ct)
    {
        try
        {
            // No probe runs in CPU mode, and opt.Codec stays as chosen.
            if (opt.Encoder == EncoderMode.Cpu) return false;

            if (opt.Encoder == EncoderMode.Nvenc)
            {
                var (okN, codecN) = await ProbeNvencAsync(ffmpeg, opt.Codec, opt.OutWidth, opt.OutHeight, log, ct);
                // This writes back into the caller's options even when the probe fails.
                opt.Codec = codecN; // caller reflects the adjusted codec (e.g. H.264→H.265 fallback at 8K)
                if (okN) NotifyGpu("NVENC ready");
                else log?.Report($"NVENC not available at {opt.OutWidth}×{opt.OutHeight} — falling back to CPU encoder.");
                return okN;
            }

            log?.Report("Probing NVIDIA NVENC…");
            var (ok, codec) = await ProbeNvencAsync(ffmpeg, opt.Codec, opt.OutWidth, opt.OutHeight, log, ct);
            opt.Codec = codec;
            if (ok) { log?.Report("NVENC available — encoding on the GPU."); NotifyGpu("NVENC ready"); }
            else log?.Report("NVENC not available — using the CPU encoder.");
            return ok;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Any non-cancellation failure means CPU encoding rather than an aborted conversion.
            return false;
        }
    }

    // ── Argument builder — the testable core ─────────────────────────────────

    /// <summary>Build the full ffmpeg argument string. Pure + deterministic (no IO).</summary>
    public static string BuildArguments(string input, string output, ProbeInfo probe, ConvertOptions opt,
        bool useNvenc, out InputFormat usedFormat)
    {
        // usedFormat reports the layout actually applied, so the caller can log it.
        usedFormat = opt.Format == InputFormat.Auto ? probe.DetectedFormat : opt.Format;

        string scale = $"scale={opt.OutWidth}:{opt.OutHeight}:flags=lanczos,format=yuv420p";

        var sb = new System.Text.StringBuilder();
        sb.Append("-hide_banner -y ");
        sb.Append($"-i {Q(input)} ");

        if (usedFormat == InputFormat.Eac360)
        {
            // The dual-stream unwrap needs both video streams. A single-stream .360 gets v360
            // alone.
            if (probe.VideoStreams >= 2)
            {
                // Dual-stream .360: unwrap the EAC faces from both video streams.
                string unwrap = GoproEacUnwrapFilter(probe.Width, probe.Height) + "," + scale + ",setsar=1[v]";
                sb.Append($"-filter_complex {Q(unwrap)} -map {Q("[v]")} ");
            }
            else
            {
                // Single-stream .360 fallback: let v360 read the EAC layout directly.
                sb.Append($"-vf {Q("v360=eac:e:interp=cubic," + scale)} -map 0:v:0 ");
            }
        }
        else
        {
            sb.Append($"-vf {Q(scale)} -map 0:v:0 ");
        }

        // The trailing "?" makes the audio map optional, so sources without audio still convert.
        sb.Append("-map 0:a:0? ");

        // GPMD motion telemetry track — copied through unchanged when present.
        if (probe.GpmdStreamIndex >= 0)
        {
            sb.Append($"-map 0:{probe.GpmdStreamIndex} ");
            // "-c:d" applies to data streams only, so the telemetry track is copied without
            // re-encoding.
            sb.Append("-c:d copy ");
        }

        if (useNvenc)
        {
            // Example: Crf 0 becomes cq 1 and Crf 60 becomes cq 51.
            int cq = Math.Clamp(opt.Crf, 1, 51);
            // NVENC p5 preset; HEVC gets the hvc1 tag for QuickTime-style players.
            if (opt.Codec == VideoCodec.H264)
                sb.Append($"-c:v h264_nvenc -preset p5 -cq {cq} ");
            else
                sb.Append($"-c:v hevc_nvenc -preset p5 -cq {cq} -tag:v hvc1 ");
        }
        else
        {
            if (opt.Codec == VideoCodec.H264)
                sb.Append($"-c:v libx264 -preset {Token(opt.Preset)} -crf {opt.Crf} ");
            else
                sb.Append($"-c:v libx265 -preset {Token(opt.Preset)} -crf {opt.Crf} -tag:v hvc1 ");
        }

        sb.Append("-c:a aac -b:a 192k ");
        sb.Append("-movflags +faststart ");
        // Machine-readable progress goes to stdout for ConvertAsync's parser. -nostats keeps the
        // periodic status line off stderr, so the kept tail holds messages.
        sb.Append("-progress pipe:1 -nostats ");
        sb.Append(Q(output));

        return sb.ToString();
    }

    // ── Full pipeline: encode → inject 360 XMP ───────────────────────────────

    /// <summary>
    /// Run the whole conversion asynchronously (never blocks the UI thread). Progress and log lines are
    /// marshalled through <see cref="IProgress{T}"/>, so the caller just wires them to UI controls.
    /// Throws <see cref="OperationCanceledException"/> if cancelled, <see cref="InvalidOperationException"/>
    /// on an ffmpeg failure (message includes engine output for diagnostics).
    /// </summary>
    public static async Task ConvertAsync(string input, string output, ProbeInfo probe, ConvertOptions opt,
        IProgress<ConversionProgress> progress, IProgress<string> log, CancellationToken ct)
    {
        // Resolve the encoder (user may have chosen CPU/GPU explicitly; Auto tries NVENC and falls back)
        bool useNvenc = await ResolveUseNvencAsync(opt.FfmpegPath, opt, log, ct);
        // The encoder is resolved before BuildArguments because resolving can change opt.Codec,
        // e.g. from H.264 to H.265.
        log.Report(useNvenc ? "Encoder: NVIDIA NVENC (GPU)"
                            : $"Encoder: CPU ({(opt.Codec == VideoCodec.H264 ? "libx264" : "libx265")})");

        string args = BuildArguments(input, output, probe, opt, useNvenc, out var format);
        log.Report($"Format: {FormatName(format)} → {opt.OutWidth}×{opt.OutHeight} {(opt.Codec == VideoCodec.H264 ? "H.264" : "H.265")} CRF {opt.Crf} ({opt.Preset})");

        string? outDir = Path.GetDirectoryName(output);
        if (!string.IsNullOrEmpty(outDir))
        {
            try
            {
                Directory.CreateDirectory(outDir);
                // Real write-permission probe — Directory.Exists passes even when the drive just unmounted.
                var probeFile = Path.Combine(outDir, $".dordaria-write-test");
                // A throwaway file is written and deleted inside the output folder.
                File.WriteAllText(probeFile, "ok");
                File.Delete(probeFile);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Cannot write to the output folder \"{outDir}\": {ex.Message} " +
                    $"— check the drive is connected and pick a different output folder if needed.");
            }
        }

        var psi = new ProcessStartInfo(opt.FfmpegPath, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Only the last 25 stderr lines are kept. The lock is needed because the reader task fills
        // the queue while the failure paths read it.
        var stderrTail = new Queue<string>();
        // When the duration is zero, only "progress=end" moves the bar.
        double totalMs = probe.Duration.TotalMilliseconds;

        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

        try
        {
            proc.Start();

            // -progress pipe:1 emits key=value pairs, one per line — drive a progress bar off out_time_ms.
            var stdoutTask = Task.Run(async () =>
            {
                string? line;
                while ((line = await proc.StandardOutput.ReadLineAsync(ct)) != null)
                {
                    var m = ProgressTimeRe.Match(line);
                    if (m.Success && totalMs > 0)
                    {
                        // The value is treated as microseconds, hence the totalMs × 1000 divisor.
                        // Example: 45,000,000 over a 90,000 ms clip reports 0.5.
                        double us = double.Parse(m.Groups[1].Value);
                        progress.Report(new ConversionProgress { Fraction = Math.Clamp(us / (totalMs * 1000.0), 0, 1), Phase = "Converting" });
                    }
                    else if (line.StartsWith("progress=end", System.StringComparison.Ordinal))
                    {
                        progress.Report(new ConversionProgress { Fraction = 1.0, Phase = "Converting" });
                    }
                }
            }, ct);

            var stderrTask = Task.Run(async () =>
            {
                string? line;
                while ((line = await proc.StandardError.ReadLineAsync(ct)) != null)
                {
                    lock (stderrTail) { stderrTail.Enqueue(line); while (stderrTail.Count > 25) stderrTail.Dequeue(); }
                }
            }, ct);

            // Killing the whole tree on cancel also ends the pipes, so both reader tasks finish.
            using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { /* gone already */ } }))
            {
                await proc.WaitForExitAsync(ct);
            }
            await Task.WhenAll(stdoutTask, stderrTask);

            // This check catches a cancel that arrives after ffmpeg has already exited.
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            if (proc.ExitCode != 0)
            {
                string tail; lock (stderrTail) tail = string.Join(Environment.NewLine, stderrTail);
                // A partial file from a failed run is removed, so it can't be mistaken for a
                // result.
                try { if (File.Exists(output)) File.Delete(output); } catch { /* ignore */ }
                throw new InvalidOperationException($"Video engine failed (exit {proc.ExitCode}).{Environment.NewLine}{tail}");
            }
            if (!File.Exists(output))
            {
                string tail; lock (stderrTail) tail = string.Join(Environment.NewLine, stderrTail);
                throw new InvalidOperationException(
                    "Video engine reported success but no file was written to:" + Environment.NewLine + output +
                    (string.IsNullOrWhiteSpace(tail) ? "" : Environment.NewLine + "Engine output:" + Environment.NewLine + tail));
            }

            // Injection runs only after a zero exit code and a confirmed output file.
            if (opt.InjectMetadata)
            {
                progress.Report(new ConversionProgress { Fraction = 1.0, Phase = "Writing 360° metadata" });
                await Task.Run(() => SphericalMetadata.InjectXmp(output), ct);
                log.Report("360° spherical metadata injected (recognized by Insta360 Studio / YouTube / VLC).");
            }
        }
        catch (OperationCanceledException)
        {
            // The wait lets the killed process release the file before the delete. Any error here
            // is ignored, so the cancellation itself still propagates.
            try { proc.WaitForExit(5000); if (File.Exists(output)) File.Delete(output); } catch { /* ignore */ }
            throw;
        }
        finally
        {
            proc?.Dispose();
        }
    }

    /// <summary>Human name for an <see cref="InputFormat"/>.</summary>
    public static string FormatName(InputFormat f) => f switch
    {
        InputFormat.Eac360 => "GoPro .360 (EAC)",
        InputFormat.EquirectPassthrough => "Equirectangular",
        _ => "Auto",
    };

    /// <summary>
    /// Detect a GoPro EAC strip: roughly three times as wide as tall (width/height between 2.9 and 3.3).
    /// </summary>
    public static bool IsGoproEacStrip(int w, int h) => h > 0 && w / (double)h is > 2.9 and < 3.3;

    /// <summary>
    /// Unwrap the GoPro dual-stream EAC source layout into an equirectangular frame.
    /// Each stream is a strip of three panels, size = height and seam = width − 3·size; the two side
    /// panels are size + seam/2 wide. The first stream's panels are scaled to square faces and stacked
    /// side by side; the second stream is rotated, its panels cut, scaled and rotated back, then stacked
    /// in reverse order. Both rows are stacked and read by v360's <c>eac</c> input.
    /// <paramref name="vin"/> is the video input prefix (e.g. "[0:v"); <paramref name="tag"/> namespaces
    /// the labels. Caller supplies output scale afterwards.
    /// </summary>
    public static string GoproEacUnwrapFilter(int width, int height, string vin = "[0:v", string tag = "")
    {
        // The tag prefixes every label, so two unwraps can share one filter graph without name
        // clashes.
        string i0 = vin + ":0]", i1 = vin + ":1]";
        string l = "[" + tag + "l]", f = "[" + tag + "f]", r = "[" + tag + "r]";
        string top = "[" + tag + "top]";
        string d = "[" + tag + "d]", b = "[" + tag + "b]", u = "[" + tag + "u]";
        string bot = "[" + tag + "bot]";
        string dru = "[" + tag + "dru]", drb = "[" + tag + "drb]", drd = "[" + tag + "drd]";

        if (IsGoproEacStrip(width, height))
        {
            // Worked example: a 5952×1920 strip gives size 1920, seam 192 and sideW 2016, with x
            // offsets 0, 2016 and 3936. The right panel then ends exactly at 5952.
            int size = height;
            int seam = width - 3 * size;            // extra width shared by the two side panels
            // An odd seam loses one pixel to the integer halving.
            int sideW = size + seam / 2;            // side panel width (face + half the seam)
            int leftX = 0, frontX = sideW, rightX = sideW + size;
            return $"{i0}crop={sideW}:{size}:{leftX}:0,scale={size}:{size}{l};" +
                   $"{i0}crop={size}:{size}:{frontX}:0{f};" +
                   $"{i0}crop={sideW}:{size}:{rightX}:0,scale={size}:{size}{r};" +
                   $"{l}{f}{r}hstack=inputs=3{top};" +
                   // Second stream: rotate, cut its three panels, rotate each back.
                   $"{i1}transpose=2,split=3{dru}{drb}{drd};" +
                   $"{dru}crop={size}:{sideW}:0:{leftX},scale={size}:{size},transpose=1{u};" +
                   $"{drb}crop={size}:{sideW}:0:{frontX},scale={size}:{size},transpose=1{b};" +
                   $"{drd}crop={size}:{sideW}:0:{rightX},scale={size}:{size},transpose=1{d};" +
                   $"{d}{b}{u}hstack=inputs=3{bot};" +
                   $"{top}{bot}vstack=inputs=2,v360=eac:e:interp=cubic";
        }
        // Fallback for other geometries: stack both streams and let v360 read them as EAC.
        return i0 + i1 + "vstack=inputs=2,v360=eac:e:interp=cubic";
    }

    // ── Output path helper ───────────────────────────────────────────────────

    /// <summary>
    /// Resolve an output path inside the output folder, appending " (2)", " (3)" … if the file already
    /// exists so a second conversion doesn't destroy the first.
    /// </summary>
    public static string BuildOutputPath(ConvertOptions opt, string input)
    {
        // Anything below 7000 px wide is labelled "4K", e.g. 7680 gives "8K" and 3840 gives "4K".
        string res = opt.OutWidth >= 7000 ? "8K" : "4K";
        string baseName = Path.GetFileNameWithoutExtension(input) + "_" + res + "_360";

        Directory.CreateDirectory(opt.OutputDir);

        // The output is always an .mp4, whatever the source's container extension.
        string candidate = Path.Combine(opt.OutputDir, baseName + ".mp4");
        int n = 2;
        while (File.Exists(candidate)) candidate = Path.Combine(opt.OutputDir, $"{baseName} ({n++}).mp4");
        return candidate;
    }

    // ── Regexes ──────────────────────────────────────────────────────────────
    static readonly Regex DurationRe = new(@"Duration: (\d+):(\d+):([\d.]+)", RegexOptions.Compiled);
    static readonly Regex BitrateRe = new(@"Duration: .*?bitrate: (\d+) kb/s", RegexOptions.Compiled);
    static readonly Regex VideoStreamRe = new(@"Stream #\d+:\d+.*?: Video: (\w+).*?, (\d+)x(\d+).*?, ([\d.]+) fps", RegexOptions.Compiled);
    static readonly Regex AudioStreamRe = new(@"Stream #\d+:\d+.*?: Audio:", RegexOptions.Compiled);
    static readonly Regex GpmdStreamRe = new(@"Stream #\d+:(\d+).*?\(gpmd", RegexOptions.Compiled);
    static readonly Regex ProgressTimeRe = new(@"out_time_ms=(\d+)", RegexOptions.Compiled);
    static readonly Regex SphericalRe = new(@"Spherical Mapping:\s*(\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // NVENC probe results: codec + resolution → (usable, codec-to-use). Populated once per app run.
    static readonly ConcurrentDictionary<string, (bool Usable, VideoCodec Codec)> NvencProbeCache = new();
}
