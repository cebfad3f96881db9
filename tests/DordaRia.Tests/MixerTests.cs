using System.Reflection;
using DordaRia.Controls;
using DordaRia.Sections;
using static DordaRia.Tests.AiEditTests;

namespace DordaRia.Tests;

/// <summary>Videos with known cuts, made once with ffmpeg's lavfi sources.</summary>
public sealed class MixerInputs : IDisposable
{
    public readonly string Dir = TestEnv.NewDir("mixer");
    public string Cuts => P("cuts.mp4");       // 160x90: testsrc2 2 s | orange 1.5 s | bars 2 s, a tone
    public string Mute => P("mute.mp4");       // 160x90, no sound: blue 2 s | green 2 s
    public string Eac => P("GS010001.360");    // the GoPro layout: two 192x64 strips, 2 s
    public string Moving => P("moving.mp4");   // 2:1 equirect, a white square (a "person") moving right, 2 s
    public string Grey => P("grey.mp4");       // 2:1 equirect, nobody, 2 s
    public string Music => P("music.wav");     // 1 s tone
    public MixerInputs()
    {
        ToolboxTests.Make("-f lavfi -i testsrc2=s=160x90:r=10:d=2 -f lavfi -i color=c=0xFF8000:s=160x90:r=10:d=1.5 " +
            "-f lavfi -i smptebars=s=160x90:r=10:d=2 -f lavfi -i sine=f=440:d=5.5 " +
            "-filter_complex \"[0:v][1:v][2:v]concat=n=3:v=1:a=0,format=yuv420p[v]\" -map \"[v]\" -map 3:a -c:v libx264 -c:a aac", Cuts);
        ToolboxTests.Make("-f lavfi -i color=c=blue:s=160x90:r=10:d=2 -f lavfi -i color=c=0x208020:s=160x90:r=10:d=2 " +
            "-filter_complex \"[0:v][1:v]concat=n=2:v=1:a=0,format=yuv420p[v]\" -map \"[v]\" -c:v libx264", Mute);
        ToolboxTests.Make("-f lavfi -i testsrc2=s=192x64:r=10:d=2 -f lavfi -i testsrc=s=192x64:r=10:d=2 -map 0:v -map 1:v " +
            "-c:v libx264 -pix_fmt yuv420p -f mp4", Eac);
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
    static object Get(object o, string field) => o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;
    static string Status(Control c) => ((Label)Get(c, "_status")).Text;
    static ModernButton Button(Control root, string text) => TestEnv.All(root).OfType<ModernButton>().First(b => b.Text.Contains(text));
    static List<Panel> Cards(MovieMixerControl mm) => ((FlowLayoutPanel)Get(mm, "_boardPanel")).Controls.Cast<Panel>().ToList();
    static string Texts(Control card) => string.Join(" | ", card.Controls.OfType<Label>().Select(l => l.Text));
    static Control Part(Control card, string text) => TestEnv.All(card).First(c => c.Text.Contains(text));

    /// <summary>Answers the next file dialog titled <paramref name="title"/> with the files, as typed into its name box.</summary>
    static void Pick(string title, params string[] files)
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
            if (dlg is null) return;
            t.Dispose();
            TestEnv.All(dlg).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text =
                string.Join(" ", files.Select(f => "\"" + f + "\""));
            ((Button)dlg.AcceptButton).PerformClick();
        };
        t.Start();
    }

    static async Task Until(Func<bool> done, int seconds = 90)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(100))
            Assert.True(DateTime.Now < end, "timed out");
    }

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
        using var mm = await MixAsync("Story", false, io.Cuts, io.Mute, io.Eac, io.Moving, io.Grey);
        Assert.Equal(new[] { "cuts.mp4", "mute.mp4", "GS010001.360", "moving.mp4", "grey.mp4" },
            ((ListBox)Get(mm, "_sourceList")).Items.Cast<string>());
        Assert.StartsWith("Draft ready: 8 shots, Story vibe", Status(mm));
        var cards = Cards(mm);
        var names = cards.Select(c => Texts(c)).ToList();
        string[] want = { "cuts · 0.0–2.0", "cuts · 2.0–3.5", "cuts · 3.5–5.5", "mute · 0.0–2.0", "mute · 2.0–4.0", "GS010001 · 0.0–2.0", "moving · 0.0–2.0", "grey · 0.0–2.0" };
        Assert.All(want.Zip(names, (w, n) => (w, n)), p => Assert.Contains(p.w, p.n));   // the known cuts, in filmed order
        Assert.DoesNotContain(names.Take(5), n => n.Contains("🎯") || n.Contains("🎥"));  // flat shots are not framed
        Assert.Contains("🎯 person tracking", names.Single(n => n.Contains("moving ·")));
        Assert.Contains("🎥 level view", names.Single(n => n.Contains("grey ·")));        // nobody to track: static
        Assert.Matches("🎯|🎥", names.Single(n => n.Contains("GS010001 ·")));
        Assert.DoesNotContain(names, n => n.Contains("face-aware"));
        await Until(() => Cards(mm).All(c => c.Controls.OfType<PictureBox>().Single().Image != null));

        using var people = await MixAsync("Action", true, io.Grey, io.Moving);
        Assert.Contains("Action vibe", Status(people));
        var first = Texts(Cards(people)[0]);
        Assert.Contains("moving ·", first);                  // People first: the shot with a person leads
        Assert.Contains("face-aware", first);
    });
}
