/*
 * Builds a scrollable grid of tool cards, each with option rows, a hidden progress bar, a log
 * label and a Run button. Card hands AddCard an option builder and a job: the option helpers
 * (FileRow, Dropdown, TextOpt) each return a getter that reads its control's current text, and
 * these getters are stored per card in _getters. Run cancels whatever job holds the shared _cts,
 * so starting one card cancels a job still running on another. It then checks that the first
 * option names an existing file or folder and calls the card's job with log and progress sinks and
 * the new token. Most jobs get ffmpeg from ToolPaths, build arguments with ToolboxJobs and run
 * them through FfmpegRunner, writing the output next to the input through OutPath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DordaRia.Ai;
using DordaRia.Controls;
using DordaRia.Engine;

namespace DordaRia.Sections;

/// <summary>Twenty workflow tools in one grid of cards.</summary>
public sealed class ToolboxControl : UserControl, ISectionLifecycle
{
    /// <summary>
    /// Hosts every card; wraps left to right and scrolls once the cards overflow.
    /// </summary>
    readonly FlowLayoutPanel _cards = new();
    /// <summary>
    /// One watcher for the whole control, used only by the Watch Folder card and disposed with the
    /// control.
    /// </summary>
    readonly WatchFolderService _watcher = new();
    /// <summary>
    /// The handler currently subscribed to FilesArrived, kept so the next Watch Folder run can
    /// unsubscribe it before adding its own.
    /// </summary>
    Action<IReadOnlyList<string>>? _watchSink;
    /// <summary>
    /// One token source shared by all cards: each Run cancels the previous one and replaces it, and
    /// OnHide cancels it.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Per-card controls passed to the option builders and the job; it is also the key into
    /// _getters, compared by reference.
    /// </summary>
    sealed class CardCtx
    {
        /// <summary>
        /// Top-down with no wrapping, so each option row added by the helpers stacks under the
        /// previous one.
        /// </summary>
        public FlowLayoutPanel Options = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent };
        /// <summary>
        /// Hidden until a run starts; the finally block in the Run handler hides it again.
        /// </summary>
        public ModernProgressBar Progress = new() { Dock = DockStyle.Top, Height = 10, Visible = false };
        public Label Log = new() { Dock = DockStyle.Top, AutoSize = true, Font = Theme.Ui(9f), ForeColor = Theme.TextDim, MaximumSize = new Size(360, 0), MinimumSize = new Size(0, 36) }; // Mono: AutoSize does not grow for wrapped lines
        public ModernButton Run = new() { Style = ModernButtonStyle.Primary, Text = "Run", Glyph = "▶", Width = 150, Height = 38, Margin = new Padding(0, 8, 0, 0) };
    }
    /// <summary>
    /// Maps each card's context to its option getters, in the order the builder added them; jobs
    /// read g[0], g[1] and so on by that index.
    /// </summary>
    readonly Dictionary<CardCtx, List<Func<string>>> _getters = new();

    public ToolboxControl()
    {
        // Controls are added in the reverse of their visual order: WinForms docks the last added
        // Top control first, so the title ends up above the subtitle and the Fill grid takes the
        // space that is left.
        Dock = DockStyle.Fill;
        BackColor = Color.Transparent;
        var title = new Label { Text = "Toolbox — 20 new workflow tools", Font = Theme.Ui(16, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 40 };
        var subtitle = new Label { Text = "Batch helpers, metadata surgery, scopes and exports the Utilities section doesn't have.", Font = Theme.Ui(10), ForeColor = Theme.TextDim, Dock = DockStyle.Top, Height = 26 };
        _cards.Dock = DockStyle.Fill;
        _cards.AutoScroll = true;
        _cards.WrapContents = true;
        _cards.FlowDirection = FlowDirection.LeftToRight;
        _cards.Padding = new Padding(14);
        _cards.BackColor = Color.Transparent;
        Controls.Add(_cards);
        Controls.Add(subtitle);
        Controls.Add(title);
        BuildCards();
        // Repaints this control and all its children whenever the theme changes.
        ThemeManager.Changed += () => Invalidate(true);
    }
    public void OnShow() { }
    /// <summary>
    /// Cancels only the running job's token; a folder watch keeps running, because that job has
    /// already finished.
    /// </summary>
    public void OnHide() => _cts?.Cancel();
    protected override void Dispose(bool disposing)
    {
        // Releases the last token source and the watcher; earlier token sources have already been
        // replaced by later runs.
        if (disposing) { _cts?.Dispose(); _watcher.Dispose(); }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Builds one card. buildOptions fills ctx.Options, and run is the job awaited when Run is
    /// clicked.
    /// </summary>
    void AddCard(string glyph, string name, string desc, Action<CardCtx> buildOptions, Func<CardCtx, Task> run)
    {
        var ctx = new CardCtx();
        var card = new ModernCard { Width = 400, AutoSize = true, Margin = new Padding(8), Padding = new Padding(14) };
        var header = new Label { Text = glyph + "  " + name, Font = Theme.Ui(12, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 30 };
        var blurb = new Label { Text = desc, Font = Theme.Ui(9.5f), ForeColor = Theme.TextDim, Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(370, 0), Padding = new Padding(0, 0, 0, 8) };
        // Must run before the next line, because the minimum width is measured from the option
        // rows this adds.
        buildOptions(ctx);
        // Example: with padding 14 on each side, the horizontal padding is 28. An options panel
        // 450 wide gives a minimum width of 478; one narrower than 372 leaves the card at 400.
        card.MinimumSize = new Size(Math.Max(card.Width, ctx.Options.PreferredSize.Width + card.Padding.Horizontal), 0); // Mono's AutoSize neither keeps GrowOnly nor widens for docked rows
        ctx.Run.Click += async (_, _) =>
        {
            // Disables only this card's button, so the same card can't start twice; other cards
            // can still start and will cancel this one.
            ctx.Run.Enabled = false;
            ctx.Progress.Visible = true;
            ctx.Progress.Fraction = 0;
            ctx.Log.Text = "";
            // Because _cts is shared, this cancels any card's running job, and that job ends with
            // "Cancelled." in its own log.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var prog = new Progress<double>(v => { if (!ctx.Progress.IsDisposed) ctx.Progress.Fraction = v; });
            var log = new Progress<string>(s => { if (!ctx.Log.IsDisposed) ctx.Log.Text = s; });
            // Cancellation shows "Cancelled.", and any other exception shows only the first line
            // of its message after ✕. Either way, the finally block hides the bar and re-enables
            // Run.
            try
            {
                // run is Card's wrapper, which checks the first option and then calls the job with
                // the token created just above.
                await run(ctx);
                ctx.Log.Text = "✓ Done.";
            }
            catch (OperationCanceledException) { ctx.Log.Text = "Cancelled."; }
            catch (Exception ex) { ctx.Log.Text = "✕ " + ex.Message.Split('\n')[0]; }
            finally { ctx.Progress.Visible = false; if (!ctx.Run.IsDisposed) ctx.Run.Enabled = true; }
        };
        // Reverse of the visual order, as in the constructor: the header is added last so it docks
        // at the top, followed by the blurb, options, progress and log.
        card.Controls.Add(ctx.Run);
        card.Controls.Add(ctx.Log);
        card.Controls.Add(ctx.Progress);
        card.Controls.Add(ctx.Options);
        card.Controls.Add(blurb);
        card.Controls.Add(header);
        _cards.Controls.Add(card);
    }
    // ---- file-row helper (text box + Browse) used inside option panels -------
    static Func<string> FileRow(CardCtx ctx, string label, string filter, bool folder = false, bool multi = false)
    {
        // No wrapping, so the label, path box and button stay on one line.
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent, WrapContents = false };
        // Read-only, so the path can only come from the Browse dialog.
        var box = new TextBox { Width = 250, ReadOnly = true, BackColor = Theme.Bg2, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Ui(9f) };
        var browse = new ModernButton { Style = ModernButtonStyle.Secondary, Text = folder ? "Folder…" : "Browse…", Width = 92, Height = 30 };
        browse.Click += (_, _) =>
        {
            // Folder mode shows a folder picker, and multi mode joins the chosen paths with '|'.
            // If the dialog is cancelled, the box keeps its previous text.
            if (folder) { using var dlg = new FolderBrowserDialog(); if (dlg.ShowDialog() == DialogResult.OK) box.Text = dlg.SelectedPath; }
            else if (multi) { using var dlg = new OpenFileDialog { Filter = filter, Multiselect = true }; if (dlg.ShowDialog() == DialogResult.OK) box.Text = string.Join("|", dlg.FileNames); }
            else { using var dlg = new OpenFileDialog { Filter = filter }; if (dlg.ShowDialog() == DialogResult.OK) box.Text = dlg.FileName; }
        };
        row.Controls.Add(new Label { Text = label, ForeColor = Theme.TextDim, Font = Theme.Ui(9.5f), AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        row.Controls.Add(box);
        row.Controls.Add(browse);
        ctx.Options.Controls.Add(row);
        // Read at run time, not at build time; it is empty until something is picked, which Card's
        // guard rejects.
        return () => box.Text;
    }
    /// <summary>
    /// Adds a fixed-choice list and returns a getter for the chosen item.
    /// </summary>
    static Func<string> Dropdown(CardCtx ctx, string label, string[] items, string initial)
    {
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent };
        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, BackColor = Theme.Bg2, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat, Font = Theme.Ui(9.5f) };
        cb.Items.AddRange(items);
        // If initial isn't among the items, nothing is selected.
        cb.SelectedItem = initial;
        row.Controls.Add(new Label { Text = label, ForeColor = Theme.TextDim, Font = Theme.Ui(9.5f), AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        row.Controls.Add(cb);
        ctx.Options.Controls.Add(row);
        // Falls back to initial when nothing is selected. Example: if no loaded preset is named
        // "YouTube 4K", the preset list shows no selection, but this getter still returns "YouTube
        // 4K", and the job then falls back to BuiltIn[0].
        return () => cb.SelectedItem?.ToString() ?? initial;
    }
    /// <summary>
    /// Free text, returned as typed. Parsing happens inside each job, so a malformed number throws
    /// FormatException, which appears in the card's log.
    /// </summary>
    static Func<string> TextOpt(CardCtx ctx, string label, string initial, int width = 120)
    {
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent };
        var tb = new TextBox { Text = initial, Width = width, BackColor = Theme.Bg2, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Ui(9.5f) };
        row.Controls.Add(new Label { Text = label, ForeColor = Theme.TextDim, Font = Theme.Ui(9.5f), AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        row.Controls.Add(tb);
        ctx.Options.Controls.Add(row);
        return () => tb.Text;
    }
    // ---- the twenty cards ----------------------------------------------------
    static string OutPath(string input, string suffix, string ext)
        => Path.Combine(Path.GetDirectoryName(input) ?? "", Path.GetFileNameWithoutExtension(input) + "_" + suffix + ext);

    /// <summary>
    /// Passes the card's log so that ToolPaths' messages show on the card, then returns the path of
    /// the ffmpeg executable.
    /// </summary>
    async Task<string> Ffmpeg(IProgress<string> log, CancellationToken ct) => await ToolPaths.EnsureFfmpegAsync(log, ct).ConfigureAwait(false);

    /// <summary>
    /// Accepts plain seconds, mm:ss or h:mm:ss. Jobs also use it for degrees and delays, so a plain
    /// number passes through unchanged.
    /// </summary>
    static double ParseSec(string s)
    {
        s = s.Trim();
        if (s.Contains(':'))
        {
            var p = s.Split(':');
            // Two parts give m*60+s, and three or more give h*3600+m*60+s, ignoring any extra
            // parts. For example, "1:30" gives 90 and "1:02:03.5" gives 3723.5. The hours and
            // minutes parts must be integers.
            return p.Length != 2
                ? int.Parse(p[0]) * 3600 + int.Parse(p[1]) * 60 + double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture)
                : int.Parse(p[0]) * 60 + double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
        }
        // The seconds part is parsed with invariant culture, so it needs '.' as the decimal point:
        // "12.5" gives 12.5. Empty text throws FormatException.
        return double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Forwards to BuildAllCards.
    /// </summary>
    void BuildCards() => BuildAllCards();
    // (cards often need ≥1 getter even when they act on a fixed folder/text)
    void BuildAllCards()
    {
        // 1 — Quick Cut
        Card("⚡", "Quick Cut", "Lossless trim — no re-encode, instant. Cuts land on keyframes.",
            (ctx, g) =>
            {
                // Every card adds a FileRow first, so g[0] is always the path that Card's guard
                // checks.
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
                g.Add(TextOpt(ctx, "Start (s or mm:ss)", "0"));
                g.Add(TextOpt(ctx, "Length (s)", "10"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                var s = ParseSec(g[1]());
                var d = ParseSec(g[2]());
                var ffmpeg = await Ffmpeg(log, ct);
                // OutPath keeps the folder and adds a suffix, so C:\clips\dive.mp4 becomes
                // C:\clips\dive_quickcut.mp4. Here the input's own extension is kept.
                var output = OutPath(input, "quickcut", Path.GetExtension(input));
                // This card passes the clip length as RunAsync's third argument; most other cards
                // pass a fixed number there.
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.QuickCutArgs(input, s, d, output), d, prog, log, ct, output);
            });

        // 2 — GIF & WebP
        Card("🎞️", "GIF & WebP Maker", "Turn any moment into a looping GIF or animated WebP for sharing.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
                g.Add(TextOpt(ctx, "Start (s)", "0"));
                g.Add(TextOpt(ctx, "Length (s)", "3"));
                g.Add(Dropdown(ctx, "Format", new[] { "GIF", "WebP" }, "GIF"));
                g.Add(Dropdown(ctx, "Width", new[] { "320", "480", "640" }, "480"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                var s = ParseSec(g[1]());
                var d = ParseSec(g[2]());
                // Always numeric, since the value comes from the fixed width list or its initial
                // "480".
                var w = int.Parse(g[4]());
                var ffmpeg = await Ffmpeg(log, ct);
                // A GIF takes two passes. The first writes a palette to a temporary PNG with a
                // unique name and no output path, and the second encodes using that palette.
                if (g[3]() == "GIF")
                {
                    var pal = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
                    var output = OutPath(input, "clip", ".gif");
                    await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.GifPaletteArgs(input, s, d, w, 15, pal), d, prog, log, ct, null);
                    await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.GifEncodeArgs(input, pal, s, d, w, 15, output), d, prog, log, ct, output);
                    // Removes the temporary palette and ignores any error; it is reached only if
                    // both passes succeed.
                    try { File.Delete(pal); } catch { }
                }
                else
                {
                    var output = OutPath(input, "clip", ".webp");
                    await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.WebpArgs(input, s, d, w, 15, output), d, prog, log, ct, output);
                }
            });

        // 3 — Timelapse Builder (photo sequence → MP4 via ffmpeg)
        Card("⏱️", "Timelapse Builder", "Turn a folder of photos into a smooth timelapse video.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Photo folder", "", folder: true));
                g.Add(TextOpt(ctx, "Pattern", "*.jpg"));
                g.Add(Dropdown(ctx, "Frame rate", new[] { "24", "30", "60" }, "30"));
                g.Add(Dropdown(ctx, "Width", new[] { "1920", "3840", "7680" }, "3840"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var dir = g[0]();
                // Card's guard also accepts a file, so this check is what requires a folder here.
                if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Pick a photo folder first.");
                var ffmpeg = await Ffmpeg(log, ct);
                // The output is written inside the photo folder under the fixed name
                // timelapse.mp4.
                var output = Path.Combine(dir, "timelapse.mp4");
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.TimelapseArgs(dir, g[1](), int.Parse(g[2]()), int.Parse(g[3]()), output), 60, prog, log, ct, output);
            });

        // 4 — Snapshot Gallery
        Card("📸", "Snapshot Gallery", "Grab stills from any video; browse everything you've captured here.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
                g.Add(TextOpt(ctx, "At (s)", "5"));
                g.Add(Dropdown(ctx, "Width", new[] { "1280", "1920", "3840" }, "1920"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                var s = ParseSec(g[1]());
                var ffmpeg = await Ffmpeg(log, ct);
                // Snapshots go into a shared app-data folder rather than next to the video;
                // CreateDirectory does nothing if the folder already exists.
                var dir = Path.Combine(ToolPaths.AppDataDir, "snapshots");
                Directory.CreateDirectory(dir);
                // The time is rounded to whole seconds in the name, so dive.mp4 at 5.6 s becomes
                // dive_6s.jpg.
                var output = Path.Combine(dir, Path.GetFileNameWithoutExtension(input) + $"_{s:0}s.jpg");
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.SnapshotArgs(input, s, int.Parse(g[2]()), output), 5, prog, log, ct, output);
                log.Report("Saved to the gallery: " + Path.GetFileName(output));
            });

        // 5 — Subtitle Burn-In
        Card("💬", "Subtitle Burn-In", "Permanently render an .srt into the video (great for Quest viewing).",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov"));
                g.Add(FileRow(ctx, "Subtitles", "Subtitles|*.srt"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                var srt = g[1]();
                // The guard checks only g[0], so the subtitle file is checked here.
                if (!File.Exists(srt)) throw new FileNotFoundException("Pick an .srt file.");
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(input, "subbed", ".mp4");
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.SubtitleBurnArgs(input, srt, output), 60, prog, log, ct, output);
            });

        // 6 — Audio Swap
        Card("🎚️", "Audio Swap", "Replace a clip's audio with any music/voiceover file. Video untouched.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov"));
                g.Add(FileRow(ctx, "New audio", "Audio|*.mp3;*.wav;*.m4a;*.aac"));
                g.Add(TextOpt(ctx, "Audio delay (s)", "0"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var v = g[0]();
                var a = g[1]();
                // The second file isn't covered by Card's guard, so it is checked here.
                if (!File.Exists(a)) throw new FileNotFoundException("Pick an audio file.");
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(v, "audioswap", ".mp4");
                // The delay goes through ParseSec, so "1:05" means 65 seconds.
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.AudioSwapArgs(v, a, ParseSec(g[2]()), output), 60, prog, log, ct, output);
            });

        // 7 — Batch Rename
        Card("✏️", "Batch Rename", "Rename a whole folder of clips with patterns: {date} {counter} {name}.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Folder", "", folder: true));
                g.Add(TextOpt(ctx, "Pattern", "{date}_{counter:03}_{name}", 220));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var dir = g[0]();
                if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Pick a folder first.");
                // Only files that IsMedia accepts are renamed. Sorting by full path with the
                // default comparer fixes the order in which counters are given out.
                var files = Directory.GetFiles(dir).Where(WatchFolderService.IsMedia).OrderBy(f => f).ToList();
                var counter = 1;
                var renamed = 0;
                foreach (var f in files)
                {
                    ct.ThrowIfCancellationRequested();
                    // The pattern is read again for each file. The counter advances even when a
                    // file is later skipped, so skipped files leave gaps in the numbering.
                    var name = ToolboxJobs.ApplyRenamePattern(g[1](), f, File.GetCreationTime(f), counter++);
                    var dest = Path.Combine(dir, name);
                    // A file is left alone when its new name equals its current name (ignoring
                    // case) or is already taken.
                    if (!string.Equals(f, dest, StringComparison.OrdinalIgnoreCase) && !File.Exists(dest))
                    { File.Move(f, dest); renamed++; }
                    // The fraction of files processed so far, for example 0.3 after 3 of 10 files.
                    // An empty folder reports nothing and ends with "Renamed 0 files.".
                    prog.Report((double)(counter - 1) / files.Count);
                }
                log.Report(renamed == files.Count ? $"Renamed {files.Count} files." : $"Renamed {renamed} of {files.Count} files — {files.Count - renamed} skipped, the new name already exists.");
                // Keeps the lambda async; the loop above has no awaits, so it runs synchronously
                // on the calling thread.
                await Task.CompletedTask;
            });

        // 8 — Export Presets
        Card("💾", "Export Presets", "One-click export recipes (YouTube 4K/8K, Quest HEVC, social…). Save your own.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
                // The preset names are read once, when the card is built; presets saved later
                // don't show up here.
                g.Add(Dropdown(ctx, "Preset", ExportPresets.Load().Select(p => p.Name).ToArray(), "YouTube 4K"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                // Presets are loaded again at run time. If none has the chosen name, the first
                // built-in preset is used.
                var preset = ExportPresets.Load().FirstOrDefault(p => p.Name == g[1]()) ?? ExportPresets.BuiltIn[0];
                var ffmpeg = await Ffmpeg(log, ct);
                // The suffix comes from the preset name: "YouTube 4K" gives clip_youtube4k.mp4 for
                // clip.mp4.
                var output = OutPath(input, preset.Name.Replace(" ", "").ToLowerInvariant(), ".mp4");
                await FfmpegRunner.RunAsync(ffmpeg, ExportPresets.BuildArgs(preset, input, output), 120, prog, log, ct, output);
            });

        // 9 — Watch Folder
        Card("👁️", "Watch Folder", "Watch a folder — new footage is auto-added to the Library.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Folder to watch", "", folder: true));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var dir = g[0]();
                if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Pick a folder first.");
                // Only one folder is watched at a time, so a new run stops the previous watch
                // first.
                if (_watcher.Running) _watcher.Stop();
                // Removes the previous run's sink; on the first run _watchSink is null and the
                // removal does nothing.
                _watcher.FilesArrived -= _watchSink;   // one sink: the latest run's
                // Reports through this run's log. The job itself finishes at once, so later
                // arrivals overwrite the card's log long after "Done".
                _watchSink = files => log.Report($"👁 {files.Count} new file(s): {string.Join(", ", files.Select(Path.GetFileName))} — added to Library roots on next scan.");
                _watcher.FilesArrived += _watchSink;
                _watcher.Start(dir);
                log.Report("Watching " + dir + " — drop footage in and it will be noticed.");
                await Task.CompletedTask;
            });

        // 10 — Horizon Leveler
        Card("🧭", "Horizon Leveler", "Straighten a tilted 360° horizon (pitch/roll correction).",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "360 video", "Video|*.mp4;*.360"));
                g.Add(TextOpt(ctx, "Pitch °", "0"));
                g.Add(TextOpt(ctx, "Roll °", "0"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(input, "leveled", ".mp4");
                // Pitch and roll are parsed with ParseSec, so plain numbers pass through as
                // degrees.
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.HorizonArgs(input, ParseSec(g[1]()), ParseSec(g[2]()), output), 60, prog, log, ct, output);
            });

        // 11 — Rotate/Flip
        Card("🔄", "Rotate / Flip", "Rotate or mirror flat exports (fix upside-down phone footage).",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov"));
                g.Add(Dropdown(ctx, "Transform", ToolboxJobs.RotateFlipPresets.Select(p => p.Label).ToArray(), "Rotate 90° clockwise"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                // First throws InvalidOperationException, shown in the log, if the chosen label,
                // or the initial one, isn't in RotateFlipPresets.
                var filter = ToolboxJobs.RotateFlipPresets.First(p => p.Label == g[1]()).Filter;
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(input, "rotated", ".mp4");
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.RotateFlipArgs(input, filter, output), 60, prog, log, ct, output);
            });

        // 12 — Scopes
        Card("📊", "Video Scopes", "Waveform + vectorscope PNG of any frame — check exposure and color.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
                g.Add(TextOpt(ctx, "At (s)", "5"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(input, "scopes", ".png");
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.ScopesArgs(input, ParseSec(g[1]()), output), 10, prog, log, ct, output);
            });

        // 13 — Telemetry
        Card("📡", "Telemetry Extractor", "Dump the GoPro GPS/GPMF data stream to a file + show stream stats.",
            (ctx, g) => { g.Add(FileRow(ctx, "GoPro file", "GoPro|*.360;*.mp4")); },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(input, "telemetry", ".bin");
                var streams = new List<string>();
                // Looks for ffprobe next to ffmpeg with the same extension, so C:\tools\ffmpeg.exe
                // gives C:\tools\ffprobe.exe. If that file doesn't exist, the bare name is
                // resolved through PATH.
                var ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? "", "ffprobe" + Path.GetExtension(ffmpeg));
                if (!File.Exists(ffprobe)) ffprobe = "ffprobe"; // try PATH
                await CaptureLinesAsync(ffprobe, ToolboxJobs.TelemetryProbeArgs(input), new Progress<string>(streams.Add), ct);
                // Expects lines such as streams.stream.3.codec_tag_string="gpmd", whose third
                // dot-separated part (3) is the stream index. If no line matches, DefaultIfEmpty
                // gives -1.
                var gpmd = streams.Where(l => l.EndsWith("codec_tag_string=\"gpmd\"")).Select(l => int.Parse(l.Split('.')[2])).DefaultIfEmpty(-1).First();
                if (gpmd < 0) throw new InvalidOperationException("No GoPro telemetry (gpmd) stream in this file.");
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.TelemetryExtractArgs(input, gpmd, output), 30, prog, log, ct, output);
                var info = new FileInfo(output);
                // Integer division, so a 5000-byte file reports 4 KB.
                log.Report($"Telemetry: {info.Length / 1024} KB extracted → {Path.GetFileName(output)}");
            });

        // 14 — Long-Exposure Stack
        Card("🌌", "Long-Exposure Stack", "Average frames together for dreamy light-trail / silky-water stills video.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov"));
                g.Add(Dropdown(ctx, "Stack size", new[] { "8", "16", "30", "60" }, "16"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(input, "longexposure", ".mp4");
                // The stack size always comes from the fixed list, so int.Parse gets digits only.
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.LongExposureArgs(input, int.Parse(g[1]()), output), 90, prog, log, ct, output);
            });

        // 15 — Metadata inspector
        Card("🔍", "Metadata Inspector", "Every stream, codec, GPS and chapter detail of a file, in one view.",
            (ctx, g) => { g.Add(FileRow(ctx, "File", "All|*.*")); },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                // The guard also accepts a folder, so this check requires a file.
                if (!File.Exists(input)) throw new FileNotFoundException("Pick a file first.");
                var ffmpeg = await Ffmpeg(log, ct);
                var ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? "", "ffprobe" + Path.GetExtension(ffmpeg));
                if (!File.Exists(ffprobe)) ffprobe = "ffprobe"; // try PATH
                var lines = new List<string>();
                // Every output line is collected and joined back into one text, which the dialog
                // then tries to read as JSON.
                await CaptureLinesAsync(ffprobe, ToolboxJobs.InspectArgs(input), new Progress<string>(s => lines.Add(s)), ct);
                var json = string.Join("\n", lines);
                using var dlg = new MetadataInspectorDialog(Path.GetFileName(input), json);
                // Modal and owned by this control; the card's Run stays disabled until the dialog
                // is closed.
                dlg.ShowDialog(this);
                await Task.CompletedTask;
            });

        // 16 — Loudness report
        Card("🔊", "Loudness Report", "EBU R128 integrated loudness, true peak and range of any clip.",
            (ctx, g) => { g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov")); },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                var ffmpeg = await Ffmpeg(log, ct);
                var lines = new List<string>();
                await CaptureLinesAsync(ffmpeg, ToolboxJobs.LoudnessArgs(input), new Progress<string>(s => lines.Add(s)), ct);
                var values = ToolboxJobs.ParseLoudness(string.Join("\n", lines));
                // Shows at most the first four parsed entries, joined with " · "; an empty result
                // means no audio stream was found.
                log.Report(values.Count == 0 ? "No audio stream found." : string.Join(" · ", values.Take(4).Select(kv => kv.Key + ": " + kv.Value)));
            });

        // 17 — Duplicate-frame remover
        Card("🧹", "Duplicate-Frame Remover", "Drop frozen/duplicate frames (screen recordings, slideshows) — smaller files.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov"));
                g.Add(Dropdown(ctx, "Sensitivity", new[] { "Gentle", "Normal", "Aggressive" }, "Normal"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                // Maps the sensitivity to a threshold: Gentle 0.05, Aggressive 0.30, and anything
                // else 0.12.
                var thr = g[1]() switch { "Gentle" => 0.05, "Aggressive" => 0.30, _ => 0.12 };
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(input, "deduped", ".mp4");
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.DedupArgs(input, thr, output), 120, prog, log, ct, output);
            });

        // 18 — Reverse
        Card("◀️", "Reverse Clip", "Play it backwards — video and audio reversed together.",
            (ctx, g) => { g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov")); },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(input, "reversed", ".mp4");
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.ReverseArgs(input, output), 120, prog, log, ct, output);
            });

        // 19 — Deflicker
        Card("💡", "Deflicker", "Remove timelapse flicker (exposure pulsing) with temporal smoothing.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Timelapse", "Video|*.mp4;*.mov"));
                g.Add(Dropdown(ctx, "Strength", new[] { "Light (5)", "Medium (15)", "Strong (30)" }, "Medium (15)"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                // Keeps only the digits of the label, so "Medium (15)" gives 15. A label with no
                // digits makes int.Parse throw.
                var size = int.Parse(new string(g[1]().Where(char.IsDigit).ToArray()));
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(input, "deflickered", ".mp4");
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.DeflickerArgs(input, size, output), 120, prog, log, ct, output);
            });

        // 20 — Retime to duration
        Card("⏳", "Retime to Duration", "Stretch or squeeze a clip to an exact target length (pitch-corrected audio).",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov"));
                g.Add(TextOpt(ctx, "Source length (s)", "60"));
                g.Add(TextOpt(ctx, "Target length (s)", "30"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = g[0]();
                // Both lengths go through ParseSec, so "1:30" can be typed as well as 90.
                var src = ParseSec(g[1]());
                var tgt = ParseSec(g[2]());
                var ffmpeg = await Ffmpeg(log, ct);
                var output = OutPath(input, "retimed", ".mp4");
                await FfmpegRunner.RunAsync(ffmpeg, ToolboxJobs.RetimeArgs(input, src, tgt, output), 120, prog, log, ct, output);
            });
    }
    /// <summary>
    /// Adapts a job that takes getters, a log, progress and a token to AddCard's simpler
    /// one-argument job.
    /// </summary>
    void Card(string glyph, string name, string desc, Action<CardCtx, List<Func<string>>> build, Func<CardCtx, List<Func<string>>, IProgress<string>, IProgress<double>, CancellationToken, Task> run)
    {
        // A new list for each card; the build lambda fills it, and the same list is stored in
        // _getters.
        var getters = new List<Func<string>>();
        AddCard(glyph, name, desc, ctx =>
        {
            // Registers the list before build runs, so the job can later find it by the card's
            // context.
            _getters[ctx] = getters;
            build(ctx, getters);
        },
        async ctx =>
        {
            // The same list that the getters were added to while the options were built.
            var gs = _getters[ctx];
            // guard the first picked source file/folder exists, if options name one
            if (gs.Count > 0)
            {
                // Empty text matches neither a folder nor a file, so a run with nothing picked
                // stops here, before ffmpeg is fetched.
                var first = gs[0]();
                if (!Directory.Exists(first) && !File.Exists(first))
                    throw new FileNotFoundException("Pick a file first.");
            }
            // _cts is non-null here because the Run handler assigns it before calling this
            // wrapper. The new Progress objects route updates to SetLog and SetProg.
            await run(ctx, gs,
                new Progress<string>(s => SetLog(ctx, s)),
                new Progress<double>(v => SetProg(ctx, v)),
                _cts!.Token);
        });
    }

    /// <summary>
    /// Progress callbacks are posted to the UI thread and can arrive after the card is disposed, so
    /// disposed controls are skipped.
    /// </summary>
    void SetLog(CardCtx ctx, string s) { if (!ctx.Log.IsDisposed) ctx.Log.Text = s; }
    void SetProg(CardCtx ctx, double v) { if (!ctx.Progress.IsDisposed) ctx.Progress.Fraction = v; }

    // convenience wrapper that runs a tool and captures its output lines into a progress sink
    static async Task CaptureLinesAsync(string exe, string args, IProgress<string> log, CancellationToken ct)
        => await PythonSidecar.RunCaptureAsync(exe, args, Path.GetTempPath(), log, TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
    /// <summary>
    /// A modal text view of a file's probe output, shown indented when it parses as JSON.
    /// </summary>
    sealed class MetadataInspectorDialog : Form
    {
        public MetadataInspectorDialog(string fileName, string json)
        {
            Text = "Metadata — " + fileName;
            Size = new Size(700, 560);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;
            // Read-only with word wrap off and both scroll bars, so long JSON lines keep their
            // layout.
            var box = new TextBox
            {
                Text = PrettyJson(json),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill,
                Font = Theme.Ui(9f),
                BackColor = Theme.Bg2,
                ForeColor = Theme.Text,
                WordWrap = false
            };
            Controls.Add(box);
        }
        /// <summary>
        /// Drops any text before the first '{' and re-indents the rest. Any failure returns the raw
        /// text unchanged.
        /// </summary>
        static string PrettyJson(string raw)
        {
            try
            {
                // With no '{', this is -1, the slice below throws, and the catch returns the raw
                // text.
                var start = raw.IndexOf('{');
                using var doc = System.Text.Json.JsonDocument.Parse(raw[start..]);
                var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                return System.Text.Json.JsonSerializer.Serialize(doc, opts);
            }
            catch { return raw; }
        }
    }
}
