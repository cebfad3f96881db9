/*
 * Covers the app's supporting pieces: palette filtering, theme persistence, log files, the
 * updater, main-form navigation, and the Logs and About sections. UI tests run their bodies
 * through TestEnv.OnUi and locate controls by type and text with TestEnv.All. State that outlives
 * a test is restored at the end so later tests see defaults: the appearance file, static theme
 * values, environment variables and PATH. UpdaterTests serves manifests and zips from an
 * in-process HttpListener and points the updater at it through DORDARIA_UPDATE_URL.
 */
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using DordaRia.Controls;
using DordaRia.Sections;

namespace DordaRia.Tests;

public class PaletteFilterTests
{
    /// <summary>
    /// Entries with a placeholder icon and an empty action; only the title and hint matter to the
    /// filter.
    /// </summary>
    static PaletteEntry E(string title, string hint) => new(title, hint, "•", () => { });

    [Fact]
    public void RanksTitlePrefixFirstAndDropsNonMatches()
    {
        var entries = new[] { E("▶  Player", "watch library videos"), E("🗂  Library", "browse"), E("📋  Logs", "log files"), E("ℹ  About", "version") };
        // A whitespace-only query returns every entry in its original order.
        Assert.Equal(entries, PaletteFilter.Filter(entries, "  "));
        var hits = PaletteFilter.Filter(entries, "lib").Select(e => e.Title).ToList();
        // "lib" matches Library's title and Player's hint, and the title prefix ranks first.
        Assert.Equal(new[] { "🗂  Library", "▶  Player" }, hits);
        // "abt" is not a substring of any title yet still matches About, so the query's letters
        // need not be adjacent.
        Assert.Equal(new[] { "ℹ  About" }, PaletteFilter.Filter(entries, "abt").Select(e => e.Title));
        Assert.Empty(PaletteFilter.Filter(entries, "zzz"));
    }
}

public class ThemeManagerTests
{
    static string SettingsPath => Path.Combine(ToolPaths.AppDataDir, "appearance.json");

    [Fact]
    public void ChoicesApplyAtOnceAreSavedAndComeBackOnLoad() => TestEnv.OnUi(() =>
    {
        var card = new Panel { BackColor = Theme.Panel, Controls = { new TextBox(), new Label { ForeColor = Theme.Accent } } };
        ThemeManager.SetTheme("Arctic");
        ThemeManager.SetAccent("Violet");
        // ApplyDark keeps the panel's own colour, gives the TextBox Bg2, and leaves the accent
        // label on Accent.
        Theme.ApplyDark(card);
        Assert.Equal(Theme.Panel, card.BackColor);
        Assert.Equal(Theme.Bg2, card.Controls[0].BackColor);
        Assert.Equal(Theme.Accent, card.Controls[1].ForeColor);
        ThemeManager.SetTextSize("Large");
        // These are the values expected for the theme and accent chosen above.
        Assert.Equal(ColorTranslator.FromHtml("#f7f9fc"), Theme.Bg);
        Assert.Equal(ColorTranslator.FromHtml("#a78bfa"), Theme.Accent);
        // The Large text size scales the UI by 1.15.
        Assert.Equal(1.15f, Theme.UiScale);
        // Each setter saves at once, and the file names the chosen theme.
        Assert.Contains("\"Arctic\"", File.ReadAllText(SettingsPath));

        // BuildSettingsJson writes the same format that Load reads back.
        File.WriteAllText(SettingsPath, ThemeManager.BuildSettingsJson("Dusk", "Green", "Compact"));
        ThemeManager.Load();
        Assert.Equal(ColorTranslator.FromHtml("#1d1820"), Theme.Bg);
        Assert.Equal(ColorTranslator.FromHtml("#3ddc84"), Theme.Accent);
        // Compact scales 12 pt to 12 × 0.92 = 11.04 pt.
        Assert.Equal(12f * 0.92f, Theme.Ui(12f).Size, 2);

        File.WriteAllText(SettingsPath, "{ not json");
        // Unreadable JSON leaves the last loaded settings in place.
        ThemeManager.Load();
        Assert.Equal("Dusk", ThemeManager.ThemeName);
        // Restores the defaults, because theme state is static and the settings file persists
        // across tests.
        ThemeManager.SetTheme("Midnight"); ThemeManager.SetAccent("Cyan"); ThemeManager.SetTextSize("Normal");
    });

    [Fact]
    public void BlueAfterGreenTurnsAccentLabelsBlue() => TestEnv.OnUi(() =>
    {
        using var f = new MainForm();
        // Captured before any click: the Convert section's labels that currently use the accent
        // colour.
        var accentLabels = TestEnv.All(TestEnv.All(f).OfType<ConvertControl>().Single()).OfType<Label>().Where(l => l.ForeColor == Theme.Accent).ToList();
        // The swatches follow the "Accent" label within its parent, in ThemeManager.Accents order,
        // hence the offset of 1 + index.
        Control Swatch(string name) => TestEnv.All(f).OfType<Label>().Single(l => l.Text == "Accent").Parent!.Controls[1 + Array.FindIndex(ThemeManager.Accents, a => a.Name == name)];
        TestEnv.Click(Swatch("Green"));
        TestEnv.Click(Swatch("Blue"));
        Assert.NotEmpty(accentLabels);
        // After Green and then Blue, the same labels show the Blue value, so recolouring follows
        // each change and not only the first.
        Assert.All(accentLabels, l => Assert.Equal(ColorTranslator.FromHtml("#4f8cff"), l.ForeColor));
        ThemeManager.SetAccent("Cyan");
    });
}

public class AppLogTests
{
    [Fact]
    public void WritesListsNewestFirstAndReadsTheTail()
    {
        AppLog.Write("older", "first");
        // Backdating older.log by five minutes makes newer.log sort first for certain.
        File.SetLastWriteTimeUtc(Path.Combine(AppLog.LogsDir, "older.log"), DateTime.UtcNow.AddMinutes(-5));
        for (int i = 0; i < 50; i++) AppLog.Write("newer", "line " + i);
        var logs = AppLog.ListLogs();
        Assert.Equal("newer.log", logs[0].Name);
        Assert.Contains(logs, f => f.Name == "older.log");
        // Reads only the end of the file; the asserts expect the last line intact.
        var tail = AppLog.ReadTail(logs[0], 100);
        Assert.EndsWith("line 49" + Environment.NewLine, tail);
        Assert.StartsWith("[", tail); // a partial first line is dropped
        Assert.DoesNotContain("line 1]", tail);
    }
}

public sealed class UpdaterTests : IDisposable
{
    readonly HttpListener _http = new();
    readonly string _prefix;
    readonly Dictionary<string, byte[]> _files = new();

    public UpdaterTests()
    {
        // A random port from 20000 to 39999 lowers the chance of clashing with another listener.
        int port = 20000 + new Random().Next(20000);
        _prefix = $"http://127.0.0.1:{port}/";
        _http.Prefixes.Add(_prefix);
        _http.Start();
        // Serves _files by path without its leading slash and answers 404 for anything else; the
        // loop ends when Stop makes GetContextAsync throw.
        Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); } catch { return; }
                var name = ctx.Request.Url!.AbsolutePath.TrimStart('/');
                if (_files.TryGetValue(name, out var body)) { ctx.Response.ContentLength64 = body.Length; ctx.Response.OutputStream.Write(body, 0, body.Length); }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    /// <summary>
    /// Clears the update address so the next test starts without one.
    /// </summary>
    public void Dispose() { _http.Stop(); Environment.SetEnvironmentVariable("DORDARIA_UPDATE_URL", null); }

    [Fact]
    public async Task FindsANewerReleaseAndDownloadsItsZip()
    {
        var zip = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed, which writes
        // the archive's closing records before ToArray copies it.
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(a.CreateEntry("DordaRia.exe").Open())) w.Write("new build");
        _files["upd/manifest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"1.0.24\",\"notes\":\"Faster\",\"zip\":\"DordaRia-1.0.24.zip\"}");
        _files["upd/DordaRia-1.0.24.zip"] = zip.ToArray();
        Environment.SetEnvironmentVariable("DORDARIA_UPDATE_URL", _prefix + "upd/manifest.json");

        var m = await Updater.GetLatestAsync(CancellationToken.None);
        Assert.NotNull(m);
        Assert.True(Updater.IsNewer(m!.Version, "1.0.23"));
        Assert.False(Updater.IsNewer("1.0.23", "1.0.23"));
        // 1.0.9 counts as older than 1.0.23, so version parts compare as numbers, not text.
        Assert.False(Updater.IsNewer("1.0.9", "1.0.23"));
        var lines = new List<string>();
        // Progress lines must reach 100%, and the returned path must open as a zip with the single
        // entry.
        var path = await Updater.DownloadAsync(m.Zip, m.Version, new ListProgress(lines), CancellationToken.None);
        using var read = ZipFile.OpenRead(path);
        Assert.Equal("DordaRia.exe", read.Entries.Single().FullName);
        Assert.Contains(lines, l => l.Contains("100%"));
    }

    [Fact]
    public async Task ServerMissingOrBrokenGivesNoManifestAndBadZipFails()
    {
        Assert.Null(await Updater.GetLatestAsync(CancellationToken.None)); // no address set
        Environment.SetEnvironmentVariable("DORDARIA_UPDATE_URL", _prefix + "missing.json");
        // A 404 manifest gives null.
        Assert.Null(await Updater.GetLatestAsync(CancellationToken.None));
        _files["bad.json"] = Encoding.UTF8.GetBytes("<html>");
        Environment.SetEnvironmentVariable("DORDARIA_UPDATE_URL", _prefix + "bad.json");
        // A body that is not JSON also gives null.
        Assert.Null(await Updater.GetLatestAsync(CancellationToken.None));
        _files["broken.zip"] = Encoding.UTF8.GetBytes("not a zip");
        // A download that is not a valid zip must throw.
        await Assert.ThrowsAnyAsync<Exception>(() => Updater.DownloadAsync(_prefix + "broken.zip", "9.9.9", new ListProgress(new()), CancellationToken.None));
    }

    [Fact]
    public void CheckWithoutAnAddressEndsOnCouldNotReach() => TestEnv.OnUi(async () =>
    {
        using var about = new AboutControl();
        TestEnv.Click(TestEnv.All(about).OfType<ModernButton>().Single(b => b.Text == "Check for updates"));
        // Gives the asynchronous check time to finish before the label is read.
        await Task.Delay(300);
        Assert.Contains(TestEnv.All(about).OfType<Label>(), l => l.Text == "Couldn't reach the update server. Try again later.");
    });
}

/// <summary>Reports on the calling thread (Progress&lt;T&gt; would post to the thread pool).</summary>
sealed class ListProgress(List<string> sink) : IProgress<string>
{
    /// <summary>
    /// Locks the list so reports from different threads do not interleave their adds.
    /// </summary>
    public void Report(string value) { lock (sink) sink.Add(value); }
}

public class MainFormTests
{
    /// <summary>
    /// ProcessCmdKey is protected, so it is looked up by reflection once and reused.
    /// </summary>
    static readonly MethodInfo CmdKey = typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!;

    static bool Key(MainForm f, Keys k)
    {
        // A default Message is passed; only the key value varies between calls.
        var msg = new Message();
        return (bool)CmdKey.Invoke(f, new object[] { msg, k })!;
    }

    [Fact]
    public void NavigatesBySidebarShortcutsAndShowsAnErrorPanelForABrokenSection() => TestEnv.OnUi(() =>
    {
        using var f = new MainForm();
        f.Show();
        var logs = TestEnv.All(f).OfType<LogsControl>().Single();
        var about = TestEnv.All(f).OfType<AboutControl>().Single();
        TestEnv.Click(TestEnv.All(f).OfType<ModernButton>().Single(b => b.Tag as string == "Logs"));
        Assert.True(logs.Visible);
        // Ctrl+comma is handled and switches to About, hiding Logs.
        Assert.True(Key(f, Keys.Control | Keys.Oemcomma));
        Assert.True(about.Visible && !logs.Visible);
        Assert.Contains(TestEnv.All(f).OfType<Label>(), l => l.Text.Contains("About DordaRia"));

        // Registers a Library section whose factory throws, to check that the form shows an error
        // panel instead of failing.
        typeof(MainForm).GetMethod("AddSectionSafe", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(f, new object[] { "Library", new Func<UserControl>(() => throw new InvalidOperationException("camera cable on fire")) });
        f.NavigateTo("Library");
        Assert.Contains(TestEnv.All(f).OfType<Label>(), l => l.Visible && l.Text.Contains("Library section couldn't load"));
        // The exception text is written to startup.log.
        Assert.Contains("camera cable on fire", File.ReadAllText(Path.Combine(AppLog.LogsDir, "startup.log")));
        Assert.True(Key(f, Keys.Control | Keys.D1)); // Ctrl+1 is Library
        // Ctrl+1 is still handled after the failure and leaves About.
        Assert.False(about.Visible);
    });
}

public class SectionTests
{
    [Fact]
    public void LogsSectionListsTailsAndDeletesLogFiles() => TestEnv.OnUi(() =>
    {
        AppLog.Write("convert", "encoded GS010001");
        using var logs = new LogsControl();
        var list = TestEnv.All(logs).OfType<ListBox>().Single();
        var viewer = TestEnv.All(logs).OfType<TextBox>().Single();
        // Selecting the convert.log row loads its contents into the viewer.
        list.SelectedIndex = Enumerable.Range(0, list.Items.Count).First(i => list.Items[i].ToString()!.StartsWith("convert.log"));
        Assert.Contains("encoded GS010001", viewer.Text);
        TestEnv.Click(TestEnv.All(logs).OfType<ModernButton>().Single(b => b.Text == "Clear selected"));
        // "Clear selected" removes both the file and its row.
        Assert.False(File.Exists(Path.Combine(AppLog.LogsDir, "convert.log")));
        Assert.DoesNotContain(list.Items.Cast<object>(), i => i.ToString()!.StartsWith("convert.log"));
    });

    [Fact]
    public void AboutSaysWhenModelCreditsAreMissing() => TestEnv.OnUi(() =>
    {
        var credits = Path.Combine(AiAnalyzer.ModelDir, "CREDITS.txt");   // the build places it with the models
        // The file is moved aside and restored in finally, so it is back for later tests.
        File.Move(credits, credits + ".off");
        try
        {
            using var about = new AboutControl();
            TestEnv.Click(TestEnv.All(about).OfType<ModernButton>().Single(b => b.Text == "AI model credits"));
            Assert.Contains(TestEnv.All(about).OfType<Label>(), l => l.Text == "Model credits file not found next to the app.");
        }
        finally { File.Move(credits + ".off", credits); }
    });

    [Fact]
    public void AboutOpensTheModelCredits()
    {
        var bin = TestEnv.NewDir("bin");
        // A fake xdg-open placed first on PATH writes its arguments to "opened", so the test sees
        // what About asked to open without launching anything.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$@\" > {bin}/opened\n");
        System.Diagnostics.Process.Start("chmod", $"+x {bin}/xdg-open")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            TestEnv.OnUi(async () =>
            {
                using var about = new AboutControl();
                TestEnv.Click(TestEnv.All(about).OfType<ModernButton>().Single(b => b.Text == "AI model credits"));
                // Waits up to 100 × 50 ms = 5 s for the fake to run.
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(bin, "opened")); i++) await Task.Delay(50);
            });
            // The argument must be the full path of the credits file.
            Assert.Equal(Path.Combine(AiAnalyzer.ModelDir, "CREDITS.txt"), File.ReadAllText(Path.Combine(bin, "opened")).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
