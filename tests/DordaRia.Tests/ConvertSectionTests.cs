/*
 * Exercises ConvertControl, inside MainForm or on its own, with files the ConvertInputs fixture
 * made, and drives it as a user would. Protected On* event methods are raised by reflection,
 * toggles are flipped through their labels, and the UI message queue is pumped with
 * Application.DoEvents until the log or a queue row shows the awaited state. Each wait is bounded
 * by a deadline.
 */
using DordaRia.Controls;
using DordaRia.Sections;

namespace DordaRia.Tests;

/// <summary>The Convert section as the program joins it, on the generated inputs.</summary>
public class ConvertSectionTests(ConvertInputs io) : IClassFixture<ConvertInputs>
{
    /// <summary>
    /// Depth-first walk over every descendant, each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    static ListView Queue(Control root) => All(root).OfType<ListView>().Single();

    /// <summary>
    /// Calls a protected Control method such as OnClick or OnDragDrop in place of a real click or
    /// drop.
    /// </summary>
    static void Raise(Control c, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(c, new object[] { e });

    /// <summary>
    /// The ToggleSwitch is taken to be the control just before the label in its parent's
    /// collection, so every switch must be added right before its caption.
    /// </summary>
    static void Set(Control root, string label, bool on)
    {
        var l = All(root).OfType<Label>().Single(x => x.Text == label);
        ((ToggleSwitch)l.Parent.Controls[l.Parent.Controls.IndexOf(l) - 1]).Checked = on;
    }

    [Fact]
    public void SendToConvertQueuesTheFile() => TestEnv.OnUi(() =>
    {
        using var form = new MainForm();
        form.SendToConvert(io.Plain);
        form.SendToConvert(io.Plain);                       // a path already queued is ignored
        var lv = Queue(All(form).OfType<ConvertControl>().Single());
        Assert.Equal(new[] { "plain.mp4" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
    });

    [Fact]
    public void DroppedFolderAndBadFileConvertWithTheQueueCarryingOn() => TestEnv.OnUi(() =>
    {
        string folder = Path.Combine(io.Dir, "drop"), outDir = Path.Combine(io.Dir, "section-out");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        // A .360 file one folder down: the drop must find it inside the folder, while readme.txt
        // is left out.
        File.Copy(io.Gopro, Path.Combine(folder, "sub", "GS010009.360"));
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "skipped");
        using var cc = new ConvertControl();
        var lv = Queue(cc);
        var data = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(io.Dir, "notes.mp4"), folder, io.Plain });
        Raise(lv, "OnDragDrop", new DragEventArgs(data, 0, 10, 10, DragDropEffects.Copy, DragDropEffects.Copy));
        Assert.Equal(new[] { "notes.mp4", "GS010009.360", "plain.mp4" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));

        lv.Items[2].Selected = true;                         // Remove drops the selected row
        // Row 2 is plain.mp4, so notes.mp4 and the .360 file remain.
        Raise(All(cc).OfType<ModernButton>().Single(b => b.Text == "Remove"), "OnClick", EventArgs.Empty);
        Assert.Equal(2, lv.Items.Count);

        var combos = All(cc).OfType<ComboBox>().ToList();
        combos.Single(c => c.Items.Contains("4K — 3840 × 1920")).SelectedIndex = 1;
        combos.Single(c => c.Items.Contains("ultrafast")).SelectedIndex = 0;
        All(cc).OfType<TextBox>().First(t => !t.Multiline).Text = outDir;
        Set(cc, "Open output folder when finished", false);
        Set(cc, "Put PC to sleep when done", true);          // the Windows power call fails safely here
        var log = All(cc).OfType<TextBox>().Single(t => t.Multiline);
        Raise(All(cc).OfType<ModernButton>().Single(b => b.Text == "CONVERT"), "OnClick", EventArgs.Empty);
        // The sleep message is awaited as the sign that the queue has finished.
        for (var until = DateTime.Now.AddSeconds(60); !log.Text.Contains("putting the PC to sleep") && DateTime.Now < until;)
            Application.DoEvents();

        Assert.Contains("ERROR: No video stream found", log.Text);
        // notes.mp4 fails without stopping the queue; the .360 file still converts and keeps its
        // spherical XMP.
        Assert.Equal(new[] { "Failed", "Done ✓" }, lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text));
        Assert.Contains("GoPro .360 (EAC)  408×128", lv.Items[1].SubItems[1].Text);
        Assert.True(SphericalMetadata.HasSphericalXmp(Path.Combine(outDir, "GS010009_4K_360.mp4")));

        Raise(All(cc).OfType<ModernButton>().Single(b => b.Text == "Clear"), "OnClick", EventArgs.Empty);
        Assert.Empty(lv.Items);
    });

    [Fact]
    public void ScheduledStartSwitchedOnAfterTheSectionWasLeftStartsTheQueue() => TestEnv.OnUi(() =>
    {
        using var cc = new ConvertControl();
        ((System.Windows.Forms.Timer)typeof(ConvertControl).GetField("_scheduleTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .GetValue(cc)!).Interval = 50;                  // the 30-s check, sooner
        cc.OnHide();                                         // the section left once, then shown again
        cc.OnShow();
        cc.EnqueueFiles(new[] { Path.Combine(io.Dir, "notes.mp4") });
        All(cc).OfType<DateTimePicker>().Single().Value = DateTime.Now.AddMinutes(-1);
        Set(cc, "Scheduled start", true);
        cc.OnHide();                                         // left again with the schedule on: it still starts
        var lv = Queue(cc);
        // notes.mp4 cannot convert, so a Failed status shows that the scheduled start did run.
        for (var until = DateTime.Now.AddSeconds(30); lv.Items[0].SubItems[3].Text != "Failed" && DateTime.Now < until;)
            Application.DoEvents();
        Assert.Contains("Scheduled start reached", All(cc).OfType<TextBox>().Single(t => t.Multiline).Text);
    });

    [Fact]
    public void CancelLeavesNoPartOfTheOutput() => TestEnv.OnUi(() =>
    {
        string outDir = Path.Combine(io.Dir, "cancel-out");
        io.Run(ConvertInputs.Ffmpeg, "-f lavfi -i testsrc2=s=256x128:r=25:d=30 -c:v libx264 -preset ultrafast -pix_fmt yuv420p long.mp4");
        using var cc = new ConvertControl();
        cc.EnqueueFiles(new[] { Path.Combine(io.Dir, "long.mp4") });
        All(cc).OfType<TextBox>().First(t => !t.Multiline).Text = outDir;
        Set(cc, "Open output folder when finished", false);
        Raise(All(cc).OfType<ModernButton>().Single(b => b.Text == "CONVERT"), "OnClick", EventArgs.Empty);
        var lv = Queue(cc);
        // Cancel is pressed only once an .mp4 exists in the output folder, so there is a partial
        // file to remove.
        for (var until = DateTime.Now.AddSeconds(60); !(Directory.Exists(outDir) && Directory.GetFiles(outDir, "*.mp4").Length > 0) && DateTime.Now < until;)
            Application.DoEvents();
        Raise(All(cc).OfType<ModernButton>().Single(b => b.Text == "Cancel"), "OnClick", EventArgs.Empty);   // once ffmpeg has begun the file
        for (var until = DateTime.Now.AddSeconds(30); lv.Items[0].SubItems[3].Text != "Cancelled" && DateTime.Now < until;)
            Application.DoEvents();
        Assert.Equal("Cancelled", lv.Items[0].SubItems[3].Text);
        // After cancelling, not even the partial file is left.
        Assert.Empty(Directory.GetFiles(outDir));
    });
}
