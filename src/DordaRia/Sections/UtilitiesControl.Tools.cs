/*
 * Runs the section's media tools on the queued files in _inputs: merge, split, stills, 360°
 * metadata repair, keyframe reframing and a burned-in GPS dashboard, plus an SD card write-speed
 * test. Most runners follow the same path. They probe the input, copy its detected format into
 * ToolParams, let ResolveNvencAsync pick the encoder, build ffmpeg arguments through ToolRecipes
 * or KeyframeReframe, and run them through RunFfmpegAsync, giving each step its own share of the
 * progress range. Where the tool supports it, Keep360Async then restores the spherical tag.
 * Intermediate files go into a per-run GUID folder under ToolPaths.TempDir that is deleted in a
 * finally block. GPS samples are cached in _gpsSamples/_gpsSource, so the Analyze button and the
 * overlay run can share one parse.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DordaRia.Core;
using DordaRia.Controls;

namespace DordaRia.Sections;

public sealed partial class UtilitiesControl : UserControl
{
    /// <summary>
    /// Invariant culture for the GPS stats text, so distances always use '.' as the decimal
    /// separator whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // One definition per tool card.
    private sealed class ToolDef
    {
        public ToolId? Id;        // null = not listed in the main combo
        public bool MultiInput;   // true = add to the file queue instead of replacing the target
        public string Glyph = "", Name = "", Blurb = "", Suffix = "";
    }

    /// <summary>
    /// Static and writable, so one value is shared by every instance of the control; it starts at
    /// Auto.
    /// </summary>
    public static EncoderMode PreferredEncoder = EncoderMode.Auto;

    /// <summary>
    /// Captures the digits after "out_time_us=" or "out_time_ms=", the elapsed-time keys in
    /// ffmpeg's -progress output.
    /// </summary>
    private static readonly Regex ProgressRe = new(@"out_time_(?:us|ms)=(\d+)", RegexOptions.Compiled);

    private async Task RunMergeAsync(
        ToolParams p, string ffmpeg,
        IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        // A concat needs two or more clips; with fewer, the run stops before anything is probed.
        if (_inputs.Count < 2)
            throw new InvalidOperationException("Add at least two videos to merge.");

        // Probe every input; if they all match (codec + wxh + fps) join with stream copy.
        var probes = new List<ProbeInfo>();
        // Probes run one after another, and the first failure throws and aborts the merge.
        foreach (var f in _inputs) probes.Add(await ProbeOrThrow(ffmpeg, f, ct));

        // Stream copy is allowed only when every clip matches the first one in codec name, width
        // and height, and its frame rate is within 0.01 fps. For example, 29.97 against 29.97002
        // passes, but 29.97 against 30 forces a re-encode.
        bool streamCopy = probes.All(x =>
            x.VideoCodecName == probes[0].VideoCodecName &&
            x.Width == probes[0].Width && x.Height == probes[0].Height &&
            Math.Abs(x.Fps - probes[0].Fps) < 0.01);

        bool useNvenc = false;
        if (!streamCopy)
        {
            // "& ~1" clears the lowest bit, rounding down to an even size, e.g. 1081 → 1080.
            // Width, height and fps are each maximised separately, so they can come from different
            // clips.
            p.MergeWidth = probes.Max(x => x.Width) & ~1;
            p.MergeHeight = probes.Max(x => x.Height) & ~1;
            p.MergeFps = probes.Max(x => x.Fps);
            // The first clip's probe stands in for all of them when choosing the encoder.
            useNvenc = await ResolveNvencAsync(ToolId.Merge, p, probes[0], ffmpeg, log, ct);
            log.Report("Clips differ — re-encoding to match the largest clip.");
        }
        else
        {
            log.Report("All clips match — joining without re-encoding (instant).");
        }

        // A GUID "N" string has 32 hex digits and no dashes, giving a unique folder per run.
        var tmp = Path.Combine(ToolPaths.TempDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        var listFile = Path.Combine(tmp, "merge.txt");
        try
        {
            var sb = new StringBuilder();
            foreach (var f in _inputs)
                sb.AppendLine("file '" + f.Replace("'", "'\\''") + "'");
            await File.WriteAllTextAsync(listFile, sb.ToString(), ct);

            // The output name is based on the first clip, and the file is always .mp4.
            var output = ToolRecipes.OutputName(_inputs[0], "merged", ".mp4");
            // The progress total is the sum of all clip durations, e.g. 30 s + 45 s = 75 s.
            double total = probes.Sum(x => x.Duration.TotalSeconds);
            await RunFfmpegAsync(ffmpeg,
                ToolRecipes.BuildMergeArgs(listFile, output, streamCopy, p, useNvenc),
                total, prog, log, ct, outputToDelete: output);

            // Whether the 360° tag is restored is decided by the first clip alone.
            await Keep360Async(ToolId.Merge, probes[0], _inputs[0], output, log, ct);
            log.Report("Saved: " + output);
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }

        // Reported after the finally block, so it runs only when the merge succeeded.
        prog.Report(1.0);
    }

    private async Task RunSplitAsync(
        ToolParams p, string ffmpeg,
        IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        // Only the first queued file is split.
        var input = _inputs[0];
        var probe = await ProbeOrThrow(ffmpeg, input, ct);
        // Carry this clip's resolved format into the params so the shared
        // arg builder produces the same flags every other tool does.
        p.SourceFormat = probe.DetectedFormat;
        p.SourceWidth = probe.Width;
        p.SourceHeight = probe.Height;
        p.SourceVideoStreams = probe.VideoStreams;

        // Fast cut skips the encoder choice because no encoding takes place; the parts are cut at
        // keyframes instead.
        bool useNvenc = p.FastCut ? false
            : await ResolveNvencAsync(ToolId.Trim, p, probe, ffmpeg, log, ct);
        if (p.FastCut) log.Report("Fast cut: no quality loss, but cuts land on keyframes.");

        // With SplitParts at 0 the loop never runs and progress jumps straight to 1.0.
        int parts = p.SplitParts;
        for (int i = 0; i < parts; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Parts are numbered from 1: clip_trim_p1.mp4, clip_trim_p2.mp4 and so on.
            var output = ToolRecipes.OutputName(input, $"trim_p{i + 1}", ".mp4");
            log.Report($"Part {i + 1}/{parts}: {Path.GetFileName(output)}");
            // Each part's progress total is an even share of the clip, and its progress range is
            // i/parts to (i+1)/parts. With 4 parts, part 2 gets 0.25–0.5.
            await RunFfmpegAsync(ffmpeg,
                ToolRecipes.BuildSplitArgs(input, output, i, parts, probe.Duration.TotalSeconds,
                    p.FastCut, useNvenc, p.Codec,
                    p.SourceFormat, p.SourceVideoStreams, p.SourceWidth, p.SourceHeight),
                probe.Duration.TotalSeconds / parts,
                Slice(prog, (double)i / parts, (double)(i + 1) / parts), log, ct,
                outputToDelete: output);
            // The ToolId.Trim rule decides whether each part gets its 360° tag back.
            await Keep360Async(ToolId.Trim, probe, input, output, log, ct);
        }
        prog.Report(1.0);
    }

    private async Task RunStillsAtAsync(
        ToolParams p, string ffmpeg,
        IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        var input = _inputs[0];
        // Entries may be separated by commas or semicolons. Entries that fail to parse come back
        // as NaN and are dropped along with negative times, so "5, x, -2" leaves just 5.
        var times = p.StillTimestamps
                     .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                     .Select(t => ParseTimeSec(t, double.NaN))
                     .Where(t => !double.IsNaN(t) && t >= 0)
                     .ToList();
        if (times.Count == 0)
            throw new InvalidOperationException(
                "No valid timestamps — try something like \"12.5, 30, 1:05\".");

        // A bare file name has no directory. In that case the folder creation is skipped and
        // outputs go to a relative path.
        var dir = Path.GetDirectoryName(input) ?? "";
        if (dir.Length > 0) Directory.CreateDirectory(dir);
        var stem = Path.GetFileNameWithoutExtension(input) + "_stills";
        var ext = "." + p.StillFormat;

        for (int i = 0; i < times.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // The index is padded to at least two digits: 1 → _01, 12 → _12, 100 → _100.
            var output = Path.Combine(dir, $"{stem}_{i + 1:00}{ext}");
            int n = 2;
            // Existing files get a counter starting at 2, e.g. clip_stills_01 (2).png, then (3).
            while (File.Exists(output))            // never clobber an earlier frame
                output = Path.Combine(dir, $"{stem}_{i + 1:00} ({n++}){ext}");

            log.Report($"Frame at {times[i]:0.#} s → {Path.GetFileName(output)}");
            // A nominal total of 1 s is used per still. Each still owns an equal share of overall
            // progress: with 4 stills, still 3 covers 0.5–0.75.
            await RunFfmpegAsync(ffmpeg,
                ToolRecipes.BuildStillAtArgs(input, output, times[i], p.StillFormat),
                1, Slice(prog, (double)i / times.Count, (double)(i + 1) / times.Count),
                log, ct, outputToDelete: output);
        }
        prog.Report(1.0);
    }

    // 360° videos keep their spatial metadata through every non-spatial tool (merge /
    // split / re-encode), so the result still plays as a sphere in 360 players.
    private async Task Keep360Async(
        ToolId id, ProbeInfo probe, string input, string output,
        IProgress<string> log, CancellationToken ct)
    {
        // Three guards, each of which leaves the output untouched: the tool must be one that keeps
        // 360°, the source must be detected as 360°, and the output file must exist.
        if (!ToolRecipes.Preserves360(id)) return;
        if (!ToolRecipes.InputIs360(probe, input)) return;
        if (!File.Exists(output)) return;
        try
        {
            // The XMP write runs on a worker thread so the UI stays responsive.
            await Task.Run(() => SphericalMetadata.InjectXmp(output), ct);
            log?.Report("Kept the 360° format.");
        }
        catch (Exception ex)
        {
            log?.Report("Couldn't keep the 360° tag (" + ex.Message +
                        ") — the video is fine, it just may show as flat.");
        }
    }

    // 360° Metadata Doctor: re-muxes the clip, injects the spherical XMP into the copy,
    // then verifies that it is present.
    private async Task RunMetadataDoctorAsync(
        string ffmpeg, IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        var input = _inputs[0];
        // The input is checked before the remux, so the final message can say "repaired" rather
        // than "injected".
        bool inputHad = SphericalMetadata.HasSphericalXmp(input);
        log.Report(inputHad
            ? "Input already carries 360° metadata — will refresh it."
            : "No 360° metadata found in the input.");

        var output = ToolRecipes.OutputName(input, "360fixed", ".mp4");
        // Fresh default ToolParams are used, so no user settings reach the remux. The nominal 10 s
        // total only scales progress within the 0–0.7 band.
        await RunFfmpegAsync(ffmpeg,
            ToolRecipes.BuildArgs(ToolId.MetadataDoctor, new ToolParams(), input, output, false),
            10, Slice(prog, 0.0, 0.7), log, ct, outputToDelete: output);

        log.Report("Injecting 360° spherical metadata…");
        try
        {
            await Task.Run(() => SphericalMetadata.InjectXmp(output), ct);
        }
        catch (Exception ex)
        {
            // Unlike Keep360Async, a failed injection here fails the whole run, since injecting
            // the tag is this tool's only job.
            throw new InvalidOperationException("Couldn't write the metadata: " + ex.Message);
        }

        // Reads the written file back, so the message reflects what actually ended up in the
        // output.
        bool ok = SphericalMetadata.HasSphericalXmp(output);
        prog.Report(1.0);
        log.Report(ok
            ? (inputHad
                ? "Repaired and verified — players should now see this as 360°."
                : "Injected and verified — players should now see this as 360°.")
            : "Verification failed — the metadata didn't stick. The copy is still fine to use.");
        log.Report("Saved: " + output);
    }

    // Keyframe Reframer: one eased camera move per 1 s slice, each slice rendered once,
    // then blended together and muxed with the source audio.
    private async Task RunKeyframeReframeAsync(
        ToolParams p, string ffmpeg,
        IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        var input = _inputs[0];
        var probe = await ProbeOrThrow(ffmpeg, input, ct);

        // _keys is copied with ToList, so later edits to the keyframe list don't affect a plan
        // that is already running.
        var plan = KeyframeReframe.BuildPlan(_keys.ToList(), probe.Duration.TotalSeconds, KeyframeReframe.DefaultSliceSec);
        if (plan.Count == 0)
            throw new InvalidOperationException(
                "Add at least one keyframe first.");

        log.Report($"{_keys.Count} keyframe(s) → {plan.Count} one-second slices with smooth easing.");
        bool useNvenc = await ResolveNvencAsync(ToolId.KeyframeReframe, p, probe, ffmpeg, log, ct);

        var tmp = Path.Combine(ToolPaths.TempDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            var slices = new List<(ReframeSlice slice, string file)>();
            for (int i = 0; i < plan.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Three-digit numbering keeps the slice files in order: slice_000.mp4,
                // slice_001.mp4 and so on.
                var sf = Path.Combine(tmp, $"slice_{i:000}.mp4");
                log.Report($"Rendering camera move {i + 1}/{plan.Count}…");
                // Slice rendering shares the first 80% of progress evenly. With 10 slices, slice
                // index 3 covers 0.24–0.32.
                await RunFfmpegAsync(ffmpeg,
                    KeyframeReframe.BuildSliceArgs(input, sf, plan[i],
                        p.OutWidth, p.OutHeight, useNvenc,
                        probe.DetectedFormat, probe.VideoStreams,
                        probe.Width, probe.Height),
                    plan[i].DurSec,
                    Slice(prog, 0.80 * i / plan.Count, 0.80 * (i + 1) / plan.Count), log, ct, outputToDelete: sf);
                slices.Add((plan[i], sf));
            }

            log.Report("Blending the slices together…");
            var concat = Path.Combine(tmp, "concat.mp4");
            // The blend step gets 0.80–0.95. Its progress total comes from OutputDuration, not the
            // source length, because the blended result's length is computed separately.
            await RunFfmpegAsync(ffmpeg,
                KeyframeReframe.BuildXfadeConcatArgs(slices, concat),
                KeyframeReframe.OutputDuration(probe.Duration.TotalSeconds, plan.Count),
                Slice(prog, 0.80, 0.95), log, ct, outputToDelete: concat);

            var output = ToolRecipes.OutputName(input, "keyframed", ".mp4");
            log.Report("Adding the original audio…");
            // The final mux gets 0.95–1.0 with a nominal total of 2 s. Only this output is written
            // outside the temp folder, so it survives the cleanup.
            await RunFfmpegAsync(ffmpeg,
                KeyframeReframe.BuildAudioMuxArgs(concat, input, output,
                    KeyframeReframe.OutputDuration(probe.Duration.TotalSeconds, plan.Count)),
                2, Slice(prog, 0.95, 1.0), log, ct, outputToDelete: output);
            log.Report("Saved: " + output);
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }
        prog.Report(1.0);
    }

    // GPS dashboard: extract the camera's gpmd telemetry with ffmpeg,
    // parse it in C#, preview a stats line, and burn a map/speed/altitude/distance
    // overlay into the video via ffmpeg's overlay filter.

    // "Analyze telemetry": find the gpmd stream, extract it, parse it.
    private async Task OnAnalyzeGpsAsync()
    {
        // Without the stats label the button does nothing. Without a file, only a hint is shown.
        if (_gpsStats == null) return;
        if (_inputs.Count == 0) { _gpsStats.Text = "Pick a file first."; return; }

        _gpsStats.Text = "Analyzing…";
        var log = new Progress<string>(AppendLog);
        // A five-minute cap on the whole analysis; when it expires the catch block below reports
        // the failure.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try
        {
            var ffmpeg = await EnsureFfmpegAsync(log, cts.Token);
            var src = _inputs[0];
            var samples = await AnalyzeGpsAsync(ffmpeg, src, _gpsTeleOverride ?? "", log, cts.Token);

            // The result is cached even when empty. RunGpsOverlayAsync reuses it only if the list
            // is non-empty and came from the same path.
            _gpsSamples = samples;
            _gpsSource = src;
            if (samples.Count == 0)
            {
                _gpsStats.ForeColor = DordaRia.Controls.Theme.Warning;
                _gpsStats.Text = "No GPS data found — enable GPS on the camera and record a new clip.";
                return;
            }

            var stats = GpmfParser.ComputeStats(samples);
            // Imperial units are the default when no parameter source is wired up.
            bool imp = _collectParams?.Invoke().GpsImperial ?? true;
            // 1 m = 0.000621371 mi, so 16 093 m shows as 10.00 mi; in metric the same track shows
            // as 16.09 km.
            string dist = imp ? (stats.TotalDistanceM * 0.000621371).ToString("0.00", Inv) + " mi"
                              : (stats.TotalDistanceM / 1000.0).ToString("0.00", Inv) + " km";
            // 1 m/s = 2.23694 mph = 3.6 km/h, so a top speed of 10 m/s shows as 22 mph or 36 km/h.
            string speed = imp ? (stats.MaxSpeedMs * 2.23694).ToString("0", Inv) + " mph"
                               : (stats.MaxSpeedMs * 3.6).ToString("0", Inv) + " km/h";
            _gpsStats.ForeColor = DordaRia.Controls.Theme.Success;
            // The "mm\:ss" format shows only the minutes and seconds components of the duration.
            _gpsStats.Text = $"GPS track: {samples.Count} samples · {dist} · top speed {speed} · {stats.FixPercent:0}% fix · {stats.Duration:mm\\:ss} long.";
        }
        catch (Exception ex)
        {
            _gpsStats.ForeColor = DordaRia.Controls.Theme.Danger;
            _gpsStats.Text = "Analysis failed: " + ex.Message;
        }
    }

    private static async Task<List<GpsSample>> AnalyzeGpsAsync(
        string ffmpeg, string input, string telemetryOverride,
        IProgress<string> log, CancellationToken ct)
    {
        // 1) choose the telemetry source: a telemetry file the user selected,
        //    the embedded telemetry in this same file, or a sibling that has it.
        string teleSource = "";
        // A chosen telemetry file is used only if it exists on disk. A missing path falls through
        // to the automatic search.
        if (!string.IsNullOrEmpty(telemetryOverride) && File.Exists(telemetryOverride))
        {
            teleSource = telemetryOverride;
            log.Report("Using chosen telemetry file: " + Path.GetFileName(teleSource));
        }
        else
        {
            // A file with its own telemetry track always takes priority over siblings.
            bool own = await HasGpmdStreamAsync(ffmpeg, input, ct);
            teleSource = own ? input : "";
            if (string.IsNullOrEmpty(teleSource))
            {
                // No telemetry here: fall back to a sibling in the same folder that has it.
                foreach (var sib in TelemetryFinder.FindSiblingTelemetry(input))
                {
                    // Siblings are tried in the order the finder returns them, and the first one
                    // with a gpmd track wins.
                    if (!await HasGpmdStreamAsync(ffmpeg, sib, ct)) continue;
                    teleSource = sib;
                    log.Report($"No telemetry in {Path.GetFileName(input)} — " +
                               $"using {Path.GetFileName(sib)}. " +
                               "GPS aligns only if both clips start at the same moment.");
                    break;
                }
            }
        }

        if (string.IsNullOrEmpty(teleSource))
        {
            log.Report("No telemetry (gpmd) stream in this file.");
            // An empty list, not an exception, means "no GPS". Callers show or throw their own
            // message.
            return new List<GpsSample>();
        }

        // 2) find the gpmd stream's real stream number in the telemetry source and
        //    extract it; -f rawvideo dumps the raw packets.
        int gpmdIdx = await GpmdStreamIndexAsync(ffmpeg, teleSource, ct);
        // "0:N" is ffmpeg's input:stream notation, used verbatim in -map below.
        log.Report($"Found GPS telemetry stream (0:{gpmdIdx}) in {Path.GetFileName(teleSource)} — extracting…");
        var tmp = Path.Combine(ToolPaths.TempDir, Guid.NewGuid().ToString("N") + ".bin");
        try
        {
            // -codec copy with -f rawvideo writes the track's packets back to back without
            // re-encoding, which is the byte blob the parser below expects.
            var args = $"-hide_banner -y -i {ToolRecipes.Q(teleSource)} -map 0:{gpmdIdx} -codec copy -f rawvideo {ToolRecipes.Q(tmp)}";
            var tail = await RunFfmpegCaptureAsync(ffmpeg, args, ct);
            // When ffmpeg produces no file, the first non-blank line of its captured output is
            // surfaced as the reason.
            if (!File.Exists(tmp))
            {
                var first = tail.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim()
                            ?? "unknown error";
                log.Report("ERROR: Couldn't extract the telemetry track. " + first);
                return new List<GpsSample>();
            }
            var blob = await File.ReadAllBytesAsync(tmp, ct);
            // Integer division rounds down, so anything under 1024 bytes reports as 0 KB.
            log.Report($"Extracted {blob.Length / 1024} KB of telemetry.");
            var samples = GpmfParser.ParseGps(blob);
            if (samples.Count == 0)
                log.Report("Telemetry found but it holds no GPS samples — the camera's GPS never " +
                           "got a satellite lock. Record outdoors with a clear view of the sky " +
                           "and wait for the GPS icon before hitting record.");
            return samples;
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    // Ask ffmpeg which streams `file` has and whether one is the gpmd telemetry track.
    // `-i` alone lists streams, then errors — the RunFfmpegCaptureAsync stderr tail is exactly
    // what we want.
    private static async Task<bool> HasGpmdStreamAsync(string ffmpeg, string file, CancellationToken ct)
    {
        // A negative GpmdStreamIndex from the probe means the file has no telemetry track.
        return (await Converter.ProbeAsync(ffmpeg, file, ct)).GpmdStreamIndex >= 0;
    }

    // The real stream number of the gpmd track in `file`, for `-map 0:N`.
    private static async Task<int> GpmdStreamIndexAsync(string ffmpeg, string file, CancellationToken ct)
    {
        // Probes the file again rather than reusing the earlier result. A negative value means no
        // gpmd track was found.
        return (await Converter.ProbeAsync(ffmpeg, file, ct)).GpmdStreamIndex;
    }

    // Output: dashboard rendered as a PNG sequence in a temp folder → the source's
    // video + ffmpeg overlay.
    private async Task RunGpsOverlayAsync(
        ToolParams p, string ffmpeg, IProgress<string> log, IProgress<double> prog, CancellationToken ct)
    {
        var input = _inputs[0];

        // Reuse a prior "Analyze telemetry" result for this file; otherwise derive it.
        List<GpsSample> samples;
        // The cache is reused only for the exact same input path with at least one sample.
        // Otherwise analysis reruns using the telemetry file from the current parameters.
        if (_gpsSamples != null && _gpsSamples.Count > 0 && _gpsSource == input)
        {
            samples = _gpsSamples;
        }
        else
        {
            log.Report("Analyzing GPS first…");
            samples = await AnalyzeGpsAsync(ffmpeg, input,
                _collectParams?.Invoke().GpsTelemetryFile ?? "", log, ct);
            _gpsSamples = samples;
            _gpsSource = input;
        }
        if (samples == null || samples.Count == 0)
            throw new InvalidOperationException("No GPS data found — enable GPS on the camera and record a new clip.");

        var probe = await ProbeOrThrow(ffmpeg, input, ct);
        // A zero or unknown length would leave the dashboard with no frames to draw, so the run
        // stops here.
        if (probe.Duration.TotalSeconds <= 0)
            throw new InvalidOperationException("Couldn't determine the clip length.");

        // Carry this clip's resolved format into the params so the render path
        // can apply the 360° focus-band crop (off for ordinary clips).
        p.SourceFormat = probe.DetectedFormat;
        p.SourceWidth = probe.Width;
        p.SourceHeight = probe.Height;
        p.SourceVideoStreams = probe.VideoStreams;

        // The encoder is chosen only after the format fields are set on p, so the choice sees this
        // clip's format.
        bool useNvenc = await ResolveNvencAsync(ToolId.GpsOverlay, p, probe, ffmpeg, log, ct);
        var tmp = Path.Combine(ToolPaths.TempDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            var opt = new GpsOverlayOptions
            {
                Imperial = p.GpsImperial, Corner = p.GpsCorner,
                ShowSpeed = p.GpsShowSpeed, ShowAlt = p.GpsShowAlt,
                ShowDist = p.GpsShowDist, ShowCompass = p.GpsShowCompass,
                ShowMap = p.GpsShowMap
            };
            log.Report("Drawing the dashboard frames…");
            var renderProg = Slice(prog, 0.0, 0.50);
            // Frame drawing runs on a worker thread, takes the clip width to size the dashboard,
            // and fills the first half of the progress range.
            await Task.Run(() => GpsOverlayRunner.RenderSequence(samples, probe.Duration.TotalSeconds,
                opt, tmp, probe.Width, renderProg, ct), ct);

            // ffmpeg reads the PNG frames as an image sequence using four-digit numbering
            // (overlay_0001.png style).
            var pattern = Path.Combine(tmp, "overlay_%04d.png");
            var output = ToolRecipes.OutputName(input, "gps", ".mp4");
            log.Report("Burning the overlay into the video…");
            // Burning the overlay fills the second half of progress, measured against the full
            // clip length.
            await RunFfmpegAsync(ffmpeg,
                ToolRecipes.BuildGpsOverlayArgs(input, pattern, probe.Width, probe.Height, output, useNvenc,
                    p.SourceFormat, p.SourceVideoStreams, p.SourceWidth, p.SourceHeight),
                probe.Duration.TotalSeconds, Slice(prog, 0.50, 1.0), log, ct, outputToDelete: output);
            await Keep360Async(ToolId.GpsOverlay, probe, input, output, log, ct);
            log.Report("Saved: " + output);
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }
        prog.Report(1.0);
    }

    // Thin wrappers over the shared FfmpegRunner.
    private static Task RunFfmpegAsync(
        string ffmpeg, string args, double totalSec,
        IProgress<double> prog, IProgress<string> log, CancellationToken ct,
        string? outputToDelete = null, string? firstOutput = null)
        => FfmpegRunner.RunAsync(ffmpeg, args, totalSec, prog, log, ct, outputToDelete ?? firstOutput);

    private static Task<string> RunFfmpegCaptureAsync(string ffmpeg, string args, CancellationToken ct)
        => FfmpegRunner.RunCaptureAsync(ffmpeg, args, ct);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // CancelRun is called before the token source is disposed, so a running task is asked
            // to stop while the token is still usable.
            CancelRun();
            _runCts?.Dispose();
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }

    private void BuildSdTestOptions(TableLayoutPanel d)
    {
        // The card's children are all Dock = Top, so their stacking order comes from the
        // BringToFront pass below.
        var card = new ModernCard { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12) };
        card.Controls.Add(new Label
        {
            Text = "Test drive", Font = DordaRia.Controls.Theme.Ui(10, FontStyle.Bold),
            ForeColor = DordaRia.Controls.Theme.Text, Dock = DockStyle.Top, AutoSize = true,
            BackColor = System.Drawing.Color.Transparent
        });
        _driveBox = new ComboBox { Dock = DockStyle.Top, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
        card.Controls.Add(_driveBox);
        // Fills the drive list as soon as the combo exists, so the first entry is already selected
        // when the card appears.
        RefreshDrives();
        card.Controls.Add(new Label
        {
            Text = "⚠ This briefly writes a 256 MB test file to the card, then deletes it.",
            Font = DordaRia.Controls.Theme.Ui(10, FontStyle.Regular),
            ForeColor = DordaRia.Controls.Theme.Warning, Dock = DockStyle.Top, AutoSize = true,
            BackColor = System.Drawing.Color.Transparent, MaximumSize = new System.Drawing.Size(520, 0),
            Padding = new Padding(0, 8, 0, 4)
        });

        var run = new ModernButton
        {
            Text = "Run speed test", Style = ModernButtonStyle.Primary,
            Width = 180, Height = 44, Glyph = "💾"
        };
        // The button sits inside a panel because a docked button would stretch across the card;
        // here it keeps its 180 px width.
        var runRow = new Panel
        {
            Dock = DockStyle.Top, Height = 52,
            BackColor = System.Drawing.Color.Transparent
        };
        runRow.Controls.Add(run);

        card.Controls.Add(runRow);
        // The button is passed in so the handler can disable it during the test and re-enable it
        // afterwards.
        run.Click += async (_, _) => await OnSdTestAsync(run);

        // A MaximumSize of 520×0 with AutoSize makes the text wrap at 520 px and lets the label
        // grow in height.
        _sdResult = new Label
        {
            Text = "Pick your SD card above, then run the test.",
            Font = DordaRia.Controls.Theme.Ui(11, FontStyle.Regular), ForeColor = DordaRia.Controls.Theme.TextDim,
            Dock = DockStyle.Top, AutoSize = true, BackColor = System.Drawing.Color.Transparent,
            MaximumSize = new System.Drawing.Size(520, 0), Padding = new Padding(0, 6, 0, 0)
        };
        card.Controls.Add(_sdResult);
        foreach (var c in card.Controls.Cast<Control>().ToList()) c.BringToFront(); // docked Top: the first added must be last in z-order to sit on top
        AddDetailRow(card);
        DordaRia.Controls.Theme.Tip(_tips, run, "Writes 256 MB in 1 MB chunks, measures the speed, deletes the file.");
    }

    private void RefreshDrives()
    {
        if (_driveBox == null) return;
        // Cleared first because this also runs after every test, so the list reflects cards
        // inserted or removed since.
        _driveBox.Items.Clear();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // A drive is kept if it is removable or mounted under /media/ or /run/media/, and
                // it must report ready. IsReady and VolumeLabel can throw on some drives, hence
                // the empty catch that skips them.
                if ((drive.DriveType != DriveType.Removable && !drive.Name.StartsWith("/media/") && !drive.Name.StartsWith("/run/media/")) || !drive.IsReady) continue;
                // The item text is "name  (label)" with two spaces, which OnSdTestAsync splits on
                // to recover the root, e.g. "E:\  (CAM)" → "E:\".
                _driveBox.Items.Add((drive.Name + "  (" + drive.VolumeLabel + ")").Trim());
            }
            catch { }
        }
        if (_driveBox.Items.Count > 0) _driveBox.SelectedIndex = 0;
    }

    private async Task OnSdTestAsync(ModernButton run)
    {
        // No selected drive usually means the list was empty; the warning is shown only if the
        // result label exists.
        if (_driveBox?.SelectedItem == null || _sdResult == null)
        {
            if (_sdResult != null)
            {
                _sdResult.ForeColor = DordaRia.Controls.Theme.Warning;
                _sdResult.Text = "No removable card found — insert an SD card and reopen this tool.";
            }
            return;
        }
        // Splitting on "  (" still works when the label is empty, since the text then ends in "
        // ()".
        var root = _driveBox.SelectedItem.ToString()!.Split(new[] { "  (" }, StringSplitOptions.None)[0];
        run.Enabled = false;
        _sdResult.ForeColor = DordaRia.Controls.Theme.TextDim;
        _sdResult.Text = "Writing 256 MB… please wait.";
        // A ten-minute cap. Hitting it raises OperationCanceledException, which the catch below
        // reports as "Test cancelled.".
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        try
        {
            double mbps = await Task.Run(() => MeasureDriveWrite(root, 256, cts.Token), cts.Token);
            // The thresholds are inclusive: 90 MB/s or more is green, 30–89 is amber, anything
            // lower is red. For example, 45 MB/s gives "OK for 4K".
            var verdict = mbps >= 90 ? "Great for 8K — your card keeps up."
                        : mbps >= 30 ? "OK for 4K, may drop frames in 8K."
                        : "Too slow for this camera — look for V60/V90.";
            _sdResult.ForeColor = mbps >= 90 ? DordaRia.Controls.Theme.Success
                                : mbps >= 30 ? DordaRia.Controls.Theme.Warning : DordaRia.Controls.Theme.Danger;
            _sdResult.Text = $"Write speed: {mbps:0} MB/s — {verdict}";
        }
        catch (OperationCanceledException)
        {
            _sdResult.ForeColor = DordaRia.Controls.Theme.Warning;
            _sdResult.Text = "Test cancelled.";
        }
        catch (Exception ex)
        {
            _sdResult.ForeColor = DordaRia.Controls.Theme.Danger;
            _sdResult.Text = "Test failed: " + ex.Message;
        }
        finally { run.Enabled = true; RefreshDrives(); }
    }

    private static double MeasureDriveWrite(string root, int megabytes, CancellationToken ct)
    {
        var path = Path.Combine(root, "DordaRia_speedtest.tmp");
        var buf = new byte[1_048_576];           // 1 MB chunks
        // The buffer is filled with random bytes once, and the same 1 MB block is written each
        // time.
        new Random().NextBytes(buf);

        // The timer starts before the file is opened, so file creation counts toward the measured
        // time.
        var sw = Stopwatch.StartNew();
        try
        {
            // WriteThrough and Flush(true) ask the OS to push the data to the device, so the
            // timing covers the card rather than the write cache.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write,
                        FileShare.None, 1_048_576, FileOptions.WriteThrough))
            {
                for (int i = 0; i < megabytes; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    fs.Write(buf, 0, buf.Length);
                }
                fs.Flush(true);
            }
            sw.Stop();
            // Speed in MB per second, e.g. 256 MB in 3.2 s → 80 MB/s. The timer stops only after
            // the using block has closed the file.
            return megabytes / sw.Elapsed.TotalSeconds;
        }
        finally
        {
            // The test file is deleted even after a cancellation or write failure. A failed delete
            // is ignored.
            try { File.Delete(path); } catch { }
        }
    }
}
