/*
 * Tests for the studio editor, both through its WinForms control and through its static project
 * and renderer helpers. StudioInputs, a class fixture, makes the source clips once with ffmpeg,
 * and its Ff helper also runs ffprobe so tests can check durations and sizes. UI tests run on
 * TestEnv's UI thread, find controls by name, column or button text, and build one storyline with
 * Build. Renderer tests pass argument lists straight to FfmpegRunner and probe what comes out.
 * Project tests check start times, total length and clip lookup on the storyline.
 */
using System.Diagnostics;
using System.Globalization;
using DordaRia.Controls;
using DordaRia.Sections;

namespace DordaRia.Tests;

/// <summary>Clips made once with ffmpeg: a two-stream GoPro-style .360 with sound, a silent flat MP4, music.</summary>
public sealed class StudioInputs : IDisposable
{
    public readonly string Dir = TestEnv.NewDir("studio");
    public string Gopro => P("GS010002.360");
    public string Flat => P("flat.mp4");
    public string Music => P("music.m4a");

    public StudioInputs()
    {
        // The .360 input holds two video streams of 408×128 and one tone, all mapped into one mov
        // file and cut to 2 s.
        Ff("-f lavfi -i testsrc2=s=408x128:r=30:d=2 -f lavfi -i mandelbrot=s=408x128:r=30 -f lavfi -i sine=f=300:d=2 " +
           "-map 0:v -map 1:v -map 2:a -t 2 -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -f mov", Gopro);
        Ff("-f lavfi -i testsrc=s=160x90:r=25:d=2 -c:v libx264 -preset ultrafast -pix_fmt yuv420p", Flat);
        // A 6-second tone, used as background music and as the source for the speed test.
        Ff("-f lavfi -i sine=f=880:d=6 -c:a aac", Music);
    }

    public string P(string name) => Path.Combine(Dir, name);

    /// <summary>
    /// Runs ffmpeg, or ffprobe when exe says so, with the output path last, and returns stdout
    /// trimmed. Only ffmpeg gets the quiet, overwrite-without-asking prefix.
    /// </summary>
    public static string Ff(string args, string output, string exe = "/usr/bin/ffmpeg")
    {
        var psi = new ProcessStartInfo(exe, (exe.EndsWith("ffmpeg") ? "-hide_banner -loglevel error -y " : "") + args + " \"" + output + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // and block the child process. The error text is only awaited if the exit code is not 0.
        var err = p.StandardError.ReadToEndAsync();
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err.Result);
        return o.Trim();
    }

    public void Dispose() { }
}

public class StudioTests(StudioInputs io) : IClassFixture<StudioInputs>
{
    /// <summary>
    /// The sel prefix must end with a space when given, since it is pasted straight before
    /// -show_entries. Only the first output line is parsed, using the invariant culture.
    /// </summary>
    static double Probe(string file, string entry = "format=duration", string sel = "") =>
        double.Parse(StudioInputs.Ff($"-v error {sel}-show_entries {entry} -of default=nw=1:nk=1", file, "/usr/bin/ffprobe").Split('\n')[0], CultureInfo.InvariantCulture);

    /// <summary>
    /// Single fails the test if zero or several controls share the name.
    /// </summary>
    static T Named<T>(Control root, string name) where T : Control => TestEnv.All(root).OfType<T>().Single(c => c.Name == name);
    static void Press(Control root, string text) => TestEnv.Click(TestEnv.All(root).OfType<ModernButton>().Single(b => b.Text == text));
    static ListView Grid(Control root, string column) =>
        TestEnv.All(root).OfType<ListView>().Single(l => l.Columns.Cast<ColumnHeader>().Any(h => h.Text == column));
    static string Log(Control root) => TestEnv.All(root).OfType<TextBox>().Single(t => t.Multiline).Text;
    static string[] Row(ListView lv, int i) => lv.Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();

    /// <summary>
    /// Selects exactly one row and clears the others.
    /// </summary>
    static void Select(ListView lv, int i) { foreach (ListViewItem it in lv.Items) it.Selected = it.Index == i; }

    /// <summary>Storyline of the two clips, flat first: flat 0–2 s at 2× then a 0.5-s kind into the 360 clip from 0.5 s, a camera pan, a title, music.</summary>
    async Task<StudioControl> Build(string kind = "wipe")
    {
        var sc = new StudioControl();
        sc.CreateControl();                                                // selecting a row raises its events
        // The missing file is not added: the grid later holds only two rows.
        await sc.AddClipsAsync(new[] { io.Gopro, io.Flat, io.P("missing.mp4") });
        var clips = Grid(sc, "Clip");
        // Row 1 is the flat clip here; the up arrow moves it to the top.
        Select(clips, 1);
        Press(sc, "▲");                                                   // flat clip first
        Named<NumericUpDown>(sc, "Speed").Value = 2;
        Named<NumericUpDown>(sc, "Out (s)").Value = 2;
        Named<ComboBox>(sc, "Transition").SelectedItem = kind;
        Named<NumericUpDown>(sc, "Transition (s)").Value = 0.5m;
        Press(sc, "Add key");                                              // the flat clip takes no camera keys
        Select(clips, 1);
        // Row 1 is now the 360 clip, cut from 0.5 to 2 s at 1×, which is 1.5 s on the storyline.
        Named<NumericUpDown>(sc, "In (s)").Value = 0.5m;
        Named<NumericUpDown>(sc, "Out (s)").Value = 2;
        Press(sc, "Add key");                                              // yaw 0 at 0 s …
        Named<NumericUpDown>(sc, "Time (s)").Value = 1.5m;
        Named<NumericUpDown>(sc, "Yaw °").Value = 120;
        Press(sc, "Add key");                                              // … panning to 120 at 1.5 s
        Named<TextBox>(sc, "Text").Text = "HELLO";
        Named<NumericUpDown>(sc, "To (s)").Value = 1;
        Press(sc, "Add title");
        Named<TextBox>(sc, "File").Text = io.Music;
        Named<TrackBar>(sc, "Volume").Value = 30;
        Named<ComboBox>(sc, "Size").SelectedItem = "640 × 360";
        return sc;
    }

    [Fact]
    public void PreviewOfTwoStreamClipUnwrapsThePanelsWithTheSeam() => TestEnv.OnUi(async () =>
    {
        string g = io.P("GS010003.360");                                    // 420×128 strips: a green front panel between red side panels with the seam
        // The lime box runs from x 146 to 274, centred on x 210, the middle of the 420-wide first
        // stream.
        StudioInputs.Ff("-f lavfi -i color=red:s=420x128:r=30:d=1,drawbox=x=146:w=128:h=128:color=lime:t=fill -f lavfi -i color=blue:s=420x128:r=30:d=1 " +
            "-map 0:v -map 1:v -c:v libx264 -preset ultrafast -pix_fmt yuv420p -f mov", g);
        var sc = new StudioControl();
        await sc.AddClipsAsync(new[] { g });
        await sc.PreviewAsync();
        var px = ((Bitmap)TestEnv.All(sc).OfType<PictureBox>().Single().Image).GetPixel(5, 180);
        Assert.True(px.G > 200 && px.R < 60, px.ToString());                // straight ahead, 90°: the front panel to the edge
    });

    [Fact]
    public void BuildSaveAndLoadAProjectProbedAgain() => TestEnv.OnUi(async () =>
    {
        var sc = await Build();
        var clips = Grid(sc, "Clip");
        // The flat clip runs 0–2 s at 2×, so it lasts 1.0 s.
        Assert.Equal(new[] { "1", "flat.mp4", "0", "2", "2×", "wipe 0.5s", "1.0 s", "flat 160×90" }, Row(clips, 0));
        // The dash means this clip has no outgoing transition.
        Assert.Equal(new[] { "2", "GS010002.360", "0.5", "2", "1×", "—", "1.5 s", "360° 408×128" }, Row(clips, 1));
        // Two keys only, both on the 360 clip.
        Assert.Equal(2, Grid(sc, "Yaw").Items.Count);
        string first = io.P("story.drstudio"), again = io.P("again.drstudio");
        sc.SaveProject(first);

        var back = new StudioControl();
        await back.LoadProjectAsync(first);
        Assert.Equal(new[] { Row(clips, 0), Row(clips, 1) }, new[] { Row(Grid(back, "Clip"), 0), Row(Grid(back, "Clip"), 1) });
        Assert.Equal(new[] { "HELLO", "0", "1", "bottom" }, Row(Grid(back, "Where"), 0));
        Assert.Equal((io.Music, 30, "640 × 360"), (Named<TextBox>(back, "File").Text, Named<TrackBar>(back, "Volume").Value, (string)Named<ComboBox>(back, "Size").SelectedItem));
        back.SaveProject(again);
        // The saved text may differ only where "story" appears, so the project was probed again
        // and saved without any other change.
        Assert.Equal(File.ReadAllText(first).Replace("story", "again"), File.ReadAllText(again));
        var pr = StudioProject.Load(again);
        // Key 1 is the second key of clip 1, which is the 360 clip.
        Assert.Equal((1.5, 120.0), (pr.Clips[1].Keys[1].TimeSec, pr.Clips[1].Keys[1].YawDeg));
    });

    [Fact]
    public void PreviewShowsTheFrameAtThePlayheadWithTheCamera() => TestEnv.OnUi(async () =>
    {
        var sc = await Build();
        var playhead = TestEnv.All(sc).OfType<TrackBar>().Single(t => t.Name != "Volume");
        var picture = TestEnv.All(sc).OfType<PictureBox>().Single();
        Assert.Equal(20, playhead.Maximum);                                // 1 + 1.5 − 0.5 s, in tenths
        // At 1.2 s the playhead is in clip 2, which starts at 1.0 − 0.5 = 0.5 s. The clip time is
        // 0.7 s, so the source time is 0.5 + 0.7 = 1.2 s, and the reported yaw of 54 lies between
        // the keys at 0 and 120.
        playhead.Value = 12;
        await sc.PreviewAsync();
        Assert.Equal(new Size(640, 360), picture.Image.Size);
        Assert.Contains("clip 2, source 1.20 s, yaw 54", TestEnv.All(sc).OfType<Label>().Single(l => l.Text.StartsWith("Preview at")).Text);
        // At 0.2 s the flat clip plays at 2× from 0, so the source time is 0.4 s.
        playhead.Value = 2;
        await sc.PreviewAsync();
        Assert.Contains("Preview at 0.2 s — clip 1, source 0.40 s", TestEnv.All(sc).OfType<Label>().Single(l => l.Text.StartsWith("Preview at")).Text);
    });

    [Fact]
    public void RenderMakesOneMp4AsLongAsTheStoryline() => TestEnv.OnUi(async () =>
    {
        var sc = await Build();
        string out1 = io.P("story.mp4"), proj = io.P("render.drstudio");
        sc.SaveProject(proj);
        await sc.RenderAsync(out1);
        // 1.0 s + 1.5 s − 0.5 s of overlap gives 2.0 s.
        Assert.Contains("Rendered 2.0 s", Log(sc));
        Assert.Equal(1.0, TestEnv.All(sc).OfType<ModernProgressBar>().Single().Fraction);
        // The output's length is compared with TotalDuration from the saved project, within 0.1 s.
        Assert.Equal(StudioProject.TotalDuration(StudioProject.Load(proj)), Probe(out1), 1);
        // The music is cut to the storyline's length.
        Assert.Equal(2.0, Probe(out1, "stream=duration", "-select_streams a:0 "), 1);
        Assert.Equal(640, Probe(out1, "stream=width", "-select_streams v:0 "));
    }, 240_000);

    [Fact]
    public void RenderWithNoClipsEndsInAPlainMessage() => TestEnv.OnUi(async () =>
    {
        var sc = new StudioControl();
        await sc.RenderAsync(io.P("none.mp4"));
        Assert.Contains("Nothing to render — add clips to the storyline first.", Log(sc));
        Assert.False(File.Exists(io.P("none.mp4")));
    });

    [Fact]
    public void AFailingStepReportsTheEngineErrorAndLeavesNoOutput() => TestEnv.OnUi(async () =>
    {
        var sc = new StudioControl();
        await sc.AddClipsAsync(new[] { io.Flat });
        // A music path that does not exist makes a render step fail, which must leave no output
        // file.
        Named<TextBox>(sc, "File").Text = io.P("no-music.m4a");
        await sc.RenderAsync(io.P("broken.mp4"));
        Assert.Contains("ERROR: The video engine failed", Log(sc));
        Assert.False(File.Exists(io.P("broken.mp4")));
        File.WriteAllText(io.P("bad.drstudio"), "{ not json");
        await sc.LoadProjectAsync(io.P("bad.drstudio"));
        Assert.Contains("Could not open the project", Log(sc));
    });

    [Theory]
    [InlineData(1.5, "atempo=1.5")]
    [InlineData(3.0, "atempo=2,atempo=1.5")]
    [InlineData(0.3, "atempo=0.5,atempo=0.6")]
    [InlineData(4.0, "atempo=2,atempo=2")]
    public void AtempoChainKeepsEachStageInRangeAndMultipliesToTheSpeed(double speed, string chain) =>
        Assert.Equal(chain, StudioRenderer.AtempoChain(speed));

    [Fact]
    public void ClipAudioAtThreeTimesSpeedIsAThirdAsLong()
    {
        string a = io.P("fast.m4a");
        // Takes 6 s of music (0 to 6) at 3×, so 2 s of audio is expected.
        FfmpegRunner.RunAsync("/usr/bin/ffmpeg", StudioRenderer.BuildClipAudioArgs(io.Music, a, 0, 6, 3), 2,
            new Progress<double>(), new Progress<string>(), default, a).GetAwaiter().GetResult();
        Assert.Equal(2.0, Probe(a), 1);
    }

    static string Clip(string name, string src, double dur)
    {
        string f = Path.Combine(TestEnv.Root, name);
        // Made only if missing, so the clips can be shared across theories and tests under
        // TestEnv.Root. Each carries a tone so the audio can be checked too.
        if (!File.Exists(f)) StudioInputs.Ff($"-f lavfi -i {src}=s=160x90:r=30:d={dur.ToString(CultureInfo.InvariantCulture)} -f lavfi -i sine=d={dur.ToString(CultureInfo.InvariantCulture)} -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -shortest", f);
        return f;
    }

    [Theory]
    [InlineData("barrel", 0.4)]
    [InlineData("planet", 0.4)]
    [InlineData("whip", 0.4)]
    [InlineData("fade", 0)]                                                 // no overlap: plain concat
    public void TransitionsAfterAFadeJoinThreeClipsIntoTheirOverlappedLength(string kind, double tr)
    {
        string a = Clip("ta.mp4", "testsrc2", 1.5), b = Clip("tb.mp4", "smptebars", 1.2), c = Clip("tc.mp4", "rgbtestsrc", 1), o = io.P($"t-{kind}-{tr}.mp4");
        // The clips add up to 1.5 + 1.2 + 1 = 3.7 s, less 0.3 s for the fade and tr for the second
        // join. For example, barrel at 0.4 gives 3.0 s.
        double total = 3.7 - 0.3 - tr;
        var args = StudioRenderer.BuildAssemblyArgs(new() { a, b, c }, new() { 1.5, 1.2, 1 }, new() { a, b, c }, new() { 0.3, tr }, new() { "fade", kind },
            new(), "", 0, total, VideoCodec.H264, false, 160, 90, o);
        FfmpegRunner.RunAsync("/usr/bin/ffmpeg", args, 3, new Progress<double>(), new Progress<string>(), default, o).GetAwaiter().GetResult();
        Assert.Equal(total, Probe(o, "stream=duration", "-select_streams v:0 "), 1);
        // Audio must shrink by the same overlaps as video.
        Assert.Equal(total, Probe(o, "stream=duration", "-select_streams a:0 "), 1);
    }

    [Fact]
    public void PlanetTransitionHandsOverToTheIncomingClipOnTime()
    {
        string a = Clip("ta.mp4", "testsrc2", 1.5), b = Clip("tb.mp4", "smptebars", 1.2), o = io.P("planet-on-time.mp4");
        // 1.5 + 1.2 − 0.5 = 2.2 s; the transition covers 1.0–1.5 s.
        var args = StudioRenderer.BuildAssemblyArgs(new() { a, b }, new() { 1.5, 1.2 }, new() { a, b }, new() { 0.5 }, new() { "planet" },
            new(), "", 0, 2.2, VideoCodec.H264, false, 160, 90, o);
        FfmpegRunner.RunAsync("/usr/bin/ffmpeg", args, 2.2, new Progress<double>(), new Progress<string>(), default, o).GetAwaiter().GetResult();
        Assert.InRange(AiEditTests.Frame(o, 1, 1, "crop=8:8:0:20,", 1.6)[0], 150, 255);   // 0.1 s after the 1–1.5 s planet: the bars' grey, not the black beside the planet
    }

    [Fact]
    public void OneClipWithATitleOrWithMusicMapsItsOwnStreams()
    {
        string a = Clip("ta.mp4", "testsrc2", 1.5), png = io.P("t.png"), o1 = io.P("one-title.mp4"), o2 = io.P("one-music.mp4");
        // One frame of half-transparent white, used as a title image.
        StudioInputs.Ff("-f lavfi -i color=white@0.5:s=160x90,format=rgba -frames:v 1", png);
        // Two runs: one with a title shown from 0 to 1 s and no music, one with music and no
        // titles. Both must come out 1.5 s long.
        foreach (var (titles, music, o) in new[] { (new List<(string, double, double)> { (png, 0, 1) }, "", o1), (new List<(string, double, double)>(), io.Music, o2) })
        {
            var args = StudioRenderer.BuildAssemblyArgs(new() { a }, new() { 1.5 }, new() { a }, new(), new(), titles, music, 0.5, 1.5, VideoCodec.H264, false, 160, 90, o);
            FfmpegRunner.RunAsync("/usr/bin/ffmpeg", args, 2, new Progress<double>(), new Progress<string>(), default, o).GetAwaiter().GetResult();
            Assert.Equal(1.5, Probe(o), 1);
        }
    }

    [Fact]
    public void StartTimesOverlapByEachTransitionAndClipAtFindsTheClip()
    {
        var pr = new StudioProject();
        // Each entry is the out point, the transition into the next clip, and the speed.
        foreach (var (len, tr, speed) in new[] { (4.0, 1.0, 2.0), (3.0, 4.0, 1.0), (2.0, 0.5, 1.0) })
            pr.Clips.Add(new StudioClip { OutSec = len, TransitionSec = tr, Speed = speed });
        // The start times come out as 0, 1 and 2.5, worked through in the comment at the end of
        // this line. The transition of 4 s is capped at 1.5 s, and the last clip's 0.5 s
        // transition has nothing to overlap.
        Assert.Equal(new[] { 0.0, 1.0, 2.5 }, StudioProject.ClipStartTimes(pr));  // 2 s at 2× less 1; 3 s less half of it
        // The last clip starts at 2.5 s and lasts 2 s.
        Assert.Equal(4.5, StudioProject.TotalDuration(pr));
        // 1.9 s is still clip 0, even though clip 1 has started, and 2.0 s, where clip 0 ends, is
        // clip 1. The total of 4.5 s itself is past the end and gives −1.
        Assert.Equal(new[] { 0, 0, 1, 2, -1 }, new[] { 0.0, 1.9, 2.0, 4.1, 4.5 }.Select(t => StudioProject.ClipAt(pr, t)));
        // A project with no clips has length 0.
        Assert.Equal(0, StudioProject.TotalDuration(new StudioProject()));
    }
}
