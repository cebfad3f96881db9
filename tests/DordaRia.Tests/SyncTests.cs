/*
 * Tests the sync engine and its UI section end to end on real temporary files. Make fills each
 * source with seeded random bytes, so equal seeds and sizes give identical content, and sets the
 * last-write time that the engine turns into a date folder. The engine tests call
 * SyncEngine.RunAsync directly and check result counts, destination layout, progress fractions and
 * log lines. The section tests drive a SyncControl on the shared UI thread through its private
 * fields and handlers, and a timer answers the delete-originals dialog.
 */
using System.IO;
using System.Reflection;
using DordaRia.Sections;
using DordaRia.Sections.Sync;

namespace DordaRia.Tests;

public class SyncTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root folder.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "dordaria-sync-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Only the camera test sets this variable; clearing it here keeps a camera from showing up
        // in later tests.
        Environment.SetEnvironmentVariable("DORDARIA_MTP_CAMERA_DIR", null);
        // Cleanup errors are swallowed so a file still held open cannot fail the test.
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>
    /// Paths are relative to the root. With the default seed, two files of the same size get the
    /// same bytes; different seeds give different bytes.
    /// </summary>
    string Make(string rel, int size, DateTime? date = null, int seed = 1)
    {
        var path = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        // Without a date, the write time stays at the moment of writing.
        if (date is { } d) File.SetLastWriteTime(path, d);
        return path;
    }

    /// <summary>
    /// Calls the lambda directly on whatever thread reports, with no context hop as
    /// Progress&lt;T&gt; has. That is why callers lock what they collect.
    /// </summary>
    sealed class Spy(Action<SyncProgress> on) : IProgress<SyncProgress> { public void Report(SyncProgress p) => on(p); }
    /// <summary>
    /// Reports can come from the engine's worker threads, so additions are locked.
    /// </summary>
    sealed class Lines : IProgress<string> { public readonly List<string> All = new(); public void Report(string s) { lock (All) All.Add(s); } }

    static readonly DateTime May3 = new(2024, 5, 3, 9, 0, 0), May4 = new(2024, 5, 4, 12, 0, 0), Jan10 = new(2025, 1, 10, 8, 0, 0);

    [Fact]
    public async Task FolderSyncCopiesVerifiesSortsByDateSkipsProxiesAndDedupes()
    {
        // Trace: the .360 goes to 2024-05-03, and its .THM and .LRV sidecars are skipped. The MP4
        // meets an identical copy and counts as a duplicate. The JPG meets a same-named file with
        // other bytes and is written as "(2)".
        var src = new[]
        {
            Make("card/GS010001.360", 300_000, May3), Make("card/GS010001.THM", 2_000, May3), Make("card/GS010001.LRV", 5_000, May3),
            Make("card/GS010002.MP4", 200_000, May4, seed: 2), Make("card/GOPR0003.JPG", 40_000, Jan10, seed: 3),
        };
        var dest = Path.Combine(_root, "imports");
        Directory.CreateDirectory(Path.Combine(dest, "2024-05-04"));
        File.Copy(src[3], Path.Combine(dest, "2024-05-04", "GS010002.MP4"));          // same bytes: a duplicate
        Make("imports/2025-01-10/GOPR0003.JPG", 1_000, seed: 9);                       // same name, other bytes: "(2)"
        var fractions = new List<double>();
        var log = new Lines();

        // DeleteAfterVerify is off, so every source must still exist afterwards.
        var r = await SyncEngine.RunAsync(new SyncRequest { SourceFiles = src.ToList(), DestDir = dest, DeleteAfterVerify = false },
            new Spy(p => { lock (fractions) fractions.Add(p.TotalFraction); }), log, CancellationToken.None);

        // Copied is 2 (the .360 plus the renamed JPG), so a renamed copy also counts as copied.
        // The duplicate MP4 is not counted as copied, and skipped proxies appear in no count.
        Assert.Equal((2, 1, 1, 0), (r.Copied, r.Renamed, r.SkippedDuplicate, r.Failed));
        Assert.Equal(File.ReadAllBytes(src[0]), File.ReadAllBytes(Path.Combine(dest, "2024-05-03", "GS010001.360")));
        Assert.Equal(File.ReadAllBytes(src[4]), File.ReadAllBytes(Path.Combine(dest, "2025-01-10", "GOPR0003 (2).JPG")));
        Assert.Empty(Directory.GetFiles(dest, "*.THM", SearchOption.AllDirectories).Concat(Directory.GetFiles(dest, "*.LRV", SearchOption.AllDirectories)));
        Assert.All(src, f => Assert.True(File.Exists(f)));
        // The overall fraction must reach exactly 1 and also pass through values strictly between
        // 0 and 1.
        Assert.Equal(1.0, fractions.Max());
        Assert.Contains(fractions, f => f > 0 && f < 1);
        Assert.Contains(log.All, l => l.StartsWith("Done: 2 copied"));
    }

    [Fact]
    public async Task CancelDuringCopyRemovesThePartialCopyAndKeepsTheSource()
    {
        // At just over 3 MiB the copy reports progress several times. The spy cancels only while
        // the per-file fraction is between 0.31 and 0.75.
        var src = Make("card/GS010001.360", 3 * 1024 * 1024 + 5, May3);
        var dest = Path.Combine(_root, "imports");
        using var cts = new CancellationTokenSource();
        // The collection initializer adds to the list SyncRequest already holds; DeleteAfterVerify
        // keeps its default.
        var req = new SyncRequest { SourceFiles = { src }, DestDir = dest };

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            SyncEngine.RunAsync(req, new Spy(p => { if (p.FileFraction > 0.31 && p.FileFraction < 0.75) cts.Cancel(); }), null, cts.Token));

        // Checks files only, so empty folders may remain. This call throws if dest was never
        // created.
        Assert.Empty(Directory.GetFiles(dest, "*", SearchOption.AllDirectories));
        Assert.True(File.Exists(src));
    }

    [Fact]
    public async Task VerifyMismatchRemovesTheCopyAndNeverDeletesTheSource()
    {
        var src = Make("card/GS010001.360", 100_000, May3);
        var dest = Path.Combine(_root, "imports");
        bool swapped = false;
        // When the source's hash is done, the file changes under it: the copy can no longer match.
        var spy = new Spy(p => { if (!swapped && p.FileFraction == 0.30) { swapped = true; File.Delete(src); File.WriteAllText(src, "changed"); } });

        // Deletion is left at its default, which the name-clash run below shows deletes sources.
        // The empty Deleted list therefore shows that a failed verify blocks deletion.
        var r = await SyncEngine.RunAsync(new SyncRequest { SourceFiles = { src }, DestDir = dest }, spy, null, CancellationToken.None);

        Assert.True(swapped);
        // The changed source produces one failure and no copy.
        Assert.Equal((0, 1), (r.Copied, r.Failed));
        Assert.Contains("did not match", r.Errors.Single());
        Assert.Empty(r.Deleted);
        Assert.Empty(Directory.GetFiles(dest, "*", SearchOption.AllDirectories));
        Assert.True(File.Exists(src));
    }

    [Fact]
    public async Task NameClashesAreSettledByHash()
    {
        var dir = Path.Combine(_root, "d");
        var mine = Make("x/A.MP4", 1_000, seed: 1);
        Make("d/A.MP4", 1_000, seed: 2);
        // ResolveDestination takes the source hash so it can tell a true duplicate from a mere
        // name clash.
        var hash = SyncEngine.ComputeSha256(mine);

        // A.MP4 exists with other bytes (seed 2), so the next free name "A (2).MP4" is returned
        // and dup stays false.
        Assert.Equal(Path.Combine(dir, "A (2).MP4"), SyncEngine.ResolveDestination(dir, "A.MP4", hash, out var dup));
        Assert.False(dup);
        File.Copy(mine, Path.Combine(dir, "A (2).MP4"));
        // Once identical bytes sit at "A (2).MP4", the same call returns that path and sets dup,
        // so the copy can be skipped.
        Assert.Equal(Path.Combine(dir, "A (2).MP4"), SyncEngine.ResolveDestination(dir, "A.MP4", hash, out dup));
        Assert.True(dup);

        // One name in several source folders, synced at once: each gets its own destination, every source goes.
        var src = "pqrs".Select((d, i) => Make(d + "/B.MP4", 8_000_000, May3, seed: 3 + i)).ToArray();
        // Hashes are sorted on both sides, so the test does not depend on which source gets which
        // numbered name.
        var hashes = src.Select(SyncEngine.ComputeSha256).OrderBy(h => h).ToArray();
        // OrganizeByDate is false, so all four copies go straight into dir and share one name.
        var r = await SyncEngine.RunAsync(new SyncRequest { SourceFiles = src.ToList(), DestDir = dir, OrganizeByDate = false }, null, null, CancellationToken.None);
        // Four copies, of which the three after "B.MP4" are renamed; the default delete removes
        // all four sources after verification.
        Assert.Equal((4, 3, 4), (r.Copied, r.Renamed, r.Deleted.Count));
        Assert.Equal(hashes, new[] { "B.MP4", "B (2).MP4", "B (3).MP4", "B (4).MP4" }.Select(n => SyncEngine.ComputeSha256(Path.Combine(dir, n))).OrderBy(h => h));
    }

    [Fact]
    public void FatEpochDatesDoNotMakeA1980Folder()
    {
        // A normal write time maps to its own day's folder.
        Assert.Equal("2024-05-03", SyncEngine.DateFolderName(SyncEngine.FileDate(Make("a.MP4", 10, May3))));
        // A write time before 1980 is treated as unusable, and the folder falls back to today's
        // date.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), SyncEngine.DateFolderName(SyncEngine.FileDate(Make("b.MP4", 10, new DateTime(1979, 12, 31)))));
    }

    // ---- through the section, as the program runs it ----

    static T Get<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    static void Set(object o, string name, object v) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(o, v);
    /// <summary>
    /// Private handlers are invoked with a null sender and EventArgs.Empty, the shape of an event
    /// call.
    /// </summary>
    static void Call(object o, string name) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, new object?[] { null, EventArgs.Empty });
    static string Log(SyncControl s) => Get<TextBox>(s, "_logBox").Text;

    static async Task Until(Func<bool> ok)
    {
        // Polls for up to 400 × 50 ms (about 20 s), then asserts once more, so a timeout fails
        // with the condition still false.
        for (int i = 0; i < 400 && !ok(); i++) await Task.Delay(50);
        Assert.True(ok());
    }

    /// <summary>Runs a script against a SyncControl on the UI thread; answers the delete dialog with <paramref name="answer"/>.</summary>
    static void OnUi(string answer, Func<SyncControl, Task> script)
    {
        // TestEnv.OnUi runs one script at a time on the single UI thread.
        TestEnv.OnUi(async () =>
        {
            var form = new Form { ClientSize = new Size(1000, 700) };
            var sync = new SyncControl { Dock = DockStyle.Fill };
            form.Controls.Add(sync);
            // A WinForms timer ticks from any message loop on this thread, including the modal
            // loop of the delete dialog. That lets it answer the dialog while the script is
            // blocked on it.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Delete originals?").ToList())
                {
                    var button = Descendants(f).First(c => c.Text == answer);
                    // OnClick is protected on Control, so it is reached by reflection to press the
                    // button like a mouse click.
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(button, new object[] { EventArgs.Empty });
                }
            };
            timer.Start();
            form.Show();
            // The timer and form are disposed even when the script throws.
            try { await script(sync); }
            finally { timer.Dispose(); form.Dispose(); }
        });
    }

    /// <summary>
    /// Depth-first: each child comes before its own descendants.
    /// </summary>
    static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Descendants(k)));

    [Fact]
    public void CameraOverMtpKeepsNamesAndDatesAndDeletesOnTheCameraAfterConfirm()
    {
        // Pointing DORDARIA_MTP_CAMERA_DIR at this folder makes OnMtpConnect treat it as the
        // connected camera.
        var cam = Path.Combine(_root, "GoPro MAX2");
        Make("GoPro MAX2/DCIM/100GOPRO/GS010001.360", 200_000, new DateTime(2024, 7, 7, 15, 0, 0));
        Make("GoPro MAX2/DCIM/100GOPRO/GS010001.LRV", 3_000, new DateTime(2024, 7, 7, 15, 0, 0));
        Make("GoPro MAX2/DCIM/100GOPRO/GOPR0002.JPG", 30_000, new DateTime(2023, 12, 25, 9, 30, 0), seed: 2);
        var dest = Path.Combine(_root, "imports");
        Environment.SetEnvironmentVariable("DORDARIA_MTP_CAMERA_DIR", cam);

        OnUi("Delete", async s =>
        {
            // The scan counts all three files, including the .LRV proxy.
            Call(s, "OnMtpConnect");
            await Until(() => Log(s).Contains("Scan found 3 files"));
            Get<TextBox>(s, "_destBox").Text = dest;
            Call(s, "OnSyncClicked");
            // Only the two copied files are deleted from the camera; the .LRV, never copied, stays
            // behind.
            await Until(() => Log(s).Contains("Deleted 2 of 2 verified files from the camera."));
        });

        Assert.True(File.Exists(Path.Combine(dest, "2024-07-07", "GS010001.360")));
        Assert.True(File.Exists(Path.Combine(dest, "2023-12-25", "GOPR0002.JPG")));
        Assert.Equal(new[] { "GS010001.LRV" }, Directory.GetFiles(cam, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        // The same line must also reach sync.log under AppLog.LogsDir.
        Assert.Contains("Deleted 2 of 2 verified files from the camera.", File.ReadAllText(Path.Combine(AppLog.LogsDir, "sync.log")));
    }

    [Fact]
    public void KeepLeavesTheFolderSourceUntouched()
    {
        var src = new List<string> { Make("card/GS010001.360", 50_000, May3) };
        var dest = Path.Combine(_root, "imports");

        OnUi("Keep", async s =>
        {
            var kind = s.GetType().GetNestedType("SourceKind", BindingFlags.NonPublic)!;
            // The nested enum is private, so the Folder value is parsed by name through
            // reflection.
            Set(s, "_sourceKind", Enum.Parse(kind, "Folder"));
            Set(s, "_localFiles", src);
            Get<TextBox>(s, "_destBox").Text = dest;
            Call(s, "OnSyncClicked");
            // With the "Keep" answer, the log reports that originals were kept; the source is
            // checked after the UI run.
            await Until(() => Log(s).Contains("Kept the originals on the source"));

            // Another source picked after a scan: Sync waits for a scan of it.
            Set(s, "_sourcePath", Path.GetDirectoryName(src[0])!);
            // ScanAsync is awaited as a Task; after scanning the same folder, Sync is enabled.
            await (Task)s.GetType().GetMethod("ScanAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(s, null)!;
            Assert.True(Get<Control>(s, "_syncBtn").Enabled);
            var box = Get<ComboBox>(s, "_driveBox");
            box.Items.Clear();
            box.Items.Add("/  card");
            Get<List<DriveInfo>>(s, "_drives").Add(new DriveInfo("/"));
            // Selecting a drive entry changes the source, which disables Sync until that drive is
            // scanned.
            box.SelectedIndex = 0;
            Assert.False(Get<Control>(s, "_syncBtn").Enabled);
            Call(s, "OnSyncClicked");
            // Clicking Sync anyway only writes this message as the last log line.
            Assert.EndsWith("Nothing to sync — hit Scan first." + Environment.NewLine, Log(s));
        });

        Assert.True(File.Exists(src[0]));
        Assert.True(File.Exists(Path.Combine(dest, "2024-05-03", "GS010001.360")));
    }

    [Fact]
    public void WithoutACameraTheSectionSaysSo()
    {
        // With no camera folder set, OnMtpConnect must report that the direct connection is
        // unavailable.
        Environment.SetEnvironmentVariable("DORDARIA_MTP_CAMERA_DIR", null);
        OnUi("Keep", async s =>
        {
            Call(s, "OnMtpConnect");
            await Until(() => Log(s).Contains("Direct camera connection isn't available"));
            // The drive box shows its placeholder text when no drives are listed.
            Assert.Equal("(no removable drives found)", Get<ComboBox>(s, "_driveBox").Text);
        });
    }
}
