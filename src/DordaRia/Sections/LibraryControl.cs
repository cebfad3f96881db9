/*
 * Indexes the video and photo files under a set of watched folders and shows them as a card grid.
 * The grid can be narrowed by folder, by collection or by a filename/date search, and an inspector
 * pane shows metadata for the selected file. On first show, LoadLibraryState reads the roots and
 * collections from LibraryStore. RescanAsync then walks the roots on a pool thread, ApplyFilter
 * derives _view from _items, RebuildGrid turns _view into MediaCard controls, and
 * StartThumbLoading fills those cards with thumbnails and duration badges. Each kind of background
 * work owns one CancellationTokenSource field, which is replaced on restart and cancelled on hide,
 * and results return to the UI thread mostly through Ui. Thumbnail loading and the inspector share
 * one ffmpeg lookup task and one concurrent probe cache.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DordaRia.Controls;
using DordaRia.Engine;

namespace DordaRia.Sections;

/// <summary>
/// Library — a friendly file manager for all your media. Add the folders you shot in, and every
/// video and photo inside them gets indexed: thumbnails, rich metadata (resolution, frame rate,
/// bitrate, duration, 360° tag), and searchable names. Organize with collections. Hand anything
/// straight to the Player, Viewer, Fly, Converter, or Quest folder.
/// </summary>
public sealed class LibraryControl : UserControl, ISectionLifecycle
{
    /// <summary>
    /// Videos are recognized only by these extensions, compared case-insensitively in
    /// EnumerateMedia. Photos are recognized separately by ThumbCache.IsPhoto, so a photo does not
    /// need to appear in this list.
    /// </summary>
    private static readonly string[] VideoExtensions = { ".mp4", ".mov", ".360", ".mkv", ".avi", ".wmv", ".m4v" };

    // ===================== Model =====================

    private sealed class MediaItem
    {
        /// <summary>
        /// An immutable snapshot of one scanned file. Size and Modified are captured from FileInfo
        /// at scan time and are not refreshed, so the grid and inspector show values from the last
        /// scan.
        /// </summary>
        public MediaItem(string path, bool isPhoto, long size, DateTime modified)
        {
            Path = path; IsPhoto = isPhoto; Size = size; Modified = modified;
        }

        public string Path { get; }
        /// <summary>
        /// Derived from Path on each read. ApplyFilter's name search and the scan's tie-breaking
        /// sort both use it.
        /// </summary>
        public string Name => System.IO.Path.GetFileName(Path);
        public bool IsPhoto { get; }
        public long Size { get; }
        public DateTime Modified { get; }
    }

    /// <summary>A media card: a thumbnail with the filename under it, and a selection border.</summary>
    private sealed class MediaCard : ModernCard
    {
        private readonly PictureBox _thumb;
        private readonly Panel _thumbWrap;
        private readonly Label _badge;
        /// <summary>
        /// Set once SetThumbnail has run. It marks _thumb.Image as owned by this card and due for
        /// disposal with it, unlike the shared Placeholder bitmap.
        /// </summary>
        private bool _hasRealThumb;
        private bool _selected;

        public MediaItem Item { get; }

        /// <summary>
        /// The setter repaints only when the value actually flips, so RefreshSelection can assign
        /// every card in the grid and only cards whose state changed redraw.
        /// </summary>
        public bool CardSelected
        {
            get => _selected;
            set
            {
                if (_selected != value) { _selected = value; Invalidate(); }
            }
        }

        /// <summary>
        /// ModernCard's painting reads this, so a selected card gets the accent border and an
        /// unselected one keeps the base colour.
        /// </summary>
        protected override Color BorderColor => _selected ? Theme.Accent : base.BorderColor;

        /// <summary>
        /// Every card receives the same ContextMenuStrip. The card the menu acts on is recorded
        /// separately in _contextCard by the owner's right-button MouseDown handler.
        /// </summary>
        public MediaCard(MediaItem item, ContextMenuStrip menu)
        {
            Item = item;
            Size = new Size(192, 190);
            Margin = new Padding(8);
            Padding = new Padding(8);
            Cursor = Cursors.Hand;
            ContextMenuStrip = menu;

            // This fixed 100 px top region hosts both the picture and the badge, so the badge can
            // be placed over the thumbnail's bottom-right corner.
            _thumbWrap = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Color.Transparent };
            _thumb = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = Placeholder,
                BackColor = Theme.Panel,
            };
            _badge = new Label
            {
                AutoSize = true,
                Font = Theme.Ui(8f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Color.FromArgb(170, 8, 14, 22),
                Padding = new Padding(6, 3, 6, 3),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Visible = false,
            };
            // The badge is added before the picture and so sits in front of it in z-order, drawing
            // over the docked PictureBox.
            _thumbWrap.Controls.Add(_badge);
            _thumbWrap.Controls.Add(_thumb);

            var nameLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = item.Name,
                Font = Theme.Ui(9f),
                ForeColor = Theme.Text,
                TextAlign = ContentAlignment.TopLeft,
                AutoEllipsis = true,
                Padding = new Padding(0, 6, 0, 0),
                BackColor = Color.Transparent,
            };

            // Clicks anywhere on the card select it; double-click opens it.
            _thumbWrap.Click += (_, e) => OnClick(e);
            _thumb.Click += (_, e) => OnClick(e);
            _thumb.DoubleClick += (_, e) => OnDoubleClick(e);
            // MouseDown is forwarded as well as Click, so a right-click on the picture or name
            // reaches OnCardRightDown and sets _contextCard before the shared menu opens.
            _thumb.MouseDown += (_, e) => OnMouseDown(e);
            nameLabel.Click += (_, e) => OnClick(e);
            nameLabel.DoubleClick += (_, e) => OnDoubleClick(e);
            nameLabel.MouseDown += (_, e) => OnMouseDown(e);
            _badge.Click += (_, e) => OnClick(e);

            // The Fill label is added first and the Top panel second. Docking lays out the later
            // child first, so the thumbnail region claims the top and the name takes what remains
            // below.
            Controls.Add(nameLabel);
            Controls.Add(_thumbWrap);
        }

        /// <summary>
        /// The card takes ownership of bmp. The previous image is disposed unless it is the shared
        /// Placeholder, so repeated calls don't accumulate bitmaps and the static placeholder
        /// survives.
        /// </summary>
        public void SetThumbnail(Bitmap bmp)
        {
            var old = _thumb.Image;
            _thumb.Image = bmp;
            _hasRealThumb = true;
            if (!ReferenceEquals(old, Placeholder)) old?.Dispose();
        }

        /// <summary>
        /// Null or empty hides the badge. Otherwise the badge is placed 6 px in from the
        /// bottom-right corner of the wrap. For example, a 176×100 wrap with a 40×20 badge gives
        /// (176-40-6, 100-20-6) = (130, 74). Text is set before the location is computed, so the
        /// auto-sized width is current.
        /// </summary>
        public void SetBadge(string? text)
        {
            if (string.IsNullOrEmpty(text)) { _badge.Visible = false; return; }
            _badge.Text = text;
            _badge.Visible = true;
            _badge.Location = new Point(_thumbWrap.ClientSize.Width - _badge.Width - 6,
                _thumbWrap.ClientSize.Height - _badge.Height - 6);
        }

        /// <summary>
        /// The hover preview appears only once a real thumbnail is loaded, and it is handed the
        /// card's own Image object. That is why RebuildGrid hides the preview before it disposes
        /// any cards.
        /// </summary>
        public void AttachHover(HoverPreview preview)
        {
            _thumb.MouseHover += (_, _) =>
            {
                var img = _thumb.Image;
                if (img != null && !ReferenceEquals(img, Placeholder) && _hasRealThumb)
                    preview.Show(img, Cursor.Position);
            };
            _thumb.MouseLeave += (_, _) => preview.HideNow();
        }

        /// <summary>
        /// The image is disposed only when SetThumbnail ran, which keeps the shared Placeholder
        /// alive for the other cards and for the inspector.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _hasRealThumb) _thumb.Image?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Created lazily on first use and shared by all cards and the inspector thumbnail. It is never
    /// disposed, and the code that replaces an image compares against it with ReferenceEquals
    /// before disposing the old one.
    /// </summary>
    private static Bitmap? _placeholder;
    private static Bitmap Placeholder
    {
        get
        {
            if (_placeholder == null)
            {
                // Drawn at 320×180, a 16:9 frame, with a centred ellipsis glyph, so zoom-mode
                // picture boxes show it with the same aspect ratio as most video thumbnails.
                var bmp = new Bitmap(320, 180);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Theme.Bg2);
                    using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    using var b = new SolidBrush(Theme.TextFaint);
                    g.DrawString("…", Theme.Ui(30f), b, new RectangleF(0, 0, 320, 180), sf);
                }
                _placeholder = bmp;
            }
            return _placeholder;
        }
    }

    // ===================== Controls =====================

    private Panel _centerPanel = null!;
    private Panel _inspectorPanel = null!;
    private readonly ToolTip _tips = new();

    // Left rail: search, sources, collections
    private readonly Panel _rail = new();
    private readonly TextBox _searchBox = new();
    private readonly ListBox _rootsList = new();
    private readonly ListBox _collectionsList = new();
    private readonly ModernButton _allMediaBtn = new();

    // Center: content host + scan progress
    private readonly Panel _viewHost = new();
    private readonly Panel _gridScroll = new();
    private readonly FlowLayoutPanel _grid = new();
    private readonly HoverPreview _hoverPreview = new();
    private readonly BreadcrumbBar _crumbs = new();
    private readonly SkeletonPanel _skeleton = new();
    private readonly DropOverlay _dropOverlay = new("Drop media to add its folder to the library");
    private readonly Label _viewLabel = new();
    private readonly ModernButton _clearFilterBtn = new();
    private readonly Panel _scanBar = new();
    private readonly ModernProgressBar _scanProgress = new();
    private readonly Label _scanLabel = new();

    // Right: inspector
    private readonly Panel _inspectorBody = new();

    // Context menus
    private readonly ContextMenuStrip _ctxMenu = new();
    private readonly ToolStripMenuItem _miOpenView = new("Open in 360° viewer");
    private readonly ToolStripMenuItem _miOpenFly = new("Open in Fly");
    private readonly ToolStripMenuItem _miSendConvert = new("Send to Convert");
    private readonly ToolStripMenuItem _miSendQuest = new("Send to Quest folder");
    private readonly ToolStripMenuItem _miShowInFolder = new("Show in folder");
    private readonly ToolStripMenuItem _miAddToCollection = new("Add to collection");
    private readonly ToolStripMenuItem _miMoreLikeThis = new("🤖 More like this");
    private readonly ContextMenuStrip _rootsMenu = new();
    private readonly ContextMenuStrip _collectionsMenu = new();

    // ===================== State =====================

    private readonly List<MediaItem> _items = new();
    private readonly List<MediaItem> _view = new();
    /// <summary>
    /// Keyed by path, case-insensitively. Cards are recreated on every rebuild, but the selection
    /// survives because RefreshSelection matches cards by path.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries are removed only by PruneMissing. A file that changes after it was probed keeps its
    /// cached metadata until it leaves the library.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, MediaInfo?> _probeCache = new(StringComparer.OrdinalIgnoreCase);   // thumbnail loading and the inspector fill it from pool threads

    /// <summary>
    /// Both lists are loaded once from LibraryStore. Each add, remove or rename below writes the
    /// whole list back immediately.
    /// </summary>
    private List<string> _roots = new();
    private List<LibraryCollection> _collections = new();

    /// <summary>
    /// The selection handlers keep these from both being active: picking a root clears the
    /// collection filter, and picking a collection clears the root filter.
    /// </summary>
    private string? _filterRoot;
    private LibraryCollection? _filterCollection;
    /// <summary>
    /// Set by a right mouse-down on a card. Menu actions check IsDisposed because any filter change
    /// disposes the whole grid, and the recorded card with it.
    /// </summary>
    private MediaCard? _contextCard;

    /// <summary>
    /// Each source belongs to one kind of background work. Restarting that work cancels and
    /// replaces the source, so the stale run sees its captured token cancelled. RescanAsync also
    /// compares its captured source with the field to tell whether it is still the newest scan.
    /// </summary>
    private CancellationTokenSource? _scanCts, _thumbCts, _probeCts, _searchCts;
    /// <summary>
    /// One cached task that locates or prepares ffmpeg, shared by all callers and guarded by
    /// _ffmpegLock.
    /// </summary>
    private Task<string>? _ffmpegTask;
    private readonly object _ffmpegLock = new();
    /// <summary>
    /// This text is written into the box itself rather than shown as a cue. _searchActive tells
    /// real input apart from this placeholder.
    /// </summary>
    private const string SearchPlaceholder = "Search filename or date (YYYY-MM-DD)";
    /// <summary>
    /// The regex checks only the shape. A value such as 9999-99-99 passes but matches no file,
    /// because the date match compares formatted strings for equality.
    /// </summary>
    private static readonly Regex DateQueryRx = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);

    private bool _initialized;
    /// <summary>
    /// Set by OnHide so that the next OnShow restarts thumbnail loading for the existing cards.
    /// </summary>
    private bool _thumbsDirty;
    private bool _scanDirty;   // a scan was started and has not finished
    private bool _searchActive;
    /// <summary>
    /// Raised while code changes list contents or selections, so the SelectedIndexChanged handlers
    /// ignore those programmatic changes.
    /// </summary>
    private bool _updatingFilters;

    // ===================== Construction =====================

    public LibraryControl()
    {
        // Sizes in this control are written for 96 DPI and scaled to the actual screen DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        BackColor = Theme.Bg;

        // --- Rail ---
        _rail.Dock = DockStyle.Left;
        _rail.Width = 292;
        _rail.BackColor = Theme.Bg2;
        _rail.Padding = new Padding(16);
        Controls.Add(_rail);

        var railBorder = new Panel { Dock = DockStyle.Right, Width = 1, BackColor = Theme.Border };
        _rail.Controls.Add(railBorder);

        // Actions (bottom)
        var actions = new Panel { Dock = DockStyle.Bottom, Height = 108, BackColor = Color.Transparent };
        _allMediaBtn.Style = ModernButtonStyle.Secondary;
        _allMediaBtn.Text = "All media";
        _allMediaBtn.Glyph = "✕ ";
        _allMediaBtn.Dock = DockStyle.Top;
        _allMediaBtn.Height = 40;
        _allMediaBtn.Margin = new Padding(0, 0, 0, 8);
        // Does the same as the view bar's Clear button: it drops the root, collection and search
        // filters together.
        _allMediaBtn.Click += (_, _) => ClearFilters();
        var dupBtn = new ModernButton { Style = ModernButtonStyle.Secondary, Text = "Find duplicates", Glyph = "⧉ ", Dock = DockStyle.Top, Height = 40 };
        dupBtn.Click += OnFindDuplicates;
        actions.Controls.Add(dupBtn);
        actions.Controls.Add(_allMediaBtn);
        _rail.Controls.Add(actions);
        Theme.Tip(_tips, dupBtn, "Find byte-identical files across your whole library, then recycle the extras.");
        Theme.Tip(_tips, _allMediaBtn, "Clear every filter and show the whole library again.");

        // Rail title
        var railTitle = new Label
        {
            Text = "Library",
            Font = Theme.Ui(14f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Dock = DockStyle.Top,
            Height = 40,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
        };
        _rail.Controls.Add(railTitle);

        // Search (top)
        _searchBox.Dock = DockStyle.Top;
        _searchBox.Margin = new Padding(0, 0, 0, 12);
        // Enter and Leave swap the placeholder text in and out. TextChanged starts a debounced
        // search only while _searchActive is true.
        _searchBox.Enter += (_, _) => SearchBox_Enter();
        _searchBox.Leave += (_, _) => SearchBox_Leave();
        _searchBox.TextChanged += (_, _) => SearchBox_TextChanged();
        _rail.Controls.Add(_searchBox);

        // Smart search (semantic)
        var smartBtn = new ModernButton
        {
            Style = ModernButtonStyle.Secondary,
            Text = "Smart search",
            Glyph = "🧠 ",
            Dock = DockStyle.Top,
            Height = 34,
            Margin = new Padding(0, 0, 0, 12),
        };
        smartBtn.Click += (_, _) => OpenSmartSearch();
        _rail.Controls.Add(smartBtn);
        Theme.Tip(_tips, smartBtn, "Describe the shot in words (“sunset over the ocean”) — the AI finds matching footage in your library.");

        // Folders header
        var foldersHeader = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.Transparent };
        var foldersLabel = new Label
        {
            Text = "FOLDERS",
            Font = Theme.Ui(9f, FontStyle.Bold),
            ForeColor = Theme.TextFaint,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
        };
        var addFolderBtn = new ModernButton { Style = ModernButtonStyle.Secondary, Text = "Add folder", Glyph = "＋ ", Dock = DockStyle.Right, Width = 128, Height = 30 };
        addFolderBtn.Click += (_, _) => AddFolder();
        foldersHeader.Controls.Add(foldersLabel);
        foldersHeader.Controls.Add(addFolderBtn);
        _rail.Controls.Add(foldersHeader);
        Theme.Tip(_tips, addFolderBtn, "Watch a folder: every video and photo inside it shows up in your library.");

        // Root folders list
        _rootsList.Dock = DockStyle.Top;
        _rootsList.Height = 128;
        _rootsList.Margin = new Padding(0, 0, 0, 12);
        _rootsList.HorizontalScrollbar = true;
        _rootsList.ContextMenuStrip = _rootsMenu;
        _rootsList.SelectedIndexChanged += (_, _) => RootsList_SelectionChanged();
        _rail.Controls.Add(_rootsList);

        // Collections header
        var collHeader = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.Transparent };
        var collLabel = new Label
        {
            Text = "COLLECTIONS",
            Font = Theme.Ui(9f, FontStyle.Bold),
            ForeColor = Theme.TextFaint,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
        };
        var newCollBtn = new ModernButton { Style = ModernButtonStyle.Secondary, Text = "New", Glyph = "＋ ", Dock = DockStyle.Right, Width = 96, Height = 30 };
        newCollBtn.Click += (_, _) => NewCollection();
        collHeader.Controls.Add(collLabel);
        collHeader.Controls.Add(newCollBtn);
        _rail.Controls.Add(collHeader);
        Theme.Tip(_tips, newCollBtn, "Create a named group, then right-click it to add the selected files.");

        // Collections list fills the rest of the rail
        _collectionsList.Dock = DockStyle.Fill;
        _collectionsList.ContextMenuStrip = _collectionsMenu;
        _collectionsList.SelectedIndexChanged += (_, _) => CollectionsList_SelectionChanged();
        _rail.Controls.Add(_collectionsList);

        // Docking lays out children from the highest index down. The title (8) takes the top
        // first, followed by the search box, smart-search button, folder header, roots list,
        // collections header, bottom actions and right border. The Fill collections list at index
        // 0 gets whatever space is left.
        _rail.Controls.SetChildIndex(_collectionsList, 0);
        _rail.Controls.SetChildIndex(railBorder, 1);
        _rail.Controls.SetChildIndex(actions, 2);
        _rail.Controls.SetChildIndex(collHeader, 3);
        _rail.Controls.SetChildIndex(_rootsList, 4);
        _rail.Controls.SetChildIndex(foldersHeader, 5);
        _rail.Controls.SetChildIndex(smartBtn, 6);
        _rail.Controls.SetChildIndex(_searchBox, 7);
        _rail.Controls.SetChildIndex(railTitle, 8);

        // --- Center ---
        var centerPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(8, 4, 8, 8) };
        _centerPanel = centerPanel;
        Controls.Add(centerPanel);

        _scanBar.Dock = DockStyle.Top;
        _scanBar.Height = 48;
        _scanBar.BackColor = Theme.Bg2;
        _scanBar.Padding = new Padding(16, 10, 16, 10);
        _scanBar.Visible = false;
        _scanLabel.Text = "Scanning…";
        _scanLabel.Font = Theme.Ui(9.5f);
        _scanLabel.ForeColor = Theme.TextDim;
        _scanLabel.Dock = DockStyle.Left;
        _scanLabel.Width = 320;
        _scanLabel.TextAlign = ContentAlignment.MiddleLeft;
        _scanLabel.BackColor = Color.Transparent;
        var cancelScanBtn = new ModernButton { Style = ModernButtonStyle.Secondary, Text = "Cancel", Dock = DockStyle.Right, Width = 110, Height = 28 };
        // Cancels only the scan. RescanAsync's cancellation handler then hides the bar and
        // refilters, if that scan is still the newest one.
        cancelScanBtn.Click += (_, _) => _scanCts?.Cancel();
        _scanProgress.Dock = DockStyle.Fill;
        _scanProgress.Margin = new Padding(12, 0, 12, 0);
        _scanBar.Controls.Add(_scanLabel);
        _scanBar.Controls.Add(cancelScanBtn);
        _scanBar.Controls.Add(_scanProgress);
        // The Fill progress bar is moved to index 0 so it is docked last, filling the space
        // between the left label and the right Cancel button.
        _scanBar.Controls.SetChildIndex(_scanProgress, 0);
        centerPanel.Controls.Add(_scanBar);

        // Current-view bar (folder title + clear)
        var viewBar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.Transparent, Padding = new Padding(12, 8, 12, 8) };
        _viewLabel.Font = Theme.Ui(12f, FontStyle.Bold);
        _viewLabel.ForeColor = Theme.Text;
        _viewLabel.Dock = DockStyle.Fill;
        _viewLabel.TextAlign = ContentAlignment.MiddleLeft;
        _viewLabel.BackColor = Color.Transparent;
        _clearFilterBtn.Style = ModernButtonStyle.Secondary;
        _clearFilterBtn.Text = "✕ Clear";
        _clearFilterBtn.Width = 110;
        _clearFilterBtn.Height = 36;
        _clearFilterBtn.Dock = DockStyle.Right;
        _clearFilterBtn.Visible = false;
        _clearFilterBtn.Click += (_, _) => ClearFilters();
        viewBar.Controls.Add(_clearFilterBtn);
        viewBar.Controls.Add(_viewLabel);
        viewBar.Controls.SetChildIndex(_viewLabel, 0);
        viewBar.Controls.SetChildIndex(_clearFilterBtn, 1);
        centerPanel.Controls.Add(viewBar);

        // Host for the grid / empty / loading states
        _viewHost.Dock = DockStyle.Fill;
        _viewHost.BackColor = Color.Transparent;
        centerPanel.Controls.Add(_viewHost);
        _crumbs.CrumbClicked += OnCrumbClicked;
        centerPanel.Controls.Add(_crumbs);
        // The scan bar is stacked at the top, then the view bar, then the breadcrumbs, and the
        // host fills the remaining space.
        centerPanel.Controls.SetChildIndex(_viewHost, 0);
        centerPanel.Controls.SetChildIndex(_crumbs, 1);
        centerPanel.Controls.SetChildIndex(viewBar, 2);
        centerPanel.Controls.SetChildIndex(_scanBar, 3);

        _gridScroll.Dock = DockStyle.Fill;
        _gridScroll.AutoScroll = true;
        _gridScroll.BackColor = Color.Transparent;

        // The FlowLayoutPanel itself does not scroll. It grows and shrinks to fit its cards, and
        // the AutoScroll parent _gridScroll supplies the scrollbar.
        _grid.Dock = DockStyle.Top;
        _grid.AutoSize = true;
        _grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _grid.WrapContents = true;
        _grid.BackColor = Color.Transparent;
        _grid.Padding = new Padding(8);

        _gridScroll.Controls.Add(_grid);

        _gridScroll.AllowDrop = true;
        // The overlay lives inside the grid scroller and is brought to the front so it covers the
        // cards while a drag is over them.
        _gridScroll.Controls.Add(_dropOverlay);
        _dropOverlay.BringToFront();
        _gridScroll.DragEnter += (_, e) =>
        {
            // Only file drops are accepted. For any other data the effect stays None, so no drop
            // happens and the overlay stays hidden.
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
            {
                e.Effect = DragDropEffects.Copy;
                _dropOverlay.Visible = true;
            }
        };
        _gridScroll.DragLeave += (_, _) => _dropOverlay.Visible = false;
        _gridScroll.DragDrop += (_, e) =>
        {
            _dropOverlay.Visible = false;
            // Dropped files are not added individually. AddDroppedFolders watches the folder that
            // contains them.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths) AddDroppedFolders(paths);
        };
        // The grid scroller starts in the host. ShowCenter later swaps it with the skeleton or an
        // empty-state panel without disposing it.
        _viewHost.Controls.Add(_gridScroll);

        // --- Inspector ---
        var inspectorPanel = new Panel { Dock = DockStyle.Right, Width = 304, BackColor = Theme.Bg2, Padding = new Padding(16) };
        _inspectorPanel = inspectorPanel;
        Controls.Add(inspectorPanel);

        var inspectorBorder = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.Border };
        inspectorPanel.Controls.Add(inspectorBorder);

        var inspectorTitle = new Label
        {
            Text = "Inspector",
            Font = Theme.Ui(12f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Dock = DockStyle.Top,
            Height = 40,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
        };
        inspectorPanel.Controls.Add(inspectorTitle);

        _inspectorBody.Dock = DockStyle.Fill;
        _inspectorBody.AutoScroll = true;
        _inspectorBody.BackColor = Color.Transparent;
        _inspectorBody.ControlAdded += (_, e) => e.Control.BringToFront();   // Top-docked rows stack in the order they are added
        inspectorPanel.Controls.Add(_inspectorBody);

        // z-order
        Controls.SetChildIndex(_centerPanel, 0);
        Controls.SetChildIndex(_rail, 1);
        Controls.SetChildIndex(_inspectorPanel, 2);
        _inspectorPanel.Controls.SetChildIndex(_inspectorBody, 0);
        _inspectorPanel.Controls.SetChildIndex(inspectorTitle, 1);

        // --- Context menus ---
        _ctxMenu.BackColor = Theme.Bg2;
        _ctxMenu.ForeColor = Theme.Text;
        _miOpenView.Click += (_, _) => OpenContextCardInView();
        _miOpenFly.Click += (_, _) => OpenContextCardInFly();
        _miSendConvert.Click += (_, _) => SendContextCardToConvert();
        _miSendQuest.Click += (_, _) => SendContextCardToQuest();
        _miShowInFolder.Click += (_, _) => ShowContextCardInFolder();
        _ctxMenu.Items.Add(_miOpenView);
        _ctxMenu.Items.Add(_miOpenFly);
        _ctxMenu.Items.Add(_miSendConvert);
        _ctxMenu.Items.Add(_miSendQuest);
        _ctxMenu.Items.Add(new ToolStripSeparator());
        _ctxMenu.Items.Add(_miAddToCollection);
        _miMoreLikeThis.Click += (_, _) => OnMoreLikeThis();
        _ctxMenu.Items.Add(_miMoreLikeThis);
        _ctxMenu.Items.Add(new ToolStripSeparator());
        _ctxMenu.Items.Add(_miShowInFolder);
        // Runs before each display of the card menu, setting which items are visible and
        // rebuilding the collections submenu.
        _ctxMenu.Opening += OnCtxMenuOpening;

        _rootsMenu.BackColor = Theme.Bg2;
        _rootsMenu.ForeColor = Theme.Text;
        var removeRootItem = new ToolStripMenuItem("Remove (stop watching)");
        removeRootItem.Click += (_, _) => RemoveSelectedRoot();
        _rootsMenu.Items.Add(removeRootItem);

        _collectionsMenu.BackColor = Theme.Bg2;
        _collectionsMenu.ForeColor = Theme.Text;
        var addHereItem = new ToolStripMenuItem("Add selected files here");
        addHereItem.Click += (_, _) => AddSelectedToSelectedCollection();
        var renameCollItem = new ToolStripMenuItem("Rename");
        renameCollItem.Click += (_, _) => RenameSelectedCollection();
        var deleteCollItem = new ToolStripMenuItem("Delete collection");
        deleteCollItem.Click += (_, _) => DeleteSelectedCollection();
        _collectionsMenu.Items.Add(addHereItem);
        _collectionsMenu.Items.Add(new ToolStripSeparator());
        _collectionsMenu.Items.Add(renameCollItem);
        _collectionsMenu.Items.Add(deleteCollItem);
        // The collections menu opens only when a collection is selected in the list.
        _collectionsMenu.Opening += OnCollectionsMenuOpening;

        // Called after all children exist, so every control built above receives the dark styling.
        Theme.ApplyDark(this);

        Theme.Tip(_tips, _searchBox, "Filter by filename — or type a date like 2026-09-28 to find that day's shots.");
        Theme.Tip(_tips, _rootsList, "Watched folders. Right-click a folder to stop watching it.");
        Theme.Tip(_tips, _collectionsList, "Click a collection to view it. Right-click to rename, delete, or add the selected files.");

        // SetSearchPlaceholder clears _searchActive before it sets Text, so the resulting
        // TextChanged does not start a search for the placeholder text.
        SetSearchPlaceholder();
    }

    /// <summary>
    /// Runs each time the section becomes visible. The first call defers loading and scanning until
    /// a window handle exists, because Ui silently drops callbacks while there is no handle and the
    /// scan reports through it. Later calls resume work that OnHide interrupted: an unfinished scan
    /// restarts from scratch, otherwise thumbnail loading restarts over the current cards.
    /// </summary>
    public void OnShow()
    {
        if (!_initialized)
        {
            // Defer initialization until the control has a real HWND.
            if (!IsHandleCreated)
            {
                HandleCreated += OnHandleCreatedOnce;
                return;
            }

            Initialize();
            return;
        }
        if (_scanDirty) { RescanAsync(); return; }
        if (_thumbsDirty && _grid.Controls.Count > 0) StartThumbLoading();
    }

    private void OnHandleCreatedOnce(object? sender, EventArgs e)
    {
        // Unsubscribes at once so a recreated handle does not trigger initialization again.
        // Initialize also guards with _initialized.
        HandleCreated -= OnHandleCreatedOnce;
        Initialize();
    }

    /// <summary>
    /// Cancels all four kinds of background work. _thumbsDirty is set even when loading had
    /// finished, so the next show runs it again. _scanDirty is left untouched, so an interrupted
    /// scan is repeated.
    /// </summary>
    public void OnHide()
    {
        _scanCts?.Cancel();
        _thumbCts?.Cancel();
        _probeCts?.Cancel();
        _searchCts?.Cancel();
        _thumbsDirty = true;
    }

    private void Initialize()
    {
        // The flag is set before any work starts, so a re-entrant call during loading or scanning
        // returns immediately.
        if (_initialized) return;
        _initialized = true;
        LoadLibraryState();
        RescanAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _scanCts?.Cancel(); _scanCts?.Dispose();
            _thumbCts?.Cancel(); _thumbCts?.Dispose();
            _probeCts?.Cancel(); _probeCts?.Dispose();
            _searchCts?.Cancel(); _searchCts?.Dispose();
            _tips.Dispose();
            _hoverPreview.Dispose();
        }
        base.Dispose(disposing);
    }

    // ===================== Library state =====================

    private void LoadLibraryState()
    {
        // Replaces both in-memory lists wholesale. This runs only once, from Initialize.
        _roots = LibraryStore.LoadRoots();
        _collections = LibraryStore.LoadCollections();

        // First run: seed the library with the DordaRia video folder if it exists.
        if (_roots.Count == 0)
        {
            // The seed is a fixed folder under the user profile's Videos directory. It is added
            // and saved only if that directory exists, otherwise the library stays empty.
            var seed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Videos", "DordaRia");
            if (Directory.Exists(seed)) { _roots.Add(seed); LibraryStore.SaveRoots(_roots); }
        }

        RefreshRootsList();
        RefreshCollectionsList();
    }

    private void RefreshRootsList()
    {
        // Without this flag, Items.Clear would fire SelectionChanged and reset _filterRoot to
        // null. With it, the filter keeps its value even though the rebuilt list shows no
        // selection.
        _updatingFilters = true;
        try
        {
            _rootsList.Items.Clear();
            foreach (var r in _roots) _rootsList.Items.Add(r);
        }
        finally { _updatingFilters = false; }
    }

    private void RefreshCollectionsList()
    {
        _updatingFilters = true;
        try
        {
            _collectionsList.Items.Clear();
            // The list shows collection names. Lookups go back to the LibraryCollection by name,
            // which relies on names being unique.
            foreach (var c in _collections) _collectionsList.Items.Add(c.Name);
        }
        finally { _updatingFilters = false; }
    }

    // ===================== Shared ffmpeg =====================

    private Task<string> GetFfmpegAsync(CancellationToken ct)
    {
        // Concurrent callers get the same task. A faulted or cancelled task is replaced on the
        // next call. The task runs with the token of the caller that started it, so cancelling
        // that caller cancels the shared task for everyone awaiting it, and the next call starts a
        // new one.
        lock (_ffmpegLock)
        {
            if (_ffmpegTask == null || _ffmpegTask.IsFaulted || _ffmpegTask.IsCanceled)
                _ffmpegTask = EnsureFfmpegCoreAsync(ct);
            return _ffmpegTask;
        }
    }

    /// <summary>
    /// On failure, the cached task is cleared under the lock before rethrowing, so the next caller
    /// always starts a fresh attempt.
    /// </summary>
    private async Task<string> EnsureFfmpegCoreAsync(CancellationToken ct)
    {
        try
        {
            var main = ParentForm as MainForm;
            // The Progress instance is created before the first await, so it captures the calling
            // thread's synchronization context, and status messages are posted back to that
            // thread.
            var progress = new Progress<string>(msg => main?.SetStatus(msg));
            string ffmpeg = await ToolPaths.EnsureFfmpegAsync(progress, ct).ConfigureAwait(false);
            main?.SetEngineStatus("ready");
            return ffmpeg;
        }
        catch
        {
            lock (_ffmpegLock) { _ffmpegTask = null; }
            throw;
        }
    }

    // ===================== Scanning =====================

    private async void RescanAsync()
    {
        // Cancelling and disposing the previous source stops any scan already running. The local
        // cts lets the continuations below tell whether they still belong to the newest scan.
        _scanCts?.Cancel();
        _scanCts?.Dispose();
        var cts = _scanCts = new CancellationTokenSource();
        var main = ParentForm as MainForm;

        // Roots whose folders no longer exist are skipped for this scan but stay in _roots and in
        // the saved list.
        var roots = _roots.Where(Directory.Exists).ToList();
        // The previous results are dropped immediately. Until this scan completes, _items is
        // empty, and the skeleton is shown rather than the old grid.
        _items.Clear();
        if (roots.Count == 0)
        {
            // With no existing roots there is nothing to scan. ApplyFilter empties the grid and
            // UpdateEmptyState picks the matching panel.
            ApplyFilter();
            return;
        }

        ShowScanBar(true);
        // Cleared only when the newest scan completes, so a cancelled or failed scan is repeated
        // on the next OnShow.
        _scanDirty = true;
        Ui(() => ShowCenter(_skeleton));

        // Filled only by the pool thread and read only after the await completes, so it needs no
        // locking.
        var found = new List<MediaItem>();

        try
        {
            await Task.Run(() =>
            {
                int count = 0;
                foreach (var root in roots)
                {
                    foreach (var item in EnumerateMedia(root, cts.Token))
                    {
                        found.Add(item);
                        count++;
                        // Progress is posted every 25 files. The total is unknown, so the bar
                        // shows count/2000 capped at 0.95: 500 files give 0.25, 1900 give 0.95,
                        // and any later count stays at 0.95. c copies count so each posted update
                        // shows its own value.
                        if (count % 25 == 0)
                        {
                            int c = count;
                            Ui(() =>
                            {
                                _scanLabel.Text = $"Scanning… {c} files";
                                _scanProgress.Fraction = Math.Min(0.95, c / 2000.0);
                            });
                        }
                    }
                }
            }, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Unless a newer scan took over, leave the skeleton; showing the section again scans again.
            Ui(() => { if (cts == _scanCts) { ShowScanBar(false); ApplyFilter(); } });
            return;
        }
        catch (Exception ex)
        {
            // A failed scan leaves _scanDirty set and the skeleton in place, and reports only the
            // first error message in the status bar.
            Ui(() =>
            {
                ShowScanBar(false);
                main?.SetStatus("Couldn't scan the library: " + ex.Message);
            });
            return;
        }

        Ui(() =>
        {
            ShowScanBar(false);
            if (cts == _scanCts) _scanDirty = false;
            // Sorted newest LastWriteTime first, with ties broken by case-insensitive name. Two
            // files written at the same moment appear as A.mp4 before b.mp4.
            _items.AddRange(found.OrderByDescending(i => i.Modified).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase));
            ApplyFilter();
            main?.SetStatus($"Library: {_items.Count} files in {roots.Count} folder(s).");
        });
    }

    /// <summary>
    /// A lazy, iterative depth-first walk using an explicit stack, so deep trees do not recurse. It
    /// runs on whichever thread enumerates it, here the Task.Run body. Cancellation is checked once
    /// per directory. A directory whose file listing fails is skipped entirely. One whose
    /// subdirectory listing fails still yields its own files.
    /// </summary>
    private static IEnumerable<MediaItem> EnumerateMedia(string root, CancellationToken ct)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string current = stack.Pop();

            string[] files;
            try { files = Directory.GetFiles(current); }
            catch { continue; }
            string[] subdirs;
            try { subdirs = Directory.GetDirectories(current); }
            catch { subdirs = Array.Empty<string>(); }

            // Subdirectories are pushed before this folder's files are yielded. The walk then
            // continues with the last subdirectory listed.
            foreach (var d in subdirs) stack.Push(d);

            foreach (var f in files)
            {
                string ext = Path.GetExtension(f);
                bool photo = ThumbCache.IsPhoto(f);
                // The photo test comes first, so only non-photos are checked against
                // VideoExtensions.
                if (!photo && !VideoExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) continue;

                FileInfo fi;
                try
                {
                    fi = new FileInfo(f);
                    if (!fi.Exists) continue;
                    // The size floors are 65,536 bytes for photos and 262,144 bytes for videos. A
                    // 100 KB (102,400-byte) .jpg passes, while a .mp4 of the same size is skipped.
                    long minimum = photo ? 64L * 1024 : 256L * 1024;
                    if (fi.Length < minimum) continue;   // skip empty stubs and placeholders
                }
                catch { continue; }

                // LastWriteTime is local time. The date search formats it as yyyy-MM-dd, so a file
                // matches the local calendar day it was written on.
                yield return new MediaItem(f, photo, fi.Length, fi.LastWriteTime);
            }
        }
    }

    private void ShowScanBar(bool show)
    {
        // Showing the bar resets it to zero and the bare label, so a new scan never starts from a
        // previous scan's figures.
        _scanBar.Visible = show;
        if (show)
        {
            _scanProgress.Fraction = 0;
            _scanLabel.Text = "Scanning…";
        }
    }

    // ===================== Filtering =====================

    private void RootsList_SelectionChanged()
    {
        // Changes caused by code holding _updatingFilters are ignored. When the user picks a root,
        // the collection filter and its list selection are cleared under the flag, so the
        // collections handler does not run and undo the pick. Deselecting (null) leaves any
        // collection filter as it is.
        if (_updatingFilters) return;
        _filterRoot = _rootsList.SelectedItem as string;
        if (_filterRoot != null)
        {
            _filterCollection = null;
            _updatingFilters = true;
            try { _collectionsList.SelectedIndex = -1; } finally { _updatingFilters = false; }
        }
        ApplyFilter();
    }

    private void CollectionsList_SelectionChanged()
    {
        if (_updatingFilters) return;
        string? name = _collectionsList.SelectedItem as string;
        // Uses an exact, case-sensitive name match. It works because New and Rename keep names
        // unique even case-insensitively.
        _filterCollection = name == null ? null : _collections.FirstOrDefault(c => c.Name == name);
        if (_filterCollection != null)
        {
            _filterRoot = null;
            _updatingFilters = true;
            try { _rootsList.SelectedIndex = -1; } finally { _updatingFilters = false; }
        }
        ApplyFilter();
    }

    private void ClearFilters()
    {
        _filterRoot = null;
        _filterCollection = null;
        _updatingFilters = true;
        try
        {
            _rootsList.SelectedIndex = -1;
            _collectionsList.SelectedIndex = -1;
        }
        finally { _updatingFilters = false; }
        // Restores the placeholder as well, so the root, collection and search filters are all
        // dropped before one ApplyFilter call.
        SetSearchPlaceholder();
        ApplyFilter();
    }

    private void SetSearchPlaceholder()
    {
        // The flag is cleared before Text is assigned, so the TextChanged that follows returns
        // early instead of scheduling a search.
        _searchActive = false;
        _searchBox.Text = SearchPlaceholder;
        _searchBox.ForeColor = Theme.TextFaint;
    }

    private void SearchBox_Enter()
    {
        if (!_searchActive)
        {
            // The flag is set first, so clearing the text below fires TextChanged and schedules a
            // debounced ApplyFilter with an empty query.
            _searchActive = true;
            _searchBox.Text = "";
            _searchBox.ForeColor = Theme.Text;
        }
    }

    private void SearchBox_Leave()
    {
        // Only blank input brings the placeholder back. Any other text stays active and keeps
        // filtering.
        if (string.IsNullOrWhiteSpace(_searchBox.Text)) SetSearchPlaceholder();
    }

    private void SearchBox_TextChanged()
    {
        if (!_searchActive) return;
        // Each keystroke cancels the delay pending from the previous one, so only the last change
        // in a burst leads to a filter pass.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        var cts = _searchCts = new CancellationTokenSource();
        _ = DebouncedSearchAsync(cts.Token);
    }

    /// <summary>
    /// Waits 350 ms. Keystrokes less than 350 ms apart cancel each other, so quickly typing a
    /// five-letter word gives one filter pass instead of five. After the delay the code runs on a
    /// pool thread, so ApplyFilter is posted through Ui, and any exception it throws there is
    /// swallowed.
    /// </summary>
    private async Task DebouncedSearchAsync(CancellationToken ct)
    {
        try { await Task.Delay(350, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        Ui(() => { try { ApplyFilter(); } catch { } });
    }

    /// <summary>
    /// Rebuilds _view from _items by applying the root, collection and search filters in that
    /// order, keeping the newest-first order. It then rebuilds the whole grid and the header. The
    /// search matches a case-insensitive substring of the file name. When the trimmed query has the
    /// yyyy-MM-dd shape, it also matches files whose local modified date formats to exactly that
    /// text.
    /// </summary>
    private void ApplyFilter()
    {
        string q = _searchActive ? _searchBox.Text.Trim() : "";
        bool isDateQuery = q.Length == 10 && DateQueryRx.IsMatch(q);
        _view.Clear();
        foreach (var item in _items)
        {
            // The path must start with the root plus one separator, so a root ending in \Clips
            // does not match files under \Clips2. A trailing separator on the stored root is
            // trimmed first, so \Clips\ and \Clips behave the same.
            if (_filterRoot != null && !item.Path.StartsWith(_filterRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            // Membership is by case-insensitive path. Collection files outside every watched root
            // never show, because _items contains only scanned files.
            if (_filterCollection != null && !_filterCollection.Files.Contains(item.Path, StringComparer.OrdinalIgnoreCase))
                continue;
            if (q.Length > 0)
            {
                bool nameMatch = item.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
                // InvariantCulture keeps the formatted date in yyyy-MM-dd digits whatever the UI
                // culture, so it compares cleanly against the typed query.
                bool dateMatch = isDateQuery && item.Modified.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == q;
                if (!nameMatch && !dateMatch) continue;
            }
            _view.Add(item);
        }
        RebuildGrid();
        UpdateViewLabel(q);
    }

    private void UpdateViewLabel(string q)
    {
        // A collection filter takes precedence in the label, then a folder. For example: Folder:
        // Clips  •  “sea”  •  1 file. The Clear button shows whenever any of the three filters is
        // active.
        string scope = _filterCollection != null ? "Collection: " + _filterCollection.Name
                     : _filterRoot != null ? "Folder: " + Path.GetFileName(_filterRoot)
                     : "All media";
        if (q.Length > 0) scope += "  •  “" + q + "”";
        _viewLabel.Text = $"{scope}  •  {_view.Count} file{(_view.Count == 1 ? "" : "s")}";
        _clearFilterBtn.Visible = _filterRoot != null || _filterCollection != null || q.Length > 0;
        UpdateCrumbs();
    }

    private void UpdateCrumbs()
    {
        // The first crumb is always All media with an empty path. A collection crumb also carries
        // an empty path, so clicking it behaves like clicking All media.
        var crumbs = new List<(string Text, string Path)> { ("All media", "") };
        if (_filterRoot != null)
            crumbs.Add((Path.GetFileName(_filterRoot), _filterRoot));
        else if (_filterCollection != null)
            crumbs.Add(("Collection: " + _filterCollection.Name, ""));
        _crumbs.SetCrumbs(crumbs);
    }

    private void OnCrumbClicked(string path)
    {
        // An empty path clears the root and collection filters and refilters. A non-empty path
        // selects the matching root in the list, and RootsList_SelectionChanged then sets the
        // filter and refilters.
        if (string.IsNullOrEmpty(path)) { _rootsList.ClearSelected(); _filterRoot = null; _filterCollection = null; ApplyFilter(); return; }
        int idx = _roots.FindIndex(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0) _rootsList.SelectedIndex = idx;
    }

    private void AddDroppedFolders(string[] paths)
    {
        // Each dropped path becomes a folder: a directory stays as it is and a file becomes its
        // parent. Missing folders are discarded and duplicates are removed case-insensitively. For
        // example, dropping two clips from the same folder adds one root and reports Watching 1
        // new folder.
        var dirs = paths.Select(p => Directory.Exists(p) ? p : Path.GetDirectoryName(p))
                        .Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        int added = 0;
        foreach (var d in dirs!)
        {
            if (_roots.Any(r => string.Equals(r, d, StringComparison.OrdinalIgnoreCase))) continue;
            _roots.Add(d!); added++;
        }
        // The whole drop is saved, the list refreshed and one rescan started, rather than once per
        // folder.
        if (added > 0)
        {
            LibraryStore.SaveRoots(_roots);
            RefreshRootsList(); RescanAsync();
            ToastHost.Show($"Watching {added} new folder{(added == 1 ? "" : "s")}.", ToastKind.Success, 3200);
        }
        else ToastHost.Show("Those folders are already in your library.", ToastKind.Info, 3200);
    }

    /// <summary>
    /// Ranks up to the first 120 entries of _items, which are the newest files. Each candidate gets
    /// one document embedding of a descriptor built from its path and title. The clicked file gets
    /// a query embedding of a video titled &lt;name&gt;. Candidates are scored by cosine
    /// similarity, the clicked file itself is skipped, and the top six go to a modal dialog.
    /// </summary>
    private async void OnMoreLikeThis()
    {
        if (_contextCard == null) return;
        // The path is captured before the first await, so later grid rebuilds that dispose the
        // card don't affect this search.
        string path = _contextCard.Item.Path;
        var main = ParentForm as MainForm;
        main?.SetStatus("🤖 Finding shots like this one…");
        try
        {
            var backend = await SemanticSearchEngine.EnsureReadyAsync(null,
                new Progress<string>(s => main?.SetStatus(s)), CancellationToken.None);
            // A null backend means semantic search could not be made ready. The status bar says so
            // and nothing else happens.
            if (backend == null) { main?.SetStatus("Semantic backend unavailable — set up the Python sidecar first."); return; }
            var queryVec = await backend.EmbedQueryAsync("a video titled " + System.IO.Path.GetFileNameWithoutExtension(path));
            var scores = new List<(string Path, double Score)>();
            foreach (var v in _items.Take(120))
            {
                if (string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase)) continue;
                var d = new ShotDescriptor { Id = v.Path, FilePath = v.Path, Title = System.IO.Path.GetFileNameWithoutExtension(v.Path) };
                var (title, body) = SemanticSearchEngine.BuildDocument(d);
                var doc = SemanticSearchEngine.FormatDocument(title, body);
                // Candidates are embedded one request at a time. A candidate that returns no
                // vector is left out rather than scored as zero.
                var vecs = await backend.EmbedDocumentsAsync(new[] { doc });
                if (vecs.Length == 0) continue;
                scores.Add((v.Path, SemanticSearchEngine.Cosine(queryVec, vecs[0])));
            }
            var top = scores.OrderByDescending(s => s.Score).Take(6).ToList();
            using var dlg = new SimilarShotsDialog(this, System.IO.Path.GetFileName(path), top);
            dlg.ShowDialog(this);
            main?.SetStatus("Ready.");
        }
        catch (Exception ex)
        {
            // Only the first line of the error message is shown, so a multi-line error still fits
            // in the status bar.
            main?.SetStatus("More-like-this failed: " + ex.Message.Split('\n')[0]);
        }
    }

    /// <summary>
    /// Lists the hits in score order with two-decimal scores, for example beach.mp4   [0.83].
    /// Double-clicking closes the dialog and opens the file through OpenMedia: photos in the
    /// viewer, videos in the player.
    /// </summary>
    private sealed class SimilarShotsDialog : Form
    {
        private readonly LibraryControl _ownerControl;

        public SimilarShotsDialog(LibraryControl ownerControl, string fileName, List<(string Path, double Score)> hits)
        {
            _ownerControl = ownerControl;
            Text = "More like this — " + fileName;
            Size = new Size(560, 380);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;

            var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.Ui(10f), BackColor = Theme.Bg, ForeColor = Theme.Text, BorderStyle = BorderStyle.None };
            foreach (var (p, s) in hits)
                list.Items.Add($"{System.IO.Path.GetFileName(p)}   [{s:0.00}]");
            if (hits.Count == 0) list.Items.Add("No similar shots found in the first 120 library files.");
            list.DoubleClick += (_, _) =>
            {
                // The bound against hits.Count means the placeholder entry shown when there are no
                // hits, at index 0, opens nothing.
                if (list.SelectedIndex >= 0 && list.SelectedIndex < hits.Count)
                {
                    string p = hits[list.SelectedIndex].Path;
                    Close();
                    _ownerControl.OpenMedia(p, ThumbCache.IsPhoto(p));
                }
            };

            var hint = new Label { Text = "Double-click to open in the Player.", Font = Theme.Ui(9f), ForeColor = Theme.TextFaint, Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleCenter };

            Controls.Add(list);
            Controls.Add(hint);
        }
    }

    /// <summary>
    /// A modeless progress window. Fraction may be set from any thread: the value is posted to the
    /// dialog's own thread, and values arriving after disposal or handle destruction are dropped.
    /// Both the Cancel button and closing the window raise CancelRequested.
    /// </summary>
    private sealed class ProgressDialog : Form
    {
        public event EventHandler? CancelRequested;

        public double Fraction
        {
            set
            {
                if (IsDisposed || Disposing) return;
                try
                {
                    BeginInvoke(new Action(() => _bar.Fraction = value));
                }
                catch
                {
                    // ignore if handle already destroyed
                }
            }
        }

        private readonly ModernProgressBar _bar = new();
        private readonly Label _label = new();

        public ProgressDialog(string title, string message)
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = title;
            Size = new Size(460, 180);
            MinimumSize = new Size(460, 180);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;

            _label.Text = message;
            _label.Font = Theme.Ui(10f);
            _label.ForeColor = Theme.TextDim;
            _label.Dock = DockStyle.Top;
            _label.Height = 56;
            _label.Padding = new Padding(20, 16, 20, 0);
            _label.BackColor = Color.Transparent;

            _bar.Dock = DockStyle.Top;
            _bar.Height = 14;
            _bar.Margin = new Padding(20, 0, 20, 0);

            var cancelBtn = new ModernButton { Style = ModernButtonStyle.Secondary, Text = "Cancel", Width = 130, Height = 38, Dock = DockStyle.Right };
            cancelBtn.Click += (_, _) => CancelRequested?.Invoke(this, EventArgs.Empty);
            var actions = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(20, 12, 20, 12), BackColor = Color.Transparent };
            actions.Controls.Add(cancelBtn);

            Controls.Add(actions);
            Controls.Add(_label);
            Controls.Add(_bar);

            Theme.ApplyDark(this);

            // This fires on every close, including the caller's own Close after success.
            // Subscribers therefore get a cancel request even when the work has already finished.
            FormClosed += (_, _) => CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Hashes every path in _items, not only the current view, through DuplicateFinder while a
    /// modeless progress dialog is shown. Cancel, or closing the dialog, cancels the search.
    /// Matching groups open in a modal DuplicateDialog, and afterwards PruneMissing drops any files
    /// recycled there without a full rescan.
    /// </summary>
    private async void OnFindDuplicates(object? sender, EventArgs e)
    {
        if (_items.Count == 0)
        {
            MessageBox.Show(this,
                "Add a folder to your library first — there's nothing to compare yet.",
                "Find duplicates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new ProgressDialog("Finding duplicates", "Hashing every file — this can take a while for large libraries.");
        var cts = new CancellationTokenSource();
        dlg.CancelRequested += (_, _) => cts.Cancel();
        dlg.FormClosed += (_, _) => cts.Cancel();
        // Constructed on the UI thread, so each progress report is posted there before it reaches
        // the dialog's Fraction setter.
        var progress = new Progress<double>(f => dlg.Fraction = f);
        // Shown modelessly so the await below keeps the UI responsive and the dialog's Cancel
        // button stays clickable.
        dlg.Show(this);

        List<List<string>> groups;
        try
        {
            groups = await DuplicateFinder.FindDuplicatesAsync(
                _items.Select(i => i.Path), progress, cts.Token);
        }
        catch (OperationCanceledException)
        {
            dlg.Close();
            (ParentForm as MainForm)?.SetStatus("Duplicate search cancelled.");
            return;
        }
        catch (Exception ex)
        {
            dlg.Close();
            MessageBox.Show(this, "Couldn't finish the duplicate search: " + ex.Message,
                "Find duplicates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Closing also cancels cts through the FormClosed handlers. By this point the search has
        // already returned, so nothing is lost.
        dlg.Close();

        if (groups.Count == 0)
        {
            MessageBox.Show(this, "No duplicates found — every file in your library is unique.",
                "Find duplicates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using (var results = new DuplicateDialog(groups))
            results.ShowDialog(this);

        // Only files recycled in the dialog have disappeared, so removing missing entries is
        // enough without a full rescan.
        PruneMissing();
        (ParentForm as MainForm)?.SetStatus("Library updated.");
    }

    /// <summary>
    /// Removes items whose files no longer exist; a failing existence check counts as missing.
    /// Probe-cache entries and selected paths with no remaining item are then dropped, and the view
    /// is refreshed. Collection file lists are left unchanged.
    /// </summary>
    private void PruneMissing()
    {
        _items.RemoveAll(i => { try { return !File.Exists(i.Path); } catch { return true; } });
        var alive = new HashSet<string>(_items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var k in _probeCache.Keys.Where(k => !alive.Contains(k)).ToList()) _probeCache.TryRemove(k, out _);
        _selected.RemoveWhere(p => !alive.Contains(p));
        ApplyFilter();
    }

    /// <summary>
    /// Shows one card per duplicate group, each with a keep-first, recycle-the-rest action. After
    /// each action the handled group is removed and the list is rebuilt from _groups. The header
    /// counts every file, so groups of 3 and 2 read 5 files in 2 duplicate group(s).
    /// </summary>
    private sealed class DuplicateDialog : Form
    {
        private readonly List<List<string>> _groups;
        private readonly FlowLayoutPanel _list = new();
        private readonly Label _header = new();

        public DuplicateDialog(List<List<string>> groups)
        {
            _groups = groups;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = "Duplicate files";
            Size = new Size(740, 540);
            MinimumSize = new Size(740, 540);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;

            _header.Font = Theme.Ui(11f, FontStyle.Bold);
            _header.ForeColor = Theme.TextDim;
            _header.Dock = DockStyle.Top;
            _header.AutoSize = true;
            _header.Padding = new Padding(20, 10, 20, 10);
            _header.TextAlign = ContentAlignment.MiddleLeft;
            _header.BackColor = Color.Transparent;
            Controls.Add(_header);

            var actions = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(20, 12, 20, 12), BackColor = Color.Transparent };
            var doneBtn = new ModernButton { Style = ModernButtonStyle.Primary, Text = "Done", Width = 140, Height = 40, Dock = DockStyle.Right };
            doneBtn.Click += (_, _) => Close();
            actions.Controls.Add(doneBtn);
            Controls.Add(actions);

            var listScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16), BackColor = Color.Transparent };
            _list.Dock = DockStyle.Top;
            _list.AutoSize = true;
            _list.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _list.FlowDirection = FlowDirection.TopDown;
            _list.WrapContents = false;
            _list.BackColor = Color.Transparent;
            listScroll.Controls.Add(_list);
            Controls.Add(listScroll);

            Theme.ApplyDark(this);
            RebuildList();
        }

        /// <summary>
        /// The list is rebuilt wholesale after each recycle. Layout is suspended while the cards
        /// are added, so the list lays out once rather than once per card.
        /// </summary>
        private void RebuildList()
        {
            foreach (Control c in _list.Controls) c.Dispose();
            _list.Controls.Clear();

            _header.Text = _groups.Count == 0
                ? "No duplicate groups remaining."
                : $"{_groups.Sum(g => g.Count)} files in {_groups.Count} duplicate group(s) — largest first.";

            _list.SuspendLayout();
            try
            {
                foreach (var group in _groups) _list.Controls.Add(BuildGroupCard(group));
            }
            finally { _list.ResumeLayout(true); }
        }

        /// <summary>
        /// The size shown comes from the group's first file. If it can't be read the size is 0,
        /// which FormatBytes renders as 0 B.
        /// </summary>
        private Control BuildGroupCard(List<string> group)
        {
            long size;
            try { size = new FileInfo(group[0]).Length; } catch { size = 0; }

            var card = new ModernCard
            {
                Width = 660, MinimumSize = new Size(660, 0),   // Mono sizes an AutoSize card of docked rows to its padding
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 12),
            };

            var heading = new Label
            {
                Text = $"{group.Count} identical files • {LibraryControl.FormatBytes(size)} each",
                Font = Theme.Ui(11f, FontStyle.Bold),
                ForeColor = Theme.Text,
                Dock = DockStyle.Top,
                Height = 32,
                BackColor = Color.Transparent,
            };

            var pathsBox = new TextBox
            {
                Text = string.Join(Environment.NewLine, group),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Height = 66,
                Dock = DockStyle.Top,
                BackColor = Theme.Bg2,
                ForeColor = Theme.TextDim,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.Ui(9f),
            };

            var actions = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.Transparent };
            var recycleBtn = new ModernButton
            {
                Style = ModernButtonStyle.Danger,
                Text = "Keep first, recycle the rest",
                Glyph = "🗑 ",
                Width = 290,
                Height = 38,
                Dock = DockStyle.Left,
            };
            var keepLabel = new Label
            {
                Text = "Keeps: " + Path.GetFileName(group[0]),
                Font = Theme.Ui(9f),
                ForeColor = Theme.TextFaint,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                AutoEllipsis = true,
                BackColor = Color.Transparent,
            };
            recycleBtn.Click += (_, _) => RecycleRest(group);
            actions.Controls.Add(recycleBtn);
            actions.Controls.Add(keepLabel);
            // The Fill label moves to index 0 so it is docked after the Left button and fills the
            // space to its right.
            actions.Controls.SetChildIndex(keepLabel, 0);

            card.Controls.Add(heading);
            card.Controls.Add(pathsBox);
            card.Controls.Add(actions);

            // The heading at index 2 is docked first at the top, the paths box below it, and the
            // actions row last, under both.
            card.Controls.SetChildIndex(actions, 0);
            card.Controls.SetChildIndex(pathsBox, 1);
            card.Controls.SetChildIndex(heading, 2);

            return card;
        }

        /// <summary>
        /// Asks for confirmation, then moves every file after the first to the platform trash.
        /// Failures are collected per file so one failure does not stop the rest. The group leaves
        /// the dialog whatever the outcome. For example, a group of 4 with one locked file reports
        /// Moved 2 of 3 and names the locked one.
        /// </summary>
        private void RecycleRest(List<string> group)
        {
            long size;
            try { size = new FileInfo(group[0]).Length; } catch { size = 0; }
            var confirm = MessageBox.Show(this,
                $"{group.Count} files are identical ({LibraryControl.FormatBytes(size)} each).\n\n" +
                $"Keep:\n{group[0]}\n\nMove the other {group.Count - 1} to the Recycle Bin?",
                "Remove duplicates", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            int recycled = 0;
            var failures = new List<string>();
            foreach (var extra in group.Skip(1))
            {
                try
                {
                    if (Path.DirectorySeparatorChar == '/') DuplicateFinder.MoveToTrash(extra);   // Linux: the freedesktop Trash
                    else RecycleBin(extra);                                                        // Windows: the Recycle Bin
                    recycled++;
                }
                catch (Exception ex) { failures.Add($"{Path.GetFileName(extra)}: {ex.Message}"); }
            }
            _groups.Remove(group);
            RebuildList();

            string summary = failures.Count == 0
                ? $"Moved {recycled} duplicate(s) to the Recycle Bin. The original was kept."
                : $"Moved {recycled} of {group.Count - 1} to the Recycle Bin.\nCouldn't move:\n" + string.Join("\n", failures);
            MessageBox.Show(this, summary, "Duplicates", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // A method of its own: Mono has no Microsoft.VisualBasic, and can't compile a method that names it.
            static void RecycleBin(string extra) =>
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                        extra,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }
    }

    // ===================== Grid =====================

    private void RebuildGrid()
    {
        _thumbCts?.Cancel();   // stop loading cards from the old grid
        _hoverPreview.HideNow();   // it shows a card's own image, disposed below

        // Every card is replaced rather than reused, so a filter change builds one new card per
        // _view entry and then restarts thumbnail loading for all of them.
        foreach (var c in _grid.Controls.OfType<MediaCard>().ToList())
        {
            _grid.Controls.Remove(c);
            c.Dispose();
        }

        _grid.SuspendLayout();
        try
        {
            foreach (var item in _view)
            {
                var card = new MediaCard(item, _ctxMenu);
                // ModifierKeys is read when the click happens, which lets Ctrl+click toggle a card
                // instead of replacing the selection.
                card.Click += (_, _) => OnCardClick(card, ModifierKeys);
                card.DoubleClick += (_, _) => OnCardDoubleClick(card);
                card.MouseDown += (_, e) => OnCardRightDown(card, item, e);
                card.AttachHover(_hoverPreview);
                // The AI quality badge is shown at once. StartThumbLoading later sets the duration
                // or camera badge and applies this again, so a quality or rating badge wins over
                // the duration.
                ApplyQualityBadge(card, item);
                _grid.Controls.Add(card);
            }
        }
        finally { _grid.ResumeLayout(true); }

        // Order matters: selection borders are restored from the saved paths, the empty state
        // decides whether the grid is shown, and only then are thumbnails requested for the new
        // cards.
        RefreshSelection();
        UpdateEmptyState();
        StartThumbLoading();
    }

    /// <summary>
    /// A right-click records the card for the context menu. If the file is already selected, a
    /// multi-selection is kept so Add to collection applies to all of it. Otherwise the file
    /// becomes the only selection and the inspector follows.
    /// </summary>
    private void OnCardRightDown(MediaCard card, MediaItem item, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        _contextCard = card;
        if (!_selected.Contains(item.Path))
        {
            _selected.Clear();
            _selected.Add(item.Path);
            RefreshSelection();
            UpdateInspectorAsync();
        }
    }

    /// <summary>
    /// Priority: no watched folders gives the add-folder prompt; no matches under a non-blank
    /// search gives the clear-search prompt; an empty view otherwise gives no media found; anything
    /// else shows the grid.
    /// </summary>
    private void UpdateEmptyState()
    {
        if (_roots.Count == 0)
        {
            ShowCenter(new EmptyStatePanel("🗂", "No folders yet",
                "Add a folder to start your library — every video and photo inside it shows up here.",
                "＋  Add folder", () => AddFolder()));
            return;
        }
        if (_view.Count == 0 && _searchActive && _searchBox.Text.Trim().Length > 0)
        {
            ShowCenter(new EmptyStatePanel("🔍", "No matches",
                "Try a different search, or clear the filter to see everything.",
                "✕  Clear search", () => ClearFilters()));
            return;
        }
        if (_view.Count == 0)
        {
            ShowCenter(new EmptyStatePanel("🎞", "No media found",
                "These folders don't contain any videos or photos yet."));
            return;
        }

        // Non-empty library: show the grid.
        ShowCenter(_gridScroll);
    }

    /// <summary>
    /// Every child of the host is removed. It is disposed unless it is the long-lived grid scroller
    /// or skeleton, which are reused; empty-state panels are created per call and disposed here.
    /// </summary>
    private void ShowCenter(Control c)
    {
        _viewHost.SuspendLayout();
        try
        {
            for (int i = _viewHost.Controls.Count - 1; i >= 0; i--)
            {
                var child = _viewHost.Controls[i];
                _viewHost.Controls.RemoveAt(i);
                if (!ReferenceEquals(child, _gridScroll) && !ReferenceEquals(child, _skeleton)) child.Dispose();
            }
            c.Dock = DockStyle.Fill;
            _viewHost.Controls.Add(c);
        }
        finally { _viewHost.ResumeLayout(true); }
    }

    /// <summary>
    /// Walks the cards of the current grid one at a time. For each it fetches the cached thumbnail
    /// file, probes videos for duration through the shared cache, reads the thumbnail into memory,
    /// and posts the card update to the UI thread. A newer call, RebuildGrid or OnHide cancels the
    /// run through _thumbCts.
    /// </summary>
    private async void StartThumbLoading()
    {
        _thumbCts?.Cancel();
        _thumbCts?.Dispose();
        var cts = _thumbCts = new CancellationTokenSource();
        _thumbsDirty = false;

        var main = ParentForm as MainForm;
        // The card list is taken on the UI thread before the first await. Later iterations run on
        // pool threads and read only card.Item until they post back through Ui.
        var cards = _grid.Controls.OfType<MediaCard>().ToList();

        string? ffmpeg;
        // If ffmpeg can't be obtained, every card keeps its placeholder, and the reason goes to
        // the status bar.
        try { ffmpeg = await GetFfmpegAsync(cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }   // filter changed / control hidden
        catch (Exception ex)
        {
            main?.SetStatus("Video engine unavailable — showing placeholders. " + ex.Message);
            return;
        }

        foreach (var card in cards)
        {
            if (cts.IsCancellationRequested) return;
            string path = card.Item.Path;

            string? thumb;
            try { thumb = await ThumbCache.GetAsync(ffmpeg, path, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            catch { continue; }

            // Probe metadata for the duration badge (cached + shared with the inspector).
            MediaInfo? info = null;
            if (!card.Item.IsPhoto)
            {
                try
                {
                    // Probes only on a cache miss. A file already probed by the inspector costs
                    // nothing here, and the reverse also holds.
                    if (!_probeCache.TryGetValue(path, out info))
                    {
                        info = await MediaProbe.ProbeAsync(ffmpeg, path, cts.Token).ConfigureAwait(false);
                        _probeCache[path] = info;
                    }
                }
                catch (OperationCanceledException) { return; }
                catch { info = null; }
            }

            // Load the thumbnail as a detached copy so we don't hold a file lock.
            Bitmap? bmp = null;
            if (!string.IsNullOrEmpty(thumb))
            {
                try
                {
                    byte[] bytes = await File.ReadAllBytesAsync(thumb, cts.Token).ConfigureAwait(false);
                    using var ms = new MemoryStream(bytes);
                    using var orig = Image.FromStream(ms);
                    // new Bitmap(orig) copies the pixels, so the stream and the decoded image can
                    // be disposed straight away while the card keeps an independent bitmap.
                    bmp = new Bitmap(orig);
                }
                catch (OperationCanceledException) { return; }
                catch { bmp = null; }
            }

            // No card will take this bitmap after cancellation, so it is disposed here.
            if (cts.IsCancellationRequested) { bmp?.Dispose(); return; }
            // The duration badge uses FormatDuration: a 75-second clip reads 1:15. A missing or
            // zero duration hides the badge.
            string? badge = info != null && info.Duration > TimeSpan.Zero ? FormatDuration(info.Duration) : null;
            Ui(() =>
            {
                // Checked again on the UI thread, because a RebuildGrid may have disposed the card
                // between posting and running.
                if (card.IsDisposed || cts.IsCancellationRequested) { bmp?.Dispose(); return; }
                if (bmp != null) card.SetThumbnail(bmp);
                // Photos always get the camera badge and videos the duration. ApplyQualityBadge
                // then replaces either when AI metadata exists.
                card.SetBadge(card.Item.IsPhoto ? "📷" : badge);
                ApplyQualityBadge(card, card.Item);
            });
        }
    }

    private void OnCardClick(MediaCard card, Keys modifiers)
    {
        if ((modifiers & Keys.Control) == Keys.Control)
        {
            // With Ctrl, Add returns false for a path already selected, and the path is removed
            // instead, so Ctrl+click toggles.
            if (!_selected.Add(card.Item.Path)) _selected.Remove(card.Item.Path);
        }
        else
        {
            _selected.Clear();
            _selected.Add(card.Item.Path);
        }
        RefreshSelection();
        UpdateInspectorAsync();
    }

    private void OpenSmartSearch()
    {
        // The library-mode dialog builds its descriptors through this callback, using the dialog's
        // own token and progress. Chosen results come back through OpenMedia.
        var dlg = new SmartSearchDialog(
            SmartSearchDialog.DialogMode.Library,
            (ct, prog) => SmartSearchItems.BuildLibraryDescriptorsAsync(prog, ct: ct),
            open: (path, isPhoto) => OpenMedia(path, isPhoto));
        dlg.ShowDialog(this);
    }

    private void OnCardDoubleClick(MediaCard card) => OpenMedia(card.Item.Path, card.Item.IsPhoto);

    private void OpenMedia(string path, bool isPhoto)
    {
        // Does nothing when the control is not hosted in MainForm. Otherwise photos go to the
        // viewer and videos to the player.
        if (ParentForm is not MainForm main) return;
        if (isPhoto) main.OpenInView(path);
        else main.OpenInPlayer(path);
    }

    private void RefreshSelection()
    {
        foreach (var card in _grid.Controls.OfType<MediaCard>())
            card.CardSelected = _selected.Contains(card.Item.Path);
    }

    /// <summary>Draws a card's quality badge from AI meta (diamond = quality model, stars = your rating).</summary>
    private static void ApplyQualityBadge(MediaCard card, MediaItem item)
    {
        try
        {
            var meta = AiMetaStore.Get(item.Path);
            // A model score takes precedence over a star rating. A score in the poor band hides
            // the badge rather than falling back to stars. With neither score nor rating the
            // current badge is left as it was, and any failure reading the metadata is ignored.
            if (meta.QualityScore is double q)
            {
                var (label, band) = QualityScorer.Badge(q);
                card.SetBadge(band == "poor" ? null : "◆ " + label);   // diamond = neural-net quality
            }
            else if (meta.Rating > 0)
            {
                // One star per rating point, so a rating of 3 shows ★★★.
                card.SetBadge(new string('★', meta.Rating));            // your 1–5 star rating
            }
        }
        catch { }
    }

    // ===================== Inspector =====================

    /// <summary>Star rating control shown in the inspector for the selected file.</summary>
    private void AddInspectorRating(string path)
    {
        var row = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.Transparent };
        var lbl = new Label
        {
            Text = "My rating",
            Font = Theme.Ui(9.5f),
            ForeColor = Theme.TextDim,
            Dock = DockStyle.Left,
            Width = 90,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        var stars = new StarRating { Dock = DockStyle.Fill };
        // If reading the stored rating fails, the control starts at its default value.
        try { stars.Value = AiMetaStore.Get(path).Rating; } catch { }
        stars.ValueChanged += v =>
        {
            try { AiMetaStore.SetRating(path, v); } catch { }
            // After saving, the matching card in the current grid, if any, redraws its badge.
            // Stars show there only when the file has no quality score.
            var card = _grid.Controls.OfType<MediaCard>().FirstOrDefault(c => string.Equals(c.Item.Path, path, StringComparison.OrdinalIgnoreCase));
            if (card != null) ApplyQualityBadge(card, card.Item);
            ToastHost.Show(v == 0 ? "Rating cleared." : $"Rated {v} star{(v == 1 ? "" : "s")}.", ToastKind.Success, 3200);
        };
        row.Controls.Add(stars);
        row.Controls.Add(lbl);
        _inspectorBody.Controls.Add(row);
    }

    /// <summary>
    /// Posts the action to the UI thread without waiting. The call is dropped without notice when
    /// the control is disposed, disposing, or has no handle yet. Exceptions from the window closing
    /// between the check and BeginInvoke are swallowed.
    /// </summary>
    private void Ui(Action action)
    {
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try { BeginInvoke(action); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Rebuilds the inspector for the current selection. On the UI thread it clears the rows,
    /// handles no selection or multiple selection, and adds the actions, thumbnail and file rows.
    /// It then probes the file and checks for spherical XMP off the UI thread, and posts the
    /// metadata rows. _probeCts cancels any older run, so its rows never land in a newer inspector.
    /// </summary>
    private async void UpdateInspectorAsync()
    {
        _probeCts?.Cancel();
        _probeCts?.Dispose();
        var cts = _probeCts = new CancellationTokenSource();
        var ct = cts.Token;

        ClearInspector();
        if (_selected.Count == 0)
        {
            AddInspectorNote("Select a file to inspect it.");
            return;
        }

        if (_selected.Count > 1)
        {
            long total = 0;
            // Sizes for a multi-selection are read from disk. Files that can't be read add nothing
            // to the total.
            foreach (var p in _selected) { try { total += new FileInfo(p).Length; } catch { } }
            AddInspectorNote($"{_selected.Count} files selected.");
            AddInspectorRow("Total size", FormatBytes(total), Theme.Text);
            return;
        }

        string path = _selected.First();
        // item is null when the selected path is no longer in _items. Type then shows Video, and
        // the size and modified rows are omitted.
        var item = _items.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));

        // Action buttons
        var actionsPanel = new Panel { Dock = DockStyle.Bottom, Height = 104, BackColor = Color.Transparent };
        var openBtn = new ModernButton
        {
            Style = ModernButtonStyle.Primary,
            Text = item?.IsPhoto == true ? "Open in viewer" : "Open in Fly",
            Dock = DockStyle.Top,
            Height = 40,
            Margin = new Padding(0, 0, 0, 8),
        };
        // Photos open in the viewer. Videos go to Fly rather than the player used by double-click.
        openBtn.Click += (_, _) => { if (item?.IsPhoto == true) OpenMedia(path, true); else (ParentForm as MainForm)?.OpenInFly(path); };
        var convertBtn = new ModernButton
        {
            Style = ModernButtonStyle.Secondary,
            Text = "Send to Convert",
            Dock = DockStyle.Top,
            Height = 40,
            Visible = item?.IsPhoto != true,
        };
        convertBtn.Click += (_, _) => (ParentForm as MainForm)?.SendToConvert(path);
        actionsPanel.Controls.Add(openBtn);
        actionsPanel.Controls.Add(convertBtn);
        _inspectorBody.Controls.Add(actionsPanel);

        AddInspectorThumb(path, ct);
        AddInspectorRow("Name", Path.GetFileName(path), Theme.Text);
        AddInspectorRow("Type", item?.IsPhoto == true ? "Photo" : "Video", Theme.Text);
        if (item != null)
        {
            AddInspectorRow("Size", FormatBytes(item.Size), Theme.Text);
            AddInspectorRow("Modified", item.Modified.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), Theme.Text);
        }
        AddInspectorRow("Folder", Path.GetDirectoryName(path) ?? "", Theme.TextDim);

        // Posted rather than added directly, so the rating row is appended once this method yields
        // at its first await, below Folder and above the metadata rows posted later. The token
        // check skips it if a newer selection has already replaced this inspector.
        Ui(() => { if (!ct.IsCancellationRequested) AddInspectorRating(path); });

        MediaInfo? info;
        try
        {
            // ConfigureAwait(false) moves the rest of this method onto pool threads. Every change
            // to the inspector after this point goes through Ui.
            info = await GetProbeAsync(path, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            Ui(() => AddInspectorNote("Couldn't read this file: " + ex.Message));
            return;
        }

        if (ct.IsCancellationRequested) return;

        // The XMP check reads the file, so it runs on a pool thread.
        bool spherical = await Task.Run(() => HasSphericalXmp(path), ct).ConfigureAwait(false);

        if (ct.IsCancellationRequested) return;

        Ui(() =>
        {
            if (ct.IsCancellationRequested || IsDisposed) return;
            // Codec, resolution, frame rate, bitrate, duration and audio rows appear only when the
            // probe found a positive or non-empty value. The 360° and GPS rows always appear: a
            // missing 360 tag is shown in the danger colour, a missing GPS track only faintly.
            if (!string.IsNullOrEmpty(info!.VideoCodec))
                AddInspectorRow("Codec", info.VideoCodec, Theme.Text);
            if (info.Width > 0)
                AddInspectorRow("Resolution", $"{info.Width} × {info.Height}", Theme.Text);
            if (info.Fps > 0)
                AddInspectorRow("Frame rate", $"{info.Fps.ToString("0.##", CultureInfo.InvariantCulture)} fps", Theme.Text);
            if (info.Bitrate > 0)
                AddInspectorRow("Bitrate", FormatBitrate(info.Bitrate), Theme.Text);
            if (info.Duration > TimeSpan.Zero)
                AddInspectorRow("Duration", FormatDuration(info.Duration), Theme.Text);
            if (info.HasAudio)
                AddInspectorRow("Audio", "Yes", Theme.Text);

            AddInspectorRow("360° metadata", spherical ? "Present" : "Missing",
                spherical ? Theme.Success : Theme.Danger);
            AddInspectorRow("GPS track", info.HasGps ? "Present" : "Missing",
                info.HasGps ? Theme.Success : Theme.TextFaint);
        });
    }

    private async Task<MediaInfo?> GetProbeAsync(string path, CancellationToken ct)
    {
        // The same cache that thumbnail loading fills, so a file whose card already loaded is
        // inspected without another probe.
        if (_probeCache.TryGetValue(path, out var cached)) return cached;
        string? ffmpeg = await GetFfmpegAsync(ct).ConfigureAwait(false);
        var info = await MediaProbe.ProbeAsync(ffmpeg, path, ct).ConfigureAwait(false);
        _probeCache[path] = info;
        return info;
    }

    /// <summary>
    /// Looks up a public static SphericalMetadata.HasSphericalXmp(string) in the application
    /// assembly by reflection and calls it when it exists and returns bool. A missing type or
    /// method, another return type, or an exception falls back to
    /// SphericalFallback.HasSphericalXmp.
    /// </summary>
    private static bool HasSphericalXmp(string path)
    {
        try
        {
            var method = System.Type.GetType("DordaRia.Sections.SphericalMetadata, DordaRia")?
                .GetMethod("HasSphericalXmp", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null, new[] { typeof(string) }, null);
            if (method != null && method.ReturnType == typeof(bool))
                return (bool)method.Invoke(null, new object[] { path })!;
        }
        catch { }
        return SphericalFallback.HasSphericalXmp(path);
    }

    /// <summary>
    /// Adds a placeholder picture at once, so it takes its slot in the row order, and later swaps
    /// in the cached thumbnail. The file bytes are read off the UI thread, and the bitmap is
    /// decoded and copied on it. If the inspector has been cleared or the selection changed in the
    /// meantime, nothing is replaced. Any failure leaves the placeholder.
    /// </summary>
    private async void AddInspectorThumb(string path, CancellationToken ct)
    {
        var pic = new PictureBox
        {
            Dock = DockStyle.Top,
            Height = 150,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = Placeholder,
            Margin = new Padding(0, 0, 0, 12),
        };
        _inspectorBody.Controls.Add(pic);

        try
        {
            string? ffmpeg = await GetFfmpegAsync(ct).ConfigureAwait(false);
            string? thumb = await ThumbCache.GetAsync(ffmpeg, path, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(thumb)) return;
            byte[] bytes = await File.ReadAllBytesAsync(thumb, ct).ConfigureAwait(false);
            Ui(() =>
            {
                if (pic.IsDisposed || ct.IsCancellationRequested) return;
                try
                {
                    using var ms = new MemoryStream(bytes);
                    using var orig = Image.FromStream(ms);
                    var copy = new Bitmap(orig);
                    var old = pic.Image;
                    pic.Image = copy;
                    // The old image is disposed only if it is not the shared placeholder, which
                    // the grid cards still use.
                    if (!ReferenceEquals(old, Placeholder)) old?.Dispose();
                }
                catch { }
            });
        }
        catch { /* placeholder stays */ }
    }

    private void ClearInspector()
    {
        // Removes from the end so the remaining indices stay valid. Disposing each row disposes
        // the labels inside it.
        for (int i = _inspectorBody.Controls.Count - 1; i >= 0; i--)
        {
            var c = _inspectorBody.Controls[i];
            _inspectorBody.Controls.RemoveAt(i);
            c.Dispose();
        }
    }

    private void AddInspectorNote(string text)
    {
        var note = new Label
        {
            Text = text,
            Font = Theme.Ui(10f),
            ForeColor = Theme.TextFaint,
            Dock = DockStyle.Top,
            Height = 60,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 12, 0, 0),
        };
        // Notes stack with the other rows because the ControlAdded handler brings each new child
        // to the front.
        _inspectorBody.Controls.Add(note);
    }

    private void AddInspectorRow(string label, string value, Color valueColor)
    {
        var row = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.Transparent };
        var l = new Label
        {
            Text = label,
            Font = Theme.Ui(9f),
            ForeColor = Theme.TextFaint,
            Dock = DockStyle.Left,
            Width = 108,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
        };
        var v = new Label
        {
            Text = value,
            Font = Theme.Ui(10f, FontStyle.Bold),
            ForeColor = valueColor,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            AutoEllipsis = true,
            BackColor = Color.Transparent,
        };
        Theme.Tip(_tips, v, value);
        row.Controls.Add(l);
        row.Controls.Add(v);
        // The Fill value label moves to index 0 so it is docked after the Left caption. The
        // tooltip shows the full value when AutoEllipsis cuts it off.
        row.Controls.SetChildIndex(v, 0);
        _inspectorBody.Controls.Add(row);
    }

    // ===================== Roots & collections =====================

    private void AddFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Choose a folder to watch. Every video and photo inside it shows up in your library.",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string path = dlg.SelectedPath;

        // The duplicate check compares the chosen path with each root as a case-insensitive
        // string. The same folder picked again is refused with a status message.
        if (_roots.Any(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase)))
        {
            (ParentForm as MainForm)?.SetStatus("That folder is already in your library.");
            return;
        }

        _roots.Add(path);
        LibraryStore.SaveRoots(_roots);
        RefreshRootsList();
        RescanAsync();
    }

    /// <summary>
    /// Stops watching the root selected in the list, saves, clears the root filter if it pointed
    /// there, and rescans. Files on disk and collection entries are not touched.
    /// </summary>
    private void RemoveSelectedRoot()
    {
        string? root = _rootsList.SelectedItem as string;
        if (root == null) return;
        _roots.RemoveAll(r => string.Equals(r, root, StringComparison.OrdinalIgnoreCase));
        LibraryStore.SaveRoots(_roots);
        RefreshRootsList();
        if (string.Equals(_filterRoot, root, StringComparison.OrdinalIgnoreCase)) _filterRoot = null;
        (ParentForm as MainForm)?.SetStatus("Stopped watching " + root + ". Files stay where they are.");
        RescanAsync();
    }

    private void NewCollection()
    {
        // PromptForText returns trimmed text or null, so names that are null or blank after
        // trimming are rejected here.
        string? name = PromptForText("New collection", "Name this collection:", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Uniqueness is case-insensitive, so Beach is refused when beach exists.
        // SelectedCollection's exact-name lookup relies on this.
        if (_collections.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "You already have a collection called “" + name + "”.",
                "New collection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _collections.Add(new LibraryCollection { Name = name });
        LibraryStore.SaveCollections(_collections);
        RefreshCollectionsList();
        (ParentForm as MainForm)?.SetStatus("Collection “" + name + "” created.");
    }

    private LibraryCollection? SelectedCollection()
    {
        string? name = _collectionsList.SelectedItem as string;
        // Returns null when nothing is selected. The collections menu cancels itself in that case,
        // so its actions never run without a target.
        return name == null ? null : _collections.FirstOrDefault(c => c.Name == name);
    }

    private void OnCollectionsMenuOpening(object? sender, CancelEventArgs e)
    {
        if (SelectedCollection() == null) e.Cancel = true;
    }

    private void AddSelectedToSelectedCollection()
    {
        var coll = SelectedCollection();
        if (coll != null) AddFilesToCollection(coll, _selected);
    }

    /// <summary>
    /// Paths already in the collection are skipped case-insensitively, and the list is saved even
    /// when nothing was added. For example, with 3 files selected and 1 already present, the status
    /// reads Added 2 file(s).
    /// </summary>
    private void AddFilesToCollection(LibraryCollection coll, IEnumerable<string> paths)
    {
        int added = 0;
        foreach (var p in paths)
        {
            if (coll.Files.Contains(p, StringComparer.OrdinalIgnoreCase)) continue;
            coll.Files.Add(p); added++;
        }
        LibraryStore.SaveCollections(_collections);
        (ParentForm as MainForm)?.SetStatus(added > 0
            ? $"Added {added} file(s) to “{coll.Name}”."
            : "Those files are already in “" + coll.Name + "”.");
    }

    private void RenameSelectedCollection()
    {
        var coll = SelectedCollection();
        if (coll == null) return;
        string? name = PromptForText("Rename collection", "New name:", coll.Name);
        // Returns when the name is unchanged. A change of case only, such as beach to Beach,
        // passes the check below because that check excludes the collection being renamed.
        if (string.IsNullOrWhiteSpace(name) || name == coll.Name) return;
        if (_collections.Any(c => !ReferenceEquals(c, coll) && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "You already have a collection called “" + name + "”.",
                "Rename collection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        coll.Name = name;
        LibraryStore.SaveCollections(_collections);
        RefreshCollectionsList();
    }

    private void DeleteSelectedCollection()
    {
        var coll = SelectedCollection();
        if (coll == null) return;
        var confirm = MessageBox.Show(this,
            $"Delete the collection “{coll.Name}”? Your files stay where they are — only the group goes away.",
            "Delete collection", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;
        _collections.Remove(coll);
        // If the deleted collection was the active filter, that filter is dropped before
        // ApplyFilter, so the view falls back to all media or the folder filter.
        if (ReferenceEquals(_filterCollection, coll)) _filterCollection = null;
        LibraryStore.SaveCollections(_collections);
        RefreshCollectionsList();
        ApplyFilter();
    }

    // ===================== Context menu =====================

    private void OnCtxMenuOpening(object? sender, CancelEventArgs e)
    {
        // The menu is cancelled when no card was recorded or when a grid rebuild has since
        // disposed it. Photos get only the viewer entry among the open and convert actions, while
        // videos get Fly and Convert.
        if (_contextCard == null || _contextCard.IsDisposed) { e.Cancel = true; return; }
        bool photo = _contextCard.Item.IsPhoto;
        _miOpenView.Visible = photo;
        _miOpenFly.Visible = !photo;
        _miSendConvert.Visible = !photo;

        // The submenu is rebuilt on each opening from the current collections. Each entry captures
        // its own collection and adds whatever is selected at the moment it is clicked.
        _miAddToCollection.DropDownItems.Clear();
        if (_collections.Count == 0)
        {
            var none = new ToolStripMenuItem("(no collections yet)") { Enabled = false };
            _miAddToCollection.DropDownItems.Add(none);
            return;
        }
        foreach (var c in _collections)
        {
            var item = new ToolStripMenuItem(c.Name);
            item.Click += (_, _) => AddFilesToCollection(c, _selected);
            _miAddToCollection.DropDownItems.Add(item);
        }
    }

    private void OpenContextCardInView()
    {
        if (_contextCard == null || _contextCard.IsDisposed) return;
        (ParentForm as MainForm)?.OpenInView(_contextCard.Item.Path);
    }

    private void OpenContextCardInFly()
    {
        if (_contextCard == null || _contextCard.IsDisposed) return;
        (ParentForm as MainForm)?.OpenInFly(_contextCard.Item.Path);
    }

    private void SendContextCardToConvert()
    {
        if (_contextCard == null || _contextCard.IsDisposed) return;
        (ParentForm as MainForm)?.SendToConvert(_contextCard.Item.Path);
    }

    /// <summary>
    /// The Quest settings are loaded on every call. Without a shared folder, the user is offered
    /// navigation to the Quest Share section instead of a copy.
    /// </summary>
    private void SendContextCardToQuest()
    {
        if (_contextCard == null || _contextCard.IsDisposed) return;
        string path = _contextCard.Item.Path;

        var settings = QuestShareSettings.Load();
        if (string.IsNullOrWhiteSpace(settings.SharedFolder))
        {
            var result = MessageBox.Show(this,
                "Pick a Quest shared folder first. Open the Quest Share section now?",
                "Quest Share", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (result == DialogResult.Yes && ParentForm is MainForm main) main.NavigateTo("QuestShare");
            return;
        }

        // The folder and path are captured on the UI thread, so the copy on the pool thread does
        // not touch the card or the settings again.
        string folder = settings.SharedFolder;

        (ParentForm as MainForm)?.SetStatus("Copying to Quest folder…");

        _ = Task.Run(async () =>
        {
            try
            {
                string dest = await QuestShareServer.CopyToSharedFolderAsync(folder, path).ConfigureAwait(false);
                BeginInvoke(new Action(() => (ParentForm as MainForm)?.SetStatus(
                    $"Copied to Quest folder: {Path.GetFileName(dest)}")));
            }
            catch (Exception ex)
            {
                Ui(() => MessageBox.Show(this, "Couldn't copy to the Quest folder: " + ex.Message,
                    "Quest Share", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }
        });
    }

    private void ShowContextCardInFolder()
    {
        if (_contextCard == null || _contextCard.IsDisposed) return;
        try
        {
            // Where the path separator is '/', xdg-open opens the containing folder. Otherwise
            // explorer.exe /select opens the folder with the file highlighted. Paths are quoted so
            // spaces survive.
            Process.Start(Path.DirectorySeparatorChar == '/' ? new ProcessStartInfo("xdg-open", "\"" + Path.GetDirectoryName(_contextCard.Item.Path) + "\"") : new ProcessStartInfo("explorer.exe", "/select,\"" + _contextCard.Item.Path + "\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't open File Explorer: " + ex.Message,
                "Show in folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ===================== Prompts =====================

    private string? PromptForText(string title, string label, string initial)
    {
        // Builds a small modal dialog for each call. OK, from the button or the Enter key, returns
        // the trimmed text, which can be empty. Cancel or closing the window returns null. The
        // using block disposes the dialog and its controls afterwards.
        using var dlg = new Form
        {
            AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new SizeF(96f, 96f),
            Text = title,
            Size = new Size(440, 200),
            MinimumSize = new Size(440, 200),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Bg,
            ForeColor = Theme.Text,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
        };

        var labelView = new Label
        {
            Text = label,
            Font = Theme.Ui(10f),
            ForeColor = Theme.TextDim,
            Dock = DockStyle.Top,
            Height = 34,
            Padding = new Padding(20, 14, 20, 0),
            BackColor = Color.Transparent,
        };

        var input = new TextBox
        {
            Text = initial,
            Dock = DockStyle.Top,
            Margin = new Padding(20, 6, 20, 0),
        };

        var okBtn = new ModernButton
        {
            Style = ModernButtonStyle.Primary,
            Text = "OK",
            Width = 120,
            Height = 40,
            Dock = DockStyle.Right,
        };
        okBtn.Click += (_, _) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };

        var cancelBtn = new ModernButton
        {
            Style = ModernButtonStyle.Secondary,
            Text = "Cancel",
            Width = 120,
            Height = 40,
            Dock = DockStyle.Right,
            Margin = new Padding(0, 0, 8, 0),
        };
        cancelBtn.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };

        input.KeyDown += (_, e) =>
        {
            // Enter in the text box confirms, just like OK, so a name can be typed and submitted
            // without the mouse.
            if (e.KeyCode == Keys.Enter) { dlg.DialogResult = DialogResult.OK; dlg.Close(); }
        };

        var buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(20, 12, 20, 12), BackColor = Color.Transparent };
        buttonPanel.Controls.Add(okBtn);
        // Both buttons are Right-docked. The later-added Cancel is docked first and sits at the
        // far right, with OK to its left.
        buttonPanel.Controls.Add(cancelBtn);

        dlg.Controls.Add(buttonPanel);
        dlg.Controls.Add(labelView);
        dlg.Controls.Add(input);

        Theme.ApplyDark(dlg);
        return dlg.ShowDialog(this) == DialogResult.OK ? input.Text.Trim() : null;
    }

    // ===================== Formatting =====================

    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int i = 0;
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[i];
    }

    /// <summary>
    /// An hour or longer shows total hours without padding, so 1 h 2 min 3 s gives 1:02:03 and 26
    /// hours give 26:00:00. Shorter spans show m:ss, so 75 s gives 1:15. Fractions of a second are
    /// dropped.
    /// </summary>
    private static string FormatDuration(TimeSpan ts)
    {
        if (ts.TotalHours >= 1)
            return ((int)ts.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" +
                   ts.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" +
                   ts.Seconds.ToString("D2", CultureInfo.InvariantCulture);
        return ts.Minutes.ToString(CultureInfo.InvariantCulture) + ":" +
               ts.Seconds.ToString("D2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses decimal units: 45,300,000 b/s gives 45.3 Mb/s, 800,000 gives 0.8 Mb/s, and
    /// 1,500,000,000 gives 1.5 Gb/s.
    /// </summary>
    private static string FormatBitrate(long bps)
    {
        if (bps < 1000000000)
            return (bps / 1000000.0).ToString("0.#", CultureInfo.InvariantCulture) + " Mb/s";
        return (bps / 1000000000.0).ToString("0.#", CultureInfo.InvariantCulture) + " Gb/s";
    }
}
