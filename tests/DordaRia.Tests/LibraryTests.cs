/*
 * Tests the Library section of MainForm end to end, plus the thumbnail, duplicate and trash
 * helpers it uses. LibraryMedia makes a small video with sound and a photo with ffmpeg once for
 * the class, and Folder copies them into fresh folders with chosen modified times. Each UI test
 * saves its roots, then Lib shows a MainForm on the UI thread. A timer hands every other visible
 * form to a callback, which answers prompts while the script runs. Helpers read private fields by
 * reflection to find cards, badges, inspector rows and menus. Until polls, because scans,
 * thumbnails and probes finish asynchronously.
 */
using System.Diagnostics;
using System.Reflection;
using DordaRia.Controls;
using DordaRia.Engine;
using DordaRia.Sections;

namespace DordaRia.Tests;

/// <summary>A tiny video with sound (made by ffmpeg) and a photo, copied into fresh folders per test.</summary>
public sealed class LibraryMedia
{
    /// <summary>
    /// Made once per fixture instance, so all tests in the class share these two source files and
    /// copy from them.
    /// </summary>
    public readonly string Dir = TestEnv.NewDir("library-media");
    public string Video => Path.Combine(Dir, "v.mp4");
    public string Photo => Path.Combine(Dir, "p.jpg");

    public LibraryMedia()
    {
        // allf=t adds fresh noise to every frame and -qp 8 keeps it, so the clip is not
        // near-empty; -shortest ends the output with the shorter of the two 2 s inputs.
        Ff($"-f lavfi -i testsrc2=s=320x240:r=25:d=2,noise=alls=60:allf=t -f lavfi -i sine=d=2 -c:v libx264 -qp 8 -c:a aac -shortest \"{Video}\"");
        // geq gives each pixel a random luma with neutral chroma (128), making one grey-noise
        // frame saved at the highest JPEG quality setting.
        Ff($"-f lavfi -i nullsrc=s=640x360,geq=random(1)*255:128:128 -frames:v 1 -q:v 1 \"{Photo}\"");
    }

    /// <summary>
    /// -v error prints only errors and -y overwrites; the exit-code assert makes a missing or
    /// failing ffmpeg fail the fixture rather than the later tests.
    /// </summary>
    static void Ff(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args) { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>A new folder holding copies: (relative name, source, modified date).</summary>
    public string Folder(params (string Name, string Src, DateTime When)[] files)
    {
        // A new folder per call keeps tests from seeing each other's files.
        var dir = TestEnv.NewDir("lib");
        foreach (var (name, src, when) in files)
        {
            var dst = Path.Combine(dir, name);
            // Names such as "a/old.mp4" need their subfolder made before the copy.
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst);
            // Set after the copy so date search ("2024-05-01") and the duplicate test's
            // newest-first order see these dates, not the copy time.
            File.SetLastWriteTime(dst, when);
        }
        return dir;
    }
}

/// <summary>
/// Tests in one xUnit collection run one at a time, which matters here because LibraryStore roots
/// and collections are shared state.
/// </summary>
[Collection("semantic")]
public class LibraryTests(LibraryMedia m, SemanticEnv env) : IClassFixture<LibraryMedia>
{
    /// <summary>
    /// May is the date the search test types as "2024-05-01".
    /// </summary>
    static readonly DateTime May = new(2024, 5, 1, 12, 0, 0), July = new(2025, 7, 4, 12, 0, 0);

    /// <summary>
    /// Looks the private instance field up on the runtime type; a wrong name gives a null field and
    /// so a NullReferenceException.
    /// </summary>
    static T F<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Looked up on Control and invoked by reflection, which still dispatches to a subclass
    /// override of the protected On* handler.
    /// </summary>
    static void Raise(Control c, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, new object[] { e });

    /// <summary>
    /// Awaiting the 50 ms delays keeps the UI message loop running; the final assert re-checks, so
    /// a timeout fails the test.
    /// </summary>
    static async Task Until(Func<bool> ok, int seconds = 60)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !ok() && DateTime.Now < end;) await Task.Delay(50);
        Assert.True(ok());
    }

    static List<Control> Cards(LibraryControl lib) => F<FlowLayoutPanel>(lib, "_grid").Controls.Cast<Control>().ToList();
    /// <summary>
    /// A card's name label is the one with AutoEllipsis set; Badge takes the first label without
    /// it.
    /// </summary>
    static string Name(Control card) => TestEnv.All(card).OfType<Label>().First(l => l.AutoEllipsis).Text;
    static Label Badge(Control card) => TestEnv.All(card).OfType<Label>().First(l => !l.AutoEllipsis);
    static Control Card(LibraryControl lib, string name) => Cards(lib).Single(c => Name(c) == name);
    static string[] Names(LibraryControl lib) => Cards(lib).Select(Name).OrderBy(n => n).ToArray();
    /// <summary>
    /// The center view is the single child of _viewHost, so tests tell states apart by its type
    /// (EmptyStatePanel, SkeletonPanel).
    /// </summary>
    static Control Center(LibraryControl lib) => F<Panel>(lib, "_viewHost").Controls[0];
    /// <summary>
    /// Control.Visible is false when any parent is hidden, so this only matches text actually
    /// shown.
    /// </summary>
    static bool Shows(Control root, string text) => TestEnv.All(root).Any(c => c.Visible && c.Text == text);
    static void Menu(LibraryControl lib, string menu, string item) =>
        F<ContextMenuStrip>(lib, menu).Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item).PerformClick();

    /// <summary>
    /// An inspector row is a control with exactly two labels, the left-docked one the key and the
    /// fill-docked one the value; a repeated key would make ToDictionary throw.
    /// </summary>
    static Dictionary<string, Label> Rows(LibraryControl lib) => F<Panel>(lib, "_inspectorBody").Controls.Cast<Control>()
        .Where(r => r.Controls.Count == 2 && r.Controls.OfType<Label>().Count() == 2)
        .ToDictionary(r => r.Controls.OfType<Label>().Single(l => l.Dock == DockStyle.Left).Text,
                      r => r.Controls.OfType<Label>().Single(l => l.Dock == DockStyle.Fill));

    /// <summary>Runs <paramref name="script"/> on a shown MainForm over the given roots; <paramref name="dialogs"/>
    /// sees every other open form on each tick (answering prompts and message boxes).</summary>
    static void Lib(List<string> roots, Func<MainForm, LibraryControl, Task> script, Action<Form>? dialogs = null) => TestEnv.OnUi(async () =>
    {
        // Saved before the form is built, so the new MainForm starts over exactly these roots.
        LibraryStore.SaveRoots(roots);
        var form = new MainForm();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // ToList takes a snapshot because callbacks can open or close forms; Visible is
            // checked again when the queued call runs, as the form may have closed meanwhile.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                form.BeginInvoke(new Action(() => { if (f.Visible) dialogs?.Invoke(f); }));   // a tick does not wait for a nested dialog
        };
        timer.Start();
        form.Show();
        // The timer is disposed before the form, so no tick runs against a disposed form.
        try { await script(form, TestEnv.All(form).OfType<LibraryControl>().Single()); }
        finally { timer.Dispose(); form.Dispose(); }
    }, 180_000);

    /// <summary>
    /// Button gets PerformClick; other ButtonBase types and ModernButton go through TestEnv.Click.
    /// </summary>
    static void Press(Control root, string text)
    {
        var c = TestEnv.All(root).First(c => c.Text == text && c is ButtonBase or ModernButton);
        if (c is Button b) b.PerformClick(); else TestEnv.Click(c);
    }

    /// <summary>
    /// Forms with another title are left alone, so one callback can call Answer for several
    /// prompts.
    /// </summary>
    static void Answer(Form f, string title, string text)
    {
        if (f.Text != title) return;
        TestEnv.All(f).OfType<TextBox>().Single().Text = text;
        Press(f, "OK");
    }

    /// <summary>
    /// Throws if the section name is not a key of MainForm's _sections.
    /// </summary>
    static bool Visible(MainForm form, string section) =>
        F<Dictionary<string, UserControl>>(form, "_sections")[section].Visible;

    [Fact]
    public void DroppedFileAddsItsFolder_CardsGetThumbnailsAndBadges_HoverPreviews_RemoveRescans()
    {
        var dir = m.Folder(("clip.mp4", m.Video, May), ("rated.mp4", m.Video, May), ("pic.jpg", m.Photo, July));
        AiMetaStore.SetQuality(Path.Combine(dir, "rated.mp4"), 90);
        for (int i = 0; i < 300; i++) Directory.CreateDirectory(Path.Combine(dir, "empty", i.ToString()));   // the scan takes a moment
        // Starts with no roots; the drop must add one.
        Lib(new(), async (form, lib) =>
        {
            await Until(() => Center(lib) is EmptyStatePanel && Shows(lib, "No folders yet"));
            var drop = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(dir, "clip.mp4") });
            // A file-drop payload with Copy both allowed and chosen, raised straight on the
            // overlay's drop handler.
            Raise(F<DropOverlay>(lib, "_dropOverlay"), "OnDragDrop", new DragEventArgs(drop, 0, 5, 5, DragDropEffects.Copy, DragDropEffects.Copy));
            form.NavigateTo("Sync");                                            // leaving stops the scan; coming back scans again
            form.NavigateTo("Library");
            Press(lib, "Cancel");                                               // stopped by hand: the skeleton goes, showing scans again
            await Until(() => Center(lib) is not SkeletonPanel);
            form.NavigateTo("Sync");
            form.NavigateTo("Library");
            // The dropped file's parent folder, not the file, became the one root.
            Assert.Equal(new[] { dir }, LibraryStore.LoadRoots());
            await Until(() => Cards(lib).Count == 3 && Cards(lib).All(c => F<bool>(c, "_hasRealThumb") && Badge(c).Visible));
            Assert.Equal("0:02", Badge(Card(lib, "clip.mp4")).Text);
            Assert.StartsWith("◆ ", Badge(Card(lib, "rated.mp4")).Text);     // the duration does not replace the quality badge
            // Names sorts, so this checks the set of cards, not their grid order.
            Assert.Equal(new[] { "clip.mp4", "pic.jpg", "rated.mp4" }, Names(lib));

            // Hover shows the HoverPreview's private form and leave hides it again, checked
            // without waiting.
            var thumb = TestEnv.All(Card(lib, "clip.mp4")).OfType<PictureBox>().Single();
            Raise(thumb, "OnMouseHover", EventArgs.Empty);
            var preview = F<Form>(F<HoverPreview>(lib, "_hoverPreview"), "_form");
            Assert.True(preview.Visible);
            Raise(thumb, "OnMouseLeave", EventArgs.Empty);
            Assert.False(preview.Visible);

            // Removing the watched folder empties the roots; the files on disk stay.
            F<ListBox>(lib, "_rootsList").SelectedIndex = 0;
            Menu(lib, "_rootsMenu", "Remove (stop watching)");
            Assert.Empty(LibraryStore.LoadRoots());
            await Until(() => Shows(lib, "No folders yet"));
            Assert.True(File.Exists(Path.Combine(dir, "clip.mp4")));
        });
    }

    [Fact]
    public void ASearchHidesTheHoverPreviewBeforeItsCardIsDisposed()
    {
        var dir = m.Folder(("clip.mp4", m.Video, May), ("pic.jpg", m.Photo, July));
        Lib(new() { dir }, async (form, lib) =>
        {
            await Until(() => Cards(lib).Count == 2 && Cards(lib).All(c => F<bool>(c, "_hasRealThumb")));
            Raise(TestEnv.All(Card(lib, "clip.mp4")).OfType<PictureBox>().Single(), "OnMouseHover", EventArgs.Empty);
            var preview = F<Form>(F<HoverPreview>(lib, "_hoverPreview"), "_form");
            Assert.True(preview.Visible);
            var search = F<TextBox>(lib, "_searchBox");
            // Raised as if the box took focus before text is typed.
            Raise(search, "OnEnter", EventArgs.Empty);
            search.Text = "pic";
            await Until(() => Names(lib).SequenceEqual(new[] { "pic.jpg" }));
            // The filter replaced the hovered card, and by then the preview had to be hidden.
            Assert.False(preview.Visible);
        });
    }

    [Fact]
    public void FiltersByNameDateFolderAndCollection_NoMatchShowsTheEmptyState()
    {
        var a = m.Folder(("beach_day.mp4", m.Video, May));
        var b = m.Folder(("city_night.jpg", m.Photo, July), ("beach_copy.mp4", m.Video, July));
        // Saved before the form starts; the collection holds only b's photo.
        LibraryStore.SaveCollections(new() { new LibraryCollection { Name = "Pick", Files = { Path.Combine(b, "city_night.jpg") } } });
        Lib(new() { a, b }, async (form, lib) =>
        {
            await Until(() => Cards(lib).Count == 3);
            var search = F<TextBox>(lib, "_searchBox");
            Raise(search, "OnEnter", EventArgs.Empty);
            // Upper-case text still matches lower-case names.
            search.Text = "BEACH";
            await Until(() => Names(lib).SequenceEqual(new[] { "beach_copy.mp4", "beach_day.mp4" }));
            // A whole date matches the modified date, leaving only the May file.
            search.Text = "2024-05-01";
            await Until(() => Names(lib).SequenceEqual(new[] { "beach_day.mp4" }));
            search.Text = "2024-05-0";                                          // not a whole date: a name search
            await Until(() => Center(lib) is EmptyStatePanel && Shows(lib, "No matches"));
            Press(lib, "✕  Clear search");
            // Clearing restores the placeholder text in the box.
            await Until(() => Cards(lib).Count == 3 && search.Text == "Search filename or date (YYYY-MM-DD)");

            // Roots keep their saved order (a, b), so index 1 is b; no wait is needed because
            // selection filters at once.
            F<ListBox>(lib, "_rootsList").SelectedIndex = 1;
            Assert.Equal(new[] { "beach_copy.mp4", "city_night.jpg" }, Names(lib));
            var crumbs = F<BreadcrumbBar>(lib, "_crumbs");
            Assert.Equal(new[] { "All media", "›", Path.GetFileName(b) }, crumbs.Controls.Cast<Control>().Select(c => c.Text));
            // The first crumb, "All media", brings back every card.
            TestEnv.Click(crumbs.Controls[0]);
            Assert.Equal(3, Cards(lib).Count);

            // A selected collection shows only its files and puts its name in the third crumb.
            F<ListBox>(lib, "_collectionsList").SelectedIndex = 0;
            Assert.Equal(new[] { "city_night.jpg" }, Names(lib));
            Assert.Equal("Collection: Pick", crumbs.Controls[2].Text);
        });
    }

    [Fact]
    public void CollectionsAreMadeFilledRenamedKeptAndDeleted()
    {
        var dir = m.Folder(("clip.mp4", m.Video, May), ("pic.jpg", m.Photo, July));
        LibraryStore.SaveCollections(new());
        // Consumed in order: create "Trips", rename it "Best", then try "best", which is refused
        // as a name in use although only its case differs.
        var answers = new Queue<(string Title, string Text)>(new[] { ("New collection", "Trips"), ("Rename collection", "Best"), ("New collection", "best") });
        // Once the queue is empty, a "New collection" form is the refusal message and only needs
        // OK; the delete prompt is always confirmed.
        void Dialogs(Form f)
        {
            if (f.Text is "Delete collection") Press(f, "Yes");
            else if (f.Text is "New collection" && answers.Count == 0) Press(f, "OK");   // the "already have" message
            else if (answers.Count > 0 && f.Text == answers.Peek().Title) Answer(f, f.Text, answers.Dequeue().Text);
        }
        Lib(new() { dir }, async (form, lib) =>
        {
            await Until(() => Cards(lib).Count == 2);
            // Press returns only after the modal prompt closes, because the timer answers it
            // during the nested dialog loop, so the collection is saved by the next line.
            Press(lib, "New");
            Assert.Equal("Trips", LibraryStore.LoadCollections().Single().Name);
            // Clicking the card selects it, so the menu item below adds pic.jpg.
            TestEnv.Click(Card(lib, "pic.jpg"));
            F<ListBox>(lib, "_collectionsList").SelectedIndex = 0;
            Menu(lib, "_collectionsMenu", "Add selected files here");
            Menu(lib, "_collectionsMenu", "Rename");
            Press(lib, "New");                                                  // a name in use is refused
            var saved = LibraryStore.LoadCollections().Single();
            Assert.Equal(("Best", Path.Combine(dir, "pic.jpg")), (saved.Name, string.Join("|", saved.Files)));
        }, Dialogs);
        Lib(new() { dir }, async (form, lib) =>                                   // after a restart
        {
            await Until(() => Cards(lib).Count == 2);
            var list = F<ListBox>(lib, "_collectionsList");
            Assert.Equal(new[] { "Best" }, list.Items.Cast<string>());
            list.SelectedIndex = 0;
            Assert.Equal(new[] { "pic.jpg" }, Names(lib));
            Menu(lib, "_collectionsMenu", "Delete collection");
            Assert.Empty(LibraryStore.LoadCollections());
            // Deleting the collection leaves the files, and both cards show again.
            Assert.Equal(2, Cards(lib).Count);
        }, Dialogs);
    }

    [Fact]
    public void InspectorShowsTheFileInOrder_RatingIsKept_AndAnUnreadableFileSaysSo()
    {
        var dir = m.Folder(("pano.mp4", m.Video, May));
        // XMP spherical metadata is added so the inspector reports "Present" for 360° metadata.
        SphericalMetadata.InjectXmp(Path.Combine(dir, "pano.mp4"));
        // Zero-filled bytes are not readable media, yet the file is large enough to be listed as a
        // card.
        File.WriteAllBytes(Path.Combine(dir, "broken.mp4"), new byte[300_000]);
        Lib(new() { dir }, async (form, lib) =>
        {
            await Until(() => Cards(lib).Count == 2);
            TestEnv.Click(Card(lib, "pano.mp4"));
            // The test treats the GPS track row as the last one filled in.
            await Until(() => Rows(lib).ContainsKey("GPS track"));
            var rows = Rows(lib);
            // Expected values follow from the fixture video: 320×240 at 25 fps, 2 s long, with a
            // sine audio track.
            Assert.Equal(("h264", "320 × 240", "25 fps", "0:02", "Yes", "Present", "Missing", "Video"),
                (rows["Codec"].Text, rows["Resolution"].Text, rows["Frame rate"].Text, rows["Duration"].Text, rows["Audio"].Text,
                 rows["360° metadata"].Text, rows["GPS track"].Text, rows["Type"].Text));
            Assert.EndsWith("Mb/s", rows["Bitrate"].Text);
            var pic = F<Panel>(lib, "_inspectorBody").Controls.OfType<PictureBox>().Single();
            // Order in the panel: thumbnail, then Name, then Codec.
            Assert.True(pic.Top < rows["Name"].Parent.Top && rows["Name"].Parent.Top < rows["Codec"].Parent.Top);

            var stars = TestEnv.All(lib).OfType<StarRating>().Single();
            // The click lands at x = 3 × 26 + 5 = 83, which the test expects to give a rating of
            // 4, shown as four stars on the card badge.
            Raise(stars, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 3 * 26 + 5, 10, 0));
            Assert.Equal(4, AiMetaStore.Get(Path.Combine(dir, "pano.mp4")).Rating);
            Assert.Equal("★★★★", Badge(Card(lib, "pano.mp4")).Text);
            Raise(stars, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 3 * 26 + 5, 10, 0));   // the same star clears it
            Assert.Equal(0, AiMetaStore.Get(Path.Combine(dir, "pano.mp4")).Rating);

            TestEnv.Click(Card(lib, "broken.mp4"));
            // Either outcome ends the wait; the unreadable file must not get a Codec row.
            await Until(() => TestEnv.All(lib).OfType<Label>().Any(l => l.Text.StartsWith("Couldn't read this file")) || Rows(lib).ContainsKey("GPS track"));
            Assert.DoesNotContain("Codec", Rows(lib).Keys);
        });
    }

    [Fact]
    public void DuplicatesAreFound_TheFirstIsKept_TheRestGoToTheTrash()
    {
        var dir = m.Folder(("a/old.mp4", m.Video, May), ("b/new.mp4", m.Video, July), ("pic.jpg", m.Photo, May));
        // step orders the dialog answers: the choice (0 to 1), confirm (2), result message (3),
        // then Done on the list.
        int step = 0;
        Lib(new() { dir }, async (form, lib) =>
        {
            await Until(() => Cards(lib).Count == 3);
            Press(lib, "Find duplicates");
            // Two cards remain: the kept video and the photo.
            await Until(() => step == 3 && Cards(lib).Count == 2);
        }, f =>
        {
            if (f.Text == "Duplicate files" && step == 0) { step = 1; Press(f, "Keep first, recycle the rest"); }
            else if (f.Text == "Remove duplicates") { step = 2; Press(f, "Yes"); }
            else if (f.Text == "Duplicates" && step == 2) { step = 3; Press(f, "OK"); }
            else if (f.Text == "Duplicate files" && step == 3) Press(f, "Done");
        });
        Assert.True(File.Exists(Path.Combine(dir, "b", "new.mp4")));                  // newest first: kept
        Assert.False(File.Exists(Path.Combine(dir, "a", "old.mp4")));
        // The trash location follows the freedesktop layout: content in files/ and the original
        // path in info/<name>.trashinfo.
        var trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash");
        Assert.Equal(new FileInfo(m.Video).Length, new FileInfo(Path.Combine(trash, "files", "old.mp4")).Length);
        Assert.Contains("Path=" + Path.Combine(dir, "a", "old.mp4"), File.ReadAllText(Path.Combine(trash, "info", "old.mp4.trashinfo")));
    }

    [Fact]
    public void ContextMenuAndInspectorHandOffs()
    {
        var dir = m.Folder(("clip.mp4", m.Video, May), ("pic.jpg", m.Photo, July));
        // The Quest shared folder is saved before the form reads it for "Send to Quest folder".
        var quest = TestEnv.NewDir("quest");
        new QuestShareSettings { SharedFolder = quest }.Save();
        var bin = TestEnv.NewDir("bin");
        // A script named xdg-open writes its arguments to a file named opened, so "Show in folder"
        // can be checked without opening anything.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$@\" > {bin}/opened\n");
        Process.Start("chmod", $"+x {bin}/xdg-open")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended so this xdg-open is found first; the old PATH comes back in finally.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Lib(new() { dir }, async (form, lib) =>
            {
                await Until(() => Cards(lib).Count == 2);
                void Context(string name, string item)
                {
                    // A right-button mouse down on the card precedes each context menu click.
                    Raise(Card(lib, name), "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
                    Menu(lib, "_ctxMenu", item);
                }
                Context("clip.mp4", "Open in Fly");
                Assert.True(Visible(form, "Fly"));
                Context("pic.jpg", "Open in 360° viewer");
                Assert.True(Visible(form, "View"));
                Context("clip.mp4", "Send to Convert");
                Assert.True(Visible(form, "Convert"));
                Assert.Contains("clip.mp4", TestEnv.All(TestEnv.All(form).OfType<ConvertControl>().Single()).OfType<ListView>().Single()
                    .Items.Cast<ListViewItem>().Select(i => i.Text));
                Context("clip.mp4", "Send to Quest folder");
                await Until(() => File.Exists(Path.Combine(quest, "clip.mp4")));
                Context("pic.jpg", "Show in folder");
                await Until(() => File.Exists(Path.Combine(bin, "opened")));
                // The folder holding the file is what gets passed on, not the file itself.
                Assert.Equal(dir, File.ReadAllText(Path.Combine(bin, "opened")).Trim());

                // The inspector's own button, after selecting a card, also switches to Fly.
                TestEnv.Click(Card(lib, "clip.mp4"));
                Press(lib, "Open in Fly");
                Assert.True(Visible(form, "Fly"));
            });
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void SmartSearchFromTheLibraryFindsAndOpensAPhoto_MoreLikeThisOpensPhotosInTheViewer()
    {
        var dir = m.Folder(("city_night.jpg", m.Photo, July), ("beach_day.mp4", m.Video, May));
        // Shared with the dialog callback; Press blocks while the modal search dialog runs, so
        // opened is already set when it returns.
        bool asked = false, opened = false;
        Lib(new() { dir }, async (form, lib) =>
        {
            await Until(() => Cards(lib).Count == 2);
            Press(lib, "Smart search");
            Assert.True(opened);
            Assert.True(Visible(form, "View"));

            form.NavigateTo("Library");
            Raise(Card(lib, "beach_day.mp4"), "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            Menu(lib, "_ctxMenu", "🤖 More like this");
            await Until(() => Visible(form, "View"));
        }, f =>
        {
            if (f is SmartSearchDialog)
            {
                var results = TestEnv.All(f).OfType<ListView>().Single();
                // The query is sent once, after the status reports both files indexed.
                if (!asked && TestEnv.All(f).Any(c => c.Text.StartsWith("Ready — 2 items indexed")))
                {
                    asked = true;
                    TestEnv.All(f).OfType<TextBox>().Single().Text = "city at night";
                    Press(f, "Search");
                }
                else if (asked && !opened && results.Items.Count > 0)
                {
                    // The second column holds the base name without its extension.
                    Assert.Equal("city_night", results.Items[0].SubItems[1].Text);
                    results.Items[0].Selected = true;
                    Raise(results, "OnDoubleClick", EventArgs.Empty);
                    opened = true;
                    f.Close();
                }
            }
            else if (f.Text == "More like this — beach_day.mp4")
            {
                var list = TestEnv.All(f).OfType<ListBox>().Single();
                list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith("city_night.jpg"));
                Raise(list, "OnDoubleClick", EventArgs.Empty);
            }
        });
    }

    [Fact]
    public void SmartSearchSaysWhenTheLibraryIsEmptyOrTheSidecarCannotStart()
    {
        // The model file is overwritten with junk on each pass and its saved bytes restored in
        // finally.
        var model = Path.Combine(SemanticSearchEngine.ModelDir, "model.safetensors");
        var good = File.ReadAllBytes(model);
        var seen = new List<string>();
        var dir = m.Folder(("pic.jpg", m.Photo, July));
        // No roots must give "Library is empty"; one root with a broken model must give "couldn't
        // start".
        foreach (var (roots, title) in new[] { (new List<string>(), "Library is empty"), (new List<string> { dir }, "Smart search couldn't start") })
        {
            File.WriteAllText(model, "garbage");
            try
            {
                // Press blocks while the modal dialog shows, and the callback closes it once the
                // title and Retry button both appear.
                Lib(roots, (form, lib) => { Press(lib, "Smart search"); return Task.CompletedTask; }, f =>
                {
                    if (f is SmartSearchDialog && Shows(f, title) && Shows(f, "↻  Retry")) { seen.Add(title); f.Close(); }
                });
            }
            finally { File.WriteAllBytes(model, good); }
        }
        // Each message seen once, in loop order.
        Assert.Equal(new[] { "Library is empty", "Smart search couldn't start" }, seen);
    }

    [Fact]
    public void OnWindowsTheRestGoToTheRecycleBin()
    {
        // Linux takes the Trash (test above); the other branch is the Recycle Bin call, which Mono can't load.
        var file = Path.Combine(TestEnv.NewDir("recycle"), "extra.mp4");
        File.WriteAllText(file, "x");
        // Single fails if no nested method, or more than one, has "RecycleBin" in its name.
        var recycle = typeof(LibraryControl).GetNestedType("DuplicateDialog", BindingFlags.NonPublic)!
            .GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Single(mi => mi.Name.Contains("RecycleBin"));
        // Invoke wraps the thrown error in TargetInvocationException, and the file is left in
        // place.
        var ex = Assert.Throws<TargetInvocationException>(() => recycle.Invoke(null, new object[] { file }));
        Assert.Contains("Microsoft.VisualBasic", ex.InnerException!.Message);
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task AStoppedThumbnailLeavesNoPartOfItAndIsMadeNextTime()
    {
        var video = Path.Combine(m.Folder(("clip.mp4", m.Video, May)), "clip.mp4");
        var bin = TestEnv.NewDir("slow-ffmpeg");
        // The script takes its last argument as the output path, writes "part" there, records the
        // path, then sleeps 30 s.
        File.WriteAllText(Path.Combine(bin, "ffmpeg"), $"#!/bin/sh\nfor a; do out=$a; done\nprintf part > \"$out\"\necho \"$out\" > {bin}/out\nsleep 30\n");
        Process.Start("chmod", $"+x {bin}/ffmpeg")!.WaitForExit();
        using var cts = new CancellationTokenSource();
        var run = ThumbCache.GetAsync(Path.Combine(bin, "ffmpeg"), video, cts.Token);
        // Cancel only after the partial file exists, so its removal is really checked.
        await Until(() => File.Exists(Path.Combine(bin, "out")));
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        var thumb = File.ReadAllText(Path.Combine(bin, "out")).Trim();
        Assert.False(File.Exists(thumb));
        // An already-cancelled token throws before any work is done.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ThumbCache.GetAsync(ToolPaths.FfmpegPath, video, new CancellationToken(true)));
        // The real ffmpeg writes to the same path and gives a full thumbnail over 1000 bytes.
        Assert.Equal(thumb, await ThumbCache.GetAsync(ToolPaths.FfmpegPath, video, CancellationToken.None));
        Assert.True(new FileInfo(thumb).Length > 1000);
    }

    [Fact]
    public async Task DuplicateGroupsNeedTheSameBytes_BiggestGroupFirst()
    {
        var dir = TestEnv.NewDir("dups");
        string W(string name, string text) { var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }
        // c has the same 10-byte length as a and b but different bytes, and d's length matches
        // nothing.
        var a = W("a", "same-bytes"); var b = W("b", "same-bytes"); W("c", "diff-bytes"); W("d", "short");
        var e = W("e", "a much longer text"); var f = W("f", "a much longer text");
        // The repeated a, the missing path and a null progress all go in; a is counted once and
        // the missing file does not throw.
        var groups = await DuplicateFinder.FindDuplicatesAsync(
            new[] { a, b, a, Path.Combine(dir, "c"), Path.Combine(dir, "d"), e, f, Path.Combine(dir, "missing") }, null, CancellationToken.None);
        // Both groups have two members, and e, f (18 bytes each) come before a, b (10 bytes each).
        Assert.Equal(new[] { new[] { e, f }, new[] { a, b } }, groups.Select(g => g.ToArray()));
    }

    [Fact]
    public void TrashKeepsSameNamedFilesApart_AndEscapesThePath()
    {
        var one = Path.Combine(TestEnv.NewDir("t1"), "my clip.mp4"); File.WriteAllText(one, "1");
        var two = Path.Combine(TestEnv.NewDir("t2"), "my clip.mp4"); File.WriteAllText(two, "2");
        var trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash");
        // The trash is shared across runs, so the count is taken relative to the files already
        // there.
        var before = Directory.Exists(trash) ? Directory.GetFiles(Path.Combine(trash, "files")).Length : 0;
        DuplicateFinder.MoveToTrash(one);
        DuplicateFinder.MoveToTrash(two);
        Assert.False(File.Exists(one) || File.Exists(two));
        var infos = Directory.GetFiles(Path.Combine(trash, "info"), "my clip*.trashinfo").Select(File.ReadAllText).ToList();
        // The space is written as %20 in the recorded path.
        Assert.Contains(infos, i => i.Contains("Path=" + Path.GetDirectoryName(two) + "/my%20clip.mp4"));
        Assert.Equal(before + 2, Directory.GetFiles(Path.Combine(trash, "files")).Length);
        // The second file of the same name is stored as "my clip.2.mp4" rather than overwriting
        // the first.
        Assert.Equal(("1", "2"), (File.ReadAllText(Path.Combine(trash, "files", "my clip.mp4")), File.ReadAllText(Path.Combine(trash, "files", "my clip.2.mp4"))));
    }
}
