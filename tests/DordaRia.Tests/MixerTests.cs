/*
 * Tests the Movie Mixer and Clip Sorter controls, on their own and through MainForm. MixerInputs
 * makes short ffmpeg lavfi clips with cuts at known times, once for the class. Pick arms a timer
 * that fills in the next file dialog, so a click that opens a modal dialog returns with the files
 * already chosen. Until polls status labels while auto-mix, rendering, shot finding and thumbnails
 * run in the background, and reflection reads private fields. MixerSimilarTests points the Library
 * at a generated folder and answers the smart search dialog from a timer, then clears the roots
 * and deletes the index.
 */
using System.Reflection;
using DordaRia.Controls;
using DordaRia.Sections;
using static DordaRia.Tests.AiEditTests;

namespace DordaRia.Tests;

/// <summary>Videos with known cuts, made once with ffmpeg's lavfi sources.</summary>
public sealed class MixerInputs : IDisposable
{
    /// <summary>
    /// Shared by every test in the class and deleted in Dispose, which ignores any error.
    /// </summary>
    public readonly string Dir = TestEnv.NewDir("mixer");
    public string Cuts => P("cuts.mp4");       // 160x90: testsrc2 2 s | orange 1.5 s | bars 2 s, a tone
    public string Mute => P("mute.mp4");       // 160x90, no sound: blue 2 s | green 2 s
    public string Eac => P("GS010001.360");    // the GoPro layout: two 192x64 strips, 2 s
    public string Moving => P("moving.mp4");   // 2:1 equirect, a white square (a "person") moving right, 2 s
    public string Grey => P("grey.mp4");       // 2:1 equirect, nobody, 2 s
    public string Music => P("music.wav");     // 1 s tone
    public MixerInputs()
    {
        // Video only is concatenated: 2 + 1.5 + 2 = 5.5 s, matched by the 5.5 s tone, with cuts at
        // 2.0 s and 3.5 s.
        ToolboxTests.Make("-f lavfi -i testsrc2=s=160x90:r=10:d=2 -f lavfi -i color=c=0xFF8000:s=160x90:r=10:d=1.5 " +
            "-f lavfi -i smptebars=s=160x90:r=10:d=2 -f lavfi -i sine=f=440:d=5.5 " +
            "-filter_complex \"[0:v][1:v][2:v]concat=n=3:v=1:a=0,format=yuv420p[v]\" -map \"[v]\" -map 3:a -c:v libx264 -c:a aac", Cuts);
        // No audio is mapped, so the file has no sound; the one cut is at 2.0 s.
        ToolboxTests.Make("-f lavfi -i color=c=blue:s=160x90:r=10:d=2 -f lavfi -i color=c=0x208020:s=160x90:r=10:d=2 " +
            "-filter_complex \"[0:v][1:v]concat=n=2:v=1:a=0,format=yuv420p[v]\" -map \"[v]\" -c:v libx264", Mute);
        // Both video streams are mapped into one file; -f mp4 is needed because ffmpeg cannot
        // infer a container from the .360 extension.
        ToolboxTests.Make("-f lavfi -i testsrc2=s=192x64:r=10:d=2 -f lavfi -i testsrc=s=192x64:r=10:d=2 -map 0:v -map 1:v " +
            "-c:v libx264 -pix_fmt yuv420p -f mp4", Eac);
        // The square's x is 40 + 100t, so it moves from 40 to 240 over 2 s; shortest=1 ends the
        // output with the 2 s background.
        ToolboxTests.Make("-f lavfi -i \"color=c=0x202020:s=320x160:r=10:d=2[bg];color=c=white:s=32x32:r=10[b];" +
            "[bg][b]overlay=x='40+t*100':y=60:shortest=1\" -c:v libx264 -pix_fmt yuv420p", Moving);
        ToolboxTests.Make("-f lavfi -i color=c=0x404040:s=320x160:r=10:d=2 -c:v libx264 -pix_fmt yuv420p", Grey);
        ToolboxTests.Make("-f lavfi -i sine=f=660:d=1", Music);
    }
    public string P(string name) => Path.Combine(Dir, name);
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

[Collection("ai-models")]
public class MixerTests(MixerInputs io) : IClassFixture<MixerInputs>
{
    /// <summary>
    /// Private instance field by name; a wrong name gives a null field and so a
    /// NullReferenceException.
    /// </summary>
    static object Get(object o, string field) => o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;
    static string Status(Control c) => ((Label)Get(c, "_status")).Text;
    /// <summary>
    /// Matches on part of the text, so "Story" finds its vibe button.
    /// </summary>
    static ModernButton Button(Control root, string text) => TestEnv.All(root).OfType<ModernButton>().First(b => b.Text.Contains(text));
    static List<Panel> Cards(MovieMixerControl mm) => ((FlowLayoutPanel)Get(mm, "_boardPanel")).Controls.Cast<Panel>().ToList();
    static string Texts(Control card) => string.Join(" | ", card.Controls.OfType<Label>().Select(l => l.Text));
    static Control Part(Control card, string text) => TestEnv.All(card).First(c => c.Text == text);
    static string Probe(string file, string entry, string sel = "v:0") => FfProbe(file, entry, sel);
    /// <summary>
    /// ProcessCmdKey is called with an empty Message, as the form would for a shortcut key.
    /// </summary>
    static void Key(Control c, Keys k) => c.GetType().GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!
        .Invoke(c, new object[] { new Message(), k });

    /// <summary>Answers the next file dialog titled <paramref name="title"/> with the files, as typed into its name box.</summary>
    internal static void Pick(string title, params string[] files)
    {
        // Mono's dialog opens in the folder it last saw; one since deleted stops it behind a message box
        typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig")?.GetMethod("SetValue")!
            .Invoke(null, new object[] { "FileDialog", "LastFolder", Path.GetDirectoryName(files[0]) });
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            // The dialog is found by title and must be visible.
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
            if (dlg is null) return;
            // Disposed on the first match, so each Pick answers only one dialog.
            t.Dispose();
            // Quoted names joined by spaces in the editable name box select several files at once.
            TestEnv.All(dlg).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text =
                string.Join(" ", files.Select(f => "\"" + f + "\""));
            ((Button)dlg.AcceptButton).PerformClick();
        };
        t.Start();
    }

    /// <summary>
    /// Unlike the Library version, this fails as soon as the deadline passes, before checking once
    /// more.
    /// </summary>
    static async Task Until(Func<bool> done, int seconds = 90)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(100))
            Assert.True(DateTime.Now < end, "timed out");
    }

    /// <summary>
    /// Pick is armed before the click opens the dialog; the wait also ends on "failed", so failure
    /// tests get the control back too.
    /// </summary>
    static async Task<MovieMixerControl> MixAsync(string vibe, bool peopleFirst, params string[] files)
    {
        var mm = new MovieMixerControl();
        Pick("Add videos to the movie", files);
        TestEnv.Click(Button(mm, "Add videos"));
        TestEnv.Click(Button(mm, vibe));
        TestEnv.All(mm).OfType<ToggleSwitch>().Single().Checked = peopleFirst;
        TestEnv.Click(Button(mm, "Auto-Mix"));
        await Until(() => Status(mm).StartsWith("Draft ready") || Status(mm).Contains("failed"));
        return mm;
    }

    [Fact]
    public void AutoMixDraftsCardsWithThumbnailsAndFramesThe360Shots() => TestEnv.OnUi(async () =>
    {
        // Five sources give 8 shots: three from cuts, two from mute and one each from the other
        // three.
        using var mm = await MixAsync("Story", false, io.Cuts, io.Mute, io.Eac, io.Moving, io.Grey);
        Assert.Equal(new[] { "cuts.mp4", "mute.mp4", "GS010001.360", "moving.mp4", "grey.mp4" },
            ((ListBox)Get(mm, "_sourceList")).Items.Cast<string>());
        Assert.StartsWith("Draft ready: 8 shots, Story vibe", Status(mm));
        var cards = Cards(mm);
        var names = cards.Select(c => Texts(c)).ToList();
        string[] want = { "cuts · 0.0–2.0", "cuts · 2.0–3.5", "cuts · 3.5–5.5", "mute · 0.0–2.0", "mute · 2.0–4.0", "GS010001 · 0.0–2.0", "moving · 0.0–2.0", "grey · 0.0–2.0" };
        // Zip pairs each expected label with the card at the same position, so order is checked
        // too.
        Assert.All(want.Zip(names, (w, n) => (w, n)), p => Assert.Contains(p.w, p.n));   // the known cuts, in filmed order
        Assert.DoesNotContain(names.Take(5), n => n.Contains("🎯") || n.Contains("🎥"));  // flat shots are not framed
        Assert.Contains("🎯 person tracking", names.Single(n => n.Contains("moving ·")));
        Assert.Contains("🎥 level view", names.Single(n => n.Contains("grey ·")));        // nobody to track: static
        Assert.Matches("🎯|🎥", names.Single(n => n.Contains("GS010001 ·")));
        Assert.DoesNotContain(names, n => n.Contains("face-aware"));
        await Until(() => Cards(mm).All(c => c.Controls.OfType<PictureBox>().Single().Image != null));

        // Grey is listed first, so Moving leading shows the people-first ordering.
        using var people = await MixAsync("Action", true, io.Grey, io.Moving);
        Assert.Contains("Action vibe", Status(people));
        var first = Texts(Cards(people)[0]);
        Assert.Contains("moving ·", first);                  // People first: the shot with a person leads
        Assert.Contains("face-aware", first);
    });

    [Fact]
    public void StoryboardCardsKeepCutReorderTrimAndRemove() => TestEnv.OnUi(() =>
    {
        using var mm = new MovieMixerControl();
        // Each shot is (file, start, end, score); three 2 s shots give the ~6 s total.
        mm.AddShots(new AiEdit.MixerShot[] { new(io.Cuts, 0, 2, 0.6), new(io.Mute, 2, 4, 0.5), new(io.Cuts, 3.5, 5.5, 0.4) });
        var count = (Label)Get(mm, "_boardCount");
        string Names() => string.Join(", ", Cards(mm).Select(c => c.Controls.OfType<Label>().First().Text));
        Assert.Equal("3/3 shots kept · ~6 s movie", count.Text);

        var old = Cards(mm)[1];
        ((CheckBox)Part(old, "In the movie")).Checked = false;
        Assert.Equal("2/3 shots kept · ~4 s movie", count.Text);
        Assert.True(old.IsDisposed);                              // the rebuilt board lets its old cards go
        Assert.Equal(Theme.Bg2, Cards(mm)[1].BackColor);

        // Moves the first card right, so the dropped mute shot now leads.
        TestEnv.Click(Part(Cards(mm)[0], "→"));
        Assert.Equal("mute · 2.0–4.0 s, cuts · 0.0–2.0 s, cuts · 3.5–5.5 s", Names());
        TestEnv.Click(Part(Cards(mm)[0], "←"));                  // the first card cannot move further left
        TestEnv.Click(Part(Cards(mm)[2], "→"));
        Assert.Equal("mute · 2.0–4.0 s, cuts · 0.0–2.0 s, cuts · 3.5–5.5 s", Names());

        // The first trim box moves the start from 3.5 to 4.0; kept time is 2 + 1.5 = 3.5 s because
        // the mute card is still out.
        Cards(mm)[2].Controls.OfType<NumericUpDown>().First().Value = 0.5M;
        Assert.EndsWith("cuts · 4.0–5.5 s", Names());
        Assert.Equal("2/3 shots kept · ~3.5 s movie", count.Text);
        // 0.5 s trimmed at the start plus 1.5 s at the end equals the 2 s shot.
        Cards(mm)[2].Controls.OfType<NumericUpDown>().Last().Value = 1.5M;   // nothing left: the whole shot again
        Assert.EndsWith("cuts · 3.5–5.5 s", Names());

        // The removed card was the one left out, so every remaining card is kept: 2 + 2 = 4 s.
        TestEnv.Click(Part(Cards(mm)[0], "✕ Remove"));
        Assert.Equal("cuts · 0.0–2.0 s, cuts · 3.5–5.5 s", Names());
        Assert.Equal("2/2 shots kept · ~4 s movie", count.Text);
    });

    [Fact]
    public void RenderWritesTheMovieBesideTheFirstSource() => TestEnv.OnUi(async () =>
    {
        var dir = TestEnv.NewDir("render");
        string cuts = Path.Combine(dir, "cuts.mp4"), mute = Path.Combine(dir, "mute.mp4");
        File.Copy(io.Cuts, cuts); File.Copy(io.Mute, mute);
        using var mm = new MovieMixerControl();
        // Two 1 s shots are kept and the third is left out below; mute has no sound, so the aac
        // track checked later comes from the music.
        mm.AddShots(new AiEdit.MixerShot[] { new(cuts, 0, 1, 0.6), new(mute, 2.5, 3.5, 0.5), new(mute, 0, 2, 0.4) });
        ((CheckBox)Part(Cards(mm)[2], "In the movie")).Checked = false;
        Pick("Pick a music track", io.Music);
        TestEnv.Click(Button(mm, "Pick music"));
        Assert.Equal("🎵 music.wav", ((Label)Get(mm, "_musicLabel")).Text);
        ((ComboBox)Get(mm, "_sizeBox")).SelectedIndex = 2;                  // vertical, crossfade, music
        TestEnv.Click(Button(mm, "Render movie"));
        await Until(() => Status(mm).StartsWith("Done") || Status(mm).StartsWith("Render failed"));
        var o = Path.Combine(dir, "cuts_moviemix.mp4");
        Assert.Equal("Done — saved cuts_moviemix.mp4", Status(mm));
        Assert.InRange(Num(Probe(o, "format=duration")), 1.35, 1.65);       // two 1 s shots less one 0.5 s fade
        // The vertical size gives 1080 wide by 1920 high.
        Assert.Equal(("1080", "1920", "aac"), (Probe(o, "width"), Probe(o, "height"), Probe(o, "codec_name", "a:0")));

        ((ComboBox)Get(mm, "_transitionBox")).SelectedIndex = 1;            // hard cut, 1080p
        ((ComboBox)Get(mm, "_sizeBox")).SelectedIndex = 0;
        TestEnv.Click(Button(mm, "Render movie"));
        // The first output already exists, so the second render is saved with a " (2)" suffix.
        await Until(() => Status(mm).Contains("(2)") || Status(mm).StartsWith("Render failed"));
        o = Path.Combine(dir, "cuts_moviemix (2).mp4");
        // Two 1 s shots with a hard cut give about 2 s.
        Assert.InRange(Num(Probe(o, "format=duration")), 1.85, 2.15);
        Assert.Equal(("1920", "1080"), (Probe(o, "width"), Probe(o, "height")));
        Assert.Contains("Render: 2 shots, cut, 1920×1080, music music.wav", ((TextBox)Get(mm, "_log")).Text);
    });

    [Fact]
    public void ShotsSentToTheMixerAppearAsCards() => TestEnv.OnUi(async () =>
    {
        using var form = new MainForm();
        // The second shot arrives already framed in static mode, which its card shows as level
        // view.
        form.SendToMovieMixer(new() { new(io.Cuts, 2, 3.5, 0.6), new(io.Eac, 0, 2, 0.5, AutoFramed: true, FrameMode: "static") });
        var mm = TestEnv.All(form).OfType<MovieMixerControl>().Single();
        // Sending switches the active section to the mixer.
        Assert.Equal("MovieMixer", Get(form, "_active"));
        Assert.Equal(new[] { "cuts.mp4", "GS010001.360" }, ((ListBox)Get(mm, "_sourceList")).Items.Cast<string>());
        Assert.Equal("2 shots on the storyboard.", Status(mm));
        Assert.Contains("cuts · 2.0–3.5 s", Texts(Cards(mm)[0]));
        Assert.Contains("🎥 level view", Texts(Cards(mm)[1]));
        await Until(() => Cards(mm).All(c => c.Controls.OfType<PictureBox>().Single().Image != null));
        var thumb = Cards(mm)[0].Controls.OfType<PictureBox>().Single().Image;
        ((CheckBox)Part(Cards(mm)[0], "In the movie")).Checked = false;
        Assert.Throws<ArgumentException>(() => thumb.Width);       // the old card's thumbnail is released
    });

    [Fact]
    public void ClipSorterShowsBestFirstKeepsSkipsUndoesAndSendsKeepers() => TestEnv.OnUi(async () =>
    {
        using var form = new MainForm();
        var cs = TestEnv.All(form).OfType<ClipSorterControl>().Single();
        Pick("Add videos to sort", io.Cuts, io.Mute);
        TestEnv.Click(Button(cs, "Add videos & find shots"));
        // Cuts gives three shots and mute two, so five to sort.
        await Until(() => Status(cs).Contains("keep or skip"));
        Assert.Equal("5 shots — keep or skip each one.", Status(cs));
        var title = (Label)Get(cs, "_shotTitle");
        var preview = (PictureBox)Get(cs, "_preview");
        await Until(() => preview.Image != null);
        var seen = new List<(string Label, double Score)>();
        // The score is the third space-separated word of the meta label, parsed with the invariant
        // culture.
        void Look() => seen.Add((title.Text, double.Parse(((Label)Get(cs, "_shotMeta")).Text.Split(' ')[2], System.Globalization.CultureInfo.InvariantCulture)));
        // Keep seen[0], skip seen[1], keep seen[2], then two undos go back to seen[1] with only
        // seen[0] kept.
        Look(); Key(cs, Keys.Right);                               // keep
        Look(); Key(cs, Keys.Left);                                // skip
        Look(); TestEnv.Click(Button(cs, "Keep"));
        TestEnv.Click(Button(cs, "Undo"));
        Assert.Equal(seen[2].Label, title.Text);
        TestEnv.Click(Button(cs, "Undo"));
        Assert.Equal(seen[1].Label, title.Text);
        var kept = (ListBox)Get(cs, "_keptList");
        Assert.Equal(new[] { seen[0].Label }, kept.Items.Cast<string>());
        // Keeping seen[1] and seen[2], then skipping the last two, leaves 3 kept of 5.
        TestEnv.Click(Button(cs, "Keep")); Key(cs, Keys.Right);
        Look(); TestEnv.Click(Button(cs, "Skip"));
        Look(); Key(cs, Keys.Left);
        Assert.Equal(seen.Select(s => s.Score).OrderByDescending(x => x), seen.Select(s => s.Score));   // best first
        Assert.Equal(5, seen.Select(s => s.Label).Distinct().Count());
        Assert.Equal("All sorted! 🎉", title.Text);
        Assert.Equal("Shot 5 of 5 · 3 kept", ((Label)Get(cs, "_progressLabel")).Text);
        Assert.False(((ModernButton)Get(cs, "_keepBtn")).Enabled);

        TestEnv.Click(Button(cs, "Send keepers"));
        var mm = TestEnv.All(form).OfType<MovieMixerControl>().Single();
        Assert.Equal("MovieMixer", Get(form, "_active"));
        // Keepers arrive as cards in the order they were kept.
        Assert.Equal(seen.Take(3).Select(s => s.Label), Cards(mm).Select(c => c.Controls.OfType<Label>().First().Text));
    });

    [Fact]
    public void NothingToMixOrRenderEndsInAPlainMessage() => TestEnv.OnUi(async () =>
    {
        using var mm = new MovieMixerControl();
        TestEnv.Click(Button(mm, "Auto-Mix"));
        Assert.Equal("Add some videos first.", Status(mm));
        TestEnv.Click(Button(mm, "Render movie"));
        Assert.Equal("Nothing to render — keep at least one card.", Status(mm));
        // One shot that is left out still counts as nothing to render.
        mm.AddShots(new AiEdit.MixerShot[] { new(io.Cuts, 0, 2, 0.6) });
        ((CheckBox)Part(Cards(mm)[0], "In the movie")).Checked = false;
        TestEnv.Click(Button(mm, "Render movie"));
        Assert.Equal("Nothing to render — keep at least one card.", Status(mm));

        // A text file with a video name makes Auto-Mix fail, and the mix button is enabled again
        // afterwards.
        var bad = Path.Combine(TestEnv.NewDir("bad"), "notes.mp4");
        File.WriteAllText(bad, "not a video");
        using var broken = await MixAsync("Epic", false, bad);
        Assert.StartsWith("Auto-Mix failed: ", Status(broken));
        Assert.True(((ModernButton)Get(broken, "_mixBtn")).Enabled);

        using var cs = new ClipSorterControl();
        TestEnv.Click(Button(cs, "Send keepers"));
        Assert.Equal("Keep at least one shot first.", Status(cs));
        Pick("Add videos to sort", bad);
        TestEnv.Click(Button(cs, "Add videos & find shots"));
        await Until(() => Status(cs).StartsWith("Failed: "));
        Assert.Equal("No shots yet", ((Label)Get(cs, "_shotTitle")).Text);

        // The two shots from mute stay available for sorting even though the second file failed.
        Pick("Add videos to sort", io.Mute, bad);                          // the first file's shots found, then a failure
        TestEnv.Click(Button(cs, "Add videos & find shots"));
        await Until(() => Status(cs).StartsWith("Failed: "));
        Assert.Equal("Shot 1 of 2 · 0 kept", ((Label)Get(cs, "_progressLabel")).Text);
        Assert.StartsWith("mute · ", ((Label)Get(cs, "_shotTitle")).Text);
    });
}

/// <summary>"🔎 Similar" on a card: the smart search dialog over the Library's folders, on the Python stand-ins.</summary>
[Collection("semantic")]
public class MixerSimilarTests
{
    static object Get(object o, string field) => o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;
    static List<Panel> Cards(MovieMixerControl mm) => ((FlowLayoutPanel)Get(mm, "_boardPanel")).Controls.Cast<Panel>().ToList();

    [Fact]
    public void SimilarOpensTheSmartSearchAndAddsItsPicks() => TestEnv.OnUi(async () =>
    {
        var lib = TestEnv.NewDir("library");
        string V(string name)   // big enough (256 KB) for the Library's scan
        {
            var f = Path.Combine(lib, name);
            // Lossless (-qp 0) random luma keeps the file large even though the clip is short.
            ToolboxTests.Make("-f lavfi -i \"nullsrc=s=160x90:r=10:d=2,geq=lum='random(1)*255':cb=128:cr=128\" -c:v libx264 -qp 0 -pix_fmt yuv420p", f);
            return f;
        }
        string a = V("beach_day.mp4"), b = V("beach_night.mp4"), c = V("city_walk.mp4");
        // Roots are reset and the search index deleted in finally, so other tests in the
        // collection start clean.
        LibraryStore.SaveRoots(new() { lib });
        try
        {
            using var mm = new MovieMixerControl();
            mm.AddShots(new AiEdit.MixerShot[] { new(a, 0.5, 1.5, 0.7), new(b, 0, 1, 0.5) });
            string seen = "";
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            // The timer's async handler waits up to 60 s for results, then selects them all, adds
            // them and closes the dialog.
            t.Tick += async (_, _) =>
            {
                var dlg = Application.OpenForms.OfType<SmartSearchDialog>().FirstOrDefault(f => f.Visible);
                if (dlg is null) return;
                t.Dispose();
                var results = (ListView)Get(dlg, "_results");
                for (var end = DateTime.Now.AddSeconds(60); results.Items.Count == 0 && DateTime.Now < end;) await Task.Delay(100);
                // seen records the title, the label naming the source shot, and the result names.
                seen = dlg.Text + " | " + TestEnv.All(dlg).OfType<Label>().First(l => l.Text.StartsWith("beach_day")).Text + " | " +
                       string.Join(", ", results.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
                foreach (ListViewItem i in results.Items) i.Selected = true;
                TestEnv.Click((Control)Get(dlg, "_addBtn"));
                dlg.Close();
            };
            t.Start();
            // Click returns after the modal dialog closes, so seen is already filled in.
            TestEnv.Click(TestEnv.All(Cards(mm)[0]).First(x => x.Text == "🔎 Similar"));
            // Only the part up to the last '|' and its space is compared, since result order may
            // vary.
            Assert.Equal("🔎 Shots like this one | beach_day · 0.5–1.5 s | ", seen.Substring(0, seen.LastIndexOf('|') + 2));
            // The results are the other two files, sorted here because their order is not fixed.
            Assert.Equal(new[] { "beach_night", "city_walk" }, seen.Split('|')[2].Trim().Split(new[] { ", " }, 0).OrderBy(x => x));
            Assert.Equal(new[] { "beach_day · 0.5–1.5 s", "beach_night · 0.0–1.0 s", "city_walk · 0.0–2.0 s" },
                Cards(mm).Select(k => k.Controls.OfType<Label>().First().Text));      // the one already there is not added twice
        }
        finally { LibraryStore.SaveRoots(new()); File.Delete(DordaRia.Engine.SemanticSearchEngine.IndexFilePath); }
    });
}
