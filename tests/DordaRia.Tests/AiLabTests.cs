/*
 * Builds a set of small test videos with ffmpeg once for the class, then drives each AI Lab card
 * as a user would: fill its fields, press its Run button, wait for the button to come back, and
 * read the card's log label. Results are checked three ways: the exact log text, the files written
 * beside the input (read back with ffprobe or ffmpeg), and what AiMetaStore kept for the input. A
 * few tests call private static parsers of AiLabControl by reflection instead. Inputs are shared
 * by every test in the class.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using DordaRia.Controls;
using DordaRia.Engine;
using DordaRia.Sections;

namespace DordaRia.Tests;

/// <summary>Tiny inputs made once with ffmpeg's lavfi sources.</summary>
public sealed class AiLabInputs : IDisposable
{
    /// <summary>
    /// Fresh folder that holds every generated input; Dispose deletes it and swallows any exception
    /// from the delete.
    /// </summary>
    public readonly string Dir = TestEnv.NewDir("ailab");
    public string P(string name) => Path.Combine(Dir, name);

    /// <summary>
    /// xUnit builds this fixture once before the first AiLabTests test and shares it, so every Make
    /// here runs before any card is tested, and a failed Make fails the whole class.
    /// </summary>
    public AiLabInputs()
    {
        // 6 s, 320x160 (2:1), cuts at 2 s and 4 s, a tone silent from 1.5 s to 3 s
        Make("-f lavfi -i testsrc2=s=320x160:r=10:d=2 -f lavfi -i smptebars=s=320x160:r=10:d=2 -f lavfi -i mandelbrot=s=320x160:r=10,trim=duration=2 " +
             "-f lavfi -i \"aevalsrc='0.5*sin(2*PI*440*t)*(lt(t,1.5)+gt(t,3))':s=16000:d=6\" " +
             "-filter_complex \"[0:v][1:v][2:v]concat=n=3:v=1:a=0[v]\" -map \"[v]\" -map 3:a -g 5 -c:v libx264 -pix_fmt yuv420p -c:a aac", "clip.mp4");
        // one frozen frame seen through a window that moves 0, 1 or 40 px a frame
        foreach (var (name, dx) in new[] { ("steady", "0"), ("mild", "1"), ("shaky", "40") })
            Make($"-f lavfi -i \"testsrc2=s=240x180:r=25:d=0.04,loop=loop=49:size=1,setpts=N/25/TB,crop=160:120:40+{dx}*sin(n*1.7):30+{dx}*cos(n*2.3)\" -pix_fmt yuv420p", name + ".mp4");
        // a white square right of centre on black, 1280 px wide
        Make("-f lavfi -i color=c=black:s=1280x640:r=5:d=6,drawbox=x=700:y=240:w=160:h=160:c=white:t=fill -pix_fmt yuv420p", "wide.mp4");
        // An orange field with temporal noise; the Mood LUTs test expects Auto to choose Golden
        // Hour for it.
        Make("-f lavfi -i color=c=0xC06020:s=320x160:r=10:d=2,noise=alls=20:allf=t -pix_fmt yuv420p", "sunset.mp4");
        Directory.CreateDirectory(P("reel"));
        // Three identical 2-s clips; sunset_short below is 1 s, which the Describe-It test counts
        // as too short for a shot.
        foreach (var n in new[] { "sunset_beach", "GS010045", "GS010046" })
            Make("-f lavfi -i testsrc2=s=160x80:r=10:d=2 -pix_fmt yuv420p", Path.Combine("reel", n + ".mp4"));
        Make("-f lavfi -i testsrc2=s=160x80:r=10:d=1 -pix_fmt yuv420p", Path.Combine("reel", "sunset_short.mp4"));
        File.WriteAllText(Path.Combine(P("reel"), "GS010045.srt"), "1\n00:00:00,000 --> 00:00:01,000\nhello\n\n");   // AI Transcription's, no picture
        // Not a video, for the card that must refuse one.
        File.WriteAllText(P("notes.txt"), "not a video");
    }

    void Make(string args, string name)
    {
        // ToolboxTests.Make runs ffmpeg with these arguments and the output path; checking the
        // file here names the input that failed instead of leaving a later test to trip over it.
        ToolboxTests.Make(args, P(name));
        Assert.True(File.Exists(P(name)), "could not make " + name);
    }

    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

/// <summary>Each AI Lab card run through the section's own Run button, as the program runs it.</summary>
[Collection("semantic")]
public class AiLabTests(SemanticEnv env, AiLabInputs io) : IClassFixture<AiLabInputs>
{
    /// <summary>Fills a card's fields in order (null leaves one as it is), clicks Run and returns what its log shows.</summary>
    static async Task<string> Run(AiLabControl lab, string card, params string?[] values)
    {
        // A card is found by a label ending in two spaces and its title, so the title must match
        // exactly and only one card may carry it, or Single throws.
        var c = TestEnv.All(lab).OfType<ModernCard>().Single(k => k.Controls.OfType<Label>().Any(l => l.Text.EndsWith("  " + card)));
        // Text boxes and combo boxes in depth-first order; values are matched to them by position,
        // so the order of a card's fields is part of what these tests rely on.
        var fields = TestEnv.All(c).Where(x => x is TextBox or ComboBox).ToList();
        for (int i = 0; i < values.Length; i++)
            if (values[i] is { } v) { if (fields[i] is ComboBox cb) cb.SelectedItem = v; else fields[i].Text = v; }
        var run = c.Controls.OfType<ModernButton>().Single();
        TestEnv.Click(run);
        // The Run button is disabled while its job runs; polling every 50 ms until it is enabled
        // again, for at most 100 s, is how the end of the job is detected.
        for (var until = DateTime.Now.AddSeconds(100); !run.Enabled && DateTime.Now < until;) await Task.Delay(50);
        await Task.Delay(100);   // the last log line is posted to the UI thread
        // The first label in the card is its log.
        return c.Controls.OfType<Label>().First().Text;
    }

    /// <summary>
    /// Each test gets a new AiLabControl on the UI thread, disposed after its script, so no field
    /// values carry from one test to the next.
    /// </summary>
    static void OnLab(Func<AiLabControl, Task> script) => TestEnv.OnUi(async () =>
    {
        using var lab = new AiLabControl();
        await script(lab);
    });

    /// <summary>
    /// nw=1:nk=1 prints bare values one per line, so asking for width and height returns two lines
    /// such as 640 and 360 joined by a newline.
    /// </summary>
    static string Probe(string file, string args) =>
        ProcessOut("ffprobe", $"-v error {args} -of default=nw=1:nk=1 \"{file}\"").Trim();

    static string ProcessOut(string exe, string args)
    {
        var lines = new List<string>();
        // Lines reach the Sink through IProgress, possibly from another thread, so both adding and
        // joining take the list's lock; the call blocks on the task, with a one-minute limit
        // passed to it.
        PythonSidecar.RunCaptureAsync(exe, args, Path.GetTempPath(), new Sink(lines), TimeSpan.FromMinutes(1), default).GetAwaiter().GetResult();
        lock (lines) return string.Join("\n", lines);
    }

    sealed class Sink(List<string> lines) : IProgress<string> { public void Report(string s) { lock (lines) lines.Add(s); } }

    static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Invokes a private static AiLabControl method by name; if no such method exists, the ! turns
    /// the failure into a NullReferenceException.
    /// </summary>
    static T Call<T>(string method, params object[] args) =>
        (T)typeof(AiLabControl).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void AutoChapters_WritesChaptersIntoACopy_AndTheAiMetadata() => OnLab(async lab =>
    {
        var log = await Run(lab, "AI Auto-Chapters", io.P("clip.mp4"));
        Assert.StartsWith("✓ 2 chapters written", log);    // cuts at 2 s and 4 s; chapters under 4 s apart merge
        // ffprobe reads the chapters back from the written copy clip_chapters.mp4; the chapters
        // stored for the source must start at the same times to 0.1 s.
        var probed = ChapterTools.ParseFfprobeChapters(ProcessOut("ffprobe", $"-v error -show_chapters \"{io.P("clip_chapters.mp4")}\""));
        var stored = AiMetaStore.Get(io.P("clip.mp4")).Chapters;
        Assert.Equal(new[] { "Opening", "Scene 3" }, probed.Select(c => c.Title));
        Assert.Equal(stored.Select(c => Math.Round(c.StartSec, 1)), probed.Select(c => Math.Round(c.StartSec, 1)));
        // So the kept second chapter is the 4-s cut, not the 2-s one.
        Assert.InRange(stored[1].StartSec, 3.8, 4.2);
        // Second pass: old.mp4 is clip.mp4 with a single chapter titled Old muxed in from an
        // ffmetadata file.
        File.WriteAllText(io.P("old.ffmeta"), ChapterTools.BuildMetadata(new[] { new Chapter(1, "Old") }));
        ToolboxTests.Make($"-i \"{io.P("clip.mp4")}\" -i \"{io.P("old.ffmeta")}\" -c copy", io.P("old.mp4"));   // a file with a chapter of its own
        Assert.StartsWith("✓ 2 chapters written", await Run(lab, "AI Auto-Chapters", io.P("old.mp4")));
        var rewritten = ChapterTools.ParseFfprobeChapters(ProcessOut("ffprobe", ChapterTools.BuildProbeArgs(io.P("old_chapters.mp4"))));
        // The copy holds only the two new titles, so the Old chapter is not carried over.
        Assert.Equal(new[] { "Opening", "Scene 3" }, rewritten.Select(c => c.Title));
    });

    [Fact]
    public void HighlightReel_RendersTheBestMomentsWithSound() => OnLab(async lab =>
    {
        var log = await Run(lab, "Highlight Reel 2.0", io.P("clip.mp4"), "30 seconds");
        Assert.Matches(@"^✓ \d+ moments", log);
        var reel = io.P("clip_highlights.mp4");
        // Even with 30 s asked, the reel lies between 1 s and 6.5 s, around the length of the 6-s
        // clip.
        Assert.InRange(Num(Probe(reel, "-show_entries format=duration")), 1, 6.5);
        // Exactly one audio stream, since ffprobe prints one codec_type line per stream.
        Assert.Equal("audio", Probe(reel, "-select_streams a -show_entries stream=codec_type"));
    });

    [Fact]
    public void ThumbnailPicker_SavesThePosterAndStoresIt() => OnLab(async lab =>
    {
        Assert.Matches(@"^✓ Best frame at [\d.]+s \(quality \d+\)", await Run(lab, "AI Thumbnail Picker", io.P("clip.mp4")));
        // The poster is 1280 px wide though clip.mp4 is 320 px, so the saved frame is scaled up.
        Assert.Equal("1280", Probe(io.P("clip_poster.jpg"), "-show_entries stream=width"));
        Assert.Equal(io.P("clip_poster.jpg"), AiMetaStore.Get(io.P("clip.mp4")).PosterFrame);
    });

    [Fact]
    public void AutoTagging_StoresTagsFromTheClip() => OnLab(async lab =>
    {
        var file = Path.Combine(io.Dir, "reel", "sunset_beach.mp4");
        // The log lists the tags sorted and comma-joined; the stored set is sorted here before
        // comparing, so the order it is kept in does not matter.
        Assert.Equal("✓ Tags: beach, sunset", await Run(lab, "AI Auto-Tagging", file));
        Assert.Equal(new[] { "beach", "sunset" }, AiMetaStore.Get(file).Tags.OrderBy(t => t));
        // The store file itself must contain the tag as a quoted string.
        Assert.Contains("\"sunset\"", File.ReadAllText(AiMetaStore.StorePath));
    });

    [Fact]
    public void DescribeItReel_CastsShotsUpToTheAskedLength() => OnLab(async lab =>
    {
        // three 2-s clips and one of 1 s, too short for a shot; 4 s asked, raised to the least, 10 s
        Assert.Equal("✓ Casting \"Sunset Reel\" — 3 shots in Movie Mixer.",
            await Run(lab, "Describe-It Reel Builder", "make a 4 second sunset reel", Path.Combine(io.Dir, "reel")));
        // The null keeps the prompt from the first run, so only the missing folder changes the
        // result.
        Assert.Equal("✕ Pick a footage folder.", await Run(lab, "Describe-It Reel Builder", null, io.P("nowhere")));
    });

    [Fact]
    public void Transcription_WritesTheSrtBesideTheVideo() => OnLab(async lab =>
    {
        var file = io.P("clip.mp4");
        Assert.Equal("✓ 2 segments → clip.srt", await Run(lab, "AI Transcription", file));
        var segs = TranscriptionEngine.ParseSrt(File.ReadAllText(io.P("clip.srt")));
        Assert.InRange(segs[1].StartSec, 2.9, 3.2);               // speech starts again after the silence
    });

    [Fact]
    public void SpokenWordSearch_RanksTheFolderTranscripts() => OnLab(async lab =>
    {
        var dir = TestEnv.NewDir("srt");
        // An empty folder ends in this hint, without the ✕ of an error.
        Assert.Equal("No .srt files here — run AI Transcription first.", await Run(lab, "Spoken-Word Search", "the sunset", dir));
        File.WriteAllText(Path.Combine(dir, "city.srt"), "1\n00:00:01,000 --> 00:00:02,000\nlook at the traffic\n\n");
        File.WriteAllText(Path.Combine(dir, "beach.srt"),
            "1\n00:00:01,000 --> 00:00:02,000\nhello there\n\n2\n00:00:04,000 --> 00:00:06,500\nwe watched the sunset over the sea\n\n");
        // beach.srt holds the phrase word for word while city.srt shares only "the", so beach
        // ranks first, but city is still listed.
        var lines = (await Run(lab, "Spoken-Word Search", "the sunset", dir)).Split('\n');
        Assert.Equal("Top matches:", lines[0]);
        Assert.StartsWith("• beach.srt [", lines[1]);
        // The best line of a file is quoted with its start time in SRT form.
        Assert.EndsWith("— “we watched the sunset over the sea (00:00:04,000)”", lines[1]);
        Assert.StartsWith("• city.srt [", lines[2]);
    });

    /// <summary>
    /// Only the two GS takes form a group, written as one line under the count.
    /// </summary>
    [Fact]
    public void NearDuplicates_GroupsTheTwoTakes() => OnLab(async lab =>
        Assert.Equal("1 near-duplicate group(s):\n• GS010045.mp4 ≈ GS010046.mp4",
            await Run(lab, "AI Near-Duplicates", Path.Combine(io.Dir, "reel"))));

    [Fact]
    public void ReframeScore_CentresOnTheSubject() => OnLab(async lab =>
    {
        // Captures x, then the centre's x and y, all as fractions of the frame; the window width
        // is fixed at 0.50.
        var m = Regex.Match(await Run(lab, "AI Reframe Score", io.P("wide.mp4")), @"x=([\d.]+) w=0.50 centered at \(([\d.]+),([\d.]+)\)");
        Assert.True(m.Success);
        Assert.InRange(Num(m.Groups[2].Value), 0.59, 0.63);       // the square's centre: 780 of 1280 px
        Assert.InRange(Num(m.Groups[3].Value), 0.48, 0.52);
        // x is the centre less half the window: 0.61 − 0.25 ≈ 0.36.
        Assert.InRange(Num(m.Groups[1].Value), 0.34, 0.38);
    });

    [Fact]
    public void MoodLuts_RenderEachMood_AndAutoReadsTheScene() => OnLab(async lab =>
    {
        var sat = new Dictionary<string, double>();
        foreach (var mood in new[] { "Golden Hour", "Teal & Orange", "Noir", "Vivid" })
        {
            Assert.Equal($"✓ {mood} look → clip_mood.mp4", await Run(lab, "AI Mood LUTs", io.P("clip.mp4"), mood));
            // Every mood writes the same clip_mood.mp4, so its saturation is read right after each
            // run, as signalstats' SATAVG of the first frame.
            sat[mood] = Num(Regex.Match(ProcessOut(ToolPaths.FfmpegPath, $"-hide_banner -i \"{io.P("clip_mood.mp4")}\" -vf signalstats,metadata=print:key=lavfi.signalstats.SATAVG -frames:v 1 -f null -"),
                @"SATAVG=([\d.]+)").Groups[1].Value);
        }
        Assert.True(sat["Noir"] < sat["Vivid"] / 3, "Noir is nearly grey");
        // Auto on the orange noise clip must pick Golden Hour and name the output after
        // sunset.mp4.
        Assert.Equal("✓ Golden Hour look → sunset_mood.mp4", await Run(lab, "AI Mood LUTs", io.P("sunset.mp4"), "Auto (AI picks)"));
    });

    [Fact]
    public void SilenceCutter_ListsAndCutsTheSilence() => OnLab(async lab =>
    {
        // The tone is multiplied by lt(t,1.5)+gt(t,3), which is 0 only between 1.5 s and 3 s.
        Assert.Equal("1 silence(s): 1.5s–3.0s", await Run(lab, "Silence Cutter", io.P("clip.mp4"), "List silences"));
        // The null keeps clip.mp4 in the file field from the run above; only the mode changes.
        Assert.Equal("✓ Removed 1 silences → clip_nosilence.mp4", await Run(lab, "Silence Cutter", null, "Cut silences out"));
        Assert.InRange(Num(Probe(io.P("clip_nosilence.mp4"), "-show_entries format=duration")), 4.3, 5.0);   // 6 s less 1.5 s, on keyframes

        var talks = io.P("talks.mp4");   // 51 stretches of 1.3 s with 0.9 s pauses, then 20 s more: 52 to keep
        // The tone is on while t mod 2.2 is under 1.3, or from 112.2 s on: 112.2 / 2.2 = 51
        // cycles, each with one 0.9-s pause, then 19.8 s of unbroken tone. -g 1 makes every frame
        // a keyframe.
        ToolboxTests.Make("-f lavfi -i color=c=black:s=32x32:r=5:d=132 -f lavfi -i \"aevalsrc='0.5*sin(2*PI*440*t)*max(lt(mod(t,2.2),1.3),gte(t,112.2))':s=16000:d=132\" " +
            "-g 1 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest", talks);
        Assert.Equal("✓ Removed 51 silences → talks_nosilence.mp4", await Run(lab, "Silence Cutter", talks, "Cut silences out"));
        Assert.InRange(Num(Probe(io.P("talks_nosilence.mp4"), "-show_entries format=duration")), 88, 94);   // all 52 kept: 51 × ~1.4 s and 20 s
    });

    [Fact]
    public void StabilizationAdvisor_FollowsTheMeasuredShake() => OnLab(async lab =>
    {
        var px = new List<double>();
        foreach (var (name, advice) in new[] { ("steady", "Nearly steady"), ("mild", "Moderate shake"), ("shaky", "Very shaky") })
        {
            var log = await Run(lab, "Stabilization Advisor", io.P(name + ".mp4"));
            Assert.Contains(advice, log);
            // The measured motion is read from the log; only the steady clip's value is checked,
            // and it must be exactly 0 since its window never moves.
            px.Add(Num(Regex.Match(log, @"motion: ([\d.]+)px").Groups[1].Value));
        }
        Assert.Equal(0, px[0]);
    });

    [Fact]
    public void UpscaleAB_PutsPlainAndAiSideBySide() => OnLab(async lab =>
    {
        Assert.Equal("✓ Left = lanczos, right = AI → clip_upscaleAB.png", await Run(lab, "Upscale A/B Compare", io.P("clip.mp4")));
        Assert.Equal("5120\n1440", Probe(io.P("clip_upscaleAB.png"), "-show_entries stream=width,height"));
        Assert.Equal("✕ Frame extract failed.", await Run(lab, "Upscale A/B Compare", io.P("steady.mp4")));   // 2 s: nothing at 5 s
        var model = Path.Combine(AiAnalyzer.ModelDir, "realesrgan-x4plus.onnx");
        // The model is renamed away for the check and renamed back in finally, so later tests find
        // it even if the assert fails.
        File.Move(model, model + ".off");
        try
        {
            Assert.Equal($"✕ Real-ESRGAN x4plus model not installed: put realesrgan-x4plus.onnx in {AiAnalyzer.ModelDir}",
                await Run(lab, "Upscale A/B Compare", io.P("clip.mp4")));   // not the progress line posted before
        }
        finally { File.Move(model + ".off", model); }
    });

    [Fact]
    public void SmartCrop_OffsetIsScaledToTheSourceWidth() => OnLab(async lab =>
    {
        // analysis at 640 px puts the window at 230; the 1280-px source doubles it
        Assert.Equal("✓ Smart crop (x=460) → wide_smartcrop.mp4", await Run(lab, "Smart 16:9 Crop", io.P("wide.mp4")));
        Assert.Equal("640\n360", Probe(io.P("wide_smartcrop.mp4"), "-show_entries stream=width,height"));   // 16:9
        // cropdetect with limit 100 finds the bright square in the first three frames of the crop.
        var box = ProcessOut(ToolPaths.FfmpegPath, $"-hide_banner -i \"{io.P("wide_smartcrop.mp4")}\" -frames:v 3 -vf cropdetect=limit=100:round=2:reset=1 -f null -");
        // 700 − 460 = 240 and 240 + 160 − 1 = 399: the square's first and last columns inside the
        // 640-px crop.
        Assert.Contains("x1:240 x2:399", box);                 // the square sits in the middle of the 640-px window
    });

    [Fact]
    public void SceneSummary_IsStored() => OnLab(async lab =>
    {
        var log = await Run(lab, "AI Scene Summary", io.P("clip.mp4"));
        Assert.StartsWith("✓ clip.mp4 (6 s) opens on ", log);
        // Substring(2) drops the tick and its space, so the store holds the log's sentence
        // exactly.
        Assert.Equal(log.Substring(2), AiMetaStore.Get(io.P("clip.mp4")).Summary);
    });

    [Fact]
    public void QualityScore_IsStoredAsTheBadge() => OnLab(async lab =>
    {
        var m = Regex.Match(await Run(lab, "AI Quality Score", io.P("clip.mp4")), @"^✓ Quality (\d+)/100 \((\w+)\) — badge saved to the Library\.$");
        Assert.True(m.Success);
        var stored = AiMetaStore.Get(io.P("clip.mp4")).QualityScore!.Value;
        // The number and word in the log must be what QualityScorer.Badge makes of the stored
        // score.
        Assert.Equal((m.Groups[1].Value, m.Groups[2].Value), QualityScorer.Badge(stored));
        Assert.InRange(stored, 1, 99);
    });

    [Fact]
    public void BestOfDay_RanksTheDayReusingStoredScores() => OnLab(async lab =>
    {
        var dir = TestEnv.NewDir("day");
        foreach (var n in new[] { "clip.mp4", "sunset.mp4", "wide.mp4" }) File.Copy(io.P(n), Path.Combine(dir, n));
        // wide.mp4 gets a stored score of 99 beforehand; it must come out first with exactly that
        // score, which shows the stored score was used as it was.
        AiMetaStore.SetQuality(Path.Combine(dir, "wide.mp4"), 99);
        var lines = (await Run(lab, "Best-of-Day", dir)).Split('\n');
        // The header holds today's date and the number of clips.
        Assert.Equal($"📅 {DateTime.Now:yyyy-MM-dd} (3 clips)", lines[0]);
        Assert.Equal("   1. wide.mp4 — 99/100", lines[1]);
        // One line per clip after the header.
        Assert.Equal(3, lines.Length - 1);
    });

    [Fact]
    public void Labels_ShowAllTheirLines_AndRunCoversNothing() => OnLab(async lab =>
    {
        await Run(lab, "AI Scene Summary", io.P("clip.mp4"));   // a log of several lines
        using var about = new AboutControl();
        // Wrapping labels, those given a maximum width, must be at least as tall as their
        // preferred height at their width, so no line of text is cut off.
        foreach (var l in TestEnv.All(lab).Concat(TestEnv.All(about)).OfType<Label>().Where(l => l.MaximumSize.Width > 0))
            Assert.True(l.Height >= l.GetPreferredSize(new Size(l.Width, 0)).Height, l.Text);
        // In every card, all controls but the Run button must end at or above the button's top
        // edge.
        foreach (var c in TestEnv.All(lab).OfType<ModernCard>())
            Assert.True(c.Controls.OfType<Control>().Where(x => x is not ModernButton).Max(x => x.Bottom) <= c.Controls.OfType<ModernButton>().Single().Top, c.Controls[^1].Text);
    });

    [Fact]
    public void Cards_EndInAPlainMessage_WithNoFileOrNotAVideo() => OnLab(async lab =>
    {
        Assert.Equal("✕ Pick a file first.", await Run(lab, "AI Quality Score", ""));
        Assert.Equal("✕ Pick a file first.", await Run(lab, "AI Auto-Chapters", ""));
        Assert.Equal("✕ No video stream found — is this a GoPro .360 / MP4 file?", await Run(lab, "AI Scene Summary", io.P("notes.txt")));
        Assert.Equal("✕ Pick a folder.", await Run(lab, "Best-of-Day", ""));
    });

    [Fact]
    public void SilenceParser_PairsStartsWithEnds_AndKeepsOnlyLongGaps()
    {
        // The last silence_start has no matching end and is dropped; the ffmpeg stats line between
        // is skipped.
        var log = "[silencedetect @ 0x55d] silence_start: 1.5\n[silencedetect @ 0x55d] silence_end: 3.02 | silence_duration: 1.52\n" +
                  "size=N/A time=00:00:06.00\n[silencedetect @ 0x55d] silence_start: 5.4";
        var s = Call<List<(double Start, double End)>>("ParseSilences", log);
        Assert.Equal(new[] { (1.5, 3.02) }, s);
        // InvertRanges returns the gaps between the given silences within the 10-s length.
        var keep = Call<List<(double Start, double End)>>("InvertRanges", new List<(double, double)> { (0.5, 2), (7, 9.6) }, 10.0);
        Assert.Equal(new[] { (2.0, 7.0) }, keep);                   // the first 0.5 s and last 0.4 s are too short to keep
    }

    [Fact]
    public void StabParser_ReadsVidstabFrames_AveragingEachFramesFields()
    {
        var trf = io.P("t.trf");
        // A vid.stab transform file: header lines, a frame with no fields, and two frames with LM
        // fields.
        File.WriteAllText(trf, "VID.STAB 1\n#      accuracy = 15\nFrame 1 (List 0 [])\n" +
            "Frame 2 (List 2 [(LM 3 -4 97 140 32 0.67 58.1),(LM -1 2 261 140 32 0.30 12.6)])\nFrame 3 (List 1 [(LM 0 -10 97 182 32 0.6 5.5)])\n");
        Assert.Equal(7.5, Call<double>("ParseStabMotion", trf));   // frames 2 (mean 5) and 3 (10); frame 1 has no fields
    }
}
