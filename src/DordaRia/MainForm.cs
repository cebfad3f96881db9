/*
 * Builds the main window and moves the user between its sections. The constructor lays out a left
 * sidebar of nav buttons, a header with the current section's title and description, a status
 * strip, and a content panel that holds every section control stacked and hidden. NavigateTo shows
 * the one matching a key, updates the header and buttons, and calls the ISectionLifecycle hooks of
 * sections that implement them. The NavItems table drives the buttons, tooltips, Ctrl+digit
 * shortcuts and command palette, and its keys must match the keys given to AddSectionSafe. The
 * Open/Send methods jump to a section and hand it media, and the Set* methods update status text
 * from any thread.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using DordaRia.Controls;
using DordaRia.Engine;
using DordaRia.Sections;

namespace DordaRia;

/// <summary>Main window: sidebar navigation between sections, a header with the section title and a status bar</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Hosts every section control at once, each docked Fill; NavigateTo toggles Visible so only
    /// the active one shows.
    /// </summary>
    readonly Panel _content = new();
    readonly Panel _sidebar = new();
    readonly Panel _headerBar = new();
    readonly StatusStrip _statusStrip = new();
    readonly Label _sectionTitle = new();
    readonly Label _sectionDesc = new();
    readonly ToolStripStatusLabel _statusLabel = new();
    readonly ToolStripStatusLabel _engineLabel = new();
    readonly ToolStripStatusLabel _gpuLabel = new();

    /// <summary>
    /// Nav buttons keyed by the same section key as NavItems, so NavigateTo can flip Selected on
    /// each one.
    /// </summary>
    readonly Dictionary<string, ModernButton> _navButtons = new();
    readonly Dictionary<string, UserControl> _sections = new();
    /// <summary>
    /// Empty until the first NavigateTo succeeds; while empty, NavigateTo has no outgoing section
    /// to call OnHide on.
    /// </summary>
    string _active = "";

    public MainForm()
    {
        // Layout sizes below are written for 96 DPI and scaled by Windows Forms to the monitor's
        // actual DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);

        Text = "DordaRia — GoPro Max 2 Companion";
        MinimumSize = new Size(1280, 800);
        Size = new Size(1440, 900);
        StartPosition = FormStartPosition.CenterScreen;
        // The window opens maximized; the Size above is what it restores to.
        WindowState = FormWindowState.Maximized;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.Ui(10f);

        // sidebar — the sections are a flat list (no nesting, no groups).
        // The sidebar is its own scroll region so smaller windows never hide sections.
        _sidebar.Dock = DockStyle.Left;
        _sidebar.Width = 240;
        _sidebar.BackColor = Theme.Bg2;
        _sidebar.Padding = new Padding(0, 0, 1, 0);
        Controls.Add(_sidebar);
        Panel edge = new() { Dock = DockStyle.Right, Width = 1, BackColor = Theme.Border };
        _sidebar.Controls.Add(edge);
        var brand = new Label
        {
            Text = "◉  DordaRia",
            Font = Theme.Ui(17, FontStyle.Bold),
            ForeColor = Theme.Text,
            Dock = DockStyle.Top,
            Height = 60,
            TextAlign = ContentAlignment.MiddleCenter
        };
        _sidebar.Controls.Add(brand);
        var tagline = new Label
        {
            Text = "GoPro Max 2 companion",
            Font = Theme.Ui(9, FontStyle.Italic),
            ForeColor = Theme.TextFaint,
            Dock = DockStyle.Top,
            Height = 24,
            TextAlign = ContentAlignment.TopCenter
        };
        _sidebar.Controls.Add(tagline);
        var navScroll = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Bg2,
            Padding = new Padding(12, 8, 12, 8),
            AutoScroll = true
        };
        _sidebar.Controls.Add(navScroll);
        // The loop runs over NavItems in order, so the buttons appear in that order. The
        // description field is skipped here and used for tooltips further down.
        foreach (var (key, label, glyph, _) in NavItems)
        {
            var btn = new ModernButton
            {
                Style = ModernButtonStyle.Nav, Glyph = glyph, Text = label,
                Font = Theme.Ui(11.5f, FontStyle.Bold),
                Dock = DockStyle.Top, Height = 54, Margin = new Padding(0, 0, 0, 6), Tag = key
            };
            // Each iteration's foreach variable is a fresh key, so every lambda navigates to its
            // own section.
            btn.Click += (_, _) => NavigateTo(key);
            navScroll.Controls.Add(btn);
            // Top-docked controls dock from the highest child index down. Moving each new button
            // to index 0 puts it below the ones already added, so the list reads top to bottom in
            // NavItems order.
            navScroll.Controls.SetChildIndex(btn, 0);
            _navButtons[key] = btn;
        }
        var footer = new Label
        {
            Text = "v" + AboutControl.AppVersion, ForeColor = Theme.TextFaint,
            Font = Theme.Ui(8.5f), Dock = DockStyle.Bottom, Height = 28,
            TextAlign = ContentAlignment.MiddleCenter
        };
        _sidebar.Controls.Add(footer);
        // Same docking rule for the sidebar: brand (index 4) docks at the top first, then tagline
        // under it, footer at the bottom, the 1-px edge on the right, and navScroll at index 0
        // fills whatever remains.
        _sidebar.Controls.SetChildIndex(navScroll, 0);
        _sidebar.Controls.SetChildIndex(edge, 1);
        _sidebar.Controls.SetChildIndex(footer, 2);
        _sidebar.Controls.SetChildIndex(tagline, 3);
        _sidebar.Controls.SetChildIndex(brand, 4);

        // header bar
        _headerBar.Dock = DockStyle.Top;
        _headerBar.AutoSize = true;
        _headerBar.BackColor = Theme.Bg;
        _headerBar.Padding = new Padding(24, 12, 24, 12);
        Controls.Add(_headerBar);
        _sectionDesc = new Label
        {
            Font = Theme.Ui(10f), ForeColor = Theme.TextDim, Dock = DockStyle.Top,
            AutoSize = true, Padding = new Padding(2, 6, 0, 0)
        };
        _sectionTitle = new Label
        {
            Font = Theme.Ui(17, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Top, AutoSize = true
        };
        // The description is added before the title, so the title gets the higher index and docks
        // first, putting it above the description.
        _headerBar.Controls.Add(_sectionDesc);
        _headerBar.Controls.Add(_sectionTitle);

        // status strip
        _statusStrip.BackColor = Theme.Bg2;
        _statusStrip.ForeColor = Theme.TextDim;
        _statusLabel = new ToolStripStatusLabel("Ready") { ForeColor = Theme.TextDim };
        _gpuLabel = new ToolStripStatusLabel("GPU: —")
            { ForeColor = Theme.TextFaint, Alignment = ToolStripItemAlignment.Right };
        _engineLabel = new ToolStripStatusLabel("Video engine: —")
            { ForeColor = Theme.TextFaint, Alignment = ToolStripItemAlignment.Right };
        _statusStrip.Items.Add(_statusLabel);
        _statusStrip.Items.Add(_gpuLabel);
        _statusStrip.Items.Add(_engineLabel);
        Controls.Add(_statusStrip);

        _content.Dock = DockStyle.Fill;
        _content.BackColor = Theme.Bg;
        _content.Padding = new Padding(20);
        Controls.Add(_content);
        // BringToFront gives the Fill panel index 0, so it docks last and takes only the space the
        // status strip, header and sidebar leave.
        _content.BringToFront();

        // sections — every one wrapped so a single broken section can't kill the app at startup;
        // a bad section shows an error panel and the rest of the app runs.
        AddSectionSafe("Library", () => new LibraryControl());
        AddSectionSafe("Sync", () => new SyncControl());
        AddSectionSafe("Convert", () => new ConvertControl());
        AddSectionSafe("View", () => new ViewControl());
        AddSectionSafe("Player", () => new PlayerControl());
        AddSectionSafe("Fly", () => new FlyControl());
        AddSectionSafe("Studio", () => new StudioControl());
        AddSectionSafe("FilmCraft", () => new Sections.FilmCraft.FilmCraftControl());
        AddSectionSafe("MovieMixer", () => new MovieMixerControl());
        AddSectionSafe("ClipSorter", () => new ClipSorterControl());
        AddSectionSafe("Utilities", () => new UtilitiesControl());
        AddSectionSafe("Toolbox", () => new ToolboxControl());
        AddSectionSafe("AiLab", () => new AiLabControl());
        AddSectionSafe("QuestShare", () => new QuestShareControl());
        AddSectionSafe("Control", () => new CameraControl());
        AddSectionSafe("Upload", () => new UploadControl());
        AddSectionSafe("Logs", () => new LogsControl());
        AddSectionSafe("About", () => new AboutControl());
        // Shows the first section before the theme loads; ThemeManager.Changed below recolours the
        // chrome whenever the theme changes.
        NavigateTo("Library");

        // theming
        ThemeManager.Load();
        ToastHost.Attach(this);
        // Only the form's own panels and header labels are recoloured by hand here;
        // Theme.ApplyDark then runs over the form's control tree, and Invalidate(true) repaints
        // the children as well.
        ThemeManager.Changed += () =>
        {
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            _sidebar.BackColor = Theme.Bg2;
            _headerBar.BackColor = Theme.Bg;
            _content.BackColor = Theme.Bg;
            _statusStrip.BackColor = Theme.Bg2;
            _sectionTitle.ForeColor = Theme.Text;
            _sectionDesc.ForeColor = Theme.TextDim;
            Theme.ApplyDark(this);
            Invalidate(true);
        };

        // tooltips on the nav buttons
        var tip = new ToolTip { BackColor = Theme.Bg2, ForeColor = Theme.Text };
        // NavItems and _navButtons come from the same table, so each button gets its description
        // as its tooltip.
        foreach (var (key, _, _, desc) in NavItems)
            if (_navButtons.TryGetValue(key, out var b))
                tip.SetToolTip(b, desc);

        // ⌘/Ctrl+K command palette + the keyboard-shortcut sheet (F1)
        KeyPreview = true;
        // Deliberately not awaited: the probe runs in the background while the constructor
        // finishes, and the method swallows its own exceptions.
        RefreshEngineStatusAsync();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks the key as handled so no focused control also receives it.
        if (keyData == (Keys.Control | Keys.K))
        {
            ShowPalette();
            return true;
        }
        if (keyData == Keys.F1)
        {
            using var dlg = new DordaRia.Controls.ShortcutHelpDialog();
            dlg.ShowDialog(this);
            return true;
        }
        // ⌘/Ctrl+, opens About; ⌘/Ctrl+1…9 jump between sections.
        if (keyData == (Keys.Control | Keys.Oemcomma))
        {
            NavigateTo("About");
            return true;
        }
        // Keys.Control is a high modifier bit and D1–D9 are consecutive codes, so this range holds
        // only Ctrl plus a digit. Ctrl+Shift+digit and Ctrl+Alt+digit fall outside it.
        if (keyData >= (Keys.Control | Keys.D1) && keyData <= (Keys.Control | Keys.D9))
        {
            // Masking with KeyCode strips the Ctrl bit. Ctrl+3 gives D3 − D1 = 2, which selects
            // NavItems[2], "Convert". Only the first nine sections can be reached this way.
            int idx = (int)(keyData & Keys.KeyCode) - (int)Keys.D1;
            if (idx < NavItems.Length)
            {
                NavigateTo(NavItems[idx].Key);
                return true;
            }
        }
        // S/C/F in the native player
        if (_active == "Player" && _sections.TryGetValue("Player", out var sec) &&
            sec is PlayerControl pc && (keyData == Keys.S || keyData == Keys.C ||
                                        keyData == Keys.F))
        {
            pc.HandlePlayerKey(keyData);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// The palette lists one entry per NavItems row, plus shortcut entries that open an existing
    /// section: About for appearance, Library for search, AI Lab for the two AI tools. The dialog
    /// is modal and is disposed when it closes.
    /// </summary>
    void ShowPalette()
    {
        var entries = new List<PaletteEntry>();
        foreach (var (key, label, glyph, desc) in NavItems)
            entries.Add(new PaletteEntry(glyph + "  " + label, desc, glyph, () => NavigateTo(key)));
        entries.Add(new PaletteEntry("🎨  Appearance settings", "Themes, accent color, text size",
            "🎨", () => NavigateTo("About")));
        entries.Add(new PaletteEntry("🔎  Smart search", "Search footage by meaning", "🔎",
            () => NavigateTo("Library")));
        entries.Add(new PaletteEntry("🤖  AI Auto-Chapters", "AI Lab: chapters from cuts", "📑",
            () => NavigateTo("AiLab")));
        entries.Add(new PaletteEntry("🌟  Highlight Reel 2.0", "AI Lab: best moments reel", "🌟",
            () => NavigateTo("AiLab")));
        using var pal = new DordaRia.Controls.CommandPalette(entries);
        pal.ShowDialog(this);
    }

    /// <summary>GPU and video engine can each take a minute on the very first run — keep the UI
    /// responsive and just report what ends up being ready.</summary>
    async Task RefreshEngineStatusAsync()
    {
        try
        {
            // After ConfigureAwait(false) the rest of the method runs on a thread-pool thread,
            // which is why the labels are updated through BeginInvoke below.
            await Task.Delay(1500).ConfigureAwait(false);
            string gpu;
            // The probe creates ONNX Runtime session options and appends the DirectML provider for
            // device 0. Any exception from that counts as no usable GPU, and the label reports a
            // CPU fallback.
            try
            {
                using var opts = new Microsoft.ML.OnnxRuntime.SessionOptions();
                opts.AppendExecutionProvider_DML(0);
                gpu = "GPU: DirectML ready";
            }
            catch { gpu = "GPU: CPU fallback"; }
            string sidecar = Directory.Exists(PythonSidecar.VenvDir) ? "sidecar: ready" : "sidecar: not set up";
            // The form can close during the delay. Any later failure, such as posting to a form
            // whose handle is gone, lands in the outer catch and is ignored.
            if (IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                // The whole text is replaced, with no "GPU: " prefix added as SetGpuStatus does.
                // Whichever of this and SetGpuStatus runs last decides what the label shows.
                _gpuLabel.Text = gpu + " · " + sidecar;
                // The engine label only checks whether the ffmpeg file exists yet: present means
                // "ready", absent means "downloading…".
                _engineLabel.Text = "Video engine: " +
                    (File.Exists(ToolPaths.FfmpegPath) ? "ready" : "downloading…");
            }));
        }
        catch { }
    }

    /// <summary>Build a section control, and if its constructor throws, show a small error panel
    /// instead of letting one broken section kill the whole app at startup. The rest of the app
    /// keeps working; the logs say what broke.</summary>
    void AddSectionSafe(string key, Func<UserControl> factory)
    {
        UserControl ctl;
        // The factory is called inside the try so that an exception thrown by a section's
        // constructor is caught here.
        try { ctl = factory(); }
        catch (Exception ex)
        {
            Program.Log($"Section '{key}' failed to construct and was replaced with an error panel: {ex}");
            ctl = SectionErrorPanel(key, ex);
        }
        // A working control and an error panel are registered the same way, so every key in the
        // list always has an entry in _sections.
        AddSection(key, ctl);
    }

    /// <summary>Keep this dependency-free (builtin Label/TextBox only): it has to be
    /// constructible from <see cref="AddSectionSafe"/> with no risk of the fallback itself
    /// being the thing that throws.</summary>
    static UserControl SectionErrorPanel(string key, Exception ex) => new()
    {
        Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(40),
        Controls =
        {
            new TextBox
            {
                // Child docking runs from the highest index down. The heading (last, index 2)
                // docks at the top, the note docks under it, and this text box, holding the full
                // exception text, fills the rest.
                Text = ex.ToString(), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = Theme.Ui(9f), ForeColor = Theme.TextDim, BackColor = Theme.Bg2, Dock = DockStyle.Fill
            },
            new Label
            {
                Text = "The rest of the app works fine. Details were written to the startup log.",
                Font = Theme.Ui(10f), ForeColor = Theme.TextDim, Dock = DockStyle.Top, Height = 30
            },
            new Label
            {
                Text = "⚠ The " + key + " section couldn't load", Font = Theme.Ui(16, FontStyle.Bold),
                ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 48
            }
        }
    };

    void AddSection(string key, UserControl control)
    {
        control.Dock = DockStyle.Fill;
        // Sections start hidden; only NavigateTo makes one visible.
        control.Visible = false;
        _content.Controls.Add(control);
        _sections[key] = control;
    }

    public void NavigateTo(string key)
    {
        // An unknown key is ignored and leaves the current section, header and status unchanged.
        if (!_sections.TryGetValue(key, out var section)) return;

        // let the outgoing section pause its background work (viewport, etc.) to free the GPU
        if (_active != "" && _sections.TryGetValue(_active, out var old) &&
            old is ISectionLifecycle oldLife)
        {
            // A failing OnHide is ignored so that it cannot block the switch. Navigating to the
            // section already shown still calls OnHide on it before OnShow.
            try { oldLife.OnHide(); } catch { }
        }

        _active = key;
        foreach (var kv in _sections) kv.Value.Visible = kv.Key == key;
        foreach (var kv in _navButtons) kv.Value.Selected = kv.Key == key;
        // Every key registered in the constructor also appears in NavItems, so First finds a match
        // for any key that passed the lookup above.
        var nav = NavItems.First(n => n.Key == key);
        _sectionTitle.Text = nav.Glyph + "  " + nav.Label;
        _sectionDesc.Text = nav.Desc;

        // If OnShow throws, the new section stays visible and active. Only the status text changes
        // to report the failure, and the "ready" message is skipped.
        if (section is ISectionLifecycle life)
        {
            try { life.OnShow(); }
            catch (Exception ex)
            {
                Program.Log($"Section '{key}' failed to start when shown: {ex}");
                SetStatus(nav.Label + " couldn't start — details are in the startup log.");
                return;
            }
        }
        SetStatus(nav.Label + " ready.");
    }

    /// <summary>Open a photo straight in the 360 Viewer</summary>
    public void OpenInView(string photoPath)
    {
        NavigateTo("View");
        // AddSectionSafe registers every key, so the indexer finds "View". If it was replaced by
        // an error panel, the type test fails and the photo is not loaded.
        if (_sections["View"] is ViewControl vc) vc.LoadPhoto(photoPath);
    }

    /// <summary>Load a photo or video straight in the Flight viewer</summary>
    public void OpenInFly(string mediaPath)
    {
        NavigateTo("Fly");
        if (_sections["Fly"] is FlyControl fc) fc.LoadMedia(mediaPath);
    }

    /// <summary>Open a video in the native player</summary>
    public void OpenInPlayer(string mediaPath)
    {
        NavigateTo("Player");
        // The load task is discarded, not awaited, so this returns as soon as loading has started.
        if (_sections["Player"] is PlayerControl pc) _ = pc.LoadVideoAsync(mediaPath);
    }

    /// <summary>Queue a native .360 for conversion — lands on the Convert screen with it staged</summary>
    public void SendToConvert(string mediaPath)
    {
        NavigateTo("Convert");
        // Same pattern: if Convert failed to build, the user still lands on its error panel but
        // nothing is queued.
        if (_sections["Convert"] is ConvertControl cc) cc.EnqueueFiles(new[] { mediaPath });
    }

    /// <summary>Hand a list of shots to the Movie Mixer — lands on the Movie Mixer with them added.</summary>
    public void SendToMovieMixer(List<Sections.AiEdit.MixerShot> shots)
    {
        NavigateTo("MovieMixer");
        if (_sections["MovieMixer"] is MovieMixerControl mm) mm.AddShots(shots);
    }

    public void SetStatus(string text)
    {
        // When called off the UI thread, this re-posts itself to the UI thread through BeginInvoke
        // without waiting, and the label is set there.
        if (InvokeRequired) { BeginInvoke(new Action(() => SetStatus(text))); return; }
        _statusLabel.Text = text;
    }

    /// <summary>The viewer hides everything except the video area so it feels like a real tool</summary>
    public void SetChromeVisible(bool visible)
    {
        if (InvokeRequired) { BeginInvoke(new Action(() => SetChromeVisible(visible))); return; }
        // With the sidebar, header and status strip hidden, the Fill-docked content panel grows to
        // the whole client area.
        _sidebar.Visible = visible;
        _headerBar.Visible = visible;
        _statusStrip.Visible = visible;
    }

    public void SetEngineStatus(string text)
    {
        if (InvokeRequired) { BeginInvoke(new Action(() => SetEngineStatus(text))); return; }
        _engineLabel.Text = "Video engine: " + text;
    }

    /// <summary>
    /// Maps the flag onto the string overload, so the label reads "Video engine: ready" or "Video
    /// engine: not ready".
    /// </summary>
    public void SetEngineStatus(bool ready) => SetEngineStatus(ready ? "ready" : "not ready");

    /// <summary>Which GPU the fast AI path landed on — the first question in any bug report.</summary>
    public void SetGpuStatus(string text)
    {
        if (InvokeRequired) { BeginInvoke(new Action(() => SetGpuStatus(text))); return; }
        _gpuLabel.Text = "GPU: " + text;
    }

    /// <summary>
    /// Row order sets the sidebar order, the Ctrl+1–9 targets and the palette order. Key must match
    /// an AddSectionSafe key. Label and Glyph form the button and header title, and Desc is used as
    /// the tooltip, the header subtitle and the palette hint.
    /// </summary>
    static readonly (string Key, string Label, string Glyph, string Desc)[] NavItems =
    {
        ("Library", "Library", "🗂", "Your footage library: browse, search, inspect, dedupe."),
        ("Sync", "Sync", "⇅", "Offload the camera: copy, verify, organize, clean up."),
        ("Convert", "Convert", "🎬", "GoPro .360 → 8K equirectangular MP4 for Insta360 Studio."),
        ("View", "View", "🌐", "360° photo viewer — open GoPro shots directly, no converting."),
        ("Player", "Player", "▶", "Video player — double-click any video in the Library to watch it here."),
        ("Fly", "Fly", "🛸", "Walk or fly a drone inside your 360 photos and videos."),
        ("Studio", "Studio", "🎞", "Built-in 360° video editor: timeline, camera keyframes, AI tracking, captions."),
        ("FilmCraft", "FilmCraft Editor", "✂", "Pro multitrack NLE powered by the FilmCraft engine: razor, ripple, roll, markers, NVENC export."),
        ("MovieMixer", "Movie Mixer", "🎬", "AI drafts a movie from your clips — tap cards to keep, reorder, trim, render."),
        ("ClipSorter", "Clip Sorter", "🗂\uFE0F", "Swipe through every shot: keep the gold, skip the rest."),
        ("Utilities", "Utilities", "🧰", "33 pro video tools: reframe, bullet time, tripod remover, GPS overlay and more."),
        ("Toolbox", "Toolbox", "🧪", "20 NEW workflow tools: quick cut, GIF maker, timelapse, chapters, presets and more."),
        ("AiLab", "AI Lab", "🤖", "On-device AI: auto-chapters, highlight reels, transcription, smart search and more."),
        ("QuestShare", "Quest Share", "🥽", "Stream your videos to Quest 3 over Wi-Fi — enter the address on your headset."),
        ("Control", "Control", "🎮", "Remote-control the camera over Bluetooth: record, photo, settings."),
        ("Upload", "Upload", "☁\uFE0F", "Upload 360° videos to YouTube with the right metadata."),
        ("Logs", "Logs", "📋", "Every log file in one place: startup, convert, utilities, updates."),
        ("About", "About", "ℹ\uFE0F", "About DordaRia: version, updates, and release log.")
    };
}
