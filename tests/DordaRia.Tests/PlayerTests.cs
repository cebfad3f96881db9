using System.Diagnostics;
using System.Reflection;
using DordaRia.Controls;
using DordaRia.Engine;
using DordaRia.Sections;
using DordaRia.Sections.Player;

namespace DordaRia.Tests;

/// <summary>
/// The pacing and timing checks below measure wall-clock time, so this collection runs with
/// parallelization turned off.
/// </summary>
[CollectionDefinition("player", DisableParallelization = true)]
public class PlayerCollection { }

/// <summary>Small videos made with lavfi: red then blue (0.5 s each, with sound) and a two-stream GoPro .360.</summary>
static class PlayerMedia
{
    /// <summary>
    /// Two 0.5 s colour halves at 25 fps over a 1 s tone, so frames switch from red to blue at 0.5
    /// s.
    /// </summary>
    public static string RedBlue() => Media.Make("red.mp4", "-f lavfi -i color=red:s=160x80:r=25:d=0.5 -f lavfi -i color=blue:s=160x80:r=25:d=0.5 " +
        "-f lavfi -i sine=d=1 -filter_complex [0:v][1:v]concat=n=2:v=1[v] -map [v] -map 2:a -pix_fmt yuv420p");
    /// <summary>
    /// mandelbrot has no length of its own, so -t 1 cuts both streams to 1 s.
    /// </summary>
    public static string Gopro() => Media.Make("GS010001.360", "-f lavfi -i testsrc2=s=408x128:r=30:d=1 -f lavfi -i mandelbrot=s=408x128:r=30 " +
        "-map 0:v -map 1:v -t 1 -c:v libx264 -preset ultrafast -pix_fmt yuv420p -f mov");
    /// <summary>
    /// Frame bytes are in B, G, R order, so index 2 is red and index 0 is blue. Only the first
    /// pixel is tested.
    /// </summary>
    public static bool IsRed(byte[] bgr) => bgr[2] > 200 && bgr[0] < 60;
    public static bool IsBlue(byte[] bgr) => bgr[0] > 200 && bgr[2] < 60;
}

[Collection("player")]
public class PlayerSectionTests
{
    static T F<T>(object o, string field) => (T)Media.Get(o, field)!;

    static bool Key(MainForm f, Keys k) => (bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!
        .Invoke(f, new object[] { new Message(), k })!;

    static (MainForm, PlayerControl) Form()
    {
        var f = new MainForm();
        f.Show();
        Media.UiThread();
        return (f, TestEnv.All(f).OfType<PlayerControl>().Single());
    }

    static string PlayText(PlayerControl pc) => F<ModernButton>(pc, "_btnPlay").Text;

    [Fact]
    public void OpenInPlayerShowsRedAsRedAndStopsAtTheEnd() => TestEnv.OnUi(() =>
    {
        var path = PlayerMedia.RedBlue();
        var (f, pc) = Form();
        using var _ = f;
        f.OpenInPlayer(path);
        var video = F<PictureBox>(pc, "_video");
        Media.Pump(() => video.Image != null && PlayText(pc).Contains("Pause"));
        Assert.True(pc.Visible && PlayText(pc).Contains("Pause"));
        Assert.Contains("red.mp4  •  160×80", F<Label>(pc, "_title").Text);
        var px = ((Bitmap)video.Image!).GetPixel(80, 40);
        Assert.True(px.R > 200 && px.B < 60, px.ToString());

        // At the end the button offers Play again and the playhead rewinds to zero, while the last
        // blue frame stays on screen.
        Media.Pump(() => PlayText(pc).Contains("Play"), 5000);
        Assert.Contains("Play", PlayText(pc));
        Assert.Equal(TimeSpan.Zero, F<PlayerEngine>(pc, "_engine").Position);
        var last = ((Bitmap)video.Image!).GetPixel(80, 40);
        Assert.True(last.B > 200 && last.R < 60, last.ToString()); // played through to the blue half
    });

    [Fact]
    public void DropOpensThenPauseAndTheSeekBarMoveThePlayhead() => TestEnv.OnUi(() =>
    {
        var path = PlayerMedia.RedBlue();
        var (f, pc) = Form();
        using var _ = f;
        f.NavigateTo("Player");
        // The first dropped path is not a video, so the real file after it must be the one that
        // opens.
        var drop = new DataObject(DataFormats.FileDrop, new[] { Path.ChangeExtension(path, ".txt"), path });
        Media.Raise(pc, "OnDragDrop", new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        var video = F<PictureBox>(pc, "_video");
        Media.Pump(() => video.Image != null);
        TestEnv.Click(F<ModernButton>(pc, "_btnPlay"));
        Media.Pump(() => PlayText(pc).Contains("Play"), 3000);
        var engine = F<PlayerEngine>(pc, "_engine");
        var shown = video.Image;
        // Pumps messages for 300 ms with no exit condition. A paused player must not replace the
        // shown frame during that time.
        Media.Pump(() => false, 300);
        Assert.Same(shown, video.Image); // paused: no more frames

        var seek = F<TrackBar>(pc, "_seek");
        // 700 is read as 0.7 of the duration in the assertion below. The seek is applied on mouse
        // release, so the release is raised by hand.
        seek.Value = 700;
        Media.Raise(seek, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        Media.Pump(() => engine.Position > TimeSpan.Zero, 3000);
        Assert.InRange(engine.Position.TotalSeconds, 0.7 * engine.Duration.TotalSeconds - 0.001, 0.7 * engine.Duration.TotalSeconds + 0.001);
        TestEnv.Click(F<ModernButton>(pc, "_btnPlay"));
        Media.Pump(() => !ReferenceEquals(shown, video.Image), 3000);
        var px = ((Bitmap)video.Image!).GetPixel(80, 40);
        Assert.True(px.B > 200 && px.R < 60, px.ToString()); // resumed at 0.7 s, in the blue half

        // 3700 s is 1 h 1 min 40 s, so the time label switches to hours. At 1 frame a second the
        // file stays small.
        f.OpenInPlayer(Media.Make("long.mp4", "-f lavfi -i color=red:s=16x16:r=1:d=3700 -pix_fmt yuv420p"));   // an hour and 100 s
        var time = F<Label>(pc, "_time");
        Media.Pump(() => time.Text.EndsWith("1:40"), 5000);
        Assert.EndsWith(" / 1:01:40", time.Text);
    });

    [Fact]
    public void Gopro360FallsBackToFlatTogglesAndGoesFullscreen() => TestEnv.OnUi(() =>
    {
        var path = PlayerMedia.Gopro();
        var (f, pc) = Form();
        using var _ = f;
        f.OpenInPlayer(path);
        var video = F<PictureBox>(pc, "_video");
        var viewer = F<Video360Viewer>(pc, "_viewer360");
        Media.Pump(() => video.Image != null && !viewer.Visible);
        Assert.True(video.Visible && !viewer.ViewAvailable); // no GL renderer here: the flat panorama shows
        Assert.Equal(new Size(256, 128), video.Image!.Size);  // two 128-high EAC streams unwrap to 256×128
        Assert.Contains("360°", F<Label>(pc, "_title").Text);

        var mode = F<ModernButton>(pc, "_btnViewMode");
        Assert.True(mode.Visible);
        TestEnv.Click(mode);
        Assert.Contains("Flat", mode.Text);
        TestEnv.Click(mode);
        Assert.Contains("3D", mode.Text);

        // F toggles fullscreen. The video moves to a borderless form, and it returns to the player
        // on the second press.
        Assert.True(Key(f, Keys.F));
        Assert.NotSame(pc, video.Parent);
        Assert.Equal(FormBorderStyle.None, ((Form)video.Parent!).FormBorderStyle);
        Assert.True(Key(f, Keys.F));
        Assert.Same(pc, video.Parent);
    });

    [Fact]
    public void SnapshotAndChapterKeysSaveAJpegAndAChapterAtThePlayhead() => TestEnv.OnUi(() =>
    {
        var path = PlayerMedia.RedBlue();
        var (f, pc) = Form();
        using var _ = f;
        f.OpenInPlayer(path);
        var engine = (PlayerEngine?)null;
        Media.Pump(() => (engine = F<PlayerEngine>(pc, "_engine")) != null && engine.Position.TotalSeconds > 0.3);
        // Pausing here makes the playhead read below match where the snapshot and the chapter are
        // taken.
        TestEnv.Click(F<ModernButton>(pc, "_btnPlay")); // pause at the playhead
        Media.Pump(() => PlayText(pc).Contains("Play"), 3000);
        double at = engine!.Position.TotalSeconds;

        var toasts = (List<Control>)typeof(ToastHost).GetField("Shown", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        int before = toasts.Count;
        Assert.True(Key(f, Keys.S));
        // The name rounds the playhead to whole seconds, so a playhead at 0.4 s gives red_0s.jpg.
        var jpg = Path.Combine(ToolPaths.AppDataDir, "snapshots", $"red_{at:0}s.jpg");
        Media.Pump(() => toasts.Count > before);
        Assert.True(File.Exists(jpg), jpg);
        // FF D8 is the JPEG start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(jpg).Take(2));

        Assert.True(Key(f, Keys.C));
        var chapter = Assert.Single(AiMetaStore.Get(path).Chapters);
        Assert.Equal(("Chapter 1", at), (chapter.Title, chapter.StartSec));
        // One toast for the snapshot and one for the chapter.
        Assert.Equal(before + 2, toasts.Count);
    });
}

/// <summary>The engine on its own: frames, clock, seek, pause, end and errors.</summary>
[Collection("player")]
public class PlayerEngineTests
{
    const string Ffmpeg = "/usr/bin/ffmpeg";

    static async Task<T> Within<T>(Task<T> task)
    {
        // Fails after 5 s instead of hanging on a task that never completes.
        Assert.True(await Task.WhenAny(task, Task.Delay(5000)) == task, "timed out");
        return await task;
    }

    [Fact]
    public async Task FramesArePacedBgrOfTheProbedSizeAndTheEndRewinds()
    {
        await using var engine = await PlayerEngine.OpenAsync(Ffmpeg, PlayerMedia.RedBlue(), CancellationToken.None);
        var frames = new List<(byte[] Data, double At)>();
        var ended = new TaskCompletionSource<bool>();
        var clock = new Stopwatch();
        engine.FrameReady += b => { lock (frames) frames.Add((b, clock.Elapsed.TotalSeconds)); };
        engine.PlaybackEnded += () => ended.TrySetResult(true);
        Assert.Equal((160, 80, false), (engine.FrameWidth, engine.FrameHeight, engine.Is360));

        clock.Start();
        await engine.PlayAsync();
        Assert.True(await Task.WhenAny(ended.Task, Task.Delay(8000)) == ended.Task, "no end of file");
        Assert.Equal(26, frames.Count);
        // Each frame is width × height × 3 bytes of BGR: 160 × 80 × 3 = 38,400.
        Assert.All(frames, f => Assert.Equal(160 * 80 * 3, f.Data.Length));
        // Each frame gets its own buffer, so a handler can keep one without the next frame
        // overwriting it.
        Assert.NotSame(frames[0].Data, frames[1].Data);
        Assert.True(PlayerMedia.IsRed(frames[0].Data) && PlayerMedia.IsBlue(frames[25].Data));
        // At 25 fps, 25 steps take 1 s, and the range leaves room for scheduling delay.
        Assert.InRange(frames[25].At - frames[0].At, 0.95, 1.4); // 25 frame steps at 25 fps
        Assert.Equal(TimeSpan.Zero, engine.Position);
    }

    [Fact]
    public async Task SeekWhilePlayingRestartsThereAndPauseHoldsThePlayhead()
    {
        await using var engine = await PlayerEngine.OpenAsync(Ffmpeg, PlayerMedia.RedBlue(), CancellationToken.None);
        byte[]? last = null;
        int count = 0;
        var first = new TaskCompletionSource<bool>();
        engine.FrameReady += b => { last = b; Interlocked.Increment(ref count); first.TrySetResult(true); };
        await engine.PlayAsync();
        await Within(first.Task);
        Assert.True(PlayerMedia.IsRed(last!));

        // 0.6 s is past the switch at 0.5 s, so the frames turn blue.
        await engine.SeekAsync(TimeSpan.FromSeconds(0.6));
        await Task.Delay(200);
        Assert.True(PlayerMedia.IsBlue(last!));
        await engine.PauseAsync();
        var held = engine.Position;
        int shown = count;
        Assert.InRange(held.TotalSeconds, 0.6, 1.0);
        await Task.Delay(300);
        Assert.Equal((shown, held), (count, engine.Position));

        await engine.SeekAsync(TimeSpan.FromSeconds(5)); // past the end: held at the end, still paused
        Assert.Equal((engine.Duration, shown), (engine.Position, count));
    }

    [Fact]
    public async Task UnreadableFilesEndInPlainMessagesAndPlaybackErrors()
    {
        var dir = TestEnv.NewDir("player");
        var text = Path.Combine(dir, "notes.mp4");
        File.WriteAllText(text, "not a video");
        var bad = await Assert.ThrowsAsync<InvalidOperationException>(() => PlayerEngine.OpenAsync(Ffmpeg, text, CancellationToken.None));
        Assert.StartsWith("Couldn't read that file — is it a video file?", bad.Message);

        var path = PlayerMedia.RedBlue();
        await using var engine = await PlayerEngine.OpenAsync(Ffmpeg, path, CancellationToken.None);
        var error = new TaskCompletionSource<Exception>();
        engine.PlaybackError += ex => error.TrySetResult(ex);
        // Overwriting the opened file makes the next start fail during playback instead of at
        // open.
        File.WriteAllText(path, "gone");
        await engine.PlayAsync();
        var ex = await Within(error.Task);
        Assert.Contains("may be corrupt or in an unsupported format", ex.Message);
        var again = new TaskCompletionSource<Exception>();
        // A second handler is needed to catch the retry's error, because the first completion
        // source is already set.
        engine.PlaybackError += e => again.TrySetResult(e);
        await engine.PlayAsync(); // a failed start leaves the engine able to try again
        await Within(again.Task);
    }
}
