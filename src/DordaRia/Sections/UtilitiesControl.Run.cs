using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;

using DordaRia.Controls;
using DordaRia.Tools;

namespace DordaRia.Sections;

/// <summary>
/// Utilities workspace — the offline 360 toolbox: runs the selected preset tool
/// over the picked inputs with ffmpeg (GPU encoder when allowed and probe-proven,
/// CPU otherwise), reads per-input metadata for real progress and the GoPro .360
/// unwrap, and makes sure ffmpeg and the LUTs are ready before the first pass.
/// </summary>
public sealed partial class UtilitiesControl : UserControl
{
    // --- run orchestration ----------------------------------------------------

    private async Task OnRunClickedAsync()
    {
        if (_running || _current?.Id is not { } id) return;
        var def = _current;
        if (_inputs.Count == 0 || _inputs.Any(f => !File.Exists(f)))
        { SetStatus("Pick an input file first.", Theme.Warning); return; }

        _running = true;
        if (_runBtn != null) _runBtn.Enabled = false;
        if (_cancelBtn != null) _cancelBtn.Enabled = true;
        if (_progress != null) _progress.Fraction = 0;
        _log?.Clear();
        SetStatus("Working…", Theme.TextDim);
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        var log = new Progress<string>(AppendLog);
        var prog = new Progress<double>(f =>
        { if (_progress is { IsDisposed: false }) _progress.Fraction = f; });
        try
        {
            await EnsureLutsAsync();
            var ffmpeg = await EnsureFfmpegAsync(log, ct);
            var p = _collectParams?.Invoke() ?? new ToolParams();
            await RunToolAsync(def, p, ffmpeg, log, prog, ct);
            SetStatus("Done.", Theme.Success);
        }
        catch (OperationCanceledException)
        { SetStatus("Cancelled.", Theme.Warning); AppendLog("Cancelled."); }
        catch (Exception ex)
        { SetStatus("Something went wrong — see the log.", Theme.Danger); AppendLog("ERROR: " + ex.Message); }
        finally
        {
            _running = false;
            _runCts?.Dispose();
            _runCts = null;
            if (_runBtn is { IsDisposed: false }) _runBtn.Enabled = true;
            if (_cancelBtn is { IsDisposed: false }) _cancelBtn.Enabled = false;
        }
    }

    // Map one pass's 0..1 onto a [from..to] slice of the overall bar.
    private static IProgress<double> Slice(IProgress<double> outer, double from, double to) =>
        new Progress<double>(f => outer.Report(from + (to - from) * Math.Clamp(f, 0, 1)));

    // Probe with an actionable message on failure (audio-only / corrupt .mp4 etc).
    private async Task<ProbeInfo> ProbeOrThrow(string ffmpeg, string input, CancellationToken ct)
    {
        try { return await Converter.ProbeAsync(ffmpeg, input, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        { throw new InvalidOperationException($"Couldn't read \"{Path.GetFileName(input)}\" — is it a video file? ({ex.Message})"); }
    }

    /// <summary>
    /// Should this pass go to the GPU encoder? PreferredEncoder:
    /// Cpu → always software (and says so); Nvenc → GPU even when the probe fails;
    /// otherwise the NVENC probe decides.
    /// </summary>
    private async Task<bool> ResolveNvencAsync(ToolId id, ToolParams p, ProbeInfo probe,
        string ffmpeg, IProgress<string> log, CancellationToken ct)
    {
        if (PreferredEncoder == EncoderMode.Cpu)
        {
            var cpuCodec = ToolRecipes.NvencProbeSize(id, p, probe).Item1;
            log.Report("Encoder: CPU (" + (cpuCodec == VideoCodec.H264 ? "libx264" : "libx265") + ") — forced in the header.");
            return false;
        }
        var (codec, w, h) = ToolRecipes.NvencProbeSize(id, p, probe);
        var (force, probed) = await Converter.ProbeNvencAsync(ffmpeg, codec, w, h, log, ct);
        p.Codec = probed;   // follow the box's NVENC capability from here on
        if (!force && PreferredEncoder == EncoderMode.Nvenc)
        { log.Report("Encoder: NVIDIA NVENC (GPU) — forced. If this fails, the log will show the ffmpeg error."); return true; }
        log.Report(force ? "Encoder: NVIDIA NVENC (GPU)" : "Encoder: CPU (" + (p.Codec == VideoCodec.H264 ? "libx264" : "libx265") + ")");
        return force;
    }

    private async Task RunToolAsync(ToolDef def, ToolParams p, string ffmpeg,
        IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        var id = def.Id!.Value;
        if (id == ToolId.ExtractAudio)
        {   // the audio tiles share one id; the text in StillTimestamps picks which
            if (p.StillTimestamps.StartsWith("Remove audio", StringComparison.Ordinal)) id = ToolId.MuteAudio;
            else if (p.StillTimestamps.StartsWith("Normalize", StringComparison.Ordinal)) id = ToolId.NormalizeAudio;
        }
        switch (id)
        {
            case ToolId.Stabilize:
                await RunStabilizeAsync(p, ffmpeg, log, prog, ct);
                return;
            case ToolId.Merge:
                await RunMergeAsync(p, ffmpeg, log, prog, ct);
                return;
            case ToolId.MetadataDoctor:
                await RunMetadataDoctorAsync(ffmpeg, log, prog, ct);
                return;
            case ToolId.GpsOverlay:
                await RunGpsOverlayAsync(p, ffmpeg, log, prog, ct);
                return;
            // Virtual camera with keyframes.
            case ToolId.KeyframeReframe:
                await RunKeyframeReframeAsync(p, ffmpeg, log, prog, ct);
                return;
            // Split is handled before the single-output path below.
            case ToolId.Trim when p.SplitParts > 1:
                await RunSplitAsync(p, ffmpeg, log, prog, ct);
                return;
            case ToolId.Stills when !string.IsNullOrWhiteSpace(p.StillTimestamps):
                await RunStillsAtAsync(p, ffmpeg, log, prog, ct);
                return;
            case ToolId.AiGrade:
                await RunAiGradeAsync(p, ffmpeg, log, prog, ct);
                return;
            case ToolId.AutoHighlights:
                await RunAutoHighlightsAsync(p, ffmpeg, log, prog, ct);
                return;
            case ToolId.AiInterp:
                await RunAiInterpAsync(p, ffmpeg, log, prog, ct);
                return;
            case ToolId.Enhance when p.AiUpscaler != "off" || p.AiDenoiser != "off":
                await RunAiEnhanceAsync(p, ffmpeg, log, prog, ct);
                return;
            case ToolId.NadirPatch when p.NadirMode == "lama":
                await RunNadirAiAsync(p, ffmpeg, log, prog, ct);
                return;
            case ToolId.BulletTime:
                await RunBulletTimeAsync(p, ffmpeg, log, prog, ct);
                return;
        }
        var input = _inputs[0];
        var probe = await ProbeOrThrow(ffmpeg, input, ct);
        if (id == ToolId.Stills)
        {   // numbered frames at a fixed interval — one pass, no single output file
            var pattern = StillsPattern(input, p.StillFormat);
            log.Report($"Saving frames every {p.StillIntervalSec:0.#} s → {Path.GetFileName(pattern).Replace("%03d", "001")}…");
            await RunFfmpegAsync(ffmpeg, ToolRecipes.BuildArgs(id, p, input, pattern), probe.Duration.TotalSeconds,
                prog, log, ct, firstOutput: null);
            log.Report("Stills saved next to the input file.");
            prog.Report(1);
            return;
        }
        var useNvenc = id is not (ToolId.MuteAudio or ToolId.ExtractAudio or ToolId.NormalizeAudio)
            && await ResolveNvencAsync(id, p, probe, ffmpeg, log, ct);
        var suffix = id switch
        {
            ToolId.MuteAudio => "Muted",
            ToolId.NormalizeAudio => "Normalized",
            ToolId.ExtractAudio => p.AudioFormat.ToUpperInvariant(),
            _ => def.Suffix,
        };
        var ext = id == ToolId.ExtractAudio ? "." + p.AudioFormat
                : id == ToolId.FormatConvert ? "." + p.Container
                : id == ToolId.ContactSheet ? ".jpg" : ".mp4";
        var output = ToolRecipes.OutputName(input, suffix, ext);
        log.Report("Output: " + Path.GetFileName(output));
        if (id == ToolId.ContactSheet)
        {   // grid = cols×rows frames spread over the clip — keep every Nth frame
            var total = probe.Duration.TotalSeconds * Math.Max(1, probe.Fps);
            p.SheetEveryN = Math.Max(1, (int)Math.Round(total / (p.SheetCols * p.SheetRows)));
        }
        if (id == ToolId.Hyperlapse && probe.Fps > 0)
            p.OutFps = probe.Fps; // each source frame becomes one output frame, sped up
        p.SourceFormat = probe.DetectedFormat;
        p.SourceWidth = probe.Width;
        p.SourceHeight = probe.Height;
        p.SourceVideoStreams = probe.VideoStreams;
        p.ClipDurationSec = probe.Duration.TotalSeconds;
        p.HasAudio = probe.AudioStreams > 0;
        if (probe.DetectedFormat == InputFormat.Eac360)
            log.Report(probe.VideoStreams >= 2
                ? "Source: GoPro .360 (two EAC strips) — unwrapping automatically."
                : "Source: GoPro .360 (EAC) — unwrapping automatically.");
        await RunFfmpegAsync(ffmpeg, ToolRecipes.BuildArgs(id, p, input, output, useNvenc),
            probe.Duration.TotalSeconds, prog, log, ct, firstOutput: output);
        await Keep360Async(id, probe, input, output, log, ct);
        log.Report("Saved: " + output);
        prog.Report(1);
    }

    // Numbered-still pattern next to the input (folder created if needed).
    // A fresh "<name>_stills" prefix per run so two runs never mix frame sets,
    // falling back to "Name (2)", "(3)"… when those already exist.
    private static string StillsPattern(string input, string format)
    {
        var dir = Path.GetDirectoryName(input) ?? "";
        if (dir.Length > 0) Directory.CreateDirectory(dir);
        var baseName = Path.GetFileNameWithoutExtension(input) + "_stills";
        var ext = "." + format;
        if (Directory.GetFiles(dir, baseName + "_*" + ext).Length > 0)
        {
            int n = 2;
            while (Directory.GetFiles(dir, $"{baseName} ({n})_*{ext}").Length > 0) n++;
            baseName = $"{baseName} ({n})";
        }
        return Path.Combine(dir, baseName + "_%03d" + ext);
    }

    // Two-pass stabilize: analyze the shake into a transforms file, then smooth.
    private async Task RunStabilizeAsync(ToolParams p, string ffmpeg, IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        var input = _inputs[0];
        var probe = await ProbeOrThrow(ffmpeg, input, ct);
        p.SourceFormat = probe.DetectedFormat;
        p.SourceWidth = probe.Width;
        p.SourceHeight = probe.Height;
        p.SourceVideoStreams = probe.VideoStreams;
        var useNvenc = await ResolveNvencAsync(ToolId.Stabilize, p, probe, ffmpeg, log, ct);
        var tmp = Path.Combine(ToolPaths.TempDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        var trf = Path.Combine(tmp, "stab.trf");
        var output = ToolRecipes.OutputName(input, "stabilized", ".mp4");
        try
        {
            log.Report("Pass 1/2: analyzing the shake…");
            await RunFfmpegAsync(ffmpeg, ToolRecipes.BuildStabilizeArgs(1, input, "", trf, p, useNvenc),
                probe.Duration.TotalSeconds, Slice(prog, 0.00, 0.45), log, ct, firstOutput: null);
            log.Report("Pass 2/2: smoothing…");
            await RunFfmpegAsync(ffmpeg, ToolRecipes.BuildStabilizeArgs(2, input, output, trf, p, useNvenc),
                probe.Duration.TotalSeconds, Slice(prog, 0.45, 1.00), log, ct, firstOutput: output);
            await Keep360Async(ToolId.Stabilize, probe, input, output, log, ct);
            log.Report("Saved: " + output);
        }
        finally
        {
            try { Directory.Delete(tmp, true); } catch { }
        }
        prog.Report(1);
    }

    // AI Grade; AiGradeStrength sets how strong it is.
    private async Task RunAiGradeAsync(ToolParams p, string ffmpeg, IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        AiEdit.RequireModels(needScenes: false, needClip: true);
        var input = _inputs[0];
        var probe = await ProbeOrThrow(ffmpeg, input, ct);
        p.SourceFormat = probe.DetectedFormat;
        p.SourceWidth = probe.Width;
        p.SourceHeight = probe.Height;
        p.SourceVideoStreams = probe.VideoStreams;
        p.ClipDurationSec = probe.Duration.TotalSeconds;
        p.HasAudio = probe.AudioStreams > 0;
        var useNvenc = await ResolveNvencAsync(ToolId.AiGrade, p, probe, ffmpeg, log, ct);
        var output = ToolRecipes.OutputName(input, "aigrade", ".mp4");
        await AiEdit.GradeAsync(ffmpeg, input, output, p, probe, p.AiGradeStrength, probe.Width, probe.Height, useNvenc, log, prog, ct);
        await Keep360Async(ToolId.AiGrade, probe, input, output, log, ct);
    }

    // Nadir AI = LaMa inpaints the nadir patch; patch size clamped to 10–35 %.
    private async Task RunNadirAiAsync(ToolParams p, string ffmpeg, IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        var input = _inputs[0];
        var probe = await ProbeOrThrow(ffmpeg, input, ct);
        p.SourceFormat = probe.DetectedFormat;
        p.SourceWidth = probe.Width;
        p.SourceHeight = probe.Height;
        p.SourceVideoStreams = probe.VideoStreams;
        p.ClipDurationSec = probe.Duration.TotalSeconds;
        p.HasAudio = probe.AudioStreams > 0;
        var useNvenc = await ResolveNvencAsync(ToolId.NadirPatch, p, probe, ffmpeg, log, ct);
        var output = ToolRecipes.OutputName(input, "nadirfixed", ".mp4");
        var size = Math.Clamp(p.NadirSize, 0.10, 0.35);
        await AiEnhance.InpaintNadirAsync(ffmpeg, input, output, p, probe, size, useNvenc, log, prog, ct);
        await Keep360Async(ToolId.NadirPatch, probe, input, output, log, ct);
    }

    // AI frame interpolation by InterpFactor.
    private async Task RunAiInterpAsync(ToolParams p, string ffmpeg, IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        var input = _inputs[0];
        var probe = await ProbeOrThrow(ffmpeg, input, ct);
        p.SourceFormat = probe.DetectedFormat;
        p.SourceWidth = probe.Width;
        p.SourceHeight = probe.Height;
        p.SourceVideoStreams = probe.VideoStreams;
        p.ClipDurationSec = probe.Duration.TotalSeconds;
        p.HasAudio = probe.AudioStreams > 0;
        var useNvenc = await ResolveNvencAsync(ToolId.AiInterp, p, probe, ffmpeg, log, ct);
        var output = ToolRecipes.OutputName(input, "interp", ".mp4");
        await AiEnhance.InterpolateAsync(ffmpeg, input, output, p, probe, p.InterpFactor, p.InterpWidth, useNvenc, log, prog, ct);
        await Keep360Async(ToolId.AiInterp, probe, input, output, log, ct);
    }

    // AI Enhance = optional denoise -> optional 4x upscale -> ffmpeg builds the target size.
    private async Task RunAiEnhanceAsync(ToolParams p, string ffmpeg, IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        var input = _inputs[0];
        var probe = await ProbeOrThrow(ffmpeg, input, ct);
        p.SourceFormat = probe.DetectedFormat;
        p.SourceWidth = probe.Width;
        p.SourceHeight = probe.Height;
        p.SourceVideoStreams = probe.VideoStreams;
        p.ClipDurationSec = probe.Duration.TotalSeconds;
        p.HasAudio = probe.AudioStreams > 0;
        var useNvenc = await ResolveNvencAsync(ToolId.Enhance, p, probe, ffmpeg, log, ct);

        var work = Path.Combine(ToolPaths.TempDir, "aienh_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var cur = input;                                           // the passes chain: denoise, then upscale, then build
            if (p.AiDenoiser == "dejpg")
            {
                var dn = Path.Combine(work, "denoised.mp4");
                await AiEnhance.DenoiseAsync(ffmpeg, cur, dn, p, probe, useNvenc, log, new Progress<double>(f => prog.Report(f * 0.45)), ct);
                cur = dn;
            }
            if (p.AiUpscaler == "realesrgan4x")
            {
                var up = Path.Combine(work, "upscaled.mp4");
                var upProbe = cur == input ? probe : await ProbeOrThrow(ffmpeg, cur, ct); // re-probe a denoised intermediate
                await AiEnhance.UpscaleAsync(ffmpeg, cur, up, p, upProbe, useNvenc, log, new Progress<double>(f => prog.Report(0.45 + f * 0.45)), ct);
                cur = up;
            }
            var output = ToolRecipes.OutputName(input, "enhanced", ".mp4");
            // the final build gets only what it needs: source shape, target height, sharpen and codec.
            var p2 = new ToolParams
            {
                SourceFormat = p.SourceFormat,
                SourceVideoStreams = p.SourceVideoStreams,
                SourceWidth = p.SourceWidth,
                SourceHeight = p.SourceHeight,
                EnhanceHeight = p.EnhanceHeight > 0 ? p.EnhanceHeight : p.SourceHeight,
                Sharpen = p.Sharpen,
                Codec = p.Codec,
            };
            var stage = cur == input ? probe : await ProbeOrThrow(ffmpeg, cur, ct);  // probe whatever the AI passes produced
            var useNvenc2 = await ResolveNvencAsync(ToolId.Enhance, p2, stage, ffmpeg, log, ct);
            await RunFfmpegAsync(ffmpeg, ToolRecipes.BuildArgs(ToolId.Enhance, p2, cur, output, useNvenc2),
                stage.Duration.TotalSeconds, new Progress<double>(f => prog.Report(0.9 + f * 0.1)), log, ct, output);
            log.Report("Saved: " + output);
            await Keep360Async(ToolId.Enhance, probe, input, output, log, ct);
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
        }
        prog.Report(1);
    }

    // Auto Highlights = detect shots -> score them -> cut the best together; the output
    // length is only known after picking. Progress slices: detect 0.00-0.35 / score 0.35-0.70 / render 0.70-1.00.
    private async Task RunAutoHighlightsAsync(ToolParams p, string ffmpeg, IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        AiEdit.RequireModels(needScenes: true, needClip: false);
        var input = _inputs[0];
        var probe = await ProbeOrThrow(ffmpeg, input, ct);
        p.SourceFormat = probe.DetectedFormat;
        p.SourceWidth = probe.Width;
        p.SourceHeight = probe.Height;
        p.SourceVideoStreams = probe.VideoStreams;
        p.ClipDurationSec = probe.Duration.TotalSeconds;
        p.HasAudio = probe.AudioStreams > 0;
        var useNvenc = await ResolveNvencAsync(ToolId.AutoHighlights, p, probe, ffmpeg, log, ct);
        var shots = await AiEdit.DetectShotsAsync(ffmpeg, input, probe, p, log, Slice(prog, 0.00, 0.35), ct);
        var scored = await AiEdit.ScoreShotsAsync(ffmpeg, input, p, shots.Shots, shots.TinyFrames, shots.FrameCount, shots.Fps, log, Slice(prog, 0.35, 0.70), ct);
        var highlights = AiEdit.PickHighlights(scored, p.HighlightMaxShots, 1.5, 8, p.HighlightMaxTotalSec);
        if (highlights.Count == 0) throw new InvalidOperationException("The AI couldn't find any shots worth keeping in this clip.");
        var output = ToolRecipes.OutputName(input, "highlights", ".mp4");
        var dur = AiEdit.HighlightDuration(highlights);
        log.Report($"Assembling {highlights.Count} highlight{(highlights.Count == 1 ? "" : "s")} (~{dur:0.#} s)…");
        await RunFfmpegAsync(ffmpeg,
            AiEdit.BuildHighlightArgs(highlights, input, output, Math.Max(1, probe.Fps), probe.AudioStreams > 0, useNvenc,
                p.SourceFormat, p.SourceVideoStreams, p.SourceWidth, p.SourceHeight),
            dur, Slice(prog, 0.70, 1.00), log, ct, output);
        await Keep360Async(ToolId.AutoHighlights, probe, input, output, log, ct);
        log.Report("Saved: " + output);
        prog.Report(1);
    }

    // BulletTime = slow the whole sphere to 60 fps, then either render the fixed camera
    // or, with AI tracking, render one camera slice per key span joined by xfade; the
    // audio is slowed through an atempo chain.
    private async Task RunBulletTimeAsync(ToolParams p, string ffmpeg, IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        var input = _inputs[0];
        var probe = await ProbeOrThrow(ffmpeg, input, ct);
        p.SourceFormat = probe.DetectedFormat;
        p.SourceWidth = probe.Width;
        p.SourceHeight = probe.Height;
        p.SourceVideoStreams = probe.VideoStreams;
        p.ClipDurationSec = probe.Duration.TotalSeconds;
        p.HasAudio = probe.AudioStreams > 0;
        var useNvenc = await ResolveNvencAsync(ToolId.BulletTime, p, probe, ffmpeg, log, ct);
        var s = p.BulletSpeed <= 0.375 ? 0.25 : 0.5;        // slow 4× or 2× only
        var dur = probe.Duration.TotalSeconds;
        var outDur = dur / s;
        var output = ToolRecipes.OutputName(input, "bullettime", ".mp4");
        string Num(double v) => v.ToString("0.###", Inv);

        // Optional AI tracking: find the subject and turn it into camera keys.
        // With no keys the fixed-camera render runs instead.
        List<ReframeKeyframe>? keys = null;
        if (p.BulletTrack && AiAnalyzer.YoloReady)
        {
            log.Report("AI finding your subject…");
            var clip = new StudioClip
            {
                Source = input, InSec = 0, OutSec = dur, Speed = s,
            };
            keys = await Task.Run(() => AiAnalyzer.TrackSubject(clip, 120), ct);
            if (keys.Count > 0)
            {
                double fov = Math.Clamp(p.BulletFov, 30, 150);
                foreach (var k in keys) k.FovDeg = fov;
            }
        }

        if (keys == null || keys.Count == 0)
        {
            if (p.BulletTrack)
                log.Report(AiAnalyzer.YoloReady
                    ? "AI couldn't find a subject — using your fixed camera direction."
                    : "AI tracking model missing — using your fixed camera direction.");
            await RunFfmpegAsync(ffmpeg, ToolRecipes.BuildArgs(ToolId.BulletTime, p, input, output, useNvenc),
                outDur, prog, log, ct, output);
            log.Report("Saved: " + output);
            prog.Report(1);
            return;
        }

        log.Report($"AI locked onto your subject — tracking it for the whole shot ({keys.Count} camera keys).");
        var tmp = Path.Combine(ToolPaths.TempDir, "bullet_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            // Pass 1 — the whole sphere slowed down and brought to 60 fps.
            var slow = Path.Combine(tmp, "slow.mp4");
            var interp = p.BulletSmooth ? "minterpolate=mi_mode=mci:mc_mode=aobmc:me_mode=bidir:vsbmc=1:fps=60" : "fps=60";
            var (vf, vmap) = ToolRecipes.WithSourceUnwrap(p, $"setpts={Num(1.0 / s)}*PTS,{interp},format=yuv420p");
            log.Report("Pass 1/4: slowing the whole sphere to 60 fps…");
            await RunFfmpegAsync(ffmpeg,
                $"-hide_banner -y -i {ToolRecipes.Q(input)} {vf}{vmap}" +
                $"-r 60 {ToolRecipes.VideoEncArgs(p.Codec, useNvenc, 19)} -movflags +faststart {ToolRecipes.Q(slow)}",
                outDur, Slice(prog, 0.00, 0.30), log, ct, slow);

            // Pass 2 — one reframed clip per camera slice off the shared 60p clip.
            var plan = KeyframeReframe.BuildPlan(keys, outDur, KeyframeReframe.DefaultSliceSec);
            if (plan.Count == 0) throw new InvalidOperationException("The camera plan came out empty — try the fixed camera instead.");
            log.Report($"Pass 2/4: rendering {plan.Count} tracked camera slices…");
            var sliceFiles = new List<(ReframeSlice slice, string file)>();
            for (int i = 0; i < plan.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var sf = Path.Combine(tmp, $"slice_{i:000}.mp4");
                await RunFfmpegAsync(ffmpeg,
                    KeyframeReframe.BuildSliceArgs(slow, sf, plan[i], p.OutWidth, p.OutHeight,
                        useNvenc, InputFormat.EquirectPassthrough, sourceStreams: 1),
                    plan[i].DurSec, Slice(prog, 0.30 + 0.50 * i / plan.Count, 0.30 + 0.50 * (i + 1) / plan.Count), log, ct, sf);
                sliceFiles.Add((plan[i], sf));
            }
            var concat = Path.Combine(tmp, "tracked.mp4");
            log.Report("Pass 3/4: stitching the tracked shot…");
            await RunFfmpegAsync(ffmpeg, KeyframeReframe.BuildXfadeConcatArgs(sliceFiles, concat),
                KeyframeReframe.OutputDuration(outDur, plan.Count), Slice(prog, 0.80, 0.90), log, ct, concat);

            double finalDur = KeyframeReframe.OutputDuration(outDur, plan.Count);
            var audioSource = concat;
            if (probe.AudioStreams > 0)
            {
                var aud = Path.Combine(tmp, "audio.m4a");
                log.Report("Pass 4/4: slowing the audio…");
                await RunFfmpegAsync(ffmpeg,
                    $"-hide_banner -y -i {ToolRecipes.Q(input)} -af {ToolRecipes.Q(ToolRecipes.BuildAtempoChain(s))} " +
                    $"-vn -c:a aac -ac 2 -b:a 192k {ToolRecipes.Q(aud)}",
                    outDur, Slice(prog, 0.90, 0.95), log, ct, aud);
                audioSource = aud;
            }
            await RunFfmpegAsync(ffmpeg, KeyframeReframe.BuildAudioMuxArgs(concat, audioSource, output, finalDur),
                finalDur, Slice(prog, 0.95, 1.00), log, ct, output);
            log.Report("Saved: " + output);
        }
        finally
        {
            try { Directory.Delete(tmp, true); } catch { }
        }
        prog.Report(1);
    }
}
