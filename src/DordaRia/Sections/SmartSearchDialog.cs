/*
 * Runs a semantic search over a media library in one of two modes: a typed query, or shots similar
 * to a reference shot. The dialog loads shot descriptors from a caller-supplied provider, starts
 * an embedding backend, optionally captions videos, and builds an index, then ranks the index's
 * vectors against either the query or the reference's own document embedding. PrepareAsync runs on
 * Shown and again from the index and retry buttons, guarded by _preparing; it sets _ready, which
 * gates searching. Work resumes off the UI thread, so every UI update goes through helpers that
 * BeginInvoke and quietly drop when the handle is gone. Result rows carry their descriptor in Tag,
 * and the open and add-to-storyboard actions read it back.
 */
using DordaRia.Controls;
using DordaRia.Engine;

namespace DordaRia.Sections
{
    /// <summary>
    /// The smart-search UI — a progress view over the real work milestones
    /// (scanning the library → starting the AI engine → optional AI captions →
    /// building the index) with the log tail below it. Prepare (full library scan
    /// + model warm + caption + embed) runs once the window is shown; afterwards
    /// it's live-search. Two modes: ask a question ("a person smiling near a car")
    /// or find near-duplicates of a reference shot. Dark-theme styling matches the
    /// rest of the app.
    /// </summary>
    public sealed class SmartSearchDialog : Form
    {
        /// <summary>
        /// Library shows the query box and Search button, and a double-click opens a row. Similar
        /// has no query box, runs its comparison automatically once prepare finishes, allows
        /// multi-select, and a double-click adds rows to the storyboard.
        /// </summary>
        public enum DialogMode { Library, Similar }

        private readonly DialogMode _mode;
        /// <summary>
        /// Called once per prepare run with that run's token and a progress sink. The list it
        /// returns replaces _items and rebuilds the Id lookup.
        /// </summary>
        private readonly Func<System.Threading.CancellationToken, IProgress<double>,
                              Task<List<ShotDescriptor>>> _itemProvider;
        /// <summary>
        /// Used only in Similar mode. When it is null, prepare still builds the index but runs no
        /// comparison.
        /// </summary>
        private readonly ShotDescriptor? _reference;
        private readonly string _referenceLabel;
        /// <summary>
        /// Receives the file path and the IsPhoto flag. When it is null, double-clicking a row in
        /// Library mode does nothing.
        /// </summary>
        private readonly Action<string, bool>? _openMedia;
        /// <summary>
        /// Receives the descriptor and a 0–1 score parsed back from the row's Match column. The Add
        /// button is created only when this is non-null in Similar mode.
        /// </summary>
        private readonly Action<ShotDescriptor, double>? _addToBoard;

        /// <summary>
        /// Disposed and replaced on each prepare run. It is also disposed when the form closes.
        /// </summary>
        private SemanticBackend? _backend;
        private EmbedIndex? _index;
        /// <summary>
        /// One source is shared by prepare and search. Starting either one cancels whatever the
        /// previous token was driving.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set true only after the index is built, and reset at the start of every prepare. It
        /// gates Enter-to-search and RunSearchAsync.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Volatile because it is cleared in PrepareAsync's finally, which can run on a pool thread
        /// after ConfigureAwait(false).
        /// </summary>
        private volatile bool _preparing;

        // ---- controls ----
        private readonly TextBox _queryBox = new();
        private readonly ModernButton _searchBtn = new(), _indexBtn = new(),
                                      _addBtn = new(), _closeBtn = new();
        private readonly CheckBox _enrichChk = new();
        private readonly Label _statusLbl = new();
        private readonly ModernProgressBar _progress = new();
        private readonly ListBox _logBox = new();
        private readonly ListView _results = new();

        // ---- state overlay — friendly full-area message for empty library /
        //      failed prepare, with a Retry CTA ----
        private readonly Panel _stateOverlay = new() { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false };
        private readonly Label _stateGlyph = new(), _stateTitle = new(), _stateSub = new();
        private readonly ModernButton _stateRetry = new();

        // ---- data ----
        private List<ShotDescriptor> _items = new();
        /// <summary>
        /// Case-insensitive, so Ids differing only in case count as one. ToDictionary throws on
        /// such duplicates, and that lands in prepare's general error overlay.
        /// </summary>
        private Dictionary<string, ShotDescriptor> _byId =
            new(StringComparer.OrdinalIgnoreCase);

        public SmartSearchDialog(DialogMode mode,
            Func<System.Threading.CancellationToken, IProgress<double>,
                 Task<List<ShotDescriptor>>> itemProvider,
            ShotDescriptor? reference = null,
            string referenceLabel = "",
            Action<string, bool>? openMedia = null,
            Action<ShotDescriptor, double>? addToBoard = null)
        {
            _mode = mode;
            _itemProvider = itemProvider;
            _reference = reference;
            _referenceLabel = referenceLabel;
            _openMedia = openMedia;
            _addToBoard = addToBoard;

            // The caption and most of the layout below depend on the mode fixed at construction.
            // Switching modes needs a new dialog.
            Text = mode == DialogMode.Library
                ? "🧠 Smart search — describe the shot"
                : "🔎 Shots like this one";
            Size = new Size(760, 620);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            BackColor = Theme.Bg;
            AutoScaleMode = AutoScaleMode.Dpi;

            // ---- top panel ----
            var top = new Panel
            {
                Dock = DockStyle.Top,
                Height = mode == DialogMode.Library ? 118 : 148,
                BackColor = Theme.Bg2,
                Padding = new Padding(16, 12, 16, 12),
            };
            Controls.Add(top);

            if (mode == DialogMode.Library)
            {
                top.Controls.Add(new Label
                {
                    Text = "Describe the shot you're looking for:",
                    AutoSize = true, ForeColor = Theme.TextDim,
                    Font = Theme.Ui(9.5f, FontStyle.Regular), Location = new Point(16, 12),
                });
                _queryBox.Location = new Point(16, 36);
                _queryBox.Size = new Size(560, 30);
                _queryBox.Font = Theme.Ui(11f, FontStyle.Regular);
                // The handler ignores Enter until prepare has finished. SuppressKeyPress stops the
                // key from reaching the single-line box as a normal keystroke.
                _queryBox.KeyDown += async (_, e) =>
                {
                    if (e.KeyCode == Keys.Enter && _ready)
                    { e.SuppressKeyPress = true; await RunSearchAsync(); }
                };
                top.Controls.Add(_queryBox);

                _searchBtn.Text = "Search"; _searchBtn.Style = ModernButtonStyle.Primary;
                _searchBtn.Location = new Point(584, 32); _searchBtn.Size = new Size(130, 36);
                // Stays disabled until prepare succeeds. Only Library mode ever re-enables it.
                _searchBtn.Enabled = false;
                _searchBtn.Click += async (_, _) => await RunSearchAsync();
                top.Controls.Add(_searchBtn);
            }
            else
            {
                top.Controls.Add(new Label
                {
                    Text = "Finding library shots similar to:",
                    AutoSize = true, ForeColor = Theme.TextDim,
                    Font = Theme.Ui(9.5f, FontStyle.Regular), Location = new Point(16, 12),
                });
                top.Controls.Add(new Label
                {
                    Text = _referenceLabel,
                    AutoSize = false, ForeColor = Theme.Text,
                    Font = Theme.Ui(10.5f, FontStyle.Bold), Location = new Point(16, 34),
                    Size = new Size(700, 24),
                });
                top.Controls.Add(new Label
                {
                    Text = "The AI compares what each shot shows — subjects, scenes, mood — not just filenames.",
                    AutoSize = false, ForeColor = Theme.TextFaint,
                    Font = Theme.Ui(9f, FontStyle.Regular), Location = new Point(16, 58),
                    Size = new Size(700, 34),
                });
            }

            // Places the index row under the query box (Library) or under the two-line reference
            // description (Similar). The top panel is 118 or 148 high to fit it.
            int rowY = mode == DialogMode.Library ? 74 : 100;
            _indexBtn.Text = "🔄 Index / refresh library";
            _indexBtn.Style = ModernButtonStyle.Secondary;
            _indexBtn.Location = new Point(16, rowY); _indexBtn.Size = new Size(200, 32);
            // Reruns the full prepare: rescan, restart the backend, optional captions and a
            // rebuild. It is ignored while a prepare is already running.
            _indexBtn.Click += async (_, _) => await PrepareAsync(true);
            top.Controls.Add(_indexBtn);

            // Read only inside PrepareAsync, so ticking it has no effect until the next index or
            // retry run.
            _enrichChk.Text = "AI captions (slower, one-time)";
            _enrichChk.AutoSize = true;
            _enrichChk.ForeColor = Theme.TextDim;
            _enrichChk.Font = Theme.Ui(9f, FontStyle.Regular);
            _enrichChk.Location = new Point(228, rowY + 6);
            top.Controls.Add(_enrichChk);
            Theme.Tip(new ToolTip(), _enrichChk,
                "Runs the on-device scene/subject AI over each video once, so search knows what's actually in the footage — not just filenames. Cached forever after.");

            // ---- status + progress ----
            _statusLbl.Dock = DockStyle.Top;
            _statusLbl.Height = 26;
            _statusLbl.ForeColor = Theme.TextDim;
            _statusLbl.Font = Theme.Ui(9.5f, FontStyle.Regular);
            _statusLbl.Padding = new Padding(16, 4, 16, 0);
            _statusLbl.Text = "Starting…";
            Controls.Add(_statusLbl);

            _progress.Dock = DockStyle.Top;
            _progress.Height = 10;
            _progress.Margin = new Padding(16, 0, 16, 0);
            Controls.Add(_progress);

            // ---- bottom buttons ----
            var bottom = new Panel
            {
                Dock = DockStyle.Bottom, Height = 52, BackColor = Theme.Bg2,
                Padding = new Padding(16, 10, 16, 10),
            };
            Controls.Add(bottom);

            // Otherwise _addBtn is never parented. The selection handler still sets its Enabled,
            // which has no visible effect.
            if (mode == DialogMode.Similar && _addToBoard != null)
            {
                _addBtn.Text = "＋ Add selected to storyboard";
                _addBtn.Style = ModernButtonStyle.Primary;
                _addBtn.Size = new Size(260, 32); _addBtn.Dock = DockStyle.Left;
                _addBtn.Enabled = false;
                _addBtn.Click += (_, _) => AddSelected();
                bottom.Controls.Add(_addBtn);
            }
            _closeBtn.Text = "Close"; _closeBtn.Style = ModernButtonStyle.Secondary;
            _closeBtn.Size = new Size(110, 32); _closeBtn.Dock = DockStyle.Right;
            _closeBtn.Click += (_, _) => Close();
            bottom.Controls.Add(_closeBtn);

            // ---- log area (compact, above the buttons) ----
            _logBox.Dock = DockStyle.Bottom;
            _logBox.Height = 96;
            _logBox.Font = Theme.Ui(8.5f, FontStyle.Regular);
            // Without this, a ListBox snaps its height to whole rows and would not keep exactly 96
            // pixels.
            _logBox.IntegralHeight = false;
            Controls.Add(_logBox);

            // ---- results list (fills the middle) ----
            _results.Dock = DockStyle.Fill;
            _results.View = System.Windows.Forms.View.Details;
            _results.FullRowSelect = true;
            // Only Similar mode can send several shots to the storyboard at once. Library opens a
            // single file.
            _results.MultiSelect = _mode == DialogMode.Similar;
            _results.Columns.Add("Match", 70, HorizontalAlignment.Center);
            _results.Columns.Add("Name", 300, HorizontalAlignment.Left);
            _results.Columns.Add("Details", 330, HorizontalAlignment.Left);
            // Double-click dispatches by mode: open in Library, add to storyboard in Similar.
            _results.DoubleClick += (_, _) =>
            {
                if (_mode == DialogMode.Library) OpenSelected(); else AddSelected();
            };
            _results.SelectedIndexChanged += (_, _) =>
            {
                _addBtn.Enabled = _mode == DialogMode.Similar && _results.SelectedItems.Count > 0;
            };
            Controls.Add(_results);

            // ---- the state overlay (empty / error) ----
            _stateGlyph.Font = Theme.Ui(40f, FontStyle.Regular);
            _stateGlyph.ForeColor = Theme.TextFaint;
            _stateGlyph.Dock = DockStyle.Top; _stateGlyph.Height = 120;
            _stateGlyph.TextAlign = ContentAlignment.BottomCenter;
            _stateTitle.Font = Theme.Ui(13f, FontStyle.Bold);
            _stateTitle.ForeColor = Theme.Text;
            _stateTitle.Dock = DockStyle.Top; _stateTitle.Height = 34;
            _stateTitle.TextAlign = ContentAlignment.TopCenter;
            _stateSub.Font = Theme.Ui(10f, FontStyle.Regular);
            _stateSub.ForeColor = Theme.TextDim;
            _stateSub.Dock = DockStyle.Top; _stateSub.Height = 60;
            _stateSub.TextAlign = ContentAlignment.TopCenter;

            _stateRetry.Style = ModernButtonStyle.Primary;
            _stateRetry.Text = "↻  Retry";
            _stateRetry.Size = new Size(180, 40);
            _stateRetry.Click += async (_, _) => await PrepareAsync(true);
            var retryWrap = new Panel
            {
                Dock = DockStyle.Top, Height = 60, BackColor = Color.Transparent
            };
            retryWrap.Controls.Add(_stateRetry);
            // Keeps the Retry button centred whenever the wrapper resizes. For example, a 760-wide
            // wrapper and a 180-wide button give x = (760 − 180) / 2 = 290.
            retryWrap.Resize += (_, _) => _stateRetry.Location = new Point(
                (retryWrap.Width - _stateRetry.Width) / 2, 8);

            _stateOverlay.Controls.Add(retryWrap);
            _stateOverlay.Controls.Add(_stateSub);
            _stateOverlay.Controls.Add(_stateTitle);
            _stateOverlay.Controls.Add(_stateGlyph);
            Controls.Add(_stateOverlay);
            _stateOverlay.BringToFront();
            // The list is snapshotted first because BringToFront reorders the very collection
            // being walked. After the loop, the overlay, added last, is front-most, so when
            // visible it covers the results.
            foreach (Control c in Controls.Cast<Control>().ToList()) c.BringToFront();   // dock in the order added: top panel first, the list fills the rest

            Theme.ApplyDark(this);

            // Cancels any in-flight prepare or search and shuts the backend down. Both are wrapped
            // so a failure there cannot block the form from closing.
            FormClosing += (_, _) =>
            {
                try { _cts?.Cancel(); } catch { }
                try { _backend?.Dispose(); } catch { }
            };
            // Prepare starts on Shown, not in the constructor, because the UI helpers return early
            // until the window handle exists.
            Shown += async (_, _) =>
            {
                await PrepareAsync(false);   // one-time scan + warm + embed, on open
            };
        }

        // The Library's call form (open:) and the Movie Mixer's (onOpenFolder:/onUseShot:).
        public SmartSearchDialog(DialogMode mode, Func<CancellationToken, IProgress<double>, Task<List<ShotDescriptor>>> itemProvider,
            Action<string, bool> open) : this(mode, itemProvider, openMedia: open) { }

        /// <summary>
        /// Adapts a one-argument folder callback to the two-argument open callback by discarding
        /// the IsPhoto flag.
        /// </summary>
        public SmartSearchDialog(DialogMode mode, Func<CancellationToken, IProgress<double>, Task<List<ShotDescriptor>>> itemProvider,
            ShotDescriptor? reference, string referenceLabel, Action<string>? onOpenFolder, Action<ShotDescriptor, double> onUseShot)
            : this(mode, itemProvider, reference, referenceLabel, onOpenFolder == null ? null : (p, _) => onOpenFolder(p), onUseShot) { }

        // ------------------------------------------------------------------
        // UI helpers — all marshal onto the UI thread.
        // ------------------------------------------------------------------
        private void Log(string msg)
        {
            // BeginInvoke needs a live handle, so messages before creation or after disposal are
            // dropped. The catch covers the form closing between the check and the call.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(() =>
                {
                    _logBox.Items.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
                    // Scrolls so the newest entry, appended at the bottom, stays visible.
                    _logBox.TopIndex = Math.Max(0, _logBox.Items.Count - 1);
                });
            }
            catch { /* dialog closing */ }
        }

        private void SetStatus(string msg, Color? color = null)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(() =>
                {
                    _statusLbl.Text = msg;
                    _statusLbl.ForeColor = color ?? Theme.TextDim;
                });
            }
            catch { /* dialog closing */ }
        }

        private void SetProgress(double f)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                // Clamps to 0–1 before assigning, so a report of 1.2 shows as 1 and −0.3 as 0.
                BeginInvoke(() => _progress.Fraction = Math.Max(0, Math.Min(1, f)));
            }
            catch { /* dialog closing */ }
        }

        /// <summary>
        /// Swap a friendly full-area message onto the dialog — empty library or
        /// failed prepare — with a Retry CTA, instead of leaving the panels stuck
        /// at "Preparing…" or a dead status line. Glyph · title · sub · retry.
        /// </summary>
        private void ShowState(string glyph, string title, string sub, bool showRetry)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(() =>
                {
                    _stateGlyph.Text = glyph;
                    _stateTitle.Text = title;
                    _stateSub.Text = sub;
                    _stateRetry.Visible = showRetry;
                    _stateOverlay.Visible = true;
                    // Re-raised on every call so the overlay sits above the results list even
                    // after the list has been repainted or reordered.
                    _stateOverlay.BringToFront();
                });
            }
            catch { /* dialog closing */ }
        }

        private void HideState()
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(() => _stateOverlay.Visible = false); } catch { }
        }

        // ------------------------------------------------------------------
        // Prepare (index) — scan the library, start the embedding engine,
        // optionally caption videos, then build the search index.
        // ------------------------------------------------------------------
        private async Task PrepareAsync(bool forceReindex)
        {
            // A second trigger while a run is active returns at once. The finally block clears the
            // flag on every exit, including the early returns for an empty library or a failed
            // backend.
            if (_preparing) return;   // already running
            _preparing = true;
            // This also cancels a running search, because searches share _cts.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Progress<T> posts callbacks to the context captured here at creation, before any
            // await. The helpers it calls marshal to the UI thread again anyway.
            var log = new Progress<string>(Log);
            var prog = new Progress<double>(SetProgress);
            // Runs before the first await, so search is shut off synchronously on the calling
            // thread while indexing restarts.
            _searchBtn.Enabled = false; _ready = false;

            try
            {
                ShowState("⏳", "Indexing your library…",
                    "Scanning files and warming up the AI. First run downloads the model (~1.5 GB).", false);
                SetStatus("Scanning your library…");
                // ConfigureAwait(false) lets the rest of the method continue on a pool thread.
                // That is why every UI change below goes through a marshalling helper or an
                // explicit BeginInvoke.
                _items = await _itemProvider(ct, prog).ConfigureAwait(false);
                // The provider may complete normally even after cancellation. This check stops a
                // cancelled run from going on to replace the backend.
                ct.ThrowIfCancellationRequested();
                _byId = _items.ToDictionary(d => d.Id, d => d, StringComparer.OrdinalIgnoreCase);

                // ---- friendly empty-library state ----
                if (_items.Count == 0)
                {
                    ShowState("🗂", "Library is empty",
                        "Add a folder in the Library section first, then retry.", true);
                    SetStatus("Your library is empty — add a folder in the Library section first.",
                        Theme.Warning);
                    return;
                }

                SetStatus("Starting the AI embedding engine (first run downloads ~1.5 GB)…");
                // The previous backend is released before a new one is started. A failed start
                // then leaves _backend null or not running, and _ready false.
                _backend?.Dispose();
                _backend = await SemanticSearchEngine.EnsureReadyAsync(prog, log, ct).ConfigureAwait(false);
                // A null backend and a stopped one are handled the same way: a retryable overlay,
                // with searching left disabled.
                if (_backend == null || !_backend.IsRunning)
                {
                    ShowState("⚠", "Smart search couldn't start",
                        "The AI engine needs Python 3.10+ and internet for the one-time model download. Everything else in the app works normally.",
                        true);
                    SetStatus("Smart search couldn't start — see the log below. Everything else in the app works normally.",
                        Theme.Warning);
                    Log("Smart search needs Python 3.10+ and a working internet connection for the one-time model download.");
                    return;
                }

                // Captions are written before the index is built, so new captions become part of
                // each item's embedded document. The caption pass reports progress only across the
                // first half of the bar.
                if (_enrichChk.Checked)
                    await EnrichCaptionsAsync(prog, log, ct).ConfigureAwait(false);

                SetStatus($"Building the search index ({_items.Count} items)…");
                _index = await _backend.EnsureIndexAsync(_items, SemanticSearchEngine.IndexFilePath, prog, log, ct).ConfigureAwait(false);

                // Counts items with neither a caption nor subjects. For example, 40 items with 12
                // uncaptioned give a tip naming 12; the tip is left out when captions were
                // requested for this run.
                int filenameOnly = _items.Count(d => string.IsNullOrWhiteSpace(d.AiCaption) && d.AiSubjects.Count == 0);
                string tip = filenameOnly > 0 && !_enrichChk.Checked
                    ? $" Tip: {filenameOnly} item(s) only have filename info — tick “AI captions” and hit “Index / refresh library” for smarter matches."
                    : "";
                SetStatus($"Ready — {_index.Clips.Count} items indexed.{tip}", Theme.Success);

                _ready = true;
                // An explicit BeginInvoke is needed because this line may run on a pool thread.
                // Search is enabled only in Library mode.
                try { BeginInvoke(() => _searchBtn.Enabled = _mode == DialogMode.Library); } catch { }
                SetProgress(0);
                HideState();   // prepared — drop the overlay so the result panels/buttons show

                // Similar mode starts its comparison right away with the same token, so closing
                // the dialog or re-indexing cancels it too.
                if (_mode == DialogMode.Similar && _reference != null)
                    await RunSimilarAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { HideState(); SetStatus("Cancelled."); }
            catch (Exception ex)
            {
                // The overlay shows only the first line of the message, and the status line shows
                // the whole message. The full exception, including the stack trace, goes to the
                // log.
                ShowState("✕", "Something went wrong",
                    ex.Message.Split('\n')[0], true);
                SetStatus("Smart search failed: " + ex.Message, Theme.Danger);
                Log("Error: " + ex);
            }
            finally
            {
                _preparing = false;
            }
        }

        /// <summary>Runs the on-device scene AI over every video without a caption
        /// yet and stores the result on the descriptor.</summary>
        private async Task EnrichCaptionsAsync(IProgress<double> prog, IProgress<string> log, CancellationToken ct)
        {
            // Missing models skip only the caption step. The index is still built from filename
            // and metadata.
            if (!AiAnalyzer.ModelsReady)
            {
                log.Report("AI models not available — skipping AI captions (filename info only).");
                return;
            }

            string ffmpeg;
            try
            {
                // An ffmpeg failure is logged and skips captions, but prepare carries on.
                ffmpeg = await ToolPaths.EnsureFfmpegAsync(log, ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                log.Report("Video engine unavailable — skipping AI captions: " + e.Message);
                return;
            }

            // Candidates are videos with no caption whose file still exists. Photos and missing
            // files are left as they are.
            var pending = _items
                .Where(d => !d.IsPhoto && string.IsNullOrWhiteSpace(d.AiCaption) && File.Exists(d.FilePath))
                .ToList();
            if (pending.Count == 0)
            {
                log.Report("AI captions already cached for all videos.");
                return;
            }

            log.Report($"Describing {pending.Count} video(s) with on-device AI…");
            int done = 0;
            foreach (var d in pending)
            {
                // Cancellation is checked between videos. A cancellation raised inside one video
                // is caught below like any failure, and this check then stops the loop on the next
                // pass.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var clip = new StudioClip { Source = d.FilePath };
                    // DescribeScene returns its result synchronously, so it is moved onto the
                    // thread pool with Task.Run.
                    string caption = await Task.Run(() => AiAnalyzer.DescribeScene(ffmpeg, clip, null, ct), ct)
                        .ConfigureAwait(false);
                    // Stored on the shared descriptor object. An empty result leaves the caption
                    // unset, so that video is tried again on the next run.
                    if (!string.IsNullOrWhiteSpace(caption)) d.AiCaption = caption.Trim();
                }
                catch (Exception e)
                {
                    log.Report("AI caption failed for " + Path.GetFileName(d.FilePath) + ": " + e.Message);
                }
                done++;
                // Maps the pass to the range 0–0.5. For example, 3 of 4 videos done gives 3 / 4 ×
                // 0.5 = 0.375.
                prog.Report(done / (double)pending.Count * 0.5);
            }
        }

        // ------------------------------------------------------------------
        // Live search
        // ------------------------------------------------------------------
        private async Task RunSearchAsync()
        {
            string query = _queryBox.Text.Trim();
            // Blank queries are ignored, as are searches while prepare is unfinished or failed.
            if (string.IsNullOrEmpty(query) || _backend == null || _index == null || !_ready) return;
            // A new search cancels the previous one, so only the latest query's results are shown.
            // A slower earlier query stops at its cancellation check before it can overwrite them.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            try
            {
                SetStatus("Searching…");
                SetProgress(0.1);
                var qvec = await _backend.EmbedQueryAsync(query, ct).ConfigureAwait(false);
                // Keeps the top 100 index entries ranked against the query vector.
                var ranked = SemanticSearchEngine.Rank(qvec, _index.AllVectors(), 100);
                ct.ThrowIfCancellationRequested();
                ShowResults(ranked);
                SetStatus(ranked.Count == 0 ? "No matches." : $"Top {ranked.Count} matches for “{query}”. Double-click to open.", Theme.Success);
                SetProgress(0);
            }
            catch (OperationCanceledException) { SetStatus("Cancelled."); }
            catch (Exception ex) { SetStatus("Search failed: " + ex.Message, Theme.Danger); Log("Error: " + ex); }
        }

        // ------------------------------------------------------------------
        // "Find similar" — embed the REFERENCE as a document (its own AI
        // caption/subjects/dimensions/duration), then query with it.
        // ------------------------------------------------------------------
        private async Task RunSimilarAsync(CancellationToken ct)
        {
            if (_backend == null || _index == null || _reference == null) return;
            var prog = new Progress<double>(SetProgress);
            try
            {
                SetStatus("Comparing shots…");
                // The reference is embedded as a document, built the same way as index entries,
                // rather than as a query. Shots are then compared against each other like for
                // like.
                var (title, body) = SemanticSearchEngine.BuildDocument(_reference);
                var vecs = await _backend.EmbedDocumentsAsync(new[] { SemanticSearchEngine.FormatDocument(title, body) }, prog, ct).ConfigureAwait(false);
                // Takes the top 60, then drops the reference's own entry, so up to 59 rows remain
                // when the reference is itself in the index.
                var ranked = SemanticSearchEngine
                    .Rank(vecs[0], _index.AllVectors(), 60)
                    .Where(r => !r.Id.Equals(_reference.Id, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                ShowResults(ranked);
                SetStatus(ranked.Count == 0 ? "No similar shots found." : $"{ranked.Count} similar shots — select and “Add to storyboard”.", Theme.Success);
                SetProgress(0);
            }
            catch (OperationCanceledException) { SetStatus("Cancelled."); }
            catch (Exception ex) { SetStatus("Similar-shot search failed: " + ex.Message, Theme.Danger); Log("Error: " + ex); }
        }

        private void ShowResults(List<(string Id, double Score)> ranked)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(() =>
                {
                    _results.BeginUpdate();
                    _results.Items.Clear();
                    foreach (var (id, score) in ranked)
                    {
                        // Ranked Ids with no descriptor from the current scan are skipped, so the
                        // row count can be lower than the ranked count.
                        if (!_byId.TryGetValue(id, out var d)) continue;
                        // The score is shown rounded with no decimals, so 73.6 becomes "74%". Rows
                        // scoring below 50 are drawn dimmed.
                        var line = new ListViewItem($"{score:0}%");
                        line.SubItems.Add(d.Title);
                        line.SubItems.Add(DetailLine(d));
                        line.Tag = d;
                        line.ForeColor = score >= 50 ? Theme.Text : Theme.TextDim;
                        _results.Items.Add(line);
                    }
                    _results.EndUpdate();
                });
            }
            catch { /* dialog closing */ }
        }

        /// <summary>
        /// Builds the Details column. A caption takes priority over subjects. For example, a
        /// 2.0–6.5 s clip at 1920×1080 gives "caption · 4.5s video · 1920×1080"; the size is left
        /// out when Width is 0.
        /// </summary>
        private static string DetailLine(ShotDescriptor d)
        {
            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(d.AiCaption)) bits.Add(d.AiCaption);
            else if (d.AiSubjects.Count > 0)             bits.Add(string.Join(", ", d.AiSubjects));
            bits.Add(d.IsPhoto ? "photo" : $"{d.EndSec - d.StartSec:0.#}s video");
            if (d.Width > 0) bits.Add($"{d.Width}×{d.Height}");
            return string.Join(" · ", bits);
        }

        /// <summary>Open the single highlighted shot.</summary>
        private void OpenSelected()
        {
            // Only the first selected row is opened, and only when its file still exists on disk.
            if (_openMedia == null) return;
            if (_results.SelectedItems.Count == 0) return;
            var d = _results.SelectedItems[0].Tag as ShotDescriptor;
            if (d != null && File.Exists(d.FilePath)) _openMedia(d.FilePath, d.IsPhoto);
        }

        /// <summary>
        /// Each selected descriptor is passed with its score recovered from the row text. Because
        /// that text was rounded, "74%" becomes 0.74; unparsable text gives 0.
        /// </summary>
        private void AddSelected()
        {
            if (_addToBoard == null) return;
            var selected = _results.SelectedItems.Cast<ListViewItem>()
                .Select(i => i.Tag).OfType<ShotDescriptor>().ToList();
            if (selected.Count == 0) return;
            foreach (var d in selected)
            {
                // Score = its confidence % if shown as a row, else 0
                double score = 0;
                // The row is matched by reference equality on Tag, so each descriptor gets the
                // score from its own row.
                var li = _results.SelectedItems.Cast<ListViewItem>().FirstOrDefault(i => i.Tag == d);
                if (li != null && double.TryParse(li.Text.TrimEnd('%'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double s))
                    score = s / 100.0;
                _addToBoard(d, score);
            }
            // The count is the number of descriptors handed to the callback. It says nothing about
            // what the callback did with them.
            SetStatus($"Added {selected.Count} shot(s) to the storyboard.", Theme.Success);
        }
    }
}
