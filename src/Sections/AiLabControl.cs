/*
 * Builds a scrolling panel of tool cards, each with an options area, a progress bar, a log label
 * and a Run button. Card takes two delegates: a build delegate that adds option rows, where each
 * row returns a getter for its current text, appended to a list in creation order, and a run
 * delegate that reads those getters by index, works through ffmpeg and the engine helpers, and
 * reports text and a 0–1 fraction back to its card. One cancellation source serves every card, so
 * starting any run cancels the previous one and hiding the section cancels the current one. Most
 * runs write their result beside the input with a suffixed name from OutPath and delete their
 * temporary frames or lists from the system temp folder.
 */
using System.Drawing;
using System.IO.Compression;
using System.Text.Json;
using DordaRia.Controls;
using DordaRia.Engine;
namespace DordaRia.Sections;

/// <summary>
/// AI LAB — one card per on-device AI feature, each running against a picked file or footage folder.
/// </summary>
public sealed class AiLabControl : UserControl, ISectionLifecycle
{
    /// <summary>
    /// Shared by all cards. Each Run click cancels the current source and replaces it, so only the
    /// most recently started run holds a live token. OnHide cancels it and Dispose releases it.
    /// </summary>
    System.Threading.CancellationTokenSource? _cts;
    private readonly FlowLayoutPanel _cards = new();
    /// <summary>
    /// Filled by Card with each card's context and its getter list. The Run handler also captures
    /// the same list directly.
    /// </summary>
    private readonly Dictionary<Ctx, List<Func<string>>> _getters = new();

    public AiLabControl()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.Transparent;

        var head = new Label
        {
            Text = "AI Lab — on-device intelligence", Font = Theme.Ui(16, FontStyle.Bold),
            ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 40
        };
        var sub = new Label
        {
            Text = "Everything runs on your PC — GPU accelerated, nothing uploaded. Models download once on first use.",
            Font = Theme.Ui(10), ForeColor = Theme.TextDim, Dock = DockStyle.Top, Height = 26
        };

        // Cards flow left to right and wrap into rows, so the panel scrolls vertically as cards
        // are added.
        _cards.Dock = DockStyle.Fill;
        _cards.AutoScroll = true;
        _cards.WrapContents = true;
        _cards.FlowDirection = FlowDirection.LeftToRight;
        _cards.Padding = new Padding(14);
        _cards.BackColor = Color.Transparent;
        // The fill panel is added before the two top-docked labels. WinForms docks controls in
        // reverse order of addition, so the header and subtitle claim their strips first and the
        // card panel takes the space that remains.
        Controls.Add(_cards);
        Controls.Add(sub);
        Controls.Add(head);

        // Runs once and creates every card. Each card's controls live for the lifetime of this
        // control.
        BuildCards();
        // Passing true also invalidates child controls, so every card repaints with the new theme
        // colours.
        ThemeManager.Changed += () => Invalidate(true);
    }

    public void OnShow() { }
    /// <summary>
    /// Stops a running tool when the section is hidden. The card only shows "Cancelled." if the run
    /// code observes the token and throws OperationCanceledException.
    /// </summary>
    public void OnHide() => _cts?.Cancel();
    protected override void Dispose(bool disposing)
    {
        if (disposing) _cts?.Dispose();
        base.Dispose(disposing);
    }

    // ============================================================ CARDS

    private void Card(string glyph, string name, string desc,
        Action<Ctx, List<Func<string>>> build,
        Func<Ctx, List<Func<string>>, IProgress<string>, IProgress<double>, CancellationToken, Task> run)
    {
        // The context and the getter list are created together, so the build and run delegates see
        // the same list. Build appends getters in the order it creates rows, and run reads them
        // positionally as g[0], g[1] and so on.
        var ctx = new Ctx();
        var getters = new List<Func<string>>();
        _getters[ctx] = getters;

        // Fixed at 400 px wide; AutoSize lets the height grow with the option rows and with long
        // log text.
        var card = new ModernCard { Width = 400, MinimumSize = new Size(400, 0), AutoSize = true, Margin = new Padding(8), Padding = new Padding(14) };
        var t = new Label
        {
            Text = glyph + "  " + name, Font = Theme.Ui(12, FontStyle.Bold),
            ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 30
        };
        var body = new Label
        {
            Text = desc, Font = Theme.Ui(9.5f), ForeColor = Theme.TextDim,
            Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(370, 0),
            Padding = new Padding(0, 0, 0, 8)
        };
        // Fills ctx.Options with rows and g with the matching getters before any of the card's
        // controls are placed on the card.
        build(ctx, getters);

        // Every run follows one lifecycle: disable Run, show the bar, clear the log, take a fresh
        // token, await the run delegate, then restore the controls whether it succeeded, was
        // cancelled or threw.
        ctx.Run.Click += async (_, _) =>
        {
            // Stops the same card from starting a second run while one is in flight. Other cards
            // stay clickable, and starting one of them cancels this run through the shared source.
            ctx.Run.Enabled = false;
            ctx.Progress.Visible = true; ctx.Progress.Fraction = 0;
            // Cleared here so the check after the await can tell whether the run reported
            // anything.
            ctx.Log.Text = "";
            _cts?.Cancel(); _cts = new System.Threading.CancellationTokenSource();
            try
            {
                // Both Progress objects are created on the UI thread, so they capture its
                // synchronization context and their callbacks run there. Each text report replaces
                // the whole label, so only the latest message stays visible.
                await run(ctx, getters,
                    new Progress<string>(s => { if (!ctx.Log.IsDisposed) ctx.Log.Text = s; }),
                    new Progress<double>(v => { if (!ctx.Progress.IsDisposed) ctx.Progress.Fraction = v; }),
                    _cts.Token);
                // A run that finishes without reporting any text still leaves a visible result
                // line.
                if (string.IsNullOrEmpty(ctx.Log.Text)) ctx.Log.Text = "✓ Done.";
            }
            catch (OperationCanceledException) { ctx.Log.Text = "Cancelled."; }
            catch (Exception ex) { ctx.Log.Text = "✕ " + ex.Message.Split('\n')[0]; }
            finally { ctx.Progress.Visible = false; if (!ctx.Run.IsDisposed) ctx.Run.Enabled = true; }
        };

        // Because docking is applied in reverse order of addition, the card reads top to bottom as
        // title, description, options, progress bar and log, with Run docked at the bottom.
        card.Controls.Add(ctx.Run); card.Controls.Add(Theme.Wrap(ctx.Log)); card.Controls.Add(ctx.Progress);
        card.Controls.Add(ctx.Options); card.Controls.Add(Theme.Wrap(body)); card.Controls.Add(t);
        _cards.Controls.Add(card);
    }

    // ---- option row builders ----

    static Func<string> FileRow(Ctx ctx, string label, string filter)
    {
        // WrapContents is off so the label, path box and button stay on one line.
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            Dock = DockStyle.Top, BackColor = Color.Transparent, WrapContents = false };
        // Read-only, so the path can only come from the Browse dialog.
        var box = new TextBox { Width = 250, ReadOnly = true, BackColor = Theme.Bg2, ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = Theme.Ui(9) };
        var browse = new ModernButton { Style = ModernButtonStyle.Secondary, Text = "Browse…", Width = 92, Height = 30 };
        browse.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Filter = filter };
            // A cancelled dialog leaves the previously chosen path unchanged.
            if (dlg.ShowDialog() == DialogResult.OK) box.Text = dlg.FileName;
        };
        row.Controls.Add(new Label { Text = label, ForeColor = Theme.TextDim, Font = Theme.Ui(9.5f),
            AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        row.Controls.Add(box); row.Controls.Add(browse);
        ctx.Options.Controls.Add(row);
        // The getter reads the box when the run starts, not now, so it sees paths picked after the
        // card was built. It returns an empty string if nothing was picked, and NeedFile then
        // rejects that.
        return () => box.Text;
    }

    /// <summary>
    /// Same layout as FileRow but picks a folder. The getter returns an empty string until one is
    /// chosen, and Directory.Exists reports false for that.
    /// </summary>
    static Func<string> FolderRow(Ctx ctx, string label)
    {
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            Dock = DockStyle.Top, BackColor = Color.Transparent, WrapContents = false };
        var box = new TextBox { Width = 250, ReadOnly = true, BackColor = Theme.Bg2, ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = Theme.Ui(9) };
        var browse = new ModernButton { Style = ModernButtonStyle.Secondary, Text = "Folder…", Width = 92, Height = 30 };
        browse.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog();
            if (dlg.ShowDialog() == DialogResult.OK) box.Text = dlg.SelectedPath;
        };
        row.Controls.Add(new Label { Text = label, ForeColor = Theme.TextDim, Font = Theme.Ui(9.5f),
            AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        row.Controls.Add(box); row.Controls.Add(browse);
        ctx.Options.Controls.Add(row);
        return () => box.Text;
    }

    /// <summary>
    /// Unlike the file rows, this box is editable and starts with the given text.
    /// </summary>
    static Func<string> TextOpt(Ctx ctx, string label, string initial, int width = 200)
    {
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            Dock = DockStyle.Top, BackColor = Color.Transparent, WrapContents = false }; // Mono wraps it while built, then sizes the card for one line
        var tb = new TextBox { Text = initial, Width = width, BackColor = Theme.Bg2, ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = Theme.Ui(9.5f) };
        row.Controls.Add(new Label { Text = label, ForeColor = Theme.TextDim, Font = Theme.Ui(9.5f),
            AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        row.Controls.Add(tb);
        ctx.Options.Controls.Add(row);
        return () => tb.Text;
    }

    /// <summary>
    /// DropDownList limits the choice to the listed items, and the initial item is preselected.
    /// </summary>
    static Func<string> Dropdown(Ctx ctx, string label, string[] items, string initial)
    {
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            Dock = DockStyle.Top, BackColor = Color.Transparent };
        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220,
            BackColor = Theme.Bg2, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat, Font = Theme.Ui(9.5f) };
        cb.Items.AddRange(items); cb.SelectedItem = initial;
        row.Controls.Add(new Label { Text = label, ForeColor = Theme.TextDim, Font = Theme.Ui(9.5f),
            AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        row.Controls.Add(cb);
        ctx.Options.Controls.Add(row);
        // Falls back to the initial value when nothing is selected, so callers always get one of
        // the labels they passed in.
        return () => cb.SelectedItem?.ToString() ?? initial;
    }

    /// <summary>
    /// Resolves the ffmpeg path through ToolPaths, passing the card's log so its messages reach the
    /// card.
    /// </summary>
    static async Task<string?> Ffmpeg(IProgress<string> log, CancellationToken ct)
        => await ToolPaths.EnsureFfmpegAsync(log, ct).ConfigureAwait(false);

    /// <summary>
    /// Puts the output next to the input with a suffix added to the base name. For example,
    /// "D:\clips\trip.mp4" with "chapters" and ".mp4" gives "D:\clips\trip_chapters.mp4". An input
    /// with no directory part yields a bare file name.
    /// </summary>
    static string OutPath(string input, string suffix, string ext)
    {
        var dir = Path.GetDirectoryName(input) ?? "";
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(input) + "_" + suffix + ext);
    }

    /// <summary>
    /// Returns null after logging why. Every caller returns early on null, so that message stays as
    /// the card's result.
    /// </summary>
    static async Task<SemanticBackend?> Backend(IProgress<string> log, CancellationToken ct)
    {
        var b = await SemanticSearchEngine.EnsureReadyAsync(null, log, ct).ConfigureAwait(false);
        if (b == null) log.Report("Semantic backend unavailable — Python sidecar or model missing.");
        return b;
    }

    // ============================================================ BUILD ALL

    private void BuildCards()
    {
        // 1. AI CHAPTERS — shot boundaries → chapters written into the file.
        Card("📑", "AI Auto-Chapters", "TransNetV2 finds the cuts; AI titles each chapter; writes them into the MP4.",
            (ctx, g) =>
            {
                // The card's only option; its getter is g[0].
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                // An unpicked or missing file throws here, and the Card handler shows "✕ Pick a
                // file first."
                var input = NeedFile(g[0]());
                var ffmpeg = await Ffmpeg(log, ct);
                var probe = await Converter.ProbeAsync(ffmpeg, input, ct);
                // Carries the probed format, stream count and size so the shot detector and later
                // filters can handle the source layout.
                var tp = new ToolParams { SourceFormat = probe.DetectedFormat,
                    SourceVideoStreams = probe.VideoStreams, SourceWidth = probe.Width, SourceHeight = probe.Height };
                var det = await AiEdit.DetectShotsAsync(ffmpeg, input, probe, tp, log, prog, ct);
                var chapters = det.Shots.Select((s, i) => new Chapter(s.Start, i == 0 ? "Opening" : $"Scene {i + 1}")).ToList();
                // Durations are capped first and close chapters merged second, using the limits
                // 300 and 4 as those helpers define them.
                chapters = ChapterTools.MergeClose(ChapterTools.CapDurations(chapters, 300), 4);
                // Stores the chapters against the input before the file is written, so the store
                // is updated even if the ffmpeg pass below fails.
                AiMetaStore.SetChapters(input, chapters);
                // write the chapters as ffmetadata into a copy of the file
                var meta = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ffmeta");
                await File.WriteAllTextAsync(meta, ChapterTools.BuildMetadata(chapters), ct);
                var outp = OutPath(input, "chapters", Path.GetExtension(input));
                // Writes a new file next to the input carrying the chapter metadata; the input
                // file itself is not rewritten.
                await FfmpegRunner.RunAsync(ffmpeg, ChapterTools.BuildWriteArgs(input, meta, outp),
                    10, prog, log, ct, outp);
                try { File.Delete(meta); } catch { }
                log.Report($"✓ {chapters.Count} chapters written → {Path.GetFileName(outp)}");
            });

        // 2. AI HIGHLIGHT REEL 2.0 — shot scores + people presence → budgeted pick → render.
        Card("🌟", "Highlight Reel 2.0", "Shot scoring + saliency + people-weighting → the best moments, rendered as one reel.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
                g.Add(Dropdown(ctx, "Reel length", new[] { "30 seconds", "60 seconds", "120 seconds" }, "60 seconds"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                // Keeps the leading digits of the chosen label, so "60 seconds" becomes "60" and a
                // budget of 60.0. Every listed label starts with digits, so Parse always has
                // input.
                double budget = double.Parse(new string(g[1]().TakeWhile(char.IsDigit).ToArray()));
                var ffmpeg = await Ffmpeg(log, ct);
                var probe = await Converter.ProbeAsync(ffmpeg, input, ct);
                var tp = new ToolParams { SourceFormat = probe.DetectedFormat,
                    SourceVideoStreams = probe.VideoStreams, SourceWidth = probe.Width, SourceHeight = probe.Height };
                var det = await AiEdit.DetectShotsAsync(ffmpeg, input, probe, tp, log, prog, ct);
                // Scores the detected shots using the small frames, frame count and fps that the
                // detector gathered.
                var scored = await AiEdit.ScoreShotsAsync(ffmpeg, input, tp, det.Shots, det.TinyFrames,
                    det.FrameCount, det.Fps, log, prog, ct);
                // weighting: person presence per shot
                var rescored = new List<(AiShot Shot, double PersonBoost, double FaceBoost)>();
                // The detector session is opened only when AiAnalyzer reports it is ready, and the
                // using disposes it after the loop. With a null session, PersonBoostAsync returns
                // 0.2 for every shot.
                using var detector = AiAnalyzer.DetectReady ? OpenDetector() : null;
                // Only the first 24 scored shots are rescored, and so only those are offered to
                // the picker.
                foreach (var s in scored.Take(24))
                {
                    ct.ThrowIfCancellationRequested();
                    // Samples the shot's midpoint; a shot from 10 s to 14 s is checked at 12 s.
                    double person = await PersonBoostAsync(ffmpeg, input, tp, (s.StartSec + s.EndSec) / 2, detector, log, ct);
                    // The face component is always 0 here; only person presence feeds the
                    // weighting.
                    rescored.Add((s, person, 0));
                    // This phase fills the bar from 0.5 to 0.9. With 24 shots, after 12 it shows
                    // 0.5 + 0.4 × 12 / 24 = 0.7. Math.Max keeps the divisor at least 1.
                    prog.Report(0.5 + 0.4 * rescored.Count / Math.Max(1, Math.Min(24, scored.Count)));
                }
                // Picks shots within the chosen budget in seconds, with 12 as the helper's second
                // limit.
                var picks = HighlightV2.PickBudgeted(rescored, budget, 12);
                // Returns with the message set, so the Card handler does not overwrite it with "✓
                // Done.".
                if (picks.Count == 0) { log.Report("No highlight-worthy moments found."); return; }
                var outp = OutPath(input, "highlights", ".mp4");
                // Audio is mapped only when the probe found an audio stream.
                var args = AiEdit.BuildHighlightArgs(picks.Select(p => p.Shot).ToList(), input, outp,
                    probe.Fps, hasAudio: probe.AudioStreams > 0, false,
                    probe.DetectedFormat, probe.VideoStreams, probe.Width, probe.Height);
                // The reel duration from the same picks and 0.6 is passed to the runner, and is
                // computed again for the final message.
                await FfmpegRunner.RunAsync(ffmpeg, args, HighlightV2.ReelDuration(picks.Select(p => p.Shot).ToList(), 0.6), prog, log, ct, outp);
                log.Report($"✓ {picks.Count} moments, {HighlightV2.ReelDuration(picks.Select(p => p.Shot).ToList(), 0.6):0}s → {Path.GetFileName(outp)}");
            });

        // 3. AI THUMBNAIL PICKER — pick the best frame of the whole video.
        Card("🖼️", "AI Thumbnail Picker", "Watches every shot, scores sharpness + saliency, saves the single best frame.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                var ffmpeg = await Ffmpeg(log, ct);
                var probe = await Converter.ProbeAsync(ffmpeg, input, ct);
                var tp = new ToolParams { SourceFormat = probe.DetectedFormat, SourceVideoStreams = probe.VideoStreams, SourceWidth = probe.Width, SourceHeight = probe.Height };
                var det = await AiEdit.DetectShotsAsync(ffmpeg, input, probe, tp, log, prog, ct);
                // bestScore starts at -1, so the first frame that scores non-negatively wins. If
                // no frame is read, bestT stays 0 and the poster comes from the start of the
                // video.
                double bestScore = -1, bestT = 0;
                // vf and map are pasted into the command with no separator, so each must carry its
                // own trailing space.
                var (vf, map) = ToolRecipes.WithSourceUnwrap(tp, "scale=320:160,format=rgb24");
                // One 320x160 RGB24 frame is 320 × 160 × 3 = 153,600 bytes.
                const int W = 320, H = 160; int frameBytes = W * H * 3,
                    i = 0;
                // At most 20 shots are sampled, each at its midpoint.
                foreach (var (start, end) in det.Shots.Take(20))
                {
                    ct.ThrowIfCancellationRequested();
                    double t = (start + end) / 2;
                    var raw = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
                    try
                    {
                        // Invariant culture keeps the decimal point on any locale; 12.3456 s
                        // becomes "-ss 12.346".
                        await FfmpegRunner.RunAsync(ffmpeg,
                            $"-hide_banner -y -ss {t.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} -i \"{input}\" {vf}{map}-frames:v 1 -an -f rawvideo -pix_fmt rgb24 " + $"\"{raw}\"",
                            2, new Progress<double>(_ => { }), new Progress<string>(_ => { }), ct);
                        var bytes = await File.ReadAllBytesAsync(raw, ct);
                        // A short or empty output (failed extract) is skipped. Otherwise exactly
                        // one frame's bytes are copied out for scoring.
                        if (bytes.Length >= frameBytes)
                        {
                            var rgb = new byte[frameBytes]; Buffer.BlockCopy(bytes, 0, rgb, 0, frameBytes);
                            double sc = QualityScorer.Score(rgb, W, H);
                            if (sc > bestScore) { bestScore = sc; bestT = t; }
                        }
                    }
                    finally { try { File.Delete(raw); } catch { } }
                    // Progress counts sampled shots against min(20, shot count). With no shots the
                    // loop never runs and nothing is reported.
                    prog.Report((double)++i / Math.Min(20, det.Shots.Count));
                }
                var outp = OutPath(input, "poster", ".jpg");
                // The poster is re-extracted at full quality. scale=1280:-2 keeps the aspect ratio
                // with an even height, and -q:v 3 sets the JPEG quality.
                await FfmpegRunner.RunAsync(ffmpeg,
                    $"-hide_banner -y -ss {bestT.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} -i \"{input}\" -frames:v 1 -vf \"scale=1280:-2\" -q:v 3 \"{outp}\"",
                    3, new Progress<double>(_ => { }), log, ct, outp);
                // Records the poster path in the per-file metadata; Save then persists the whole
                // store.
                AiMetaStore.Get(input).PosterFrame = outp;
                AiMetaStore.Save();
                log.Report($"✓ Best frame at {bestT:0.0}s (quality {bestScore:0}) → {Path.GetFileName(outp)}");
            });

        // 4. AI AUTO-TAG — zero-shot tags via ZeroShotTagger.
        Card("🏷️", "AI Auto-Tagging", "Zero-shot tags from EmbeddingGemma 2 — no training, no labels needed.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                // The backend is needed before any tagging, so an unavailable backend ends the run
                // with the reason already logged.
                var backend = await Backend(log, ct);
                if (backend == null) return;
                // The tagger receives a descriptor built only from probe data and the file name.
                var desc = await DescribeFileAsync(input, log, ct);
                var tags = await ZeroShotTagger.AutoTagAsync(backend, input, desc, log, ct);
                log.Report(tags.Count == 0 ? "No confident tags." : "✓ Tags: " + string.Join(", ", tags));
            });

        // 5. DESCRIBE-IT REEL BUILDER — embedding ranking over a footage folder.
        Card("💬", "Describe-It Reel Builder", "Type \"make a 45 second sunset beach reel\" — AI casts it from your Library.",
            (ctx, g) =>
            {
                g.Add(TextOpt(ctx, "Describe the reel", "make a 45 second sunset reel", 260));
                g.Add(FolderRow(ctx, "Footage folder"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                // Splits the free text into a target length and keywords; the log line below shows
                // what was understood.
                var req = AiReelBuilder.Parse(g[0]());
                var dir = g[1]();
                if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Pick a footage folder.");
                var backend = await Backend(log, ct);
                if (backend == null) return;
                log.Report($"Target {req.TargetSec:0}s · keywords: {string.Join(", ", req.Keywords)}");
                // Each keyword is embedded as a phrase such as "a video of sunset", and every clip
                // is compared against all of these vectors.
                var kwVecs = await backend.EmbedDocumentsAsync(req.Keywords.Select(k => "a video of " + k).ToList(), null, ct);
                // Takes at most 60 picture files, in the order the directory lists them.
                var files = Directory.GetFiles(dir).Where(HasPicture).Take(60).ToList();
                var ranked = new List<(string Path, double Score, double Dur)>();
                int i = 0;
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    // Passes a null log so per-file probe messages do not overwrite the card's
                    // status.
                    var desc = await DescribeFileAsync(file, null, ct);
                    var (title, body) = SemanticSearchEngine.BuildDocument(desc);
                    var vecs = await backend.EmbedDocumentsAsync(new[] { SemanticSearchEngine.FormatDocument(title, body) }, null, ct);
                    // Clips that get no embedding are skipped. The probed duration travels with
                    // the score so the storyboard can fill the target length.
                    if (vecs.Length > 0) ranked.Add((file, AiReelBuilder.ScoreClip(vecs[0], kwVecs), desc.EndSec));
                    // This loop fills the bar up to 0.9.
                    prog.Report((double)++i / files.Count * 0.9);
                }
                // Builds the storyboard from the ranked clips, the target seconds and a limit of
                // 6.
                var plan = AiReelBuilder.PlanStoryboard(ranked, req.TargetSec, 6);
                if (plan.Count == 0) { log.Report("Nothing matched — try fewer keywords."); return; }
                // hand off straight to the Movie Mixer
                var shots = plan.Select(p => new AiEdit.MixerShot(p.Path, 0, p.Dur, p.Score)).ToList();
                (FindForm() as MainForm)?.SendToMovieMixer(shots);
                log.Report($"✓ Casting \"{AiReelBuilder.SuggestTitle(req)}\" — {plan.Count} shots in Movie Mixer.");
            });

        // 6. TRANSCRIPTION — Whisper → .srt.
        Card("🎙️", "AI Transcription", "faster-whisper (MIT) on your GPU turns speech into a searchable .srt.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                var ffmpeg = await Ffmpeg(log, ct);
                // Returns the written .srt path, or null after the engine has reported why.
                var srt = await TranscriptionEngine.TranscribeAsync(ffmpeg, input, prog, log, ct);
                if (srt == null) return;
                // The .srt is parsed back only to count its segments for the message.
                var segs = TranscriptionEngine.ParseSrt(await File.ReadAllTextAsync(srt, ct));
                log.Report($"✓ {segs.Count} segments → {Path.GetFileName(srt)}");
            });

        // 7. SPOKEN-WORD SEARCH — transcript segments embedded + semantic-matched (SemanticSearch over .srt).
        Card("🔎", "Spoken-Word Search", "Find the moment someone SAID it — semantic search over your transcripts.",
            (ctx, g) =>
            {
                g.Add(TextOpt(ctx, "Search transcripts", "the sunset", 220));
                g.Add(FolderRow(ctx, "Footage folder"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var backend = await Backend(log, ct);
                if (backend == null) return;
                // The folder is not checked first, so an unpicked folder surfaces as the first
                // line of the exception from GetFiles.
                var dir = g[1]();
                var srtFiles = Directory.GetFiles(dir, "*.srt");
                if (srtFiles.Length == 0) { log.Report("No .srt files here — run AI Transcription first."); return; }
                // The query is embedded once and compared with one document per transcript.
                var q = await backend.EmbedQueryAsync(g[0](), ct);
                var hits = new List<(string Srt, double Score, string Text)>();
                foreach (var srt in srtFiles)
                {
                    var segs = TranscriptionEngine.ParseSrt(await File.ReadAllTextAsync(srt, ct));
                    // The whole transcript is flattened into one text, so the score ranks files,
                    // not individual moments.
                    var flat = TranscriptionEngine.Flatten(segs);
                    if (string.IsNullOrWhiteSpace(flat)) continue;
                    var d = await backend.EmbedDocumentsAsync(new[] { flat }, null, ct);
                    if (d.Length == 0) continue;
                    // The snippet is chosen by how many of its words also appear in the query,
                    // case-insensitively, not by embedding. On ties the earliest segment wins,
                    // because OrderByDescending is stable.
                    var best = segs.OrderByDescending(s => s.Text.Split(' ').Intersect(g[0]().Split(' '), StringComparer.OrdinalIgnoreCase).Count()).First();
                    hits.Add((srt, SemanticSearchEngine.Cosine(q, d[0]), best.Text
                        + " (" + TranscriptionEngine.Stamp(best.StartSec) + ")"));
                }
                // Only the five highest-scoring transcripts are listed.
                var top = hits.OrderByDescending(h => h.Score).Take(5).ToList();
                log.Report(top.Count == 0 ? "No matches." :
                    "Top matches:\n" + string.Join("\n", top.Select(h => $"• {Path.GetFileName(h.Srt)} [{h.Score:0.00}] — “{h.Text}”")));
            });

        // 8. NEAR-DUPLICATE GROUPING — embedding similarity over a folder, not exact hashes.
        Card("👯", "AI Near-Duplicates", "Embedding-similarity groups: same moment, different take — beyond exact hashes.",
            (ctx, g) =>
            {
                g.Add(FolderRow(ctx, "Footage folder"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var dir = g[0]();
                if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Pick a folder.");
                var backend = await Backend(log, ct);
                if (backend == null) return;
                // Up to 80 picture files; each gets one embedding from its probe-based
                // description.
                var files = Directory.GetFiles(dir).Where(HasPicture).Take(80).ToList();
                var vecs = new List<(string P, float[] V)>();
                int i = 0;
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    var desc = await DescribeFileAsync(file, null, ct);
                    var (title, body) = SemanticSearchEngine.BuildDocument(desc);
                    var v = await backend.EmbedDocumentsAsync(new[] { SemanticSearchEngine.FormatDocument(title, body) }, null, ct);
                    if (v.Length > 0) vecs.Add((file, v[0]));
                    prog.Report((double)++i / files.Count);
                }
                var groups = new List<List<string>>();
                var assigned = new HashSet<string>();
                // Grouping is greedy and not transitive. Each unassigned file seeds a group of all
                // still-unassigned files above 0.965 cosine. For example, if A~B is 0.97, B~C is
                // 0.97 and A~C is 0.95, the result is {A, B}, and C then finds no free partner.
                foreach (var a in vecs)
                {
                    // The seed is marked before the search, so it cannot match itself, and files
                    // already in a group are skipped as seeds.
                    if (!assigned.Add(a.P)) continue;
                    var group = vecs.Where(o => !assigned.Contains(o.P) && SemanticSearchEngine.Cosine(a.V, o.V) > 0.965)
                        .Select(o => o.P).ToList();
                    // A seed with no matches forms no group, so singletons are never reported.
                    if (group.Count > 0) { group.Insert(0, a.P); foreach (var gp in group) assigned.Add(gp); groups.Add(group); }
                }
                log.Report(groups.Count == 0 ? "✓ No near-duplicates found." :
                    $"{groups.Count} near-duplicate group(s):\n" +
                    string.Join("\n", groups.Select(gr => "• " + string.Join(" ≈ ", gr.Select(Path.GetFileName)))));
            });

        // 9. REFRAME SCORE — saliency + rule-of-thirds → suggested 16:9 crop, scored.
        Card("🎯", "AI Reframe Score", "Rule-of-thirds + saliency + subject analysis → the ideal 16:9 crop, scored.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "360 video", "Video|*.mp4;*.360"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                var ffmpeg = await Ffmpeg(log, ct);
                var raw = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
                try
                {
                    // Analyses one frame 5 s in, scaled to 640x320, the same 2:1 size
                    // SaliencyCentroid expects.
                    await FfmpegRunner.RunAsync(ffmpeg,
                        $"-hide_banner -y -ss 5 -i \"{input}\" -frames:v 1 -vf \"scale=640:320\" -an -f rawvideo -pix_fmt rgb24 " + $"\"{raw}\"",
                        3, new Progress<double>(_ => { }), new Progress<string>(_ => { }), ct);
                    var bytes = await File.ReadAllBytesAsync(raw, ct);
                    var (cx, cy, sal) = SaliencyCentroid(bytes, 640, 320);
                    var thirds = new[] { 1d / 3, 2d / 3 };
                    // Manhattan distance from the centroid to the nearest of the four thirds
                    // intersections. A centred subject at (0.5, 0.5) is 1/6 + 1/6 ≈ 0.333 from
                    // (1/3, 1/3).
                    double dist = thirds.SelectMany(x => thirds.Select(y => Math.Abs(cx - x) + Math.Abs(cy - y))).Min();
                    // Maps distance to 0–1; the centred example gives 1 − 0.333 × 2.4 = 0.2, and
                    // any distance beyond about 0.417 gives 0.
                    double thirdsScore = Math.Clamp(1 - dist * 2.4, 0, 1);
                    // Saliency carries 60% of the score and thirds placement 40%.
                    double score = 0.6 * sal + 0.4 * thirdsScore;
                    // The crop is half the normalized frame width; centring it on cx and clamping
                    // keeps it inside, so cx = 0.9 gives 0.65, clamped to 0.5.
                    const double w = 1d / 2;
                    double x2 = Math.Clamp(cx - w / 2, 0, 1 - w);
                    log.Report($"Reframe score {score:0.00} (saliency {sal:0.00}, thirds {thirdsScore:0.00}). " +
                               $"Suggested 16:9 crop: x={x2:0.00} w={w:0.00} centered at ({cx:0.00},{cy:0.00}).");
                }
                finally { try { File.Delete(raw); } catch { } }
            });

        // 10. MOOD LOOKS — scene AI captions the clip, PickMood maps it to a color-grade filter.
        Card("🎨", "AI Mood LUTs", "AI reads the scene, then picks the look: Golden Hour, Teal & Orange, Noir or Vivid.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
                g.Add(Dropdown(ctx, "Mood", new[] { "Auto (AI picks)", "Golden Hour", "Teal & Orange", "Noir", "Vivid" }, "Auto (AI picks)"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                var mood = g[1]();
                var ffmpeg = await Ffmpeg(log, ct);
                // Any selection starting with "Auto" asks the scene model for a caption and maps
                // it to a mood; otherwise the chosen label is used as is.
                if (mood.StartsWith("Auto"))
                {
                    var clip = new StudioClip { Source = input };
                    // The caption call runs on the thread pool so the UI stays responsive. The
                    // clip carries only its source, with no in or out points.
                    string cap = await Task.Run(() => AiAnalyzer.DescribeScene(ffmpeg!, clip, new Progress<string>(_ => { }), ct), ct);
                    mood = PickMood(cap);
                    log.Report("AI sees: " + cap + " → mood: " + mood);
                }
                string vf = MoodFilter(mood);
                var outp = OutPath(input, "mood", ".mp4");
                // The video is re-encoded with the grade, audio is copied, and faststart moves the
                // index to the front of the MP4.
                await FfmpegRunner.RunAsync(ffmpeg, $"-hide_banner -y -i \"{input}\" -vf \"{vf}\" -c:a copy -movflags +faststart \"{outp}\"",
                    120, prog, log, ct, outp);
                log.Report("✓ " + mood + " look → " + Path.GetFileName(outp));
            });

        // 11. SILENCE CUTTER — silencedetect → list the silences or cut them out.
        Card("🤫", "Silence Cutter", "Finds dead air (interviews, vlogs) and lists cut points — or cuts them out.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov"));
                g.Add(Dropdown(ctx, "Action", new[] { "List silences", "Cut silences out" }, "List silences"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                var ffmpeg = await Ffmpeg(log, ct);
                var lines = new List<string>();
                // Runs ffmpeg through the sidecar's capture helper, collecting every output line.
                // silencedetect flags stretches below -30 dB lasting at least 0.8 s.
                await PythonSidecar.RunCaptureAsync(ffmpeg,
                    "-hide_banner -i \"" + input + "\" -af silencedetect=noise=-30dB:d=0.8 -f null -",
                    Path.GetTempPath(), new Progress<string>(s => lines.Add(s)), TimeSpan.FromMinutes(10), ct);
                // Turns the collected silencedetect lines into start–end pairs in seconds.
                var ranges = ParseSilences(string.Join("\n", lines));   // List<(double Start,double End)>
                if (ranges.Count == 0) { log.Report("No silences over 0.8s found."); return; }
                // "List silences" only reports, showing the first eight ranges and a count of the
                // rest.
                if (g[1]().StartsWith("List"))
                {
                    log.Report($"{ranges.Count} silence(s): " +
                        string.Join(", ", ranges.Take(8).Select(s => $"{s.Start:0.0}s–{s.End:0.0}s")) +
                        (ranges.Count > 8 ? $" (+{ranges.Count - 8} more)" : ""));
                    return;
                }
                var probe = await Converter.ProbeAsync(ffmpeg, input, ct);
                // The probed duration closes the last kept segment.
                double dur = probe.Duration.TotalSeconds;
                // Invert the silence ranges into the segments to keep.
                var keeps = InvertRanges(ranges, dur);
                // Cut each kept segment with stream copy, then concat them into one file.
                var list = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                var segs = new List<string>();
                int i = 0;
                // Each kept span is stream-copied into its own temp file; its length e − s is what
                // the runner receives for progress.
                foreach (var (s, e) in keeps)
                {
                    var seg = Path.Combine(Path.GetTempPath(), $"keep_{Guid.NewGuid():N}.mp4");
                    await FfmpegRunner.RunAsync(ffmpeg, $"-hide_banner -y -ss {s.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} -t {(e - s).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} -i \"{input}\" -c copy \"{seg}\"", e - s,
                        new Progress<double>(_ => { }), new Progress<string>(_ => { }), ct, seg);
                    segs.Add(seg);
                    prog.Report((double)++i / keeps.Count);
                }
                // Writes the concat demuxer's list format, one "file 'path'" line per segment.
                // -safe 0 below lets that demuxer accept the absolute temp paths.
                await File.WriteAllLinesAsync(list, segs.Select(s => "file '" + s + "'"), ct);
                var outp = OutPath(input, "nosilence", ".mp4");
                await FfmpegRunner.RunAsync(ffmpeg, $"-hide_banner -y -f concat -safe 0 -i \"{list}\" -c copy \"{outp}\"",
                    dur, prog, log, ct, outp);
                // Temp segments and the list are removed once the joined file exists.
                foreach (var s in segs) { try { File.Delete(s); } catch { } }
                try { File.Delete(list); } catch { }
                log.Report($"✓ Removed {ranges.Count} silences → {Path.GetFileName(outp)}");
            });

        // 12. STABILIZATION ADVISOR — vidstabdetect prescribes settings from the actual measured shake.
        Card("📹", "Stabilization Advisor", "Analyzes shake with vidstabdetect and prescribes the right settings.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                var ffmpeg = await Ffmpeg(log, ct);
                var trf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".trf");
                // Detection pass only: writes the motion vectors to the .trf file, no output stream.
                var lines = new List<string>();
                // A detection-only pass: vidstabdetect at shakiness 8 writes motion data to the
                // .trf, and -f null discards the video. The path is escaped for filter syntax.
                await FfmpegRunner.RunAsync(ffmpeg,
                    $"-hide_banner -y -i \"{input}\" -vf \"vidstabdetect=shakiness=8:result='{ToolRecipes.EscapeFilterPath(trf)}'\" -f null -",
                    120, prog, new Progress<string>(s => { lines.Add(s); }), ct);
                // A missing .trf means detection produced nothing, so there is no motion to parse.
                if (!File.Exists(trf)) { log.Report("Stabilization analysis failed."); return; }
                double motion = ParseStabMotion(trf);   // mean |dx|+|dy| in pixels
                // Thresholds are in mean pixels per frame; a measured 4.5 px falls in the
                // "Moderate shake" band.
                string advice = motion < 2 ? "Nearly steady — shakiness=4, smoothing=10 is plenty."
                    : motion < 6 ? "Moderate shake — try shakiness=8, smoothing=20."
                    : motion < 12 ? "Shaky — shakiness=10, smoothing=30, consider zoom=5."
                    : "Very shaky — shakiness=10, smoothing=40, zoom=10, or use Hyperlapse-style speedup.";
                log.Report($"Mean frame motion: {motion:0.0}px. {advice}");
                try { File.Delete(trf); } catch { }
            });

        // 13. UPSCALE A/B — plain lanczos vs Real-ESRGAN on one frame, side by side.
        Card("⚖️", "Upscale A/B Compare", "Side-by-side crop: plain upscale vs Real-ESRGAN AI. See the difference.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                var ffmpeg = await Ffmpeg(log, ct);
                var raw = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
                try
                {
                    // Extracts one 640x360 RGB24 frame 5 s in; a full frame is 640 × 360 × 3 =
                    // 691,200 bytes.
                    await FfmpegRunner.RunAsync(ffmpeg,
                        $"-hide_banner -y -ss 5 -i \"{input}\" -frames:v 1 -vf \"scale=640:360\" -an -f rawvideo -pix_fmt rgb24 " + $"\"{raw}\"",
                        3, new Progress<double>(_ => { }), new Progress<string>(_ => { }), ct);
                    var bytes = await File.ReadAllBytesAsync(raw, ct);
                    if (bytes.Length < 640 * 360 * 3) throw new InvalidOperationException("Frame extract failed.");
                    log.Report("AI upscaling crop (Real-ESRGAN, tiled)…");
                    // The returned bytes are treated below as a 2560x1440 RGB24 frame, four times
                    // the input in each dimension.
                    var ai = await AiEnhance.UpscaleFrameAsync(bytes, 640, 360, true, 256, 16, log, ct);
                    var aiRaw = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
                    await File.WriteAllBytesAsync(aiRaw, ai, ct);
                    var outp = OutPath(input, "upscaleAB", ".png");
                    // left = lanczos x4 (plain), right = AI x4
                    await FfmpegRunner.RunAsync(ffmpeg,
                        $"-hide_banner -y -f rawvideo -pix_fmt rgb24 -s 640x360 -i \"{raw}\" " +
                        $"-f rawvideo -pix_fmt rgb24 -s 2560x1440 -i \"{aiRaw}\" " +
                        $"-filter_complex \"[0:v]scale=2560:1440:flags=lanczos[l];[l][1:v]hstack\" " +
                        $"-frames:v 1 \"{outp}\"", 5, prog, log, ct, outp);
                    try { File.Delete(aiRaw); } catch { }
                    log.Report("✓ Left = lanczos, right = AI → " + Path.GetFileName(outp));
                }
                finally { try { File.Delete(raw); } catch { } }
            });

        // 14. SMART 16:9 CROP — saliency-driven crop window for 360 footage.
        Card("📐", "Smart 16:9 Crop", "Saliency + subject tracking pick the crop window that keeps the action framed.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "360 video", "Video|*.mp4;*.360"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                var ffmpeg = await Ffmpeg(log, ct);
                var raw = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
                try
                {
                    await FfmpegRunner.RunAsync(ffmpeg,
                        $"-hide_banner -y -ss 5 -i \"{input}\" -frames:v 1 -vf \"scale=640:320\" -an -f rawvideo -pix_fmt rgb24 " + $"\"{raw}\"",
                        3, new Progress<double>(_ => { }), new Progress<string>(_ => { }), ct);
                    var bytes = await File.ReadAllBytesAsync(raw, ct);
                    // Only the horizontal centroid steers this crop; the window is always
                    // vertically centred.
                    double cx = SaliencyCentroid(bytes, 640, 320).Cx;
                    // A 320x180 (16:9) window inside the 640x320 analysis frame.
                    int cw = 320, ch = 180;
                    // Centres the window on cx and clamps it inside the frame. cx = 0.1 gives 64 −
                    // 160 = −96, clamped to 0. y is (320 − 180) / 2 = 70.
                    int x = (int)Math.Clamp(cx * 640 - cw / 2.0, 0, 640 - cw),
                        y = (320 - ch) / 2;
                    // Analysis coordinates are scaled by source width / 640 with integer maths,
                    // and height uses the same factor, which matches only a 2:1 source. For 3840
                    // wide the crop is 1920x1080 at x × 6.
                    int k = (await Converter.ProbeAsync(ffmpeg, input, ct)).Width;   // analysis px → source px
                    var outp = OutPath(input, "smartcrop", ".mp4");
                    await FfmpegRunner.RunAsync(ffmpeg,
                        $"-hide_banner -y -i \"{input}\" -vf \"crop={cw * k / 640}:{ch * k / 640}:{x * k / 640}:{y * k / 640}\" -c:a copy -movflags +faststart \"{outp}\"",
                        120, prog, log, ct, outp);
                    log.Report($"✓ Smart crop (x={x * k / 640}) → {Path.GetFileName(outp)}");
                }
                finally { try { File.Delete(raw); } catch { } }
            });

        // 15. SCENE SUMMARY — captions three points of the clip and assembles a paragraph.
        Card("📝", "AI Scene Summary", "One-paragraph \"what's in this clip\" from the on-device scene AI.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                var ffmpeg = await Ffmpeg(log, ct);
                var probe = await Converter.ProbeAsync(ffmpeg, input, ct);
                double dur = probe.Duration.TotalSeconds;
                var caps = new List<(string Caption, double DurSec)>();
                // Captions three 2-second windows at 20%, 50% and 80% of the clip; a 100 s clip
                // gives 20–22, 50–52 and 80–82 s.
                foreach (double frac in new[] { 0.2, 0.5, 0.8 })
                {
                    ct.ThrowIfCancellationRequested();
                    // The out point is capped at the clip's duration, so a window never runs past
                    // the end.
                    var clip = new StudioClip { Source = input, InSec = dur * frac, OutSec = Math.Min(dur, dur * frac + 2), SrcDurationSec = dur };
                    string cap = await Task.Run(() => AiAnalyzer.DescribeScene(ffmpeg!, clip, new Progress<string>(_ => { }), ct), ct);
                    caps.Add((cap, 2));
                    // Progress reports the fraction itself, so the bar ends at 0.8 before the
                    // summary is built.
                    prog.Report(frac);
                }
                var summary = SceneSummary.Build(caps, Path.GetFileName(input), dur);
                // Stores the summary in the file's metadata and persists the store.
                AiMetaStore.Get(input).Summary = summary;
                AiMetaStore.Save();
                log.Report("✓ " + summary);
            });

        // 16. QUALITY BADGE — three sampled frames → a 0–100 quality score saved per clip.
        Card("💎", "AI Quality Score", "Sharpness + exposure + noise analysis → a 0–100 badge for every clip.",
            (ctx, g) =>
            {
                g.Add(FileRow(ctx, "Video", "Video|*.mp4;*.mov;*.360"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var input = NeedFile(g[0]());
                var ffmpeg = await Ffmpeg(log, ct);
                var probe = await Converter.ProbeAsync(ffmpeg, input, ct);
                double dur = probe.Duration.TotalSeconds;
                double total = 0; int n = 0;
                // Samples frames at 25%, 50% and 75% of the duration, each scaled to 480x270.
                foreach (double frac in new[] { 0.25, 0.5, 0.75 })
                {
                    ct.ThrowIfCancellationRequested();
                    var raw = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
                    try
                    {
                        await FfmpegRunner.RunAsync(ffmpeg,
                            $"-hide_banner -y -ss {(dur * frac).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} -i \"{input}\" -frames:v 1 -vf \"scale=480:270\" -an -f rawvideo -pix_fmt rgb24 " + $"\"{raw}\"",
                            3, new Progress<double>(_ => { }), new Progress<string>(_ => { }), ct);
                        var rgb = await File.ReadAllBytesAsync(raw, ct);
                        // Only complete frames are scored; a failed extract is left out of the
                        // average.
                        if (rgb.Length >= 480 * 270 * 3) { total += QualityScorer.Score(rgb, 480, 270); n++; }
                    }
                    finally { try { File.Delete(raw); } catch { } }
                    prog.Report(frac);
                }
                // Averages the frames that scored, or 0 when none did.
                double score = n == 0 ? 0 : total / n;
                // The score is saved per file, and Best-of-Day later reuses it instead of
                // re-sampling.
                AiMetaStore.SetQuality(input, score);
                var (s, label) = QualityScorer.Badge(score);
                log.Report($"✓ Quality {s}/100 ({label}) — badge saved to the Library.");
            });

        // 17. BEST-OF-DAY — group by file creation day, rank each by quality, crown the winners.
        Card("📅", "Best-of-Day", "Groups a folder by shoot day, ranks every clip by AI quality, crowns the winners.",
            (ctx, g) =>
            {
                g.Add(FolderRow(ctx, "Footage folder"));
            },
            async (ctx, g, log, prog, ct) =>
            {
                var dir = g[0]();
                if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Pick a folder.");
                var ffmpeg = await Ffmpeg(log, ct);
                // Uses IsMedia rather than HasPicture, so audio files in the folder are ranked
                // too.
                var files = Directory.GetFiles(dir).Where(WatchFolderService.IsMedia).ToList();
                var days = new Dictionary<string, List<(string File, double Score)>>();
                int i = 0;
                // At most 40 files are processed; progress counts against min(40, file count).
                foreach (var file in files.Take(40))
                {
                    ct.ThrowIfCancellationRequested();
                    // Groups by the local creation date of the file itself, formatted as
                    // year-month-day.
                    var day = File.GetCreationTime(file).ToString("yyyy-MM-dd");
                    // Reuse a stored score if we have one; otherwise score one sampled frame.
                    double score = AiMetaStore.Get(file).QualityScore ?? await QuickQualityAsync(ffmpeg!, file, ct);
                    if (!days.TryGetValue(day, out var l)) days[day] = l = new List<(string, double)>();
                    l.Add((file, score));
                    prog.Report((double)++i / Math.Min(40, files.Count));
                }
                // Days with the most clips come first, and each day lists its top three clips by
                // score.
                var lines = days.OrderByDescending(kv => kv.Value.Count).Select(kv =>
                {
                    var top = kv.Value.OrderByDescending(v => v.Score).Take(3).ToList();
                    return $"📅 {kv.Key} ({kv.Value.Count} clips)\n" +
                        string.Join("\n", top.Select((b, bi) => $"   {bi + 1}. {Path.GetFileName(b.File)} — {b.Score:0}/100"));
                });
                log.Report(string.Join("\n", lines));
            });
    }

    // ============================================================ SHARED HELPERS

    static string NeedFile(string f)
    {
        // File.Exists is false for an empty path, so an unpicked row lands here too.
        if (!File.Exists(f)) throw new FileNotFoundException("Pick a file first.");
        return f;
    }

    // The folder's videos and photos: media but for sound and subtitles, which have no picture to describe.
    static bool HasPicture(string f) =>
        WatchFolderService.IsMedia(f) && Path.GetExtension(f).ToLowerInvariant() is not (".wav" or ".mp3" or ".srt");

    // Builds a ShotDescriptor for a whole file from its probe data.
    static async Task<ShotDescriptor> DescribeFileAsync(string file, IProgress<string>? log, CancellationToken ct)
    {
        // Probes the file with ffmpeg on every call. The full duration becomes EndSec, which the
        // reel builder uses as the clip length.
        var probe = await Converter.ProbeAsync(await ToolPaths.EnsureFfmpegAsync(log, ct).ConfigureAwait(false), file, ct).ConfigureAwait(false);
        return new ShotDescriptor
        {
            Id = file, FilePath = file, Title = Path.GetFileNameWithoutExtension(file),
            EndSec = probe.Duration.TotalSeconds, FileSize = new FileInfo(file).Length, ModifiedUtc = File.GetLastWriteTimeUtc(file),
            Width = probe.Width, Height = probe.Height, Fps = probe.Fps,
        };
    }

    /// <summary>
    /// Samples one 480x270 frame 3 s in. A short read or any exception yields a neutral 50 that is
    /// not stored; only real scores are saved through SetQuality.
    /// </summary>
    static async Task<double> QuickQualityAsync(string ffmpeg, string file, CancellationToken ct)
    {
        var raw = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
        try
        {
            await FfmpegRunner.RunAsync(ffmpeg,
                $"-hide_banner -y -ss 3 -i \"{file}\" -frames:v 1 -vf \"scale=480:270\" -an -f rawvideo -pix_fmt rgb24 \"{raw}\"",
                3, new Progress<double>(_ => { }), new Progress<string>(_ => { }), ct);
            var rgb = await File.ReadAllBytesAsync(raw, ct);
            if (rgb.Length < 480 * 270 * 3) return 50;
            double s = QualityScorer.Score(rgb, 480, 270);
            AiMetaStore.SetQuality(file, s);
            return s;
        }
        catch { return 50; } finally { try { File.Delete(raw); } catch { } }
    }

    /// <summary>Person presence in a 320x320 frame at the given time, used as a shot's highlight score.
    /// Falls back to 0.2 when no detector is loaded or the frame can't be read.</summary>
    static async Task<double> PersonBoostAsync(string ffmpeg, string source, ToolParams tp, double atSec,
        Microsoft.ML.OnnxRuntime.InferenceSession? detSession, IProgress<string>? log, CancellationToken ct)
    {
        // Also the fallback for any failure below.
        if (detSession == null) return 0.2;   // no YOLO model = neutral-low, never blocks a reel
        var raw = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
        try
        {
            var (vf, map) = ToolRecipes.WithSourceUnwrap(tp, "scale=320:320,format=rgb24");
            await FfmpegRunner.RunAsync(ffmpeg,
                $"-hide_banner -y -ss {atSec.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} -i \"{source}\" {vf}{map}-frames:v 1 -an -f rawvideo -pix_fmt rgb24 \"{raw}\"",
                2, new Progress<double>(_ => { }), new Progress<string>(_ => { }), ct);
            var bytes = await File.ReadAllBytesAsync(raw, ct);
            // A truncated frame gives the same neutral 0.2 as a missing detector.
            if (bytes.Length < 320 * 320 * 3) return 0.2;
            // Detection runs on the thread pool with the caller's shared session.
            return await Task.Run(() => AiAnalyzer.PersonPresence(detSession, bytes, 320, 320), ct);
        }
        catch { return 0.2; }
        finally { try { File.Delete(raw); } catch { } }
    }

    /// <summary>One YOLO session shared across a whole reel's shots — loading the model per shot
    /// would dominate the run.</summary>
    static Microsoft.ML.OnnxRuntime.InferenceSession? OpenDetector()
    {
        // Prefers the model at DetectPath when that file exists and otherwise opens YoloPath. Any
        // failure returns null, so the reel still renders with 0.2 boosts.
        try
        {
            if (!AiAnalyzer.DetectReady) return null;
            return OnnxSessions.Create(File.Exists(AiAnalyzer.DetectPath) ? AiAnalyzer.DetectPath : AiAnalyzer.YoloPath);
        }
        catch { return null; }
    }

    /// <summary>Luma-weighted centroid of a 640x320 RGB frame plus its saliency mean, used for smart crop + reframe scoring.</summary>
    static (double Cx, double Cy, double SalientMean) SaliencyCentroid(byte[] rgb640x320, int w, int h)
    {
        // Returns a centred (0.5, 0.5) with saliency 0.5 when the U2-Net model is not ready or
        // anything throws, so callers always get a usable result.
        try
        {
            if (!AiEdit.SaliencyModelReady) return (0.5, 0.5, 0.5);
            // U2-Net at 320x320 (resize frame down)
            using var sess = OnnxSessions.Create(AiEdit.U2NetPath);
            string inName = sess.InputMetadata.Keys.First();
            var small = new byte[320 * 320 * 3];
            // Nearest-neighbour resample to 320x320. For a 640x320 source, sx = 2x and sy = y, so
            // every other column is kept.
            for (int y = 0; y < 320; y++) for (int x = 0; x < 320; x++)
            {
                int sx = x * w / 320, sy = y * h / 320;
                int s = (sy * w + sx) * 3, d = (y * 320 + x) * 3;
                small[d] = rgb640x320[s]; small[d + 1] = rgb640x320[s + 1]; small[d + 2] = rgb640x320[s + 2];
            }
            double mean = AiEdit.SaliencyMean(sess, inName, small);
            // luminance-weighted moments of the same frame → center of attention
            double m = 0, mx = 0, my = 0;
            // Moments use every fourth pixel in each direction, from the full-size frame.
            for (int y = 0; y < h; y += 4) for (int x = 0; x < w; x += 4)
            {
                int i = (y * w + x) * 3;
                double L = (rgb640x320[i] + rgb640x320[i + 1] + rgb640x320[i + 2]) / 3.0 / 255.0;
                // Squaring the brightness gives bright areas more pull: a pixel at 0.9 weighs 0.81
                // and one at 0.3 weighs 0.09.
                double wgt = L * L;   // bright → more "attention" weight
                mx += x * wgt; my += y * wgt; m += wgt;
            }
            // An all-black frame has no weight, so the centre is returned.
            if (m <= 0) return (0.5, 0.5, mean);
            // The centroid is normalized to 0–1, and the saliency mean is doubled and clamped: 0.3
            // becomes 0.6 and 0.7 becomes 1.
            return (mx / m / w, my / m / h, Math.Clamp(mean * 2, 0, 1));
        }
        catch { return (0.5, 0.5, 0.5); }
    }

    /// <summary>
    /// Rules are checked in order and the first match wins, so "sunset over the city" gives Golden
    /// Hour. A caption with no keyword gets Vivid.
    /// </summary>
    static string PickMood(string caption)
    {
        var c = caption.ToLowerInvariant();
        if (c.Contains("sunset") || c.Contains("beach") || c.Contains("desert")) return "Golden Hour";
        if (c.Contains("city") || c.Contains("street") || c.Contains("night") || c.Contains("neon")) return "Teal & Orange";
        if (c.Contains("indoor") || c.Contains("night")) return "Noir";
        return "Vivid";
    }

    /// <summary>
    /// Any label without its own entry, including "Vivid", gets the default saturation boost. In
    /// the eq filter the first two positional values are contrast and brightness.
    /// </summary>
    static string MoodFilter(string mood) => mood switch
    {
        "Golden Hour" => "colorbalance=rs=0.25:gs=0.08:bs=-0.18,eq=1.08:0.02:saturation=1.25",
        "Teal & Orange" => "colorbalance=rs=0.18:bs=0.22,eq=1.05:0.03:saturation=1.2",
        "Noir" => "eq=0.95:0.05:saturation=0.25,curves=all='0/0 0.5/0.42 1/1'",
        _ => "eq=1.06:0.02:saturation=1.35",
    };

    // ---- silence cutter ----

    static List<(double Start, double End)> ParseSilences(string log)
    {
        // Pairs silencedetect lines of the form "silence_start: 12.3" and "silence_end: 15.1 |
        // silence_duration: 2.8", in seconds.
        var list = new List<(double, double)>();
        double? start = null;
        foreach (var l in log.Split('\n'))
        {
            var line = l.Trim();
            int i = line.IndexOf("silence_start:", StringComparison.Ordinal);
            // 14 is the length of "silence_start:". A second start before an end replaces the
            // first.
            if (i >= 0 && double.TryParse(line[(i + 14)..].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var s)) start = s;
            i = line.IndexOf("silence_end:", StringComparison.Ordinal);
            // An end with no pending start is ignored. A start never closed by an end, such as
            // silence running to the end of the file, is dropped.
            if (i >= 0 && start != null)
            {
                // 12 is the length of "silence_end:"; splitting on spaces drops the " |
                // silence_duration" tail.
                if (double.TryParse(line[(i + 12)..].Trim().Split(' ')[0],
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var e))
                    list.Add((start.Value, e));
                start = null;
            }
        }
        return list;
    }

    /// <summary>
    /// Returns the gaps between silences that are longer than 1 s. With a 60 s duration and
    /// silences (10, 12) and (30, 31.5), the kept spans are (0, 10), (12, 30) and (31.5, 60).
    /// </summary>
    static List<(double Start, double End)> InvertRanges(List<(double Start, double End)> silences, double dur)
    {
        var keeps = new List<(double, double)>();
        double t = 0;
        foreach (var (s, e) in silences.OrderBy(x => x.Start))
        {
            if (s - t > 1.0) keeps.Add((t, s));
            // Max keeps t from moving backwards when silences overlap.
            t = Math.Max(t, e);
        }
        // The tail after the last silence is kept only if it is longer than 1 s.
        if (dur - t > 1.0) keeps.Add((t, dur));
        return keeps;
    }

    // ---- stabilization analysis ----

    /// <summary>Mean per-frame motion magnitude from a vidstabdetect .trf file (rows
    /// "Frame N (List k [(LM vx vy …),…])", a frame's motion the mean |vx|+|vy| of its fields). Invariant-culture parsing throughout — a European-locale
    /// host would otherwise mis-read the decimal separator and misclassify shake severity.</summary>
    static double ParseStabMotion(string trfPath)
    {
        double sum = 0; int n = 0;
        foreach (var l in File.ReadLines(trfPath))
        {
            // Splitting on spaces, tabs, brackets and commas leaves flat tokens, so each field
            // appears as "LM" followed by its two numbers.
            var t = l.Split(new[] { ' ', '\t', '(', ')', '[', ']', ',' }, StringSplitOptions.RemoveEmptyEntries);
            double fs = 0; int fn = 0;
            // Only lines whose first token is "Frame" are scanned, and k + 2 < length keeps both
            // numbers within bounds.
            for (int k = 1; k + 2 < t.Length && t[0] == "Frame"; k++)
                if (t[k] == "LM" && double.TryParse(t[k + 1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var dx) &&
                double.TryParse(t[k + 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dy))
                { fs += Math.Abs(dx) + Math.Abs(dy); fn++; }
            // Each frame contributes the mean of its fields; frames with no parsable field are
            // skipped.
            if (fn > 0) { sum += fs / fn; n++; }
        }
        // With no frames the result is 0, which the advisor reports as nearly steady.
        return n == 0 ? 0 : sum / n;
    }

    // ---- per-card controls ----

    private sealed class Ctx
    {
        /// <summary>
        /// Created once per card and filled by the row builders, which stack their rows top-down.
        /// </summary>
        public FlowLayoutPanel Options = new()
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            Dock = DockStyle.Top, BackColor = Color.Transparent
        };
        /// <summary>
        /// Hidden until a run starts; the Card handler shows it and hides it again.
        /// </summary>
        public ModernProgressBar Progress = new() { Dock = DockStyle.Top, Height = 10, Visible = false };
        /// <summary>
        /// MaximumSize caps the width at 360 so long results wrap and the card grows taller instead
        /// of wider.
        /// </summary>
        public Label Log = new()
        {
            Dock = DockStyle.Top, AutoSize = true, Font = Theme.Ui(9), ForeColor = Theme.TextDim,
            MaximumSize = new Size(360, 0)
        };
        /// <summary>
        /// Docked to the bottom of the card, below the log.
        /// </summary>
        public ModernButton Run = new()
        {
            Style = ModernButtonStyle.Primary, Text = "Run", Glyph = "🤖", Width = 150, Height = 38, Dock = DockStyle.Bottom,
            Margin = new Padding(0, 8, 0, 0)
        };
    }
}
