/*
 * Hosts a 360 photo or video viewer in which the user flies a drone or walks inside a textured
 * sphere and steers through six rings. A path or a drop goes through LoadMedia to
 * BeginSessionAsync, which checks the file, opens a VideoPipe for videos, then waits in
 * TryBeginPendingStart until the GL control has loaded. Only then does InitGlAndStart build
 * shaders, meshes and the world texture, start the decode pump and hook Application.Idle. Idle
 * turns run Frame, which does fixed-step physics and ring checks, uploads the newest decoded frame
 * and draws. The pump thread and the UI share only the frame buffers behind _frameLock, and
 * TeardownSession undoes these steps and returns to the start overlay.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.WinForms;
using DordaRia.Controls;
using PixelFormat = OpenTK.Graphics.OpenGL4.PixelFormat;
using Vector3 = OpenTK.Mathematics.Vector3;

namespace DordaRia.Sections;

/// <summary>
/// UI section implementing ISectionLifecycle; hiding the section ends any running session through
/// OnHide.
/// </summary>
public sealed class FlyControl : UserControl, ISectionLifecycle
{
    /// <summary>
    /// Win32 message peek used by the Windows idle loop; with the remove flag at 0 it only reports
    /// whether a message is waiting and leaves the message in the queue.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    /// <summary>
    /// Field order follows the Win32 MSG record so the marshalled out parameter fits; the caller
    /// discards its contents.
    /// </summary>
    private struct MSG
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int PtX;
        public int PtY;
    }

    /// <summary>
    /// Radius of the world sphere mesh, also passed to both physics steps as the movement boundary.
    /// </summary>
    private const float WorldRadius = 90f;
    /// <summary>
    /// Radius of the ground disc mesh; the grid shader's fade also ends at 85.
    /// </summary>
    private const float GroundRadius = 85f;
    /// <summary>
    /// Physics step length: 120 steps per simulated second, whatever the render rate.
    /// </summary>
    private const double FixedDt = 1.0 / 120.0;

    private readonly Panel _startOverlay;
    private readonly DropZone _dropZone;
    private readonly Label _statusLabel;
    private readonly GLControl _gl;
    private readonly Panel _hud;
    private readonly Label _hudSpeed, _hudAlt, _hudMode, _hudFps, _hudRings, _hudZoom, _hudProj;
    private readonly ModernButton _modeButton, _closeButton, _stopButton, _fsButton, _projButton;
    private readonly Label _fsHint;
    private readonly ModernCard _helpCard;
    private readonly Label _banner;
    private readonly ToolTip _tips;

    /// <summary>
    /// True while the right mouse button is held; it adds forward thrust in fly mode and forward
    /// walking in walk mode.
    /// </summary>
    private bool _rmbFly;
    private bool _isFullscreen;

    /// <summary>
    /// Set once the GLControl's Load event has fired; one half of the condition
    /// TryBeginPendingStart waits for.
    /// </summary>
    private bool _glLoadFired;
    /// <summary>
    /// True from the end of InitGlAndStart until TeardownSession deletes the GL objects; it guards
    /// the frame loop and blocks a second initialisation.
    /// </summary>
    private bool _glReady;
    // Set when a session is ready but the GL control hasn't loaded yet — the GL start
    // waits until both have happened.
    private bool _pendingGlStart;
    /// <summary>
    /// Gates the frame loop, wheel zoom and entering fullscreen; cleared by teardown or by a failed
    /// buffer swap.
    /// </summary>
    private bool _running;

    /// <summary>
    /// Created in InitGlAndStart with the GL context current and deleted by DeleteGlResources,
    /// which also needs that context.
    /// </summary>
    private Shader? _progTex, _progLit, _progGrid;
    private GlMesh? _sphereMesh, _discMesh, _ringMesh;
    private DroneAssembly? _droneAsm;
    /// <summary>
    /// GL name of the world texture; 0 means none exists, which UploadVideoFrame and
    /// DeleteGlResources both check.
    /// </summary>
    private int _texSphere;

    private string? _mediaPath;
    private bool _isVideo;
    private VideoPipe? _videoPipe;
    /// <summary>
    /// Resolved ffmpeg executable, kept so a projection change can reopen the pipe without
    /// resolving it again.
    /// </summary>
    private string? _ffmpegPath;
    /// <summary>
    /// Projection forced by the user; reset to Auto for every new session.
    /// </summary>
    private InputFormat _projOverride = InputFormat.Auto;
    /// <summary>
    /// Background decode loop with its own cancellation source, separate from the session source so
    /// the pump can be replaced on its own.
    /// </summary>
    private Task? _pumpTask;
    private CancellationTokenSource? _pumpCts;
    /// <summary>
    /// Cancelled by TeardownSession so that a BeginSessionAsync still awaiting ffmpeg or the pipe
    /// stops before touching the UI.
    /// </summary>
    private CancellationTokenSource? _sessionCts;
    /// <summary>
    /// Guards _frontFrame and _frameDirty, the only state shared between the pump thread and the UI
    /// thread.
    /// </summary>
    private readonly object _frameLock = new();
    /// <summary>
    /// Latest complete decoded frame, handed over by swapping arrays rather than copying bytes.
    /// </summary>
    private byte[] _frontFrame = new byte[VideoPipe.FrameSize];
    private byte[] _uploadFrame = new byte[VideoPipe.FrameSize]; // the UI's own: the frame it uploads, never the pump's
    /// <summary>
    /// Set by the pump when _frontFrame holds a frame the UI has not uploaded yet.
    /// </summary>
    private bool _frameDirty;
    /// <summary>
    /// Set first thing in Dispose so later calls, such as a queued LoadMedia or ShowVideoDied,
    /// return early.
    /// </summary>
    private bool _disposed;

    private bool _flyMode = true;
    /// <summary>
    /// Drone and walker states are replaced whole by each physics step; both persist, so switching
    /// modes keeps each body's position.
    /// </summary>
    private DroneState _drone;
    private WalkState _walk;
    /// <summary>
    /// Walker position at the last HUD refresh, used to estimate walking speed from the distance
    /// moved.
    /// </summary>
    private System.Numerics.Vector3 _lastWalkPos;
    private float _walkSpeedShown;
    /// <summary>
    /// Keys currently held, filled by KeyDown and emptied by KeyUp; the physics step polls this set
    /// instead of reacting to events.
    /// </summary>
    private readonly HashSet<Keys> _keys = new();
    /// <summary>
    /// Extra chase-camera pitch from vertical dragging in fly mode, clamped to ±0.6.
    /// </summary>
    private float _camPitch;
    /// <summary>
    /// Vertical field of view in degrees, kept within 25–110 by ApplyZoom.
    /// </summary>
    private float _fovDeg = 75f;
    private bool _dragging;
    private Point _lastMouse;
    private Ring[] _rings = Array.Empty<Ring>();
    /// <summary>
    /// Per-ring highlight level, set to 1 on a pass and decayed toward 0 each frame; its six slots
    /// line up with the six rings ResetGame creates.
    /// </summary>
    private readonly float[] _ringFlash = new float[6];
    private int _ringsPassed;
    /// <summary>
    /// Clock time in seconds at which the banner hides; -1 means no hide is pending.
    /// </summary>
    private double _bannerUntil = -1;

    /// <summary>
    /// Drives frame timing, banner timeouts and the fps counter; restarted when the GL start
    /// finishes.
    /// </summary>
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Time not yet simulated that carries over between frames, consumed in FixedDt slices.
    /// </summary>
    private double _accum;
    private double _lastFrameT;
    private double _fpsT;
    private int _fpsFrames;
    private int _fps;
    private double _hudT;
    /// <summary>
    /// Rotor spin angle in radians, advanced with real time so the rotors keep turning even when no
    /// physics step runs in a frame.
    /// </summary>
    private float _rotorAngle;

    /// <summary>
    /// Direction toward the light for the lit shader, normalised once here.
    /// </summary>
    private readonly Vector3 _lightDir = Vector3.Normalize(new Vector3(0.4f, 0.85f, 0.35f));
    private readonly Vector3 _gold = new(1.0f, 0.72f, 0.18f);

    /// <summary>
    /// Builds every child control up front; the start overlay, GL view, HUD, fullscreen hint, help
    /// card and banner last as long as this control and are only shown or hidden.
    /// </summary>
    public FlyControl()
    {
        // Layout is written for 96 DPI and scaled from there.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        BackColor = Theme.Bg;
        _tips = new ToolTip();

        // Start overlay: icon + instructions + Browse.
        _startOverlay = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(72) };
        _dropZone = new DropZone { Dock = DockStyle.Fill, AllowDrop = true };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            BackColor = Color.Transparent,
            Padding = new Padding(24)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));  // top flex
        // The four auto-sized rows hold the icon, title, subtitle and Browse host; the two 50%
        // rows split the leftover height, so those four rows sit vertically centred.
        foreach (var _ in new[] { 1, 2, 3, 4 }) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));  // bottom flex

        var icon = new Label
        {
            Text = "🛸", Font = Theme.Ui(52, FontStyle.Regular), ForeColor = Theme.TextFaint,
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomCenter, BackColor = Color.Transparent
        };
        var title = new Label
        {
            Text = "Drop a 360 photo or video here — or click to browse",
            Font = Theme.Ui(13, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopCenter, BackColor = Color.Transparent,
            Padding = new Padding(0, 14, 0, 0)
        };
        var subtitle = new Label
        {
            Text = "Fly a drone or walk around inside your GoPro Max 2 shots.\nFly: WASD + mouse • Walk: 1.7 m eye height • H shows all controls",
            Font = Theme.Ui(10), ForeColor = Theme.TextDim, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopCenter, BackColor = Color.Transparent,
            Padding = new Padding(0, 8, 0, 0)
        };
        foreach (var l in new[] { icon, title, subtitle }) l.AutoSize = true; // Mono gives AutoSize rows only a fixed label's set 23 px
        var browse = new ModernButton
        {
            Style = ModernButtonStyle.Primary, Text = "Browse…", Glyph = "📂",
            Size = new Size(180, 44), Anchor = AnchorStyles.None, TabStop = false
        };
        browse.Click += (_, _) => BrowseMedia();

        // Place Browse in its own flex-row container so it centres in the column.
        var browseHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Height = 60 };
        browseHost.Controls.Add(browse);
        // The host's width is not final until docking lays it out, so the position is computed
        // again on every resize.
        browse.Location = new Point((browseHost.Width - browse.Width) / 2, 8);
        browseHost.Resize += (_, _) => browse.Location = new Point((browseHost.Width - browse.Width) / 2, 8);

        var spacer1 = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        var spacer2 = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };

        layout.Controls.Add(spacer1, 0, 0);
        layout.Controls.Add(icon, 0, 1);
        layout.Controls.Add(title, 0, 2);
        layout.Controls.Add(subtitle, 0, 3);
        layout.Controls.Add(browseHost, 0, 4);
        layout.Controls.Add(spacer2, 0, 5);
        _dropZone.Controls.Add(layout);
        _dropZone.DragEnter += OnDropZoneDragEnter;
        _dropZone.DragLeave += (_, _) => _dropZone.DragHighlight = false;
        _dropZone.DragDrop += OnDropZoneDrop;
        // Drag events go to the control under the cursor, so every nested child also accepts drops
        // and forwards them to the same handlers; without this, a drop on the title or icon would
        // do nothing.
        foreach (Control c in AllDescendants(_dropZone))
        {
            c.AllowDrop = true;
            c.DragEnter += OnDropZoneDragEnter;
            c.DragLeave += (_, _) => _dropZone.DragHighlight = false;
            c.DragDrop += OnDropZoneDrop;
        }
        // Whole drop zone is also clickable to open the file picker.
        _dropZone.Click += (_, _) => BrowseMedia();
        // Only the layout's direct children get click handlers here; the Browse button has its
        // own.
        foreach (Control c in layout.Controls) c.Click += (_, _) => BrowseMedia();

        Theme.Tip(_tips, _dropZone, "Drop a 360 photo (.jpg/.png) or video (.mp4/.mov/.360), or click to browse.");

        _statusLabel = new Label
        {
            Text = "Pick a 360 photo or video to start flying.",
            Font = Theme.Ui(10), ForeColor = Theme.TextDim, Dock = DockStyle.Bottom, Height = 34,
            TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent
        };
        _startOverlay.Controls.Add(_dropZone);
        _startOverlay.Controls.Add(_statusLabel);
        Controls.Add(_startOverlay);

        // Asks for a 3.3 core, forward-compatible context with a 24-bit depth buffer, which the
        // version 330 shaders and the depth-tested drawing depend on.
        _gl = new GLControl(new GLControlSettings
        {
            APIVersion = new Version(3, 3),
            Profile = ContextProfile.Core,
            Flags = ContextFlags.ForwardCompatible,
            DepthBits = 24
        })
        {
            // Hidden until a session is ready; making it visible lets its handle, context and Load
            // event come into being.
            Dock = DockStyle.Fill,
            Visible = false,
            TabStop = true
        };
        _gl.Load += OnGlControlLoad;
        _gl.KeyDown += OnGlKeyDown;
        _gl.KeyUp += OnGlKeyUp;
        // Marks every key as an input key so arrows and other navigation keys reach KeyDown
        // instead of moving focus.
        _gl.PreviewKeyDown += (_, e) => e.IsInputKey = true;
        _gl.MouseDown += OnGlMouseDown;
        _gl.MouseMove += OnGlMouseMove;
        _gl.MouseUp += OnGlMouseUp;
        _gl.MouseWheel += OnGlMouseWheel;
        Theme.Tip(_tips, _gl, "Left-drag to steer • hold right mouse to fly • wheel = zoom • X = stop • F11 = fullscreen • H for help • Esc to go back");
        Controls.Add(_gl);

        // Hidden until a session starts; docked to the top so the GL view fills the space below
        // it.
        _hud = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Bg, Visible = false };
        // With Dock, the control added last is laid out first, so the rings label, added last,
        // ends up at the far left of the bar.
        _hudRings = HudLabel(Color.FromArgb(255, 200, 90), 130);
        _hudSpeed = HudLabel(Theme.Text, 130);
        _hudAlt = HudLabel(Theme.Text, 120);
        _hudMode = HudLabel(Theme.Accent, 110);
        _hudFps = HudLabel(Theme.TextDim, 90);
        _hudZoom = HudLabel(Theme.TextDim, 100);
        _hudZoom.Text = "🔍 75°";
        _hudProj = HudLabel(Theme.TextDim, 140);
        _hudProj.Text = "📽 Auto";
        Theme.Tip(_tips, _hudProj, "Detected video projection — use the Projection button to override it");
        _hud.Controls.Add(_hudZoom);
        _hud.Controls.Add(_hudProj);
        _hud.Controls.Add(_hudFps);
        _hud.Controls.Add(_hudMode);
        _hud.Controls.Add(_hudAlt);
        _hud.Controls.Add(_hudSpeed);
        _hud.Controls.Add(_hudRings);

        // Right-aligned button cluster: Mode | Stop | Full | Projection | Start.
        _closeButton = new ModernButton
        {
            Style = ModernButtonStyle.Secondary, Text = "✕ Start", Glyph = "",
            Size = new Size(104, 34), Dock = DockStyle.Right, TabStop = false
        };
        // Ends the session and brings back the start overlay.
        _closeButton.Click += (_, _) => TeardownSession();
        Theme.Tip(_tips, _closeButton, "Back to the start screen (Esc)");

        _modeButton = new ModernButton
        {
            Style = ModernButtonStyle.Secondary, Text = "Mode: Fly", Glyph = "🔁",
            Size = new Size(128, 34), Dock = DockStyle.Right, TabStop = false
        };
        _modeButton.Click += (_, _) => ToggleMode();
        Theme.Tip(_tips, _modeButton, "Switch between drone flight and walking");

        _stopButton = new ModernButton
        {
            Style = ModernButtonStyle.Secondary, Text = "⏹ Stop", Glyph = "",
            Size = new Size(104, 34), Dock = DockStyle.Right, TabStop = false
        };
        _stopButton.Click += (_, _) => StopMotion();
        Theme.Tip(_tips, _stopButton, "Kill all motion — hover in place (X)");

        _fsButton = new ModernButton
        {
            Style = ModernButtonStyle.Secondary, Text = "⛶ Full", Glyph = "",
            Size = new Size(104, 34), Dock = DockStyle.Right, TabStop = false
        };
        _fsButton.Click += (_, _) => ToggleFullscreen();
        Theme.Tip(_tips, _fsButton, "Hide the app chrome for a full-view flight (F11, Esc to exit)");

        _projButton = new ModernButton
        {
            Style = ModernButtonStyle.Secondary, Text = "📽 Projection", Glyph = "",
            Size = new Size(128, 34), Dock = DockStyle.Right, TabStop = false
        };
        _projButton.Click += (_, _) => ShowProjectionDialog();
        Theme.Tip(_tips, _projButton, "Override the auto-detected video projection if the world looks warped");

        // Thin transparent panels space out the right-docked buttons; the 10-pixel one added last
        // sits against the right edge.
        _hud.Controls.Add(_closeButton);
        _hud.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.Transparent });
        _hud.Controls.Add(_modeButton);
        _hud.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.Transparent });
        _hud.Controls.Add(_stopButton);
        _hud.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.Transparent });
        _hud.Controls.Add(_fsButton);
        _hud.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.Transparent });
        _hud.Controls.Add(_projButton);
        _hud.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10, BackColor = Color.Transparent });
        Controls.Add(_hud);

        // Placed at the bottom-right corner when fullscreen starts; its anchors keep it there on
        // resize.
        _fsHint = new Label
        {
            Text = "Esc — exit fullscreen",
            Font = Theme.Ui(10f, FontStyle.Bold), ForeColor = Color.White,
            BackColor = Color.FromArgb(120, 10, 14, 20),
            AutoSize = true, Visible = false,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        Controls.Add(_fsHint);

        // Auto-sized between 520 and 600 pixels wide; shown and centred by the H key.
        _helpCard = new ModernCard { AutoSize = true, MinimumSize = new Size(520, 0), MaximumSize = new Size(600, 0), Visible = false, BackColor = Theme.Bg2 };
        var helpText = new Label
        {
            Dock = DockStyle.Fill, AutoSize = true, BackColor = Color.Transparent, ForeColor = Theme.Text,
            Font = Theme.Ui(10.5f), Padding = new Padding(20),
            Text = "FLY MODE — drone with chase camera\n" +
                   "  W / S ................ thrust forward / back\n" +
                   "  A / D ................ strafe left / right\n" +
                   "  ← / → ................ turn\n" +
                   "  Space / C ............ climb / descend\n" +
                   "  Drag left mouse ...... steer heading\n" +
                   "  Hold right mouse ..... fly forward\n" +
                   "  Mouse wheel .......... zoom in / out\n" +
                   "  + / - ................ zoom in / out\n" +
                   "  X .................... stop (hover)\n\n" +
                   "WALK MODE — 1.7 m eye height\n" +
                   "  W A S D .............. move around\n" +
                   "  Drag left mouse ...... look around\n" +
                   "  Hold right mouse ..... walk forward\n\n" +
                   "  H .................... toggle this help\n" +
                   "  F .................... switch fly / walk\n" +
                   "  F11 .................. fullscreen\n" +
                   "  Esc .................. exit fullscreen / back to start\n\n" +
                   "Fly through all 6 golden rings to complete the course.\n" +
                   "Tip: click the 3D view if the keys stop responding."
        };
        _helpCard.Controls.Add(helpText);
        Controls.Add(_helpCard);

        // Serves both the course-complete message and short status flashes; FlashBanner replaces
        // its text.
        _banner = new Label
        {
            Size = new Size(560, 76), Visible = false, BackColor = Theme.Bg2,
            ForeColor = Color.FromArgb(255, 205, 95), Font = Theme.Ui(20, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter,
            Text = "🏁 Course complete!"
        };
        Controls.Add(_banner);
    }

    /// <summary>
    /// Builds one left-docked, bold HUD label with the given colour and width.
    /// </summary>
    private Label HudLabel(Color fg, int width) => new()
    {
        ForeColor = fg, Font = Theme.Ui(10.5f, FontStyle.Bold), Dock = DockStyle.Left, Width = width,
        TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent, Padding = new Padding(12, 0, 0, 0)
    };

    // ---------------- Lifecycle ----------------

    /// <summary>External entry: load this 360 photo or video and fly it.</summary>
    public void LoadMedia(string path)
    {
        if (_disposed || IsDisposed) return;
        // Can be called from any thread: BeginInvoke queues the same call on the UI thread and
        // returns, and the queued call passes the checks again.
        if (InvokeRequired) { BeginInvoke(new Action<string>(LoadMedia), path); return; }
        // The task is discarded; BeginSessionAsync catches its own failures and reports them
        // through the status label.
        _ = BeginSessionAsync(path);
    }

    public void OnShow() { }

    /// <summary>
    /// Leaving the section stops decoding and frees the GL objects instead of leaving them running
    /// in the background.
    /// </summary>
    public void OnHide() => TeardownSession();

    protected override void Dispose(bool disposing)
    {
        // The flag makes a second Dispose call skip the teardown.
        if (disposing && !_disposed)
        {
            _disposed = true;
            TeardownSession();
            _tips.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Keeps the banner centred 90 pixels from the top and the help card in the middle when the
        // control changes size; hidden ones are placed when they are next shown.
        if (_banner.Visible) _banner.Location = new Point((Width - _banner.Width) / 2, 90);
        if (_helpCard.Visible) _helpCard.Location = new Point((Width - _helpCard.Width) / 2, (Height - _helpCard.Height) / 2);
    }

    // ---------------- Browsing + drop (start overlay) ----------------

    private void BrowseMedia()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Open a 360 photo or video",
            Filter = "360 media|*.jpg;*.jpeg;*.png;*.mp4;*.mov;*.360|Photos|*.jpg;*.jpeg;*.png|Videos|*.mp4;*.mov;*.360",
        };
        // A chosen file goes down the same LoadMedia path as a drop.
        if (dlg.ShowDialog(this) == DialogResult.OK) LoadMedia(dlg.FileName);
    }

    private void OnDropZoneDragEnter(object? sender, DragEventArgs e)
    {
        // Only file-list drags light up the zone and get the copy cursor; other data shows the
        // no-drop cursor.
        bool has = e.Data?.GetDataPresent(DataFormats.FileDrop) == true;
        _dropZone.DragHighlight = has;
        e.Effect = has ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void OnDropZoneDrop(object? sender, DragEventArgs e)
    {
        _dropZone.DragHighlight = false;
        // Only the first of several dropped files is loaded.
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            LoadMedia(files[0]);
    }

    /// <summary>
    /// Depth-first walk over every nested child, yielding each parent before its descendants; the
    /// root itself is not yielded.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Control> AllDescendants(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in AllDescendants(c)) yield return d;
        }
    }

    /// <summary>
    /// Can be called from the pump or from a progress callback, so it marshals to the UI thread;
    /// every message is also written to the app log under "fly".
    /// </summary>
    private void ShowStatus(string text)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action<string>(ShowStatus), text); return; }
        _statusLabel.Text = text;
        AppLog.Write("fly", text);
    }

    /// <summary>ffmpeg resolving, picker, or pipe open can block long — never on the UI thread.</summary>
    private async Task BeginSessionAsync(string path)
    {
        TeardownSession(); // clean any previous session (stops pump + disposes pipe)

        // Bad paths and unsupported extensions leave the start overlay up with a message;
        // ToLowerInvariant makes the extension check case-insensitive.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            ShowStatus("That file doesn't exist anymore. Pick another one.");
            return;
        }

        string ext = Path.GetExtension(path).ToLowerInvariant();
        bool isImage = ext is ".jpg" or ".jpeg" or ".png";
        bool isVideo = ext is ".mp4" or ".mov" or ".360";
        if (!isImage && !isVideo)
        {
            ShowStatus("Fly needs a 360 photo (.jpg/.png) or a 360 video (.mp4/.mov/.360).");
            return;
        }

        // A fresh token per session; teardown cancels it, and the checks after each await keep an
        // abandoned load from revealing the GL view.
        _sessionCts = new CancellationTokenSource();
        var ct = _sessionCts.Token;
        _mediaPath = path;
        _isVideo = isVideo;
        _projOverride = InputFormat.Auto;
        // The projection dialog only applies to videos.
        _projButton.Enabled = isVideo;
        ShowStatus(isVideo ? "Starting the video engine…" : "Loading photo…");

        // Photos await nothing here, so for them the method runs straight through; for videos the
        // continuations come back to the UI thread, where LoadMedia started the call.
        try
        {
            if (isVideo)
            {
                // Progress reports go to ShowStatus, so each lookup or download step shows in the
                // status line.
                _ffmpegPath = await ToolPaths.EnsureFfmpegAsync(new Progress<string>(ShowStatus), ct);
                ct.ThrowIfCancellationRequested();
                _videoPipe = await VideoPipe.OpenAsync(_ffmpegPath, path, _projOverride, ct);
                UpdateProjLabel();
                (ParentForm as MainForm)?.SetEngineStatus(ready: true);
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            ShowStatus("Couldn't open that file: " + ex.Message);
            // Clearing the path keeps the projection dialog from opening for a file that never
            // loaded.
            _mediaPath = null;
            return;
        }

        // A teardown or disposal during the awaits means the start overlay must stay.
        if (ct.IsCancellationRequested || IsDisposed) return;
        // The flag marks the session as ready; the GL view is shown next, and TryBeginPendingStart
        // proceeds only once Load has also fired, which may happen now or later.
        _pendingGlStart = true;
        _startOverlay.Visible = false;
        _gl.Visible = true;
        _hud.Visible = true;
        // The HUD, help card and banner are raised above the GL view so they draw over it.
        _hud.BringToFront();
        _helpCard.BringToFront();
        _banner.BringToFront();
        TryBeginPendingStart();
    }

    /// <summary>
    /// Shows whether the projection was detected or forced, and which one the open pipe uses;
    /// anything other than Eac360, including no pipe, reads as Equirect.
    /// </summary>
    private void UpdateProjLabel()
    {
        string name = _videoPipe?.Format == InputFormat.Eac360 ? "EAC" : "Equirect";
        string mode = _projOverride == InputFormat.Auto ? "Auto" : "Manual";
        if (_hudProj.IsDisposed) return;
        _hudProj.Text = $"📽 {mode}: {name}";
    }

    private void ShowProjectionDialog()
    {
        // Photos and failed loads have no projection to change.
        if (!_isVideo || _mediaPath == null) return;

        using var dlg = new Form
        {
            Text = "Video projection", StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, ShowIcon = false, ClientSize = new Size(400, 320),
            BackColor = Theme.Bg, ForeColor = Theme.Text, AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new SizeF(96f, 96f),
            MinimumSize = new Size(400, 320)
        };
        var card = new ModernCard { Dock = DockStyle.Fill, Padding = new Padding(16) };
        dlg.Controls.Add(card);

        var heading = new Label
        {
            Text = "How is this video laid out?", Font = Theme.Ui(12, FontStyle.Bold),
            ForeColor = Theme.Text, AutoSize = true, Dock = DockStyle.Top
        };
        card.Controls.Add(heading);

        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(0, 12, 0, 0), BackColor = Color.Transparent
        };
        card.Controls.Add(flow);

        var radios = new System.Collections.Generic.List<RadioButton>();
        // Each row pairs a format with its caption and hint; the format travels on the radio
        // button's Tag.
        var rows = new[]
        {
            (InputFormat.Auto, "Auto-detect (recommended)", "Reads the file and picks the projection itself."),
            (InputFormat.EquirectPassthrough, "Equirectangular 360°", "Standard 2:1 panorama — YouTube, Insta360 exports."),
            (InputFormat.Eac360, "GoPro EAC (.360)", "GoPro Max / Max 2 equi-angular cubemap layout.")
        };

        foreach (var (fmt, caption, hint) in rows)
        {
            var rb = new RadioButton
            {
                Text = caption, Font = Theme.Ui(10.5f), ForeColor = Theme.Text,
                BackColor = Color.Transparent, AutoSize = true, Checked = _projOverride == fmt,
                Tag = fmt, Margin = new Padding(0, 0, 0, 2)
            };
            var lbl = new Label
            {
                Text = hint, Font = Theme.Ui(9f), ForeColor = Theme.TextDim,
                AutoSize = true, Margin = new Padding(22, 0, 0, 10)
            };
            flow.Controls.Add(rb);
            flow.Controls.Add(lbl);
            radios.Add(rb);
        }

        var btnRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft,
            BackColor = Color.Transparent
        };
        var apply = new ModernButton { Style = ModernButtonStyle.Primary, Text = "Apply", Size = new Size(96, 32) };
        var cancel = new ModernButton { Style = ModernButtonStyle.Secondary, Text = "Cancel", Size = new Size(96, 32) };
        apply.Click += (_, _) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        cancel.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
        btnRow.Controls.Add(apply);
        btnRow.Controls.Add(cancel);
        card.Controls.Add(btnRow);

        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Reads the checked radio's Tag; if none is checked, Auto is used.
        var chosen = (InputFormat)(radios.FirstOrDefault(r => r.Checked)?.Tag ?? InputFormat.Auto);
        // Choosing the current projection again does nothing, so the pipe is not reopened.
        if (chosen == _projOverride) return;
        _projOverride = chosen;
        _ = RestartVideoPipeAsync();
    }

    /// <summary>Restart the open video session with a new projection — no re-picking the file.</summary>
    private async Task RestartVideoPipeAsync()
    {
        // Needs an open session with a resolved ffmpeg path; otherwise it returns without doing
        // anything.
        if (_mediaPath == null || _ffmpegPath == null || _sessionCts == null) return;
        // Uses the session token, so a teardown during the reopen cancels it.
        var ct = _sessionCts.Token;
        FlashBanner("📽 Switching projection…");
        try
        {
            if (_videoPipe != null)
            {
                _pumpCts?.Cancel(); // the pump must not take the old pipe's end for a dead video
                // Errors while disposing the old pipe are ignored; a new pipe is opened either
                // way.
                try { await _videoPipe.DisposeAsync(); } catch { }
                _videoPipe = null;
            }
            _videoPipe = await VideoPipe.OpenAsync(_ffmpegPath, _mediaPath, _projOverride, ct);
            // The new pipe is held in a local so the pump keeps its own reference even if the
            // field changes later.
            var pipe = _videoPipe; _pumpCts = new CancellationTokenSource(); var pumpCt = _pumpCts.Token;
            _pumpTask = Task.Run(() => PumpVideoAsync(pipe, pumpCt), pumpCt); // frames now come from the new pipe
            UpdateProjLabel();
            // Reuses the HUD text without its icon, for example "Manual: EAC" after the banner's
            // own icon.
            FlashBanner("📽 " + _hudProj.Text.Replace("📽 ", ""));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            FlashBanner("Couldn't switch projection");
            ShowStatus("Couldn't switch projection: " + ex.Message);
        }
    }

    private void OnGlControlLoad(object? sender, EventArgs e)
    {
        // Load only marks the context as available; the start itself is left to
        // TryBeginPendingStart.
        _glLoadFired = true;
        TryBeginPendingStart();
    }

    private void TryBeginPendingStart()
    {
        // Re-entrancy guard: Load can fire repeatedly if the control is re-parented, and
        // we must never run InitGlAndStart twice (would double-load textures and GL state).
        if (!_pendingGlStart || !_glLoadFired || _glReady || _gl.IsDisposed || !_gl.IsHandleCreated)
            return;

        // Clearing the flag before starting keeps a later Load from starting again, and _glReady
        // then blocks it until teardown.
        _pendingGlStart = false;
        InitGlAndStart();
    }

    // ---------------- GL setup ----------------

    /// <summary>
    /// Runs once, after the GLControl's context exists. Compiles shaders, builds the
    /// meshes, creates the world texture, and only then starts the frame loop + pump.
    /// </summary>
    private void InitGlAndStart()
    {
        try
        {
            // The context must be current on this thread before any GL call below.
            _gl.MakeCurrent();
        }
        catch (Exception ex)
        {
            ShowStatus("Couldn't start the 3D view: " + ex.Message);
            TeardownSession();
            return;
        }

        // A swap interval of 1 makes each buffer swap wait for the display refresh, which paces
        // the Windows idle loop.
        if (_gl.Context != null) _gl.Context.SwapInterval = 1; // vsync

        try
        {
            _progTex = new Shader(TexVertSrc, TexFragSrc);
            _progLit = new Shader(LitVertSrc, LitFragSrc);
            _progGrid = new Shader(GridVertSrc, GridFragSrc);
            // Inverted normals because the sphere is seen from inside.
            _sphereMesh = Primitives.Sphere(WorldRadius, 48, 96, invertNormals: true);
            _discMesh = Primitives.Disc(GroundRadius, 96);
            _ringMesh = Primitives.Torus(2.4f, 0.22f, 48, 16);
            _droneAsm = DroneAssembly.Create();
            CreateWorldTexture();
        }
        catch (Exception ex)
        {
            ShowStatus("3D setup failed: " + ex.Message);
            TeardownSession();
            return;
        }

        // Positions, rings and HUD text are reset before the first frame.
        ResetGame();

        // The pump starts only now, once the texture it feeds exists.
        if (_isVideo && _videoPipe != null)
        {
            _pumpCts = new CancellationTokenSource();
            var pipe = _videoPipe;
            var ct = _pumpCts.Token;
            _pumpTask = Task.Run(() => PumpVideoAsync(pipe, ct), ct);
        }

        _glReady = true;
        _running = true;
        // Timers restart at zero so the first frame's delta is small, not the time spent loading.
        _clock.Restart();
        _lastFrameT = 0;
        _accum = 0;
        _fpsT = 0;
        _fpsFrames = 0;
        _hudT = 0;

        // Frames are driven from Application.Idle rather than a timer; see OnApplicationIdle.
        System.Windows.Forms.Application.Idle += OnApplicationIdle;
        // Focus moves to the GL view so key presses reach its handlers.
        _gl.Focus();
    }

    private void CreateWorldTexture()
    {
        // Must run with the context current; no texture is left bound afterwards.
        _texSphere = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _texSphere);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        // Alignment 1 makes GL read rows with no padding between them.
        GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);

        // Videos get empty storage at the pipe's frame size, filled each frame by TexSubImage2D in
        // UploadVideoFrame; without mipmaps the min filter must not use mipmaps, or GL would treat
        // the texture as incomplete.
        if (_isVideo)
        {
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgb8, VideoPipe.FrameWidth, VideoPipe.FrameHeight,
                0, PixelFormat.Rgb, PixelType.UnsignedByte, nint.Zero);
        }
        else
        {
            // Redrawing into a 24bpp bitmap gives one known byte layout whatever the file's own
            // format; GDI+ stores those pixels blue first, hence Bgr below.
            using var src = new Bitmap(_mediaPath!);
            using var bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp)) g.DrawImage(src, 0, 0, src.Width, src.Height);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgb8, bmp.Width, bmp.Height,
                    0, PixelFormat.Bgr, PixelType.UnsignedByte, data.Scan0);
            }
            finally { bmp.UnlockBits(data); }
            // A photo never changes, so mipmaps are built once and minification blends between mip
            // levels.
            GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        }

        GL.BindTexture(TextureTarget.Texture2D, 0);
    }

    private void ResetGame()
    {
        // The drone starts 6 m up and 22 m along +Z; the walker starts at the same spot at eye
        // height.
        _drone = new DroneState { Position = new System.Numerics.Vector3(0, 6, 22) };
        _walk = new WalkState { Position = new System.Numerics.Vector3(0, DronePhysics.EyeHeight, 22) };
        _lastWalkPos = _walk.Position;
        _walkSpeedShown = 0;
        _flyMode = true;
        _camPitch = 0;
        _ringsPassed = 0;
        _bannerUntil = -1;
        _banner.Visible = false;
        _helpCard.Visible = false;
        _keys.Clear();
        // Six rings, matching the six _ringFlash slots and the "/6" in the HUD label.
        _rings = new[]
        {
            MakeRing(new System.Numerics.Vector3(20, 5, -30), 2.4f),
            MakeRing(new System.Numerics.Vector3(-25, 9, -12), 2.4f),
            MakeRing(new System.Numerics.Vector3(5, 14, 28), 2.6f),
            MakeRing(new System.Numerics.Vector3(30, 7, 18), 2.4f),
            MakeRing(new System.Numerics.Vector3(-18, 4, 30), 2.4f),
            MakeRing(new System.Numerics.Vector3(-8, 18, -2), 2.8f),
        };
        Array.Clear(_ringFlash);
        UpdateRingsLabel();
        UpdateModeUI();
    }

    /// <summary>
    /// The normal points horizontally from the ring toward the vertical axis through the origin;
    /// for centre (20, 5, -30) it is (-20, 0, 30) normalised, about (-0.55, 0, 0.83).
    /// </summary>
    private static Ring MakeRing(System.Numerics.Vector3 center, float radius) => new()
    {
        Center = center,
        Normal = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(-center.X, 0, -center.Z)),
        Radius = radius
    };

    private void ToggleMode()
    {
        // Each mode keeps its own body, so switching back resumes where that body was left.
        _flyMode = !_flyMode;
        UpdateModeUI();
        FlashBanner(_flyMode ? "🚁 Fly mode" : "🚶 Walk mode");
        _gl.Focus();
    }

    // ---------------- Fullscreen ----------------

    private void ToggleFullscreen()
    {
        // Leaving fullscreen is always possible, entering only while a session runs.
        if (_isFullscreen) { ExitFullscreen(); return; }
        if (!_running) return;

        _isFullscreen = true;
        (ParentForm as MainForm)?.SetChromeVisible(false);
        _hud.Visible = false;
        _helpCard.Visible = false;
        _banner.Visible = false;
        // Placed 24 pixels in from the bottom-right corner.
        _fsHint.Location = new Point(Width - _fsHint.Width - 24, Height - _fsHint.Height - 24);
        _fsHint.Visible = true;
        _fsHint.BringToFront();
        _fsButton.Text = "🗗 Exit";
        Theme.Tip(_tips, _fsButton, "Exit fullscreen (Esc)");
        _gl.Focus();
    }

    private void ExitFullscreen()
    {
        // Does nothing when not fullscreen, so teardown can call it every time; the HUD comes back
        // only if a session is still running.
        if (!_isFullscreen) return;
        _isFullscreen = false;
        (ParentForm as MainForm)?.SetChromeVisible(true);
        _fsHint.Visible = false;
        if (_running) _hud.Visible = true;
        _fsButton.Text = "⛶ Full";
        Theme.Tip(_tips, _fsButton, "Hide the app chrome for a full-view flight (F11, Esc to exit)");
        _gl.Focus();
    }

    private void UpdateModeUI()
    {
        _modeButton.Text = _flyMode ? "Mode: Fly" : "Mode: Walk";
        _hudMode.Text = _flyMode ? "🚁 Fly" : "🚶 Walk";
    }

    /// <summary>
    /// The fixed total of 6 matches the ring count set in ResetGame.
    /// </summary>
    private void UpdateRingsLabel() => _hudRings.Text = $"◎ Rings {_ringsPassed}/6";

    private void TeardownSession()
    {
        // Order matters: the idle loop stops first so no frame uses objects being freed, the pump
        // is cancelled and waited for (up to 2 s) before its pipe is disposed, and GL objects are
        // deleted only after making the context current. Each step checks for null, so with no
        // session this only resets the UI.
        _running = false;
        _pendingGlStart = false;
        System.Windows.Forms.Application.Idle -= OnApplicationIdle;

        // Cancelling the session token stops a BeginSessionAsync or RestartVideoPipeAsync still
        // waiting on ffmpeg or the pipe.
        try { _sessionCts?.Cancel(); } catch { }
        _sessionCts?.Dispose();
        _sessionCts = null;

        try { _pumpCts?.Cancel(); } catch { }
        try { _pumpTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _pumpTask = null;
        _pumpCts?.Dispose();
        _pumpCts = null;

        if (_videoPipe != null)
        {
            // Disposed synchronously so the pipe is closed before a new session can open another.
            try { _videoPipe.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
            _videoPipe = null;
        }

        _frameDirty = false;
        _keys.Clear();

        // GL objects exist only after a completed start; the handle check avoids making the
        // context current on a destroyed control.
        if (_glReady)
        {
            try
            {
                if (!_gl.IsDisposed && _gl.IsHandleCreated)
                {
                    _gl.MakeCurrent();
                    DeleteGlResources();
                }
            }
            catch { }
            _glReady = false;
        }

        if (!IsDisposed)
        {
            ExitFullscreen();
            _gl.Visible = false;
            _hud.Visible = false;
            _helpCard.Visible = false;
            _banner.Visible = false;
            _startOverlay.Visible = true;
            _statusLabel.Text = "Pick a 360 photo or video to start flying.";
        }

        // Clearing the path disables the projection dialog until the next load.
        _mediaPath = null;
    }

    private void DeleteGlResources()
    {
        // Deletes each GL object once and nulls its field, then unbinds; must run with the context
        // current.
        _progTex?.Dispose(); _progTex = null;
        _progLit?.Dispose(); _progLit = null;
        _progGrid?.Dispose(); _progGrid = null;
        _sphereMesh?.Dispose(); _sphereMesh = null;
        _discMesh?.Dispose(); _discMesh = null;
        _ringMesh?.Dispose(); _ringMesh = null;
        _droneAsm?.Dispose(); _droneAsm = null;
        if (_texSphere != 0) { GL.DeleteTexture(_texSphere); _texSphere = 0; }
        GL.BindVertexArray(0);
        GL.UseProgram(0);
    }

    // ---------------- Decode pump ----------------

    private async Task PumpVideoAsync(VideoPipe pipe, CancellationToken ct)
    {
        // Runs on a thread-pool thread, reading into a private buffer and publishing each frame by
        // swapping arrays, so no frame is copied and the UI only ever sees complete frames.
        byte[] buf = new byte[VideoPipe.FrameSize];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A false result from ReadFrameAsync ends the loop, as when the stream runs out.
                if (!await pipe.ReadFrameAsync(buf, ct).ConfigureAwait(false)) break;
                lock (_frameLock)
                {
                    (_frontFrame, buf) = (buf, _frontFrame);
                    _frameDirty = true;
                }
            }
        }
        catch (OperationCanceledException) { return; }
        catch { /* pipe died mid-clip */ }

        // Unless cancelled, the end of the stream or an error is reported on the UI thread;
        // BeginInvoke can throw once the handle is gone, and that is ignored.
        if (!ct.IsCancellationRequested && !IsDisposed)
        {
            try { BeginInvoke(new Action(ShowVideoDied)); } catch { }
        }
    }

    private void ShowVideoDied()
    {
        // Ends the session and leaves a message on the start overlay.
        if (_disposed || IsDisposed) return;
        TeardownSession();
        ShowStatus("The video stream stopped unexpectedly. Try the file again — or pick another one.");
    }

    // ---------------- Input ----------------

    private bool Key(Keys k) => _keys.Contains(k);

    private void OnGlKeyDown(object? sender, KeyEventArgs e)
    {
        // Every key is recorded as held first, so even command keys stay in the held set until
        // released.
        _keys.Add(e.KeyCode);
        // Esc leaves fullscreen first; a second Esc leaves the session.
        if (e.KeyCode == Keys.Escape) { if (_isFullscreen) { ExitFullscreen(); } else { TeardownSession(); } return; }
        // Toggling the help also centres the card when it appears.
        if (e.KeyCode == Keys.H) { _helpCard.Visible = !_helpCard.Visible; if (_helpCard.Visible) _helpCard.Location = new Point((Width - _helpCard.Width) / 2, (Height - _helpCard.Height) / 2); return; }
        if (e.KeyCode == Keys.F) { ToggleMode(); return; }
        if (e.KeyCode == Keys.X) { StopMotion(); return; }
        if (e.KeyCode == Keys.F11) { ToggleFullscreen(); return; }
        if (e.KeyCode == Keys.Space) e.SuppressKeyPress = true; // don't let Space blink a focused button
    }

    private void OnGlKeyUp(object? sender, KeyEventArgs e) => _keys.Remove(e.KeyCode);

    private void OnGlMouseDown(object? sender, MouseEventArgs e)
    {
        // Capture keeps mouse events coming while the cursor leaves the view during a drag; focus
        // moves here so keys work after a click.
        if (e.Button == MouseButtons.Left) { _dragging = true; _lastMouse = e.Location; _gl.Capture = true; _gl.Focus(); }
        else if (e.Button == MouseButtons.Right) { _rmbFly = true; _gl.Capture = true; _gl.Focus(); }
    }

    private void OnGlMouseMove(object? sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        // A horizontal drag turns by 0.0045 rad per pixel, so 100 px is 0.45 rad. In fly mode a
        // vertical drag tilts only the chase camera; in walk mode it changes the walker's look
        // pitch within DronePhysics.MaxLookPitch. Dragging upward gives a negative dy and raises
        // the pitch.
        float dx = e.X - _lastMouse.X;
        float dy = e.Y - _lastMouse.Y;
        _lastMouse = e.Location;
        if (_flyMode)
        {
            _drone.Yaw += dx * 0.0045f;
            _camPitch = Math.Clamp(_camPitch - dy * 0.003f, -0.6f, 0.6f);
        }
        else
        {
            _walk.Yaw += dx * 0.0045f;
            _walk.Pitch = Math.Clamp(_walk.Pitch - dy * 0.0045f, -DronePhysics.MaxLookPitch, DronePhysics.MaxLookPitch);
        }
    }

    private void OnGlMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) _dragging = false;
        if (e.Button == MouseButtons.Right) _rmbFly = false;
        // Capture is released only when neither button is still held.
        if (!_dragging && !_rmbFly) _gl.Capture = false;
    }

    private void OnGlMouseWheel(object? sender, MouseEventArgs e)
    {
        if (!_running) return;
        // One wheel notch (delta 120) changes the field of view by 5°; rolling forward narrows it,
        // which zooms in.
        ApplyZoom(-(e.Delta / 120f) * 5f);
    }

    /// <summary>Widens (positive delta) or narrows (negative) the view FOV, clamped to 25–110°.</summary>
    private void ApplyZoom(float deltaDeg)
    {
        float before = _fovDeg;
        // For example 108° + 5° gives 110°, and further widening leaves it there; the label is
        // rewritten only when the value actually changes.
        _fovDeg = Math.Clamp(_fovDeg + deltaDeg, 25f, 110f);
        if (_fovDeg != before) _hudZoom.Text = $"🔍 {_fovDeg:0}°";
    }

    // ---------------- Main loop ----------------

    private void OnApplicationIdle(object? sender, EventArgs e)
    {
        // No user32 PeekMessage off Windows: one frame per idle turn, and the repaint it asks for brings the next.
        if (Path.DirectorySeparatorChar == '/') { if (_running && _glReady && !_gl.IsDisposed) { Frame(); _gl.Invalidate(); } return; }
        // On Windows, frames run back to back while the message queue is empty; when input or a
        // paint message arrives the loop returns so WinForms can handle it, and the next Idle
        // event resumes drawing.
        while (_running && _glReady && !_gl.IsDisposed && !PeekMessage(out _, IntPtr.Zero, 0, 0, 0))
            Frame();
    }

    private void Frame()
    {
        double now = _clock.Elapsed.TotalSeconds;
        // Real time is capped at 0.1 s per frame so a stall does not cause a burst of catch-up
        // steps.
        double realDt = Math.Min(now - _lastFrameT, 0.1);
        _lastFrameT = now;
        _accum += realDt;

        int steps = 0;
        // Fixed-step accumulator: a 60 fps frame (about 0.0167 s) runs two 1/120 s steps, and a
        // 0.05 s frame runs six. At most 10 steps, or 1/12 s, run in one frame.
        while (_accum >= FixedDt && steps < 10)
        {
            PhysicsStep((float)FixedDt);
            _accum -= FixedDt;
            steps++;
        }
        if (steps == 10) _accum = 0; // dropped frames; don't spin

        // Rotors spin at 45 rad/s of real time.
        _rotorAngle += (float)realDt * 45f;
        // Flashes fade at 1.8 per second, so a full flash lasts about 0.56 s.
        for (int i = 0; i < _ringFlash.Length; i++)
            _ringFlash[i] = Math.Max(0f, _ringFlash[i] - (float)realDt * 1.8f);
        if (_bannerUntil > 0 && now >= _bannerUntil)
        {
            _bannerUntil = -1;
            _banner.Visible = false;
        }

        // The upload comes before drawing so the sphere shows the newest decoded frame in this
        // same frame.
        UploadVideoFrame();
        Render();
        // A failed swap, such as one on a lost context, stops the loop.
        try { _gl.SwapBuffers(); }
        catch { _running = false; return; }

        _fpsFrames++;
        _fpsT += realDt;
        // The frame rate is averaged over half-second windows: 30 frames in 0.5 s shows 60 fps.
        if (_fpsT >= 0.5)
        {
            _fps = (int)(_fpsFrames / _fpsT);
            _fpsFrames = 0;
            _fpsT = 0;
        }
        _hudT += realDt;
        // HUD text is refreshed four times a second rather than every frame.
        if (_hudT >= 0.25)
        {
            _hudT = 0;
            UpdateHud();
        }
    }

    private void PhysicsStep(float dt)
    {
        // Zoom holds through Plus/Minus (and their numpad twins) rather than being
        // edge-triggered, so a held key steps the FOV continuously.
        if (Key(Keys.Add) || Key(Keys.Oemplus)) ApplyZoom(-40f * dt);
        if (Key(Keys.Subtract) || Key(Keys.OemMinus)) ApplyZoom(40f * dt);

        if (_flyMode)
        {
            // Each axis is one key minus another, giving −1, 0 or 1; thrust also adds the right
            // mouse button, so W with the right button held sums to 2. The Pitch field carries
            // Space minus C or Ctrl.
            var input = new DroneInput
            {
                Thrust = (Key(Keys.W) ? 1f : 0f) - (Key(Keys.S) ? 1f : 0f) + (_rmbFly ? 1f : 0f),
                Roll = (Key(Keys.D) ? 1f : 0f) - (Key(Keys.A) ? 1f : 0f),
                Yaw = (Key(Keys.Right) ? 1f : 0f) - (Key(Keys.Left) ? 1f : 0f),
                Pitch = (Key(Keys.Space) ? 1f : 0f) - (Key(Keys.C) || Key(Keys.ControlKey) ? 1f : 0f),
            };
            var prev = _drone.Position;
            // CheckRings gets the segment travelled in this step, from the previous position to
            // the new one.
            _drone = DronePhysics.Step(_drone, input, dt, WorldRadius);
            CheckRings(prev, _drone.Position);
        }
        else
        {
            float fwd = (Key(Keys.W) ? 1f : 0f) - (Key(Keys.S) ? 1f : 0f) + (_rmbFly ? 1f : 0f);
            float strafe = (Key(Keys.D) ? 1f : 0f) - (Key(Keys.A) ? 1f : 0f);
            var prev = _walk.Position;
            // The walker also counts for rings, and its step uses the same world radius as the
            // drone's.
            _walk = DronePhysics.WalkStep(_walk, fwd, strafe, 0, 0, dt, WorldRadius);
            CheckRings(prev, _walk.Position);
        }
    }

    /// <summary>Clean emergency stop — zeroes velocity so the drone hovers where it is.</summary>
    private void StopMotion()
    {
        _drone.Velocity = System.Numerics.Vector3.Zero;
        // Clearing the right-mouse flag keeps a held button from restarting thrust until it is
        // pressed again; only the drone's velocity is zeroed, not the walker's.
        _rmbFly = false;
        FlashBanner("⏹ Stopped");
    }

    private void FlashBanner(string text)
    {
        if (_banner.IsDisposed) return;
        _banner.Text = text;
        // The banner stays for 1.6 s; Frame hides it once the clock passes _bannerUntil, and a
        // newer flash pushes that time back.
        _bannerUntil = _clock.Elapsed.TotalSeconds + 1.6;
        _banner.Location = new Point((Width - _banner.Width) / 2, 90);
        _banner.Visible = true;
        _banner.BringToFront();
    }

    private void CheckRings(System.Numerics.Vector3 prev, System.Numerics.Vector3 curr)
    {
        // Each ring that RingLogic.CheckPass reports for this step is counted, flashed, beeped and
        // shown in the HUD.
        for (int i = 0; i < _rings.Length; i++)
        {
            var ring = _rings[i];
            if (!RingLogic.CheckPass(ring, prev, curr)) continue;
            ring.Passed = true;
            _ringsPassed++;
            _ringFlash[i] = 1f;
            // The tone rises with the ring index, from 740 Hz for the first ring to 1190 Hz for
            // the sixth; beep failures are ignored.
            try { Console.Beep(740 + i * 90, 140); } catch { }
            UpdateRingsLabel();

            // Completing the course shows a 4-second banner instead of the 1.6-second flash.
            if (_ringsPassed >= _rings.Length)
            {
                _banner.Text = "🏁 Course complete!";
                _bannerUntil = _clock.Elapsed.TotalSeconds + 4.0;
                _banner.Location = new Point((Width - _banner.Width) / 2, 90);
                _banner.Visible = true;
                _banner.BringToFront();
            }
        }
    }

    private void UpdateHud()
    {
        // Called every 0.25 s from Frame.
        if (_flyMode)
        {
            _hudSpeed.Text = $"⚡ {_drone.Velocity.Length():F1} m/s";
            _hudAlt.Text = $"▲ {_drone.Position.Y:F1} m";
        }
        else
        {
            // Walking speed is estimated from the distance covered since the last refresh: 0.5 m
            // in 0.25 s reads as 2 m/s, and blending 70% old with 30% new moves the shown value
            // from 0 to 0.6 on the first refresh.
            float moved = (_walk.Position - _lastWalkPos).Length();
            _lastWalkPos = _walk.Position;
            _walkSpeedShown = _walkSpeedShown * 0.7f + ((moved / 0.25f) * 0.3f);
            _hudSpeed.Text = $"⚡ {_walkSpeedShown:F1} m/s";
            _hudAlt.Text = "▲ 1.7 m";
        }
        _hudFps.Text = $"{_fps} fps";
    }

    private void UploadVideoFrame()
    {
        // Runs on the UI thread each frame and uploads only new frames; the lock is held for the
        // swap alone, not during the GL upload.
        if (!_isVideo || _texSphere == 0) return;
        byte[]? frame = null;
        lock (_frameLock)
        {
            // Takes the published frame and gives the pump the previous upload buffer in its
            // place, so the pump never writes to the array being uploaded.
            if (_frameDirty) { frame = _frontFrame; _frontFrame = _uploadFrame; _uploadFrame = frame; _frameDirty = false; }
        }
        if (frame == null) return;

        GL.BindTexture(TextureTarget.Texture2D, _texSphere);
        // The array is pinned so the garbage collector cannot move it while GL reads it through
        // the raw pointer.
        var handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
        try
        {
            GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, VideoPipe.FrameWidth, VideoPipe.FrameHeight,
                PixelFormat.Rgb, PixelType.UnsignedByte, handle.AddrOfPinnedObject());
        }
        finally { handle.Free(); }
        GL.BindTexture(TextureTarget.Texture2D, 0);
    }

    // ---------------- Rendering ----------------

    private void Render()
    {
        int w = _gl.ClientSize.Width, h = _gl.ClientSize.Height;
        // Draws the world sphere, then the rings, then the drone in fly mode; returns early for a
        // zero-sized view or before the shaders exist.
        if (w <= 0 || h <= 0 || _progTex == null || _progLit == null || _progGrid == null) return;

        GL.Viewport(0, 0, w, h);
        GL.ClearColor(0f, 0f, 0f, 1f);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        GL.Enable(EnableCap.DepthTest);
        // With less-or-equal, a fragment at exactly the stored depth still draws.
        GL.DepthFunc(DepthFunction.Lequal);
        GL.Disable(EnableCap.CullFace);

        // Near plane 0.1, far plane 400: the 90-radius sphere, centred on the camera, stays within
        // that range.
        var proj = Matrix4.CreatePerspectiveFieldOfView(
            MathHelper.DegreesToRadians(_fovDeg), (float)w / h, 0.1f, 400f);
        var view = ComputeView(out var camPos);

        // --- world sphere (textured) ---
        _progTex.Use();
        _progTex.Int1("uTex", 0);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _texSphere);
        // The sphere is moved to the camera position, so it travels with the viewer and the
        // panorama shows no parallax.
        var sphereMvp = Matrix4.CreateTranslation(camPos) * view * proj;
        _progTex.Mat4("uMVP", ref sphereMvp);
        _sphereMesh!.Draw();
        GL.BindTexture(TextureTarget.Texture2D, 0);

        // --- rings + drone (lit) ---
        _progLit.Use();
        _progLit.Vec3("uLightDir", _lightDir);

        for (int i = 0; i < _rings.Length; i++)
        {
            var ring = _rings[i];
            // Orients the torus by its normal, then moves it to the ring centre; OpenTK multiplies
            // row vectors, so the left matrix applies first.
            var model = BasisForNormal(ToOtk(ring.Normal)) * Matrix4.CreateTranslation(ToOtk(ring.Center));
            var mvp = model * view * proj;
            _progLit.Mat4("uMVP", ref mvp);
            _progLit.Mat4("uModel", ref model);
            // Passed rings dim to 45% gold; the glow goes from 0.3 times gold at rest to 2.5 times
            // gold at the start of a flash.
            _progLit.Vec3("uColor", ring.Passed ? _gold * 0.45f : _gold);
            _progLit.Vec3("uEmissive", _gold * (0.3f + _ringFlash[i] * 2.2f));
            _ringMesh!.Draw();
        }

        if (_flyMode && _droneAsm != null)
        {
            // Applied in order: roll, pitch, negated yaw, then position.
            var droneModel = Matrix4.CreateRotationZ(_drone.Roll) *
                             Matrix4.CreateRotationX(_drone.Pitch) *
                             Matrix4.CreateRotationY(-_drone.Yaw) *
                             Matrix4.CreateTranslation(ToOtk(_drone.Position));
            var spin = Matrix4.CreateRotationY(_rotorAngle);
            foreach (var part in _droneAsm.Parts)
            {
                // Rotor parts spin about their own Y axis before the part's local placement.
                var model = (part.IsRotor ? spin : Matrix4.Identity) * part.Local * droneModel;
                var mvp = model * view * proj;
                _progLit.Mat4("uMVP", ref mvp);
                _progLit.Mat4("uModel", ref model);
                _progLit.Vec3("uColor", part.Color);
                _progLit.Vec3("uEmissive", part.Emissive);
                part.Mesh.Draw();
            }
        }

        GL.BindVertexArray(0);
        GL.UseProgram(0);
    }

    private Matrix4 ComputeView(out Vector3 camPos)
    {
        // Fly: chase camera 7 m behind and 2.8 m above the drone, aimed 8 m ahead; drag pitch
        // moves the aim point 6 m per unit, so ±0.6 puts it between 2.4 m below and 4.8 m above
        // the drone. Walk: the eye sits at the walker and looks along its direction. camPos is
        // returned so the sky sphere can be centred on it.
        if (_flyMode)
        {
            var fwd = ToOtk(DronePhysics.ForwardOf(_drone.Yaw));
            var droneP = ToOtk(_drone.Position);
            camPos = droneP - fwd * 7f + new Vector3(0, 2.8f, 0);
            var target = droneP + fwd * 8f + new Vector3(0, 1.2f + _camPitch * 6f, 0);
            return Matrix4.LookAt(camPos, target, Vector3.UnitY);
        }

        // Walk mode — eye-level, free look.
        var lookDir = ToOtk(DronePhysics.LookDirOf(_walk.Yaw, _walk.Pitch));
        var eye = ToOtk(_walk.Position);
        camPos = eye;
        return Matrix4.LookAt(eye, eye + lookDir, Vector3.UnitY);
    }

    /// <summary>
    /// Converts System.Numerics vectors from the physics code into OpenTK vectors for GL.
    /// </summary>
    private static Vector3 ToOtk(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>Rigid transform built from the given unit normal and the world up axis.</summary>
    private static Matrix4 BasisForNormal(Vector3 normal)
    {
        // Each row maps a local axis: local X to the horizontal vector held in up (UnitY cross
        // normal), local Y to the normal, and local Z to right (normal cross up). For normal
        // (0,0,1), up is (1,0,0) and right is (0,1,0). A vertical normal makes the cross product
        // zero, so UnitX is used instead.
        var f = Vector3.Normalize(normal);
        var up = Vector3.Cross(Vector3.UnitY, f);
        if (up.LengthSquared < 1e-6f) up = Vector3.UnitX;
        else up = Vector3.Normalize(up);
        var right = Vector3.Cross(f, up);
        return new Matrix4(
            up.X, up.Y, up.Z, 0,
            f.X, f.Y, f.Z, 0,
            right.X, right.Y, right.Z, 0,
            0, 0, 0, 1);
    }

    // ---------------- Shader wrapper ----------------

    private sealed class Shader : IDisposable
    {
        /// <summary>
        /// Owns one linked program and caches uniform locations by name.
        /// </summary>
        public readonly int Program;
        private readonly Dictionary<string, int> _loc = new();
        private bool _disposed;

        public Shader(string vertSrc, string fragSrc)
        {
            int vs = Compile(ShaderType.VertexShader, vertSrc);
            int fs;
            // If the fragment stage fails, the compiled vertex shader is deleted before
            // rethrowing.
            try { fs = Compile(ShaderType.FragmentShader, fragSrc); }
            catch { GL.DeleteShader(vs); throw; }

            Program = GL.CreateProgram();
            GL.AttachShader(Program, vs);
            GL.AttachShader(Program, fs);
            GL.LinkProgram(Program);
            // The program keeps the linked result, so the shader objects are detached and deleted
            // right after linking.
            GL.DetachShader(Program, vs);
            GL.DetachShader(Program, fs);
            GL.DeleteShader(vs);
            GL.DeleteShader(fs);

            GL.GetProgram(Program, GetProgramParameterName.LinkStatus, out int ok);
            // A link failure throws with the driver's info log.
            if (ok == 0) throw new InvalidOperationException("Shader link failed: " + GL.GetProgramInfoLog(Program));
        }

        private static int Compile(ShaderType type, string src)
        {
            // Compiles one stage; on failure it deletes the shader and throws with the info log.
            int sh = GL.CreateShader(type);
            GL.ShaderSource(sh, src);
            GL.CompileShader(sh);
            GL.GetShader(sh, ShaderParameter.CompileStatus, out int ok);
            if (ok == 0)
            {
                var log = GL.GetShaderInfoLog(sh);
                GL.DeleteShader(sh);
                throw new InvalidOperationException("Shader compile failed: " + log);
            }
            return sh;
        }

        public void Use() => GL.UseProgram(Program);

        private int Loc(string name)
        {
            // Each name is looked up once; a missing uniform caches -1, which GL ignores in later
            // Uniform calls.
            if (!_loc.TryGetValue(name, out int l))
                _loc[name] = l = GL.GetUniformLocation(Program, name);
            return l;
        }

        public void Mat4(string name, ref Matrix4 m) => GL.UniformMatrix4(Loc(name), false, ref m);
        public void Vec3(string name, Vector3 v) => GL.Uniform3(Loc(name), v);
        public void Int1(string name, int v) => GL.Uniform1(Loc(name), v);

        public void Dispose()
        {
            // A second call does nothing; the first needs the context current.
            if (_disposed) return;
            _disposed = true;
            GL.DeleteProgram(Program);
        }
    }

    // ---------------- Shader sources ----------------

    // Textured unlit (equirectangular world sphere).
    private const string TexVertSrc = "#version 330 core\n" +
        "layout(location = 0) in vec3 aPos;\n" +
        "layout(location = 1) in vec3 aNormal;\n" +
        "layout(location = 2) in vec2 aUV;\n" +
        "uniform mat4 uMVP;\n" +
        "out vec2 vUV;\n" +
        "void main() { vUV = aUV; gl_Position = uMVP * vec4(aPos, 1.0); }";

    /// <summary>
    /// Samples the world texture at the sphere's UVs with no lighting; all three vertex shaders
    /// read position, normal and UV from attribute slots 0, 1 and 2.
    /// </summary>
    private const string TexFragSrc = "#version 330 core\n" +
        "in vec2 vUV;\n" +
        "out vec4 FragColor;\n" +
        "uniform sampler2D uTex;\n" +
        "void main() { FragColor = texture(uTex, vUV); }";

    // Lit solid (rings, drone).
    private const string LitVertSrc = "#version 330 core\n" +
        "layout(location = 0) in vec3 aPos;\n" +
        "layout(location = 1) in vec3 aNormal;\n" +
        "layout(location = 2) in vec2 aUV;\n" +
        "uniform mat4 uMVP;\n" +
        "uniform mat4 uModel;\n" +
        "out vec3 vNormalW;\n" +
        "void main()\n" +
        "{\n" +
        "    vNormalW = mat3(uModel) * aNormal;\n" +
        "    gl_Position = uMVP * vec4(aPos, 1.0);\n" +
        "}";

    /// <summary>
    /// 38% ambient plus up to 62% diffuse: a surface facing the light gets full colour, one facing
    /// away gets 38%, and the emissive term is added on top.
    /// </summary>
    private const string LitFragSrc = "#version 330 core\n" +
        "in vec3 vNormalW;\n" +
        "out vec4 FragColor;\n" +
        "uniform vec3 uColor;\n" +
        "uniform vec3 uEmissive;\n" +
        "uniform vec3 uLightDir;\n" +
        "void main()\n" +
        "{\n" +
        "    vec3 n = normalize(vNormalW);\n" +
        "    float diff = max(dot(n, normalize(uLightDir)), 0.0);\n" +
        "    vec3 col = uColor * (0.38 + 0.62 * diff) + uEmissive;\n" +
        "    FragColor = vec4(col, 1.0);\n" +
        "}";

    // Procedural grid (ground disc).
    private const string GridVertSrc = "#version 330 core\n" +
        "layout(location = 0) in vec3 aPos;\n" +
        "layout(location = 1) in vec3 aNormal;\n" +
        "layout(location = 2) in vec2 aUV;\n" +
        "uniform mat4 uMVP;\n" +
        "out vec3 vWorld;\n" +
        "void main() { vWorld = aPos; gl_Position = uMVP * vec4(aPos, 1.0); }";

    /// <summary>
    /// Anti-aliased grid: fwidth scales the line width to screen pixels, with minor lines every 5
    /// units and major lines every 25 along XZ; between radius 68 and 85 the colour fades into uBg.
    /// </summary>
    private const string GridFragSrc = "#version 330 core\n" +
        "in vec3 vWorld;\n" +
        "out vec4 FragColor;\n" +
        "uniform vec3 uBg;\n" +
        "float gridLine(vec2 p)\n" +
        "{\n" +
        "    vec2 q = abs(fract(p - 0.5) - 0.5) / max(fwidth(p), vec2(1e-4));\n" +
        "    return 1.0 - min(min(q.x, q.y), 1.0);\n" +
        "}\n" +
        "void main()\n" +
        "{\n" +
        "    float r = length(vWorld.xz);\n" +
        "    float minor = gridLine(vWorld.xz / 5.0);\n" +
        "    float major = gridLine(vWorld.xz / 25.0);\n" +
        "    vec3 col = vec3(0.055, 0.065, 0.095);\n" +
        "    col += vec3(0.10, 0.16, 0.22) * minor * 0.55;\n" +
        "    col += vec3(0.05, 0.45, 0.55) * major * 0.50;\n" +
        "    float fade = 1.0 - smoothstep(68.0, 85.0, r);\n" +
        "    col = mix(uBg, col, fade);\n" +
        "    FragColor = vec4(col, 1.0);\n" +
        "}";
}
