/*
 * Tests for three kinds of engine work, all run on tiny synthetic clips and frames: the mixer
 * (drafting shots for each vibe, totalling their length with fades, rendering them in one ffmpeg
 * command), AiAnalyzer's subject tracking and scene description, and AiEnhance's upscale, denoise,
 * interpolate and inpaint steps. The class shares the AiEditInputs fixture folder with
 * AiEditTests, and it reaches the static helpers there (Ff, ProbeAsync, FfProbe, Frame, Num,
 * NoProg) through the using static import. Both classes sit in the "ai-models" xUnit collection,
 * so xUnit never runs their tests in parallel with one another.
 */
using DordaRia.Sections;
using static DordaRia.Tests.AiEditTests;

namespace DordaRia.Tests;

/// <summary>The engine's jobs that stand on ReframeKeyframe, OnnxSessions, AiEnhance ([utilities]) and StudioClip
/// ([studio]); this file joins the build with them.</summary>
[Collection("ai-models")]
public class AiEditJoinTests : IClassFixture<AiEditInputs>
{
    readonly AiEditInputs _in;
    public AiEditJoinTests(AiEditInputs inputs)
    {
        _in = inputs;
        // xUnit builds a new instance for every test, but the fixture folder outlives them, so the
        // two clips are made only on the first construction; only Moving is checked, and Grey is
        // made alongside it.
        if (!File.Exists(Moving))
        {
            // A 2-s, 320x160, 10-fps dark frame with a 32-px white square laid over it at x = 40 +
            // 100·t; shortest=1 ends the clip with the 2-s background, so the square travels about
            // 200 px.
            ToolboxTests.Make("-f lavfi -i \"color=c=0x202020:s=320x160:r=10:d=2[bg];color=c=white:s=32x32:r=10[b];" +
                "[bg][b]overlay=x='40+t*100':y=60:shortest=1\" -c:v libx264 -pix_fmt yuv420p", Moving);
            ToolboxTests.Make("-f lavfi -i color=c=0x404040:s=320x160:r=10:d=2 -c:v libx264 -pix_fmt yuv420p", Grey);
        }
    }
    string Moving => _in.P("moving.mp4");   // 2:1 equirect, a white square (the "person") moving right
    string Grey => _in.P("grey.mp4");       // 2:1 equirect, nobody

    /// <summary>
    /// Every shot gets the same 0.5 in its fourth and sixth arguments, so only start, end, score
    /// and motion differ between shots.
    /// </summary>
    static AiShot S(double a, double b, double score, double motion) => new(a, b, score, 0.5, motion, 0.5);

    [Fact]
    public void MixerDraftFollowsEachVibe()
    {
        // Two videos with six 8-s shots each (0–48 s); the score rises 0.1 per shot plus 0.05 on
        // the second video, and even-numbered shots move (0.9) while odd ones don't (0.1), which
        // gives 12 candidates in all.
        var videos = new[] { "/v/a.mp4", "/v/b.mp4" }.Select((p, k) => (Path: p, Shots: Enumerable.Range(0, 6)
            .Select(i => S(8 * i, 8 * i + 8, 0.3 + 0.1 * i + 0.05 * k, i % 2 == 0 ? 0.9 : 0.1)).ToList())).ToList();
        var motion = new Dictionary<string, double>();
        foreach (var vibe in AiEdit.MixerVibes)
        {
            var d = AiEdit.BuildDraft(videos, vibe);
            // The draft takes one entry per shot up to the vibe's MaxShots, so with 12 candidates
            // the count is capped at 12.
            Assert.Equal(Math.Min(vibe.MaxShots, 12), d.Count);
            Assert.All(d, s => Assert.Equal(Math.Min(8, vibe.ShotSec), s.DurationSec, 6));
            // Example: the 16–24 s shot cut to 3 s becomes 18.5–21.5, whose midpoint 20 gives 20 %
            // 8 = 4, and 4 − 4 = 0.
            Assert.All(d, s => Assert.Equal(0, (s.StartSec + s.EndSec) / 2 % 8 - 4, 6));   // the middle of its shot
            // With MotionWeight 0.4, a shot scoring 0.5 with motion 0.9 ranks 0.5 + 0.4·0.4 =
            // 0.66; a positive weight lifts moving shots and a negative one lowers them.
            double Rank(AiEdit.MixerShot s) => s.Score + vibe.MotionWeight * (s.Motion - 0.5);
            // Assert.Equal on sequences compares order as well, so time-ordered vibes must come
            // sorted by source path and then start, and all other vibes by falling rank.
            if (vibe.InTimeOrder) Assert.Equal(d.OrderBy(s => s.Source).ThenBy(s => s.StartSec), d);
            else Assert.Equal(d.OrderByDescending(Rank), d);
            motion[vibe.Name] = d.Average(s => s.Motion);
        }
        // Moving shots are the even ones, so a vibe that favours motion averages higher; the
        // lookups also require MixerVibes to hold vibes named "Action" and "Chill", or a
        // KeyNotFoundException is thrown.
        Assert.True(motion["Action"] > motion["Chill"]);
    }

    [Fact]
    public void MixerDurationTakesOneFadePerJoin()
    {
        AiEdit.MixerShot M(double dur) => new("/v/a.mp4", 10, 10 + dur, 0.5);
        // 3 + 2 + 4 = 9 s with two joins, each taking a 0.5-s fade, gives 8 s.
        Assert.Equal(9 - 2 * 0.5, AiEdit.MixerDuration(new() { M(3), M(2), M(4) }, "fade"), 6);
        Assert.Equal(9, AiEdit.MixerDuration(new() { M(3), M(2), M(4) }, "cut"), 6);
        // 3 + 0.6 + 4 = 7.6 s, and with the 0.6-s shot in the middle each of the two fades drops
        // to 0.3 s, leaving 7.0 s.
        Assert.Equal(7.6 - 2 * 0.3, AiEdit.MixerDuration(new() { M(3), M(0.6), M(4) }, "fade"), 6);   // fades fit the shortest shot
        // A single shot has no join, so nothing is taken off.
        Assert.Equal(3, AiEdit.MixerDuration(new() { M(3) }, "fade"), 6);
    }

    [Fact]
    public async Task MixerRendersEveryShotInOneCommand()
    {
        var music = _in.P("music.wav");
        // A 1-s 660 Hz tone serves as the music for the fade render.
        ToolboxTests.Make("-f lavfi -i sine=f=660:d=1", music);
        // The virtual camera pans its yaw from 0° to 90° over the first 1.5 s of the EAC shot.
        var keys = new List<ReframeKeyframe> { new() { TimeSec = 0 }, new() { TimeSec = 1.5, YawDeg = 90 } };
        var shots = new List<AiEdit.MixerShot>
        {
            new(_in.Cuts, 0, 2, 0.7),
            new(_in.Eac, 0.5, 2, 0.6, AutoFramed: true, CamKeys: keys, FrameMode: "person tracking"),
            new(_in.Cuts, 3.5, 5.5, 0.5),
        };
        // Keyed by file path: the detected format, video stream count, width and height that
        // BuildMixerArgs needs for each source.
        var sources = new Dictionary<string, (InputFormat, int, int, int)>();
        foreach (var f in new[] { _in.Cuts, _in.Eac })
        {
            var (pr, _) = await ProbeAsync(f);
            sources[f] = (pr.DetectedFormat, pr.VideoStreams, pr.Width, pr.Height);
        }
        // The cut pass gives a null tune, so it renders without music.
        foreach (var (trans, tune) in new[] { ("fade", music), ("cut", null) })
        {
            var o = _in.P("mix-" + trans + ".mp4");
            var args = AiEdit.BuildMixerArgs(shots, o, 15, 320, 180, false, trans, tune, sources);
            Assert.Contains("sendcmd", args);                  // the camera turns on the EAC shot
            Assert.Contains("anullsrc", args);                 // which has no sound of its own
            await FfmpegRunner.RunAsync(Ff, args, AiEdit.MixerDuration(shots, trans), NoProg, new InlineProgress<string>(_ => { }), default, o);
            // The shots last 2 + 1.5 + 2 = 5.5 s; with fades the two joins take 0.5 s each,
            // leaving 4.5 s.
            double want = trans == "cut" ? 5.5 : 4.5;
            Assert.Equal(want, AiEdit.MixerDuration(shots, trans), 6);
            // The probed length may differ from the computed one by up to 0.15 s either way.
            Assert.InRange(Num(FfProbe(o, "format=duration")), want - 0.15, want + 0.15);
            // Sources 160 and 192 px wide both come out at the 320-px width passed to
            // BuildMixerArgs.
            Assert.Equal("320", FfProbe(o, "width"));
            Assert.Equal("aac", FfProbe(o, "codec_name", "a:0"));
        }
        // The badge puts the 🎯 sign before the shot's FrameMode; a shot with no frame mode gets an
        // empty string.
        Assert.Equal("🎯 person tracking", AiEdit.FrameBadge(shots[1]));
        Assert.Equal("", AiEdit.FrameBadge(shots[0]));
    }

    [Fact]
    public async Task MixerCameraStaysOnTheSubject()
    {
        var still = _in.P("subject.mp4");   // a white square 60° right of the front, standing still
        // The square spans x 197–228, so its centre x = 213 sits at 213/320·360 − 180 ≈ 60° yaw;
        // its centre y = 80 is half of 160, which is the horizon.
        ToolboxTests.Make("-f lavfi -i color=c=0x202020:s=320x160:r=10:d=2,drawbox=x=197:y=64:w=32:h=32:c=white:t=fill -c:v libx264 -pix_fmt yuv420p", still);
        var (pr, _) = await ProbeAsync(still);
        // Both keyframes hold yaw at 60°, so the camera points at the square for the whole shot.
        var keys = new List<ReframeKeyframe> { new() { TimeSec = 0, YawDeg = 60 }, new() { TimeSec = 1.5, YawDeg = 60 } };
        var o = _in.P("mix-still.mp4");
        var args = AiEdit.BuildMixerArgs(new() { new(still, 0, 2, 0.6, AutoFramed: true, CamKeys: keys) }, o, 10, 160, 90, false, "cut", null,
            new() { [still] = (pr.DetectedFormat, pr.VideoStreams, pr.Width, pr.Height) });
        await FfmpegRunner.RunAsync(Ff, args, 2, NoProg, new InlineProgress<string>(_ => { }), default, o);
        // ffmpeg's crop with no offset keeps the centre 20x20, which is then scaled to one pixel;
        // a red value above 200 means the centre is mostly white, and this is checked near both
        // ends and in the middle.
        foreach (var at in new[] { 0.1, 1.0, 1.8 })
            Assert.True(Frame(o, 1, 1, "crop=20:20,", at)[0] > 200, $"the subject is in the middle at {at} s");
    }

    [Fact]
    public async Task TrackingFollowsThePersonOrStaysLevel()
    {
        // Gives the tracker the source layout directly (a single-stream 320x160 equirect) instead
        // of probing the file.
        var p = new ToolParams { SourceFormat = InputFormat.EquirectPassthrough, SourceVideoStreams = 1, SourceWidth = 320, SourceHeight = 160 };
        var (keys, mode) = await AiAnalyzer.TrackRangeAsync(Ff, Moving, p, 0, 2, null, default);
        Assert.Equal("person tracking", mode);
        Assert.True(keys.Count >= 3 && keys[0].TimeSec == 0);
        // A travel of about 200 px across a 320-px, 360° frame is roughly 225° of yaw, so 90° is a
        // loose lower bound.
        Assert.True(keys[^1].YawDeg - keys[0].YawDeg > 90, $"{keys[0].YawDeg} -> {keys[^1].YawDeg}");
        Assert.Equal(keys.OrderBy(k => k.TimeSec), keys);
        (keys, mode) = await AiAnalyzer.TrackRangeAsync(Ff, Grey, p, 0, 2, null, default);
        // With nothing to follow, the tracker returns exactly one keyframe at yaw 0 and reports
        // "static".
        Assert.Equal(("static", 1, 0.0), (mode, keys.Count, keys[0].YawDeg));

        // At Speed 0.5 the 2-s source fills 4 s of clip time, so the last key has to land between
        // 2.5 and 4 s.
        var slow = AiAnalyzer.TrackSubject(new StudioClip { Source = Moving, Speed = 0.5 }, 120);
        Assert.True(slow.Count >= 3 && slow.All(k => k.FovDeg == 90));
        Assert.InRange(slow[^1].TimeSec, 2.5, 4);                       // keys in the slowed clip's time
        // This overload, called with 1080 and 1920, gives every key a 60° FOV, where the one above
        // gives 90°.
        Assert.All(AiAnalyzer.TrackSubject(Ff, new StudioClip { Source = Moving }, 1080, 1920, null!, default), k => Assert.Equal(60, k.FovDeg));
        // Unlike TrackRangeAsync, which returns one static key for the grey clip, this overload
        // returns no keys at all.
        Assert.Empty(AiAnalyzer.TrackSubject(new StudioClip { Source = Grey }, 120));
    }

    [Fact]
    public async Task AiTilesLeaveNoDarkEdgesOrSeams()
    {
        // a flat red frame stays red to its edges and across the seams (upscale tiles every 16 px here, denoise every 256)
        var red = Enumerable.Range(0, 300 * 40 * 3).Select(i => (byte)(i % 3 == 0 ? 255 : 0)).ToArray();
        var up = await AiEnhance.UpscaleFrameAsync(red, 300, 40, false, 16, 4, null, default);
        var clean = await AiEnhance.DenoiseFrameAsync(red, 300, 40, false, null, default);
        // Every i % 3 == 0 byte is a red channel; a minimum of 250 means no pixel darkened at a
        // border or at a tile join.
        Assert.InRange(up.Where((_, i) => i % 3 == 0).Min(), 250, 255);
        Assert.InRange(clean.Where((_, i) => i % 3 == 0).Min(), 250, 255);
    }

    [Fact]
    public void SceneDescriptionSaysWhatTheFrameShows()
    {
        string sky = _in.P("sky.mp4"), night = _in.P("night.mp4");
        // The top is the sky colour and the bottom half (y 80–160) green, with a 32x40 white box
        // standing in the sky; night is a near-black flat frame.
        ToolboxTests.Make("-f lavfi -i \"color=c=0x4080E0:s=320x160:r=10:d=2,drawbox=y=80:w=320:h=80:c=0x30A030:t=fill," +
            "drawbox=x=150:y=30:w=32:h=40:c=white:t=fill\" -c:v libx264 -pix_fmt yuv420p", sky);
        ToolboxTests.Make("-f lavfi -i color=c=0x101018:s=320x160:r=10:d=2 -c:v libx264 -pix_fmt yuv420p", night);
        var day = AiAnalyzer.DescribeScene(Ff, new StudioClip { Source = sky }, null, default);
        Assert.Contains("blue sky", day);
        Assert.Contains("green", day);
        Assert.Contains("people", day);
        var dark = AiAnalyzer.DescribeScene(Ff, new StudioClip { Source = night }, null, default);
        Assert.StartsWith("a night scene", dark);
        Assert.DoesNotContain("people", dark);
    }

    [Fact]
    public async Task EnhancementModelsRunThroughAiEnhance()
    {
        // The fixed seed makes the random frames the same on every run.
        var rnd = new Random(7);
        var small = new byte[40 * 30 * 3];
        rnd.NextBytes(small);
        // The 40x30 frame is scaled by 4 to 160x120.
        var up = await AiEnhance.UpscaleFrameAsync(small, 40, 30, true, 16, 4, null, default);
        Assert.Equal(160 * 120 * 3, up.Length);
        // Source pixel (8,8) becomes the 4x4 block at rows and columns 32–35; the test reads its
        // red channel at row 33, column 34, offset (33·160 + 34)·3.
        Assert.Equal(small[(8 * 40 + 8) * 3], up[((4 * 8 + 1) * 160 + 4 * 8 + 2) * 3]);        // inside a tile: the pixel 4×4

        var noisy = new byte[300 * 40 * 3];
        rnd.NextBytes(noisy);
        var clean = await AiEnhance.DenoiseFrameAsync(noisy, 300, 40, false, null, default);
        // The standard deviation of the red channel over rows 16–23 and columns 40–199 of the
        // 300-wide frame.
        double Spread(byte[] f) { var v = Enumerable.Range(16, 8).SelectMany(y => Enumerable.Range(40, 160).Select(x => (double)f[(y * 300 + x) * 3])).ToList(); double m = v.Average(); return Math.Sqrt(v.Average(x => (x - m) * (x - m))); }
        Assert.True(Spread(clean) < 0.6 * Spread(noisy));

        // A black and a white 8x8 frame with 4 give five frames: the two ends plus three in
        // between at quarter steps, so 255/4 = 63.75 rounds to 64, then 128 and 192.
        var frames = await AiEnhance.InterpolateFramesAsync(new() { new byte[8 * 8 * 3], Enumerable.Repeat((byte)255, 8 * 8 * 3).ToArray() }, 8, 8, 4, null, null, default);
        Assert.Equal(new byte[] { 0, 64, 128, 192, 255 }, frames.Select(f => f[0]));

        var scene = new byte[512 * 256 * 3];
        // Rows 192–255 are white and all other rows grey 100; the band is the bottom 64 of 256
        // rows, the same quarter as the 0.25 passed to NadirMask.
        for (int i = 0; i < 512 * 256; i++) for (int c = 0; c < 3; c++) scene[i * 3 + c] = (byte)(i / 512 >= 192 ? 255 : 100);   // a white tripod band
        var fixedUp = await AiEnhance.InpaintFrameAsync(scene, 512, 256, AiEnhance.NadirMask(512, 256, 0.25), true, null, default);
        Assert.InRange(fixedUp[(200 * 512 + 256) * 3], 90, 130);       // the band takes the ground's grey
        Assert.InRange(fixedUp[(255 * 512 + 256) * 3], 90, 130);       // down to the frame's bottom row
        // Row 100, far above the band, must keep its grey of exactly 100.
        Assert.Equal(100, fixedUp[(100 * 512 + 256) * 3]);             // the rest stays
    }
}
