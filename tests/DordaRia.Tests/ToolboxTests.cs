/*
 * Runs ffmpeg and ffprobe on small generated inputs to check the argument builders in ToolboxJobs
 * and ExportPresets, the watch-folder service and the toolbox UI. ToolboxInputs is a class
 * fixture: it makes the shared two-second clip once for the class, every test writes its outputs
 * into the same folder, and the folder is deleted at the end. Cap runs a tool through
 * PythonSidecar.RunCaptureAsync and joins the reported lines into one string. Make builds inputs
 * with Cap, and Ffmpeg runs job arguments through FfmpegRunner. Probe and Stat read stream entries
 * and per-frame signal statistics back from the outputs.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using DordaRia.Controls;
using DordaRia.Engine;
using DordaRia.Sections;

namespace DordaRia.Tests;

/// <summary>Tiny inputs made once with ffmpeg's lavfi sources.</summary>
public sealed class ToolboxInputs : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "toolbox-tests-" + Guid.NewGuid().ToString("N"));
    public string Clip => P("clip.mp4");   // 160x120, 2 s, 10 fps, keyframe every 5 frames, 440 Hz tone
    public ToolboxInputs()
    {
        Directory.CreateDirectory(Dir);
        // Built in the constructor, so the clip exists before any test of the class runs.
        // -shortest stops the output when the first stream ends.
        ToolboxTests.Make("-f lavfi -i testsrc2=s=160x120:r=10:d=2 -f lavfi -i sine=f=440:d=2 -g 5 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest", Clip);
    }
    public string P(string name) => Path.Combine(Dir, name);
    /// <summary>
    /// Folder removal errors are ignored so cleanup cannot fail the run.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

public class ToolboxTests : IClassFixture<ToolboxInputs>
{
    readonly ToolboxInputs _in;
    /// <summary>
    /// xUnit passes the same fixture instance to every test of this class.
    /// </summary>
    public ToolboxTests(ToolboxInputs inputs) => _in = inputs;

    sealed class Sink : IProgress<string>
    {
        public readonly List<string> Lines = new();
        public void Report(string s) { lock (Lines) Lines.Add(s); }
    }

    /// <summary>
    /// Blocks until the tool exits or the one-minute limit passes, with the temp folder as working
    /// directory. Stat relies on the result carrying ffmpeg's log output.
    /// </summary>
    static string Cap(string exe, string args)
    {
        var sink = new Sink();
        PythonSidecar.RunCaptureAsync(exe, args, Path.GetTempPath(), sink, TimeSpan.FromMinutes(1), default).GetAwaiter().GetResult();
        // Locked because reports may still arrive from another thread while the lines are joined.
        lock (sink.Lines) return string.Join("\n", sink.Lines);
    }

    /// <summary>
    /// -y overwrites earlier outputs, and "-loglevel error" keeps Cap's text to errors. The output
    /// path is quoted so paths with spaces survive.
    /// </summary>
    internal static void Make(string args, string output) => Cap(ToolPaths.FfmpegPath, "-hide_banner -loglevel error -y " + args + " \"" + output + "\"");

    /// <summary>
    /// The progress and log reports are discarded; only a normal completion matters here.
    /// </summary>
    static void Ffmpeg(string args, string output) =>
        FfmpegRunner.RunAsync(ToolPaths.FfmpegPath, args, 2, new Progress<double>(), new Progress<string>(), default, output).GetAwaiter().GetResult();

    /// <summary>ffprobe one entry of the first stream of a type (v/a/d) or of the format.</summary>
    static string Probe(string file, string entry, string sel = "v:0")
    {
        // Format entries are not tied to a stream, so only stream entries get a stream selector.
        var flag = entry.StartsWith("format=") ? "" : "-select_streams " + sel + " ";
        // Example: Probe(f, "width") builds "-v error -count_frames -select_streams v:0
        // -show_entries stream=width -of default=nw=1:nk=1" plus the file. nw=1:nk=1 prints bare
        // values, and -count_frames makes nb_read_frames available.
        var args = "-v error -count_frames " + flag + "-show_entries " + (entry.StartsWith("format=") ? entry : "stream=" + entry) + " -of default=nw=1:nk=1 \"" + file + "\"";
        return Cap("ffprobe", args).Split('\n')[0].Trim();
    }
    /// <summary>
    /// Invariant culture, because ffprobe always writes a dot as the decimal separator.
    /// </summary>
    static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>A signalstats value (YAVG, YMAX…) of each of the first frames.</summary>
    static double[] Stat(string file, string key, int frames = 2)
    {
        // metadata=print logs each frame's signalstats value; -frames:v limits decoding and "-f
        // null -" discards the picture.
        var err = Cap(ToolPaths.FfmpegPath, $"-hide_banner -i \"{file}\" -vf signalstats,metadata=print:key=lavfi.signalstats.{key} -frames:v {frames} -f null -");
        // Each "KEY=number" in the log becomes one value, in frame order.
        return Regex.Matches(err, key + @"=([\d.]+)").Cast<Match>().Select(m => Num(m.Groups[1].Value)).ToArray();
    }

    [Fact]
    public void QuickCutCopiesTheRequestedSpan()
    {
        var o = _in.P("cut.mp4");
        Ffmpeg(ToolboxJobs.QuickCutArgs(_in.Clip, 0.5, 1, o), o);
        // About one second is expected. The 0.9–1.3 band allows a stream-copy cut to snap to the
        // clip's keyframes, which come every 0.5 s.
        Assert.InRange(Num(Probe(o, "format=duration")), 0.9, 1.3);
        Assert.Equal("h264", Probe(o, "codec_name"));
    }

    [Fact]
    public void GifAndWebpLoopTheSpanAtTheWidth()
    {
        string pal = _in.P("pal.png"), gif = _in.P("c.gif"), webp = _in.P("c.webp");
        // The GIF takes two passes: a palette image first, then an encode that uses it.
        Ffmpeg(ToolboxJobs.GifPaletteArgs(_in.Clip, 0, 1, 80, 10, pal), pal);
        Ffmpeg(ToolboxJobs.GifEncodeArgs(_in.Clip, pal, 0, 1, 80, 10, gif), gif);
        Assert.Equal("80", Probe(gif, "width"));
        // 10 fps over a one-second span gives 10 frames.
        Assert.Equal("10", Probe(gif, "nb_read_frames"));
        Ffmpeg(ToolboxJobs.WebpArgs(_in.Clip, 0, 1, 80, 10, webp), webp);
        var bytes = File.ReadAllBytes(webp);
        // A WebP file starts with "RIFF"; bytes 8–11 hold "WEBP", after the four-byte size field.
        Assert.Equal("RIFFWEBP", System.Text.Encoding.ASCII.GetString(bytes, 0, 4) + System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
        // An animated WebP has one ANMF chunk per frame, so 10 chunks means 10 frames.
        Assert.Equal(10, Regex.Matches(System.Text.Encoding.ASCII.GetString(bytes), "ANMF").Count);
    }

    [Fact]
    public void TimelapseTakesEveryStillMatchingThePattern()
    {
        var dir = _in.P("stills");
        Directory.CreateDirectory(dir);
        // Six frames at 6 fps over one second give img_01.jpg to img_06.jpg. The PNG beside them
        // must not match "*.jpg".
        Make("-f lavfi -i testsrc2=s=96x64:r=6:d=1", Path.Combine(dir, "img_%02d.jpg"));
        Make("-f lavfi -i testsrc2=s=96x64:d=1 -frames:v 1", Path.Combine(dir, "other.png"));
        var o = _in.P("timelapse.mp4");
        Ffmpeg(ToolboxJobs.TimelapseArgs(dir, "*.jpg", 6, 64, o), o);
        // Exactly 6 frames shows every JPEG was taken and the PNG was not.
        Assert.Equal("6", Probe(o, "nb_read_frames"));
        Assert.Equal("64", Probe(o, "width"));
    }

    [Fact]
    public void SnapshotWritesOneScaledStill()
    {
        var o = _in.P("snap.jpg");
        Ffmpeg(ToolboxJobs.SnapshotArgs(_in.Clip, 1, 64, o), o);
        Assert.Equal("mjpeg", Probe(o, "codec_name"));
        // Scaling 160×120 to width 64 keeps the aspect ratio: 64 × 120 / 160 = 48.
        Assert.Equal("48", Probe(o, "height"));
    }

    [Fact]
    public void SubtitlesAreBurnedIntoThePicture()
    {
        string black = _in.P("black.mp4"), srt = _in.P("s.srt"), o = _in.P("subbed.mp4");
        Make("-f lavfi -i color=black:s=160x120:r=10:d=1 -c:v libx264 -pix_fmt yuv420p", black);
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:05,000\nHELLO\n\n");
        Ffmpeg(ToolboxJobs.SubtitleBurnArgs(black, srt, o), o);
        // The black source has no bright pixel, and the burned caption must add near-white ones to
        // the first frame.
        Assert.True(Stat(black, "YMAX")[0] < 40);
        Assert.True(Stat(o, "YMAX")[0] > 150);
    }

    [Fact]
    public void AudioSwapKeepsTheVideoAndDelaysTheNewSound()
    {
        string wav = _in.P("music.wav"), o = _in.P("swap.mp4");
        Make("-f lavfi -i sine=f=880:d=3", wav);
        Ffmpeg(ToolboxJobs.AudioSwapArgs(_in.Clip, wav, 0.5, o), o);
        Assert.Equal("h264", Probe(o, "codec_name"));
        // An offset of 0.5 s must appear as the audio stream's start time, while the video stays
        // h264.
        Assert.InRange(Num(Probe(o, "start_time", "a:0")), 0.4, 0.6);
    }

    [Fact]
    public void EveryExportPresetEncodes()
    {
        var tiny = _in.P("tiny.mp4");
        // A 0.2 s clip keeps each preset's encode short.
        Make("-f lavfi -i testsrc2=s=160x120:r=10:d=0.2 -f lavfi -i sine=d=0.2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest", tiny);
        foreach (var p in ExportPresets.BuiltIn)
        {
            // The Crf and Scale values make each preset's output name distinct; the colon is
            // removed from the file name.
            var o = _in.P("preset-" + p.Crf + p.Scale.Replace(":", "") + ".mp4");
            Ffmpeg(ExportPresets.BuildArgs(p, tiny, o), o);
            Assert.Equal(p.VideoCodec == "libx265" ? "hevc" : "h264", Probe(o, "codec_name"));
            // A Scale starting with "iw" keeps the input width of 160. A "W:H" scale must produce
            // width W.
            Assert.Equal(p.Scale.StartsWith("iw") ? "160" : p.Scale.Split(':')[0], Probe(o, "width"));
            // Each preset's audio codec name must match what ffprobe reports for the first audio
            // stream.
            Assert.Equal(p.AudioCodec, Probe(o, "codec_name", "a:0"));
        }
    }

    [Fact]
    public void WatchFolderReportsOnlyMediaDroppedIn()
    {
        var dir = _in.P("watch");
        Directory.CreateDirectory(dir);
        using var w = new WatchFolderService();
        var got = new TaskCompletionSource<IReadOnlyList<string>>();
        // The lambda reads the variable got when the event fires, so replacing got below redirects
        // the next report.
        w.FilesArrived += f => got.TrySetResult(f);
        w.Start(dir);
        File.WriteAllText(Path.Combine(dir, "a.MP4"), "x");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
        File.WriteAllText(Path.Combine(dir, "b.srt"), "x");
        Assert.True(got.Task.Wait(TimeSpan.FromSeconds(10)));
        // Only media and subtitle files are reported, and extension case does not matter; the .txt
        // file is left out.
        Assert.Equal(new[] { "a.MP4", "b.srt" }, got.Task.Result.Select(Path.GetFileName).OrderBy(n => n));
        got = new();
        // Eight writes 400 ms apart keep c.mp4 growing for about 3.2 s. It must not be reported
        // until writing stops.
        using (var fs = File.Create(Path.Combine(dir, "c.mp4")))          // written for longer than the quiet period
            for (int i = 0; i < 8; i++) { Thread.Sleep(400); fs.WriteByte(1); fs.Flush(); }
        Assert.False(got.Task.IsCompleted);
        Assert.True(got.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("c.mp4", Path.GetFileName(got.Task.Result.Single()));
        // Starting on a folder that does not exist throws instead of watching nothing.
        Assert.Throws<DirectoryNotFoundException>(() => w.Start(_in.P("missing")));
    }

    [Fact]
    public void HorizonRollsThePanoramaInPlace()
    {
        string pano = _in.P("pano.mp4"), o = _in.P("level.mp4");
        Make("-f lavfi -i testsrc2=s=128x64:r=10:d=0.3 -c:v libx264 -pix_fmt yuv420p", pano);
        // The width is kept. A PSNR under 25 dB against the source shows the picture actually
        // moved.
        Ffmpeg(ToolboxJobs.HorizonArgs(pano, 0, 30, o), o);
        Assert.Equal("128", Probe(o, "width"));
        var psnr = Cap(ToolPaths.FfmpegPath, $"-hide_banner -i \"{pano}\" -i \"{o}\" -lavfi psnr -f null -");
        Assert.True(Num(Regex.Match(psnr, @"average:([\d.]+)").Groups[1].Value) < 25);
    }

    [Fact]
    public void RotateFlipPresetsTurnTheFrame()
    {
        int i = 0;
        foreach (var (label, filter) in ToolboxJobs.RotateFlipPresets)
        {
            var o = _in.P("rot" + i++ + ".mp4");
            Ffmpeg(ToolboxJobs.RotateFlipArgs(_in.Clip, filter, o), o);
            // Turning 160×120 by 90 degrees gives width 120; flips and other turns keep 160.
            Assert.Equal(label.StartsWith("Rotate 90") ? "120" : "160", Probe(o, "width"));
        }
    }

    [Fact]
    public void ScopesDrawWaveformBesideVectorscope()
    {
        var o = _in.P("scopes.png");
        Ffmpeg(ToolboxJobs.ScopesArgs(_in.Clip, 0.5, o), o);
        // The scopes image has a fixed 416×256 canvas, whatever the clip size.
        Assert.Equal("416", Probe(o, "width"));
        Assert.Equal("256", Probe(o, "height"));
    }

    [Fact]
    public void TelemetryProbeFindsGpmdAfterTimecodeAndExtractsItsBytes()
    {
        // A GoPro-like file: video, then a tmcd track, then the gpmd (GPMF) data track.
        string bin = _in.P("gpmf.bin"), mov = _in.P("g.mov"), gopro = _in.P("gopro.mp4"), o = _in.P("telemetry.bin");
        var payload = System.Text.Encoding.ASCII.GetBytes("DEVC\0\u0001\0\u0010STRMGPS5 test payload...");
        File.WriteAllBytes(bin, payload);
        // Muxes the clip's video with the raw bytes as a gpmd-tagged data stream and adds a
        // timecode track.
        Make($"-i \"{_in.Clip}\" -f data -i \"{bin}\" -map 0:v -map 1 -c copy -tag:d gpmd -timecode 00:00:00:00 -f mov", mov);
        // Remapping reorders the streams so the tmcd track comes before the gpmd stream.
        Make($"-i \"{mov}\" -map 0:v -map 0:2 -map 0:1 -c copy -f mov", gopro);
        var probe = Cap("ffprobe", ToolboxJobs.TelemetryProbeArgs(gopro));
        // Video comes first in the file, yet stream 0 here is tmcd. Indexes in this probe
        // therefore count only the streams it selects.
        Assert.Contains("streams.stream.0.codec_tag_string=\"tmcd\"", probe);
        Assert.Contains("streams.stream.1.codec_tag_string=\"gpmd\"", probe);
        Ffmpeg(ToolboxJobs.TelemetryExtractArgs(gopro, 1, o), o);
        // Extracting index 1 must return the payload byte for byte.
        Assert.Equal(payload, File.ReadAllBytes(o));
    }

    [Fact]
    public void LongExposureBlendsWithoutCuttingTheClip()
    {
        var o = _in.P("long.mp4");
        Ffmpeg(ToolboxJobs.LongExposureArgs(_in.Clip, 8, o), o);
        // 20 frames is the full 2 s at 10 fps, so blending drops no frames.
        Assert.Equal("20", Probe(o, "nb_read_frames"));
    }

    [Fact]
    public void InspectListsEveryStream()
    {
        var json = Cap("ffprobe", ToolboxJobs.InspectArgs(_in.Clip));
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        Assert.Equal(2, doc.RootElement.GetProperty("streams").GetArrayLength());
        // Two streams (video and audio), and the duration is returned as a string.
        Assert.Equal("2.000000", doc.RootElement.GetProperty("format").GetProperty("duration").GetString());
    }

    [Fact]
    public void LoudnessReadsIntegratedAndRangeFromFfmpeg()
    {
        var v = ToolboxJobs.ParseLoudness(Cap(ToolPaths.FfmpegPath, ToolboxJobs.LoudnessArgs(_in.Clip)));
        Assert.EndsWith("LUFS", v["I"]);
        Assert.EndsWith("LU", v["LRA"]);
        Assert.EndsWith("dBFS", v["Peak"]);
        // LRA must be among the first four keys, which shows the parser keeps ffmpeg's order.
        Assert.Contains(v.Keys.Take(4), k => k == "LRA");
        var silent = _in.P("silent.mp4");
        Make("-f lavfi -i testsrc2=s=64x48:r=10:d=0.3 -c:v libx264 -pix_fmt yuv420p", silent);
        // A clip with no audio stream yields an empty result.
        Assert.Empty(ToolboxJobs.ParseLoudness(Cap(ToolPaths.FfmpegPath, ToolboxJobs.LoudnessArgs(silent))));
    }

    [Fact]
    public void LoudnessSummaryParserSkipsHeadersAndTheLinesBefore()
    {
        // Trace: lines before "Summary:" are ignored. Header lines that end in a colon add no key.
        // The "\r" is trimmed, so the keys come out as I, Threshold and LRA.
        var v = ToolboxJobs.ParseLoudness("  Stream #0:1: Audio: aac\n[Parsed_ebur128_0 @ 0x5581] Summary:\n\n  Integrated loudness:\n    I:         -21.8 LUFS\r\n    Threshold: -31.8 LUFS\n\n  Loudness range:\n    LRA:        20.0 LU\n");
        Assert.Equal(new[] { "I", "Threshold", "LRA" }, v.Keys);
        Assert.Equal("-21.8 LUFS", v["I"]);
        // Text without a summary gives an empty result.
        Assert.Empty(ToolboxJobs.ParseLoudness("Input #0, mov: Duration: 00:00:02.00\n"));
    }

    [Fact]
    public void DedupDropsRepeatedFrames()
    {
        string dupes = _in.P("dupes.mp4"), o = _in.P("dedup.mp4");
        // testsrc2 at 2 fps for 2 s makes 4 pictures; fps=10 repeats each one five times, giving
        // 20 frames.
        Make("-f lavfi -i testsrc2=s=96x64:r=2:d=2 -vf fps=10 -c:v libx264 -pix_fmt yuv420p", dupes);
        Ffmpeg(ToolboxJobs.DedupArgs(dupes, 0.12, o), o);
        // After dedup, between 3 and 8 frames must remain, close to the 4 distinct pictures.
        Assert.InRange(int.Parse(Probe(o, "nb_read_frames")), 3, 8);
    }

    [Fact]
    public void ReversePlaysTheClipBackwards()
    {
        string fade = _in.P("fade.mp4"), o = _in.P("rev.mp4");
        // The white clip fades in over its first 20 frames (all 2 s), so it starts dark and ends
        // bright.
        Make("-f lavfi -i color=white:s=64x48:r=10:d=2,fade=in:0:20 -f lavfi -i sine=d=2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest", fade);
        Ffmpeg(ToolboxJobs.ReverseArgs(fade, o), o);
        // Reversed, the first frame is the source's brightest, so its mean luma must be over 100
        // above the source's first frame.
        Assert.True(Stat(o, "YAVG")[0] > Stat(fade, "YAVG")[0] + 100);
    }

    [Fact]
    public void DeflickerEvensOutAlternatingExposure()
    {
        string flicker = _in.P("flicker.mp4"), o = _in.P("deflicker.mp4");
        // The brightness adds 0.2 on every odd frame, so luma alternates from one frame to the
        // next.
        Make("-f lavfi -i \"color=gray:s=64x48:r=10:d=1,eq=eval=frame:brightness='0.2*mod(n,2)'\" -c:v libx264 -pix_fmt yuv420p", flicker);
        Ffmpeg(ToolboxJobs.DeflickerArgs(flicker, 5, o), o);
        // Measures the luma jump between the third and fourth frames.
        double Swing(string f) { var y = Stat(f, "YAVG", 4); return Math.Abs(y[3] - y[2]); }
        Assert.True(Swing(o) < Swing(flicker) / 2);
    }

    [Fact]
    public void RetimeStretchesVideoAndAudioToTheTarget()
    {
        var o = _in.P("retime.mp4");
        Ffmpeg(ToolboxJobs.RetimeArgs(_in.Clip, 2, 8, o), o);   // 0.25× needs a chain of atempo steps
        // Stretching 2 s to 8 s must put both video and audio within 0.4 s of 8 s.
        Assert.InRange(Num(Probe(o, "duration")), 7.6, 8.4);
        Assert.InRange(Num(Probe(o, "duration", "a:0")), 7.6, 8.4);
    }

    [Fact]
    public void RenamePatternFillsTokensAndKeepsOneExtension()
    {
        var taken = new DateTime(2024, 5, 6, 7, 8, 9);
        // Trace: {date} gives 2024-05-06, {counter:3} gives 007, {parent} gives Trip, {name} gives
        // GX01 and {ext} gives .MP4.
        Assert.Equal("2024-05-06_007_Trip-GX01.MP4", ToolboxJobs.ApplyRenamePattern("{date}_{counter:3}_{parent}-{name}{ext}", "/x/Trip/GX01.MP4", taken, 7));
        // {time} gives 07-08-09. The slash in the pattern becomes "_". Because the pattern has no
        // {ext}, .MP4 is added once at the end.
        Assert.Equal("07-08-09 GX01_0012.MP4", ToolboxJobs.ApplyRenamePattern("{time} {name}/{counter:4}", "/x/Trip/GX01.MP4", taken, 12));
        // A bare {counter} pads to three digits (42 gives 042), and the extension is still added.
        Assert.Equal("GX01_042.MP4", ToolboxJobs.ApplyRenamePattern("{name}_{counter}", "/x/GX01.MP4", taken, 42));
    }

    [Fact]
    public void EveryCardRunWithoutInputSaysPickAFile() => TestEnv.OnUi(() =>
    {
        using var box = new ToolboxControl();
        var cards = box.Controls[0].Controls.Cast<Control>().ToList();
        // The toolbox lays out 20 cards in its first child.
        Assert.Equal(20, cards.Count);
        var click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (var card in cards)
        {
            // Each card's button is its first child and its status label its second. Running any
            // card with no input must set that label.
            click.Invoke((ModernButton)card.Controls[0], new object[] { EventArgs.Empty });
            Assert.Equal("✕ Pick a file first.", card.Controls[1].Text);
        }
    });
}
