/*
 * Drives the FilmCraft editor section through its public commands and, via reflection, through the
 * timeline's protected mouse handlers. It then checks the resulting sequence model, status line
 * and monitor image. Editor builds a shown form around FilmCraftControl and can import a generated
 * clip, create a sequence and place the clip; most tests start from that state and read it back
 * through TimelineView.Sequence. Pump spins the message loop for asynchronous work such as
 * playback and export. The status texts asserted here are what the mock engine produces, and the
 * last test parses inspect JSON directly, with no UI.
 */
using System.Diagnostics;
using System.Reflection;
using DordaRia.Controls;
using DordaRia.Sections.FilmCraft;

namespace DordaRia.Tests;

public class FilmCraftTests
{
    const int Header = 92, Pps = 60, ClipY = 50; // TimelineView: header width, px per second, first video lane

    /// <summary>
    /// Depth-first search for the first T that satisfies when, or the first T at all when when is
    /// null; First throws if there is no match.
    /// </summary>
    static T Find<T>(Control root, Func<T, bool>? when = null) where T : Control =>
        All(root).OfType<T>().First(c => when?.Invoke(c) ?? true);

    /// <summary>
    /// Pre-order: each child comes before its own descendants.
    /// </summary>
    static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Invokes the protected handler named by what with a left-button event at the x position for
    /// sec. With the constants above, 3 s maps to 92 + 3 × 60 = 272 px.
    /// </summary>
    static void Mouse(TimelineView tv, string what, double sec, int y) =>
        typeof(TimelineView).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(tv, new object[] { new MouseEventArgs(MouseButtons.Left, 1, Header + (int)(sec * Pps), y, 0) });

    /// <summary>
    /// Runs DoEvents until until() holds or ms milliseconds pass; a timeout does not throw, so the
    /// asserts that follow report the failure.
    /// </summary>
    static void Pump(Func<bool> until, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>The section as MainForm builds it, in a shown form, with a sequence holding one placed clip.</summary>
    static (Form Form, FilmCraftControl Fc, TimelineView Tv, Label Status) Editor(bool place = true)
    {
        var form = new Form { Size = new Size(1400, 900) };
        var fc = new FilmCraftControl();
        form.Controls.Add(fc);
        form.Show();
        if (place)
        {
            fc.Import(new[] { MakeClip() });
            fc.NewSequence();
            fc.Place();
        }
        // The status line is the one Label that is a direct child of the section; Single throws if
        // that changes.
        return (form, fc, Find<TimelineView>(fc), fc.Controls.OfType<Label>().Single());
    }

    static string MakeClip()
    {
        var path = Path.Combine(Path.GetTempPath(), "filmcraft-test-clip.mp4");
        // The clip is generated once in the temp directory and reused by later tests and runs.
        if (File.Exists(path)) return path;
        // Runs ffmpeg from PATH, unlike the fixed path in ConvertTests; afterwards only the file's
        // existence is checked.
        var p = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y -f lavfi -i testsrc=size=64x36:rate=10:duration=1 -pix_fmt yuv420p \"{path}\"") { UseShellExecute = false });
        p!.WaitForExit();
        Assert.True(File.Exists(path));
        return path;
    }

    static FcClip[] Clips(TimelineView tv) => tv.Sequence!.VideoTracks.SelectMany(t => t.Clips).ToArray();

    static Color Pixel(Control c)
    {
        using var bmp = new Bitmap(c.Width, c.Height);
        c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
        // The centre pixel of the control rendered off-screen is enough to tell a drawn frame from
        // black, or from a different frame.
        return bmp.GetPixel(c.Width / 2, c.Height / 2);
    }

    [Fact]
    public void ImportNewSequencePlaceAndScrubShowsTheFrameInPreviewMode() => TestEnv.OnUi(() =>
    {
        var (form, fc, tv, status) = Editor(place: false);
        using var _ = form;
        Assert.StartsWith("Preview mode", status.Text);    // no filmcraft_orbit_ffi here: the mock engine runs it
        fc.Place();
        // Place without a sequence creates none.
        Assert.Null(tv.Sequence);
        fc.Import(new[] { MakeClip() });
        Assert.Single(Find<ListBox>(fc).Items);
        fc.NewSequence();
        fc.Place();
        fc.Place();                                         // placed at the playhead, which moved to the first clip's end
        // The second clip starts where the first ends, 10 s in.
        Assert.Equal(new[] { 0.0, 10.0 }, Clips(tv).Select(c => Math.Round(c.StartSec, 3)));
        Assert.Equal(20, tv.PlayheadSec, 3);

        var monitor = Find<MonitorView>(fc);
        Mouse(tv, "OnMouseDown", 3, 10);                    // click on the ruler
        Mouse(tv, "OnMouseUp", 3, 10);
        Assert.Equal(3, tv.PlayheadSec, 3);
        var at3 = Pixel(monitor);
        // At 3 s the monitor shows a decoded frame, not black.
        Assert.NotEqual(Color.Black.ToArgb(), at3.ToArgb());
        fc.SetPlayhead(5);
        // A different time gives a different centre pixel, so scrubbing redraws the monitor.
        Assert.NotEqual(at3, Pixel(monitor));
    });

    [Fact]
    public void RazorThenRippleDeleteTheSelectedClip() => TestEnv.OnUi(() =>
    {
        var (form, fc, tv, status) = Editor();
        using var _ = form;
        fc.Razor(4);
        // A cut at 4 s on the placed clip leaves pieces of 4 s and 6 s.
        Assert.Equal(new[] { 4.0, 6.0 }, Clips(tv).Select(c => Math.Round(c.EndSec - c.StartSec, 3)));
        fc.Razor(30);
        // A cut past the end finds no clip and only sets the status text.
        Assert.StartsWith("No clip to cut", status.Text);
        fc.RippleDelete();
        // With nothing selected, ripple delete asks for a selection instead of acting.
        Assert.StartsWith("Select clips", status.Text);

        Mouse(tv, "OnMouseDown", 2, ClipY);                 // select the first piece; ripple pulls the rest in
        Mouse(tv, "OnMouseUp", 2, ClipY);
        fc.RippleDelete();
        var left = Assert.Single(Clips(tv));
        Assert.Equal(0, left.StartSec, 3);
        Assert.Equal(6, left.EndSec, 3);
        // Deleted clips are removed from the selection.
        Assert.Empty(tv.SelectedClipIds);
    });

    [Fact]
    public void MarkersUndoAndRedoAnswerInTheStatusLine() => TestEnv.OnUi(() =>
    {
        var (form, fc, tv, status) = Editor(place: false);
        using var _ = form;
        fc.AddMarker();
        // Markers need a sequence; without one the status line says so.
        Assert.Equal("Create a sequence first.", status.Text);
        fc.NewSequence();
        fc.SetPlayhead(2.5);
        fc.AddMarker();
        // The status shows the marker time as hours, minutes and seconds with hundredths.
        Assert.Equal("Marker at 00:00:02.50.", status.Text);
        fc.UndoRedo(redo: false);
        Assert.Equal("Nothing to undo.", status.Text);
        fc.UndoRedo(redo: true);
        Assert.Equal("Nothing to redo.", status.Text);
    });

    [Fact]
    public void PlayRunsThePlayheadToTheEndAndStops() => TestEnv.OnUi(() =>
    {
        var (form, fc, tv, status) = Editor();
        using var _ = form;
        // Starting 0.4 s before the clip's end keeps the run short.
        fc.SetPlayhead(9.6);
        fc.TogglePlay();
        // While playing, the button reads Pause; the loop waits for it to read Play again.
        var play = Find<ModernButton>(fc, b => b.Text == "Pause");
        Pump(() => play.Text == "Play");
        Assert.Equal("Play", play.Text);
        // Playback stops exactly at the sequence end, 10 s.
        Assert.Equal(10, tv.PlayheadSec, 3);
    });

    [Fact]
    public void AMoveTheEngineRefusesShowsItsMessage() => TestEnv.OnUi(() =>
    {
        var (form, fc, tv, status) = Editor();
        using var _ = form;
        Mouse(tv, "OnMouseDown", 2, ClipY);                 // drag the clip 3 s right
        Mouse(tv, "OnMouseMove", 5, ClipY);
        Mouse(tv, "OnMouseUp", 5, ClipY);
        // The engine refuses timeline.move, so the section shows that message in the Danger colour
        // and leaves the clip at 0.
        Assert.Equal("timeline.move refused: mock: unknown command", status.Text);
        Assert.Equal(Theme.Danger, status.ForeColor);
        Assert.Equal(0, Clips(tv)[0].StartSec, 3);
    });

    /// <summary>
    /// Passes every call to a MockFilmCraftEngine while recording the JSON given to ExportStart and
    /// counting cancels, so the test can read what the dialog sent.
    /// </summary>
    sealed class Spy : IFilmCraftEngine
    {
        readonly MockFilmCraftEngine _m = new();
        public readonly List<string> Starts = new();
        public int Cancels;
        public bool IsAvailable => _m.IsAvailable;
        public string EngineVersion => _m.EngineVersion;
        public string LastError => _m.LastError;
        public string Exec(string command, object? paramsObj) => _m.Exec(command, paramsObj);
        public byte[]? RenderFrame(double seconds, float scale, out int w, out int h) => _m.RenderFrame(seconds, scale, out w, out h);
        public ulong ExportStart(string paramsJson) { Starts.Add(paramsJson); return _m.ExportStart(paramsJson); }
        public FilmCraftJobStatus ExportPoll(ulong jobId, out float progress, out double etaSecs) => _m.ExportPoll(jobId, out progress, out etaSecs);
        public bool ExportCancel(ulong jobId) { Cancels++; return _m.ExportCancel(jobId); }
    }

    [Fact]
    public void ExportDialogPresetsProgressAndCancelThatKeepsTheDialogOpen() => TestEnv.OnUi(() =>
    {
        var spy = new Spy();
        using var dlg = new FilmCraftExportDialog(spy, Path.Combine(Path.GetTempPath(), "fc-out.mp4"));
        dlg.Show();
        // In tree order, the second ComboBox is the preset list.
        var preset = All(dlg).OfType<ComboBox>().ElementAt(1);
        var go = Find<Button>(dlg, b => b.Text == "Export");
        var bar = Find<ProgressBar>(dlg);
        var scales = new List<string>();
        foreach (var i in new[] { 1, 2, 3 })
        {
            preset.SelectedIndex = i;
            go.PerformClick();
            // Export runs asynchronously, and the Export button is enabled again when the job
            // ends.
            Pump(() => go.Enabled);
            // A finished export leaves the bar at 1000.
            Assert.Equal(1000, bar.Value);
            scales.Add(System.Text.Json.Nodes.JsonNode.Parse(spy.Starts.Last())!["scale"]!.ToString());
        }
        Assert.Equal(new[] { "1", "2", "0.5" }, scales);     // 1080p, 4K, 720p draft

        go.PerformClick();
        var cancel = Find<Button>(dlg, b => b.Text == "Cancel export");
        // Cancelling mid-export calls ExportCancel once and turns the cancel button into Close.
        cancel.PerformClick();
        Assert.Equal(1, spy.Cancels);
        Assert.Equal(DialogResult.None, dlg.DialogResult);  // a modal dialog would close on any other result
        Assert.True(go.Enabled);
        Assert.Equal("Close", cancel.Text);
    });

    [Fact]
    public void SequenceInspectParsesTicksTracksMarkersAndRefusals()
    {
        // Times in the inspect JSON are ticks; dividing by TicksPerSecond gives seconds, so T / 2
        // reads as 0.5 s.
        const long T = FilmCraftTimeline.TicksPerSecond;
        var seq = FilmCraftTimeline.ParseSequenceInspect(
            $"{{\"id\":7,\"duration\":{3 * T},\"playhead\":{T / 2},\"settings\":{{\"fps\":25.0}}," +
            $"\"video\":[{{\"id\":2,\"items\":[{{\"clip\":9,\"start\":{2 * T},\"end\":{3 * T}}},{{\"clip\":8,\"start\":0,\"end\":{2 * T},\"link\":5}}]}}]," +
            $"\"audio\":[{{\"id\":3,\"muted\":true,\"items\":[]}}],\"markers\":[{{\"time\":{T},\"name\":\"m\"}}]}}")!;
        Assert.Equal(3, seq.DurationSec, 6);
        Assert.Equal(0.5, seq.PlayheadSec, 6);
        Assert.Equal(25, seq.Fps);
        // Clip 8 starts at 0 and clip 9 at 2 s; the parser lists them in that order even though
        // the JSON has clip 9 first.
        Assert.Equal(new ulong[] { 8, 9 }, seq.VideoTracks[0].Clips.Select(c => c.ClipId));
        Assert.Equal(5UL, seq.VideoTracks[0].Clips[0].LinkId);
        Assert.True(seq.AudioTracks.Single().Muted);
        Assert.Equal(1, seq.Markers.Single().Seconds, 6);
        // An ok:false reply, or text that is not JSON, gives null rather than an exception.
        Assert.Null(FilmCraftTimeline.ParseSequenceInspect("{\"ok\":false,\"error\":\"no sequence\"}"));
        Assert.Null(FilmCraftTimeline.ParseSequenceInspect("not json"));
        Assert.Empty(FilmCraftTimeline.ParseProjectInspect("{\"ok\":false}"));
    }
}
