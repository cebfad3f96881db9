/*
 * Drives UploadControl and its helpers YouTubeAuth, YouTubeUpload and ThumbPicker. Uploads land as
 * files in the folder named by DORDARIA_YOUTUBE_DIR, and app data is redirected through
 * XDG_DATA_HOME into a per-test temp root. The constructor sets both variables; Dispose restores
 * XDG_DATA_HOME, clears the others and removes the root. Because these variables are process-wide,
 * the "upload" collection keeps these tests from running in parallel with others. Most tests run
 * as scripts on the shared UI thread, make real clips with ffmpeg, and check labels, boxes and the
 * uploaded files.
 */
using System.Diagnostics;
using DordaRia.Controls;
using DordaRia.Sections;

namespace DordaRia.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside other collections, which
/// would otherwise see the changed environment variables.
/// </summary>
[CollectionDefinition("upload", DisableParallelization = true)]
public class UploadCollection { }

/// <summary>The Upload section's jobs on the YouTube stand-in, with app data and the upload folder in a temp dir.</summary>
[Collection("upload")]
public class UploadTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "upload-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The previous value is kept so Dispose can put it back for later tests.
    /// </summary>
    readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    string Uploads => Path.Combine(_root, "yt");

    public UploadTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        Environment.SetEnvironmentVariable("DORDARIA_YOUTUBE_DIR", Uploads);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        Environment.SetEnvironmentVariable("DORDARIA_YOUTUBE_DIR", null);
        // Only the cancel test sets the upload rate, but it is cleared after every test.
        Environment.SetEnvironmentVariable("DORDARIA_YOUTUBE_KBPS", null);
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>
    /// Find searches all descendants by Name; Single fails if the name matches no control or more
    /// than one.
    /// </summary>
    static T Get<T>(Control c, string name) where T : Control => (T)c.Controls.Find(name, true).Single();

    string MakeVideo(string name, string source)
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, name);
        // Renders the given lavfi source to H.264 and waits for ffmpeg. The existence check
        // catches a failed render early.
        using var p = Process.Start(new ProcessStartInfo(ToolPaths.FfmpegPath,
            $"-hide_banner -loglevel error -y -f lavfi -i \"{source}\" -c:v libx264 -pix_fmt yuv420p \"{path}\"") { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.True(File.Exists(path));
        return path;
    }

    // A new control installs the WinForms context on this thread, which nothing pumps here: keep the test's own.
    static UploadControl New()
    {
        // The context is saved before construction and restored afterwards.
        var context = SynchronizationContext.Current;
        var c = new UploadControl();
        SynchronizationContext.SetSynchronizationContext(context);
        return c;
    }

    UploadControl SignedIn()
    {
        var c = New();
        Get<TextBox>(c, "clientId").Text = "42-test.apps.googleusercontent.com";
        Get<TextBox>(c, "clientSecret").Text = "secret-42";
        // Writes the credentials to disk; a second section must read them back from under the
        // redirected data folder.
        c.SaveCredentials();
        return c;
    }

    /// <summary>
    /// Returns an empty list when nothing was ever uploaded and the folder does not exist.
    /// </summary>
    string[] Uploaded() => Directory.Exists(Uploads) ? Directory.GetFiles(Uploads).Select(Path.GetFileName).OrderBy(n => n).ToArray()! : Array.Empty<string>();

    [Fact]
    public void SavedCredentialsComeBackInANewSection() => TestEnv.OnUi(() =>
    {
        SignedIn();
        Assert.StartsWith(Path.Combine(_root, "data"), YouTubeAuth.CredentialsPath);
        var again = New();
        Assert.Equal("42-test.apps.googleusercontent.com", Get<TextBox>(again, "clientId").Text);
        Assert.Equal("secret-42", Get<TextBox>(again, "clientSecret").Text);
    });

    [Fact]
    public void ReadOnlyBoxesAreDarkLikeTheInputs() => TestEnv.OnUi(() =>
    {
        var c = New();
        Assert.Equal(Theme.Bg2, Get<TextBox>(c, "videoId").BackColor);
        Assert.Equal(Theme.Bg2, Get<TextBox>(c, "address").BackColor);
    });

    [Fact]
    public void SignInKeepsItsTokenInTheTokenStore() => TestEnv.OnUi(async () =>
    {
        var c = SignedIn();
        await c.SignInAsync();
        Assert.Equal("Signed in.", Get<Label>(c, "account").Text);
        // Signing in leaves exactly one file in the token store.
        Assert.Single(Directory.GetFiles(YouTubeAuth.TokenStorePath));
    });

    [Fact]
    public void SignInWithoutClientIdSaysSoAndStoresNothing() => TestEnv.OnUi(async () =>
    {
        var c = New();
        Get<TextBox>(c, "clientSecret").Text = "secret-only";
        await c.SignInAsync();
        Assert.Equal("YouTube client ID / secret are not set.", Get<Label>(c, "account").Text);
        // Passes whether the token store folder is missing or empty.
        Assert.False(Directory.Exists(YouTubeAuth.TokenStorePath) && Directory.GetFiles(YouTubeAuth.TokenStorePath).Any());
    });

    [Fact]
    public void UploadSendsTheVideoWithItsMetadataAndShowsTheId() => TestEnv.OnUi(async () =>
    {
        var video = MakeVideo("ride.mp4", "testsrc=s=160x90:r=10:d=1");
        var c = SignedIn();
        Get<TextBox>(c, "file").Text = video;
        Get<TextBox>(c, "title").Text = "Ride";
        // The stored tags come out as ["gopro","360"]: each entry is trimmed and empty ones are
        // dropped.
        Get<TextBox>(c, "tags").Text = "gopro, , 360 ";
        Get<ComboBox>(c, "privacy").SelectedItem = "private";
        await c.UploadAsync(); // signs in on the way

        var id = Get<TextBox>(c, "videoId").Text;
        // Video ids are 11 characters long, and the address is built from the id.
        Assert.Equal(11, id.Length);
        Assert.Equal("https://www.youtube.com/watch?v=" + id, Get<TextBox>(c, "address").Text);
        Assert.Equal("Uploaded.", Get<Label>(c, "status").Text);
        for (var end = DateTime.Now.AddSeconds(5); Get<ModernProgressBar>(c, "progress").Fraction != 1 && DateTime.Now < end;) await Task.Delay(50);
        Assert.Equal(1, Get<ModernProgressBar>(c, "progress").Fraction);   // the last progress line is posted to this (UI) thread
        // The uploaded file is stored as id.mp4 with the source's exact bytes; the metadata goes
        // to id.json beside it.
        Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(Path.Combine(Uploads, id + ".mp4")));
        var meta = File.ReadAllText(Path.Combine(Uploads, id + ".json"));
        Assert.Contains("\"Tags\":[\"gopro\",\"360\"]", meta);
        Assert.Contains("\"PrivacyStatus\":\"private\"", meta);
    });

    [Fact]
    public void CancelMidUploadLeavesNothingBehind() => TestEnv.OnUi(async () =>
    {
        var video = MakeVideo("long.mp4", "testsrc=s=160x90:r=10:d=2");
        // The rate is a third of the file size in KiB, with a minimum of 1. A 300 KiB file gives
        // 100, so the upload spans about three units of time and the 400 ms wait lands inside it.
        Environment.SetEnvironmentVariable("DORDARIA_YOUTUBE_KBPS", Math.Max(1, new FileInfo(video).Length / 1024 / 3).ToString());
        var c = SignedIn();
        await c.SignInAsync();
        Get<TextBox>(c, "file").Text = video;
        Get<TextBox>(c, "title").Text = "Long";
        var upload = c.UploadAsync();
        await Task.Delay(400);
        Assert.Contains("Uploading", Get<Label>(c, "status").Text);
        c.CancelUpload();
        await upload;
        Assert.Equal("Upload cancelled.", Get<Label>(c, "status").Text);
        Assert.Equal("", Get<TextBox>(c, "videoId").Text);
        // After the cancel, no id is shown and no partial file is left in the upload folder.
        Assert.Empty(Uploaded());
    });

    [Fact]
    public void UploadWithoutTitleOrFileEndsInAPlainMessage() => TestEnv.OnUi(async () =>
    {
        var video = MakeVideo("untitled.mp4", "testsrc=s=160x90:r=10:d=1");
        var c = SignedIn();
        Get<TextBox>(c, "file").Text = video;
        await c.UploadAsync();
        // The title is checked before the file: the file exists here, yet the title message wins.
        Assert.Equal("Give the video a title first.", Get<Label>(c, "status").Text);
        Get<TextBox>(c, "title").Text = "Gone";
        Get<TextBox>(c, "file").Text = video + ".missing";
        await c.UploadAsync();
        // With a title set, a path that does not exist gives the file message instead.
        Assert.Equal("Video file not found.", Get<Label>(c, "status").Text);
        Assert.Empty(Uploaded());
    });

    [Fact]
    public void ChoosingAnotherVideoDropsThePickedThumbnail() => TestEnv.OnUi(async () =>
    {
        string first = MakeVideo("first.mp4", "testsrc=s=160x90:r=10:d=1"), second = MakeVideo("second.mp4", "testsrc2=s=160x90:r=10:d=1");
        var c = SignedIn();
        // The browse button is found by its text. MixerTests.Pick is called before each click that
        // opens the "Open" dialog.
        var browse = TestEnv.All(c).OfType<ModernButton>().Single(b => b.Text == "Choose MP4…");
        MixerTests.Pick("Open", first);
        TestEnv.Click(browse);
        // The timer waits for the visible thumbnail dialog, clicks its first frame and then "Use
        // this frame". It disposes itself so it acts only once.
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Pick a thumbnail" && f.Visible);
            if (dlg is null) return;
            t.Dispose();
            TestEnv.Click(TestEnv.All(dlg).OfType<PictureBox>().First());
            TestEnv.Click(TestEnv.All(dlg).OfType<ModernButton>().Single(b => b.Text == "Use this frame"));
        };
        t.Start();
        await c.PickThumbnailAsync();
        Assert.Equal("Thumbnail picked.", Get<Label>(c, "thumb").Text);

        MixerTests.Pick("Open", second);
        TestEnv.Click(browse);
        // Choosing another file clears the thumbnail label and the preview image.
        Assert.Equal((second, "", null), (Get<TextBox>(c, "file").Text, Get<Label>(c, "thumb").Text, TestEnv.All(c).OfType<PictureBox>().Single().Image));
        Get<TextBox>(c, "title").Text = "Second";
        await c.UploadAsync();
        Assert.Equal("Uploaded.", Get<Label>(c, "status").Text);
        // No .jpg reached the upload folder, so the dropped thumbnail was not sent.
        Assert.DoesNotContain(Uploaded(), n => n.EndsWith(".jpg"));

        Get<TextBox>(c, "file").Text = MakeVideo("hours.mp4", "color=s=16x16:r=1:d=7200");   // two hours: the last cell is at 1:55:00
        string[] stamps = { };
        var t2 = new System.Windows.Forms.Timer { Interval = 100 };
        t2.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Pick a thumbnail" && f.Visible);
            if (dlg is null) return;
            t2.Dispose();
            // Labels containing a colon are the filmstrip's timestamps; the dialog is then closed
            // without picking.
            stamps = TestEnv.All(dlg).OfType<Label>().Select(l => l.Text).Where(s => s.Contains(':')).ToArray();
            dlg.Close();
        };
        t2.Start();
        await c.PickThumbnailAsync();
        // The first and last cells must read 0:05:00 and 1:55:00.
        Assert.Equal(("0:05:00", "1:55:00"), (stamps[0], stamps[^1]));
    });

    static double Brightness(string jpg)
    {
        using var bmp = new Bitmap(jpg);
        double sum = 0;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++) sum += bmp.GetPixel(x, y).GetBrightness();
        // Mean HSL brightness (0 to 1) scaled by 255, comparable to the 0–255 luma levels.
        return sum * 255 / (bmp.Width * bmp.Height);
    }

    [Fact]
    public void FilmstripHasTwelveFramesAtItsTimestampsAndAPickedOneBecomesTheThumbnail() => TestEnv.OnUi(async () =>
    {
        // Brightness rises with time, so each frame tells when it was taken.
        var video = MakeVideo("ramp.mp4", "color=c=black:s=64x36:r=10:d=6,format=yuv420p,geq=lum=T*40:cb=128:cr=128");
        var ffmpeg = ToolPaths.FfmpegPath;
        // Twelve timestamps are spread over the clip's measured duration.
        var stamps = ThumbPicker.FilmstripTimestamps(await ThumbPicker.GetDurationAsync(ffmpeg, video, default), 12);
        // Each filmstrip frame is extracted at 32×18.
        var frames = await ThumbPicker.ExtractFilmstripAsync(ffmpeg, video, stamps, 32, 18, default);
        Assert.Equal(12, frames.Length);
        string thumb = "";
        for (int i = 0; i < 12; i++)
        {
            Assert.True(File.Exists(frames[i]), frames[i]);
            thumb = await ThumbPicker.ExportThumbnailAsync(ffmpeg, video, TimeSpan.FromSeconds(stamps[i]), default);
            // The ramp brightens by 40 levels per second, so the ±8 band means each filmstrip
            // frame and the full-size export agree to within about 0.2 s.
            Assert.InRange(Brightness(frames[i]) - Brightness(thumb), -8, 8);
        }

        var c = SignedIn();
        Get<TextBox>(c, "file").Text = video;
        Get<TextBox>(c, "title").Text = "Ramp";
        await c.UploadAsync();
        var id = Get<TextBox>(c, "videoId").Text;
        // Builds a YouTube service from the saved credentials, the same path the section uses, so
        // the thumbnail can be set outside the UI.
        var svc = new Google.Apis.YouTube.v3.YouTubeService(new Google.Apis.Services.BaseClientService.Initializer
        {
            HttpClientInitializer = await YouTubeAuth.AuthorizeAsync(YouTubeAuth.Load(), default),
        });
        await YouTubeUpload.SetThumbnailAsync(svc, id, thumb, default);
        // The thumbnail is stored as id.jpg with the exported file's exact bytes.
        Assert.Equal(File.ReadAllBytes(thumb), File.ReadAllBytes(Path.Combine(Uploads, id + ".jpg")));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => YouTubeUpload.SetThumbnailAsync(svc, "nosuchvideo", thumb, default));
        // An unknown video id surfaces as an InvalidOperationException whose message starts with
        // the failure text.
        Assert.StartsWith("Thumbnail upload failed: Video not found", ex.Message);
    });
}
