/*
 * Test inputs and shared helpers for the AI editing pipeline. AiEditInputs makes three tiny clips
 * with ffmpeg once per test class and deletes their folder on Dispose. AiEditTests follows Cuts
 * through shot detection, scoring, highlight picking and a one-command render, then tests colour
 * grading on Warm, Eac and a dark clip, QualityScorer, tile planning, the detector and saliency
 * models, and the checks that name missing models. Its internal static helpers (Ff, NoProg,
 * ProbeAsync, FfProbe, Num, Frame) are also used by AiEditJoinTests, which is in the same
 * "ai-models" collection, so the model files this class renames are never moved while a test in
 * the other class is running.
 */
using System.Globalization;
using DordaRia.Engine;
using DordaRia.Sections;
using Microsoft.ML.OnnxRuntime;

namespace DordaRia.Tests;

/// <summary>Tiny videos made once with ffmpeg's lavfi sources.</summary>
public sealed class AiEditInputs : IDisposable
{
    public readonly string Dir = TestEnv.NewDir("aiedit");
    /// <summary>
    /// The three parts join to 2 + 1.5 + 2 = 5.5 s, with cuts at 2 and 3.5 s, and the 5.5-s sine is
    /// mapped in as the audio track.
    /// </summary>
    public string Cuts => P("cuts.mp4");   // 160x90, 10 fps: moving testsrc2 2 s | flat orange 1.5 s | smpte bars 2 s, a tone
    /// <summary>
    /// The two lavfi sources are mapped as two separate video streams of one mp4; the probe later
    /// reports this file as Eac360.
    /// </summary>
    public string Eac => P("eac.360");     // the GoPro layout: two 192x64 EAC strips, 2 s, no audio
    public string Warm => P("warm.mp4");   // 1 s of one warm colour, R 176 G 128 B 96
    public AiEditInputs()
    {
        ToolboxTests.Make("-f lavfi -i testsrc2=s=160x90:r=10:d=2 -f lavfi -i color=c=0xFF8000:s=160x90:r=10:d=1.5 " +
            "-f lavfi -i smptebars=s=160x90:r=10:d=2 -f lavfi -i sine=f=440:d=5.5 " +
            "-filter_complex \"[0:v][1:v][2:v]concat=n=3:v=1:a=0,format=yuv420p[v]\" -map \"[v]\" -map 3:a -c:v libx264 -c:a aac", Cuts);
        ToolboxTests.Make("-f lavfi -i testsrc2=s=192x64:r=10:d=2 -f lavfi -i testsrc=s=192x64:r=10:d=2 -map 0:v -map 1:v " +
            "-c:v libx264 -pix_fmt yuv420p -f mp4", Eac);
        // yuv444p with -crf 0 avoids chroma subsampling and lossy coding, so the colour read back
        // stays close to the source.
        ToolboxTests.Make("-f lavfi -i color=c=0xB08060:s=160x90:r=10:d=1 -c:v libx264 -pix_fmt yuv444p -crf 0", Warm);
    }
    /// <summary>
    /// Only joins the name onto the folder; it doesn't create the file.
    /// </summary>
    public string P(string name) => Path.Combine(Dir, name);
    /// <summary>
    /// Errors while deleting are swallowed, so a locked file doesn't fail the test run.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

[Collection("ai-models")]
public class AiEditTests : IClassFixture<AiEditInputs>
{
    readonly AiEditInputs _in;
    public AiEditTests(AiEditInputs inputs) => _in = inputs;
    internal static string Ff => ToolPaths.FfmpegPath;
    /// <summary>
    /// A progress sink that throws every report away.
    /// </summary>
    internal static readonly IProgress<double> NoProg = new InlineProgress<double>(_ => { });

    /// <summary>
    /// Returns the probe together with a ToolParams holding the four source fields (format, stream
    /// count, width, height) that the engine calls take.
    /// </summary>
    internal static async Task<(ProbeInfo Probe, ToolParams P)> ProbeAsync(string file)
    {
        var probe = await Converter.ProbeAsync(Ff, file, default);
        return (probe, new ToolParams { SourceFormat = probe.DetectedFormat, SourceVideoStreams = probe.VideoStreams,
            SourceWidth = probe.Width, SourceHeight = probe.Height });
    }

    /// <summary>ffprobe one entry of a stream (v:0, a:0) or of the format ("format=duration").</summary>
    internal static string FfProbe(string file, string entry, string sel = "v:0")
    {
        // "format=…" entries are passed unchanged with no stream selection; any other entry
        // becomes "stream=<entry>" limited to sel, so FfProbe(o, "width") runs "-v error
        // -select_streams v:0 -show_entries stream=width -of default=nw=1:nk=1".
        var fmt = entry.StartsWith("format=");
        var lines = new List<string>();
        // Blocks on the task; output lines arrive through the progress callback, so the list is
        // locked on both write and read.
        PythonSidecar.RunCaptureAsync("ffprobe", $"-v error {(fmt ? "" : "-select_streams " + sel + " ")}-show_entries " +
            $"{(fmt ? entry : "stream=" + entry)} -of default=nw=1:nk=1 \"{file}\"", Path.GetTempPath(),
            new InlineProgress<string>(l => { lock (lines) lines.Add(l); }), TimeSpan.FromMinutes(1), default).GetAwaiter().GetResult();
        // A stream that doesn't exist prints nothing, so asking for the a:0 codec of a silent file
        // gives "".
        lock (lines) return lines.Count == 0 ? "" : lines[0].Trim();
    }
    /// <summary>
    /// Invariant culture, so a value such as "5.500000" parses the same under any locale.
    /// </summary>
    internal static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>The first frame of a file as w×h RGB.</summary>
    internal static byte[] Frame(string file, int w, int h, string vf = "", double at = 0)
    {
        // A fresh random name in the file's own folder, so repeated grabs never overwrite one
        // another.
        var raw = Path.Combine(Path.GetDirectoryName(file)!, Guid.NewGuid().ToString("N") + ".rgb");
        // -ss before -i seeks to at seconds; vf is put in front of scale, so it must end with a
        // comma; the output is w·h·3 bytes of rgb24.
        ToolboxTests.Make($"-ss {at.ToString(CultureInfo.InvariantCulture)} -i \"{file}\" -frames:v 1 -vf \"{vf}scale={w}:{h}\" -f rawvideo -pix_fmt rgb24", raw);
        return File.ReadAllBytes(raw);
    }

    /// <summary>
    /// Probes Cuts and detects its shots, returning the detection together with the parameters and
    /// probe that the following steps need.
    /// </summary>
    async Task<(ShotDetection Det, ToolParams P, ProbeInfo Probe)> DetectAsync()
    {
        var (probe, p) = await ProbeAsync(_in.Cuts);
        return (await AiEdit.DetectShotsAsync(Ff, _in.Cuts, probe, p, null, NoProg, default), p, probe);
    }

    [Fact]
    public async Task ShotsAreCutWhereThePictureChanges()
    {
        var (det, _, _) = await DetectAsync();
        Assert.Equal(3, det.Shots.Count);
        Assert.Equal(0, det.Shots[0].Start);
        Assert.InRange(det.Shots[1].Start, 1.9, 2.1);
        Assert.InRange(det.Shots[2].Start, 3.4, 3.6);
        Assert.InRange(det.Shots[2].End, 5.4, 5.6);
        // The frame count must match 5.4–5.6 s at the detected rate, with one frame of slack.
        Assert.InRange(det.FrameCount, 5.4 * det.Fps, 5.6 * det.Fps + 1);
        // TinyFrames must hold a whole number of equal-sized frames.
        Assert.Equal(0, det.TinyFrames.Length % det.FrameCount);
    }

    [Fact]
    public async Task ShotsAreScoredFromTheirFrames()
    {
        var (det, p, _) = await DetectAsync();
        var s = await AiEdit.ScoreShotsAsync(Ff, _in.Cuts, p, det.Shots, det.TinyFrames, det.FrameCount, det.Fps, null, NoProg, default);
        Assert.Equal(3, s.Count);
        Assert.True(s[0].Motion > 0.05, "the test pattern moves");
        Assert.True(s[1].Motion < 0.01 && s[2].Motion < 0.01, "colour and bars stand still");
        Assert.True(s[2].Saliency > s[1].Saliency, "bars stand out, a flat colour doesn't");
        Assert.True(s[1].Score < s[0].Score && s[1].Score < s[2].Score, "a flat colour is the weakest shot");
        // no tiny frames given: they are decoded; a long shot is scored in parts of at most 8 s
        var parts = await AiEdit.ScoreShotsAsync(Ff, _in.Cuts, p, new() { (0, 17) }, Array.Empty<byte>(), 0, 2, null, NoProg, default);
        Assert.Equal(3, parts.Count);
        Assert.All(parts, x => Assert.True(x.DurationSec <= 8));
    }

    [Fact]
    public void HighlightsKeepTheBestWithinTheLimits()
    {
        AiShot S(double a, double b, double score) => new(a, b, score, 0, 0, 0);
        var shots = new List<AiShot> { S(0, 1, 0.99), S(1, 21, 0.9), S(21, 24, 0.8), S(24, 27, 0.7), S(27, 30, 0.6) };
        // the 1-s shot is too short, the 20-s one gives its middle 8 s; 11 s used, 1 s left is too little for another
        var p = AiEdit.PickHighlights(shots, 5, 1.5, 8, 12);
        Assert.Equal(new[] { (7.0, 15.0), (21.0, 24.0) }, p.Select(s => (s.StartSec, s.EndSec)));
        // the last one is cut to the time left, and the list comes back in time order
        p = AiEdit.PickHighlights(shots, 5, 1.5, 8, 10);
        // After the 8-s pick only 2 s are left, so the 21–24 s shot keeps its middle 2 s,
        // 21.5–23.5.
        Assert.Equal(new[] { (7.0, 15.0), (21.5, 23.5) }, p.Select(s => (s.StartSec, s.EndSec)));
        // A limit of 2 picks holds even with a 100-s budget.
        Assert.Equal(2, AiEdit.PickHighlights(shots, 2, 1.5, 8, 100).Count);
        // 8 + 2 = 10 s of picks, less 0.6 s for the single join between them.
        Assert.Equal(10 - 0.6, AiEdit.HighlightDuration(p), 6);
    }

    [Fact]
    public async Task HighlightReelRendersInOneCommand()
    {
        var (det, p, probe) = await DetectAsync();
        var scored = await AiEdit.ScoreShotsAsync(Ff, _in.Cuts, p, det.Shots, det.TinyFrames, det.FrameCount, det.Fps, null, NoProg, default);
        var picks = AiEdit.PickHighlights(scored, 2, 1.5, 8, 60);
        // The moving pattern (from 0 s) and the bars (from 3.5 s) are picked, and the flat orange
        // shot, the weakest, is left out.
        Assert.Equal(new[] { 0.0, 3.5 }, picks.Select(s => Math.Round(s.StartSec, 1)));
        var o = _in.P("reel.mp4");
        var args = AiEdit.BuildHighlightArgs(picks, _in.Cuts, o, probe.Fps, true, false, probe.DetectedFormat, probe.VideoStreams, probe.Width, probe.Height);
        // -progress pipe:1 makes ffmpeg write its progress to stdout, which the runner turns into
        // a fraction that must end at 1.
        Assert.Contains("-progress pipe:1", args);
        double last = 0;
        await FfmpegRunner.RunAsync(Ff, args, AiEdit.HighlightDuration(picks), new InlineProgress<double>(f => last = f), new InlineProgress<string>(_ => { }), default, o);
        Assert.Equal(1, last);
        Assert.InRange(Num(FfProbe(o, "format=duration")), AiEdit.HighlightDuration(picks) - 0.15, AiEdit.HighlightDuration(picks) + 0.15);
        Assert.Equal("160", FfProbe(o, "width"));
        Assert.Equal("aac", FfProbe(o, "codec_name", "a:0"));
    }

    [Fact]
    public async Task GradeBalancesTheColourAndUnwrapsEac()
    {
        var (probe, p) = await ProbeAsync(_in.Warm);
        var o = _in.P("graded.mp4");
        await AiEdit.GradeAsync(Ff, _in.Warm, o, p, probe, 1, probe.Width, probe.Height, false, null, NoProg, default);
        var before = Frame(_in.Warm, 1, 1);
        var after = Frame(o, 1, 1);
        // Red minus blue of the 1x1 average starts at 176 − 96 = 80 and must come out under 40.
        Assert.True(after[0] - after[2] < (before[0] - before[2]) / 2, $"R-B {before[0] - before[2]} -> {after[0] - after[2]}");

        (probe, p) = await ProbeAsync(_in.Eac);
        Assert.Equal(InputFormat.Eac360, probe.DetectedFormat);
        o = _in.P("graded360.mp4");
        await AiEdit.GradeAsync(Ff, _in.Eac, o, p, probe, 0.5, probe.Width, probe.Height, false, null, NoProg, default);
        // The two 192x64 strips come out as one 192x96 frame, 2:1 like an equirect.
        Assert.Equal("192", FfProbe(o, "width"));
        Assert.Equal("96", FfProbe(o, "height"));
        Assert.Equal("", FfProbe(o, "codec_name", "a:0"));
        Assert.InRange(Num(FfProbe(o, "format=duration")), 1.9, 2.1);

        var dark = _in.P("dark.mp4");
        ToolboxTests.Make("-f lavfi -i color=c=0x303030:s=160x90:r=10:d=1 -c:v libx264 -pix_fmt yuv420p", dark);
        (probe, p) = await ProbeAsync(dark);
        await AiEdit.GradeAsync(Ff, dark, o = _in.P("brighter.mp4"), p, probe, 1, probe.Width, probe.Height, false, null, NoProg, default);
        // The green channel of the 0x303030 clip (48) must rise by more than 20.
        Assert.True(Frame(o, 1, 1)[1] > Frame(dark, 1, 1)[1] + 20, "a dark clip comes out brighter");
    }

    [Fact]
    public void QualityBandsFollowSharpnessAndExposure()
    {
        // All five frames are taken at 1 s, inside the moving test pattern; blur lowers the score,
        // and an all-black lut lowers it further.
        double sharp = QualityScorer.Score(Frame(_in.Cuts, 160, 90, at: 1), 160, 90);
        double soft = QualityScorer.Score(Frame(_in.Cuts, 160, 90, "boxblur=6:2,", 1), 160, 90);
        double dark = QualityScorer.Score(Frame(_in.Cuts, 160, 90, "lutrgb=r=0:g=0:b=0,", 1), 160, 90);
        Assert.True(sharp > soft && soft > dark, $"{sharp} {soft} {dark}");
        double grey = QualityScorer.Score(Frame(_in.Cuts, 160, 90, "lutrgb=r=128:g=128:b=128,", 1), 160, 90);
        double noisy = QualityScorer.Score(Frame(_in.Cuts, 160, 90, "lutrgb=r=128:g=128:b=128,noise=alls=60:allf=t,", 1), 160, 90);
        Assert.True(noisy < grey && noisy < sharp, $"noise is no detail: {noisy} {grey} {sharp}");
        Assert.Contains(QualityScorer.Badge(sharp).Band, new[] { "good", "excellent" });
        Assert.Equal("poor", QualityScorer.Badge(dark).Band);
        // Badge returns the score rounded as text together with its band, so 61.6 gives "62" and
        // "good".
        Assert.Equal(("62", "good"), QualityScorer.Badge(61.6));
        Assert.Equal("fair", QualityScorer.Badge(40).Band);
    }

    [Fact]
    public void TilesCoverTheFrameOnceAndWrapAcrossTheSeam()
    {
        const int w = 300, h = 200;
        var tiles = AiModels.PlanTiles(w, h, 128, 16);
        var seen = new int[w * h];
        foreach (var t in tiles)
        {
            // Each tile's source rectangle is its destination grown by the 16-px margin on every
            // side.
            Assert.Equal((t.DstX - 16, t.DstY - 16, t.DstW + 32, t.DstH + 32), (t.SrcX, t.SrcY, t.SrcW, t.SrcH));
            for (int y = t.DstY; y < t.DstY + t.DstH; y++)
                for (int x = t.DstX; x < t.DstX + t.DstW; x++) seen[y * w + x]++;
        }
        // Every pixel is written by exactly one tile.
        Assert.All(seen, n => Assert.Equal(1, n));
        var rgb = new byte[w * h * 3];
        // Each pixel stores its x (mod 256) in red and its y in green, so a read-back shows which
        // pixel it came from.
        for (int i = 0; i < w * h; i++) { rgb[i * 3] = (byte)(i % w); rgb[i * 3 + 1] = (byte)(i / w); }
        var first = AiModels.ExtractTile(rgb, w, h, tiles[0]);
        // The top-left source pixel lies at (−16, −16): x wraps to 300 − 16 = 284, stored as 284 %
        // 256 = 28, while y clamps to 0.
        Assert.Equal(((w - 16) % 256, 0), ((int)first[0], (int)first[1]));                 // left of x=0 is the right edge; above y=0 clamps
        Assert.Equal((0, 0), ((int)first[16 * 3], (int)first[16 * 3 + 1]));
        // The source tile is 128 + 32 = 160 px wide, so row 17, column 16 is the frame pixel (0,
        // 1).
        Assert.Equal((0, 1), ((int)first[(17 * 160 + 16) * 3], (int)first[(17 * 160 + 16) * 3 + 1]));
    }

    /// <summary>
    /// A 320x320 frame of grey bg, with an optional near-white 64x64 square at x 192–255, y 64–127.
    /// </summary>
    static byte[] Blob(int bg, bool square)
    {
        var rgb = Enumerable.Repeat((byte)bg, 320 * 320 * 3).ToArray();
        if (square)
            for (int y = 64; y < 128; y++) for (int x = 192; x < 256; x++) for (int c = 0; c < 3; c++) rgb[(y * 320 + x) * 3 + c] = 250;
        return rgb;
    }

    [Fact]
    public void StandInModelsRunThroughTheDetectorAndSaliencyCode()
    {
        foreach (var model in new[] { AiAnalyzer.DetectPath, AiAnalyzer.YoloPath })
        {
            using var det = new InferenceSession(model);
            // Both detector models must report more than 0.5 presence for the square on a dark
            // ground and less than 0.2 for a flat grey frame.
            Assert.True(AiAnalyzer.PersonPresence(det, Blob(30, true), 320, 320) > 0.5, model);
            Assert.True(AiAnalyzer.PersonPresence(det, Blob(128, false), 320, 320) < 0.2, model);
        }
        using var u2 = new InferenceSession(AiEdit.U2NetPath);
        var name = u2.InputMetadata.Keys.First();
        Assert.True(AiEdit.SaliencyMean(u2, name, Blob(30, true)) > 0.01);
        // A flat frame must give a saliency mean of 0 to three decimal places.
        Assert.Equal(0, AiEdit.SaliencyMean(u2, name, Blob(128, false)), 3);
    }

    [Fact]
    public async Task MissingModelsAreNamedWithTheirFolder()
    {
        // Neither call may throw while all model files are in place.
        AiEdit.RequireModels(needChat: true, needGrade: false);            // drafting needs no model
        AiEdit.RequireModels(needsOnnx: true, needsFaceModels: true);      // the detector is there
        Assert.Equal(Path.Combine(AiAnalyzer.ModelDir, "lama.onnx"), await AiModels.EnsureAsync(AiModels.Lama, null, default));
        var aside = new[] { AiAnalyzer.DetectPath, AiAnalyzer.YoloPath };
        // The two detector files are renamed, and the finally block restores them even when an
        // assert fails.
        foreach (var f in aside) File.Move(f, f + ".off");
        try
        {
            Assert.False(AiAnalyzer.DetectReady);
            var ex = Assert.Throws<InvalidOperationException>(() => AiEdit.RequireModels(needsOnnx: true, needsFaceModels: true));
            // The error names the missing file and the model folder.
            Assert.Contains("rf-detr.onnx", ex.Message);
            Assert.Contains(AiAnalyzer.ModelDir, ex.Message);
            // A call that asks only for scenes must not throw while the detector files are moved.
            AiEdit.RequireModels(needScenes: true, needClip: false);
        }
        finally { foreach (var f in aside) File.Move(f + ".off", f); }
    }
}
