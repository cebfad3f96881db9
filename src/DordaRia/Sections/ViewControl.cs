using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.WinForms;
using DordaRia.Controls;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using GLPixelFormat = OpenTK.Graphics.OpenGL.PixelFormat;
using Vector3 = System.Numerics.Vector3;

namespace DordaRia.Sections;

/// <summary>
/// 360° PHOTO VIEWER.
///
/// An equirectangular photo is uploaded once as a GL texture and drawn in
/// one of two modes, 360 sphere and tiny planet. A click in the toolbar
/// re-projects the same photo without re-uploading a byte; the mode is
/// only a shader uniform.
///
/// 360 sphere: view-ray math. Forward = the look direction at yaw/pitch;
/// right = forward × worldUp, down = right × forward. The vertex shader
/// rotates each sphere vertex into view space and projects it with the
/// vertical FOV and the aspect ratio. The equirect UV convention matches
/// DordaRia's ProjectionMath.DirectionToEquirectUV.
///
/// Tiny planet: one fullscreen triangle in NDC, no matrices at all.
/// Every pixel uses the INVERSE stereographic projection from the zenith
/// onto the plane y = -1 through the nadir:
/// p = ndc·(uAspect, 1)·2, r² = p·p, t = 4 / (r² + 4), and the view ray is
/// d = (t·p.x, 1 - 2t, t·p.y), then yaw rotation, then equirect lookup.
/// </summary>
public sealed class ViewControl : UserControl, ISectionLifecycle
{
    // 360 sphere vertex shader: rotates each sphere vertex into view space
    // and projects it by the vertical FOV and the aspect ratio.
    //
    // Mode 1 (tiny planet) skips the matrix path: the triangle already
    // covers NDC, so gl_Position is just the vertex position.
    private const string VertexShaderSource = @"#version 330 core
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec2 aUv;
uniform mat3 uViewRot;   // world -> view rotation (mode 0)
uniform float uTanHalf;  // tan(fovY / 2)           (mode 0)
uniform float uAspect;   // viewport width / height (both modes)
uniform int uMode;       // 0 = 360 sphere, 1 = tiny planet
out vec2 vUv;
out vec2 vNdc;
void main()
{
    if (uMode == 0)
    {
        vec3 v = uViewRot * aPos;
        vec2 ndc = v.xy / uTanHalf;   // the GPU divides by w = v.z
        ndc.x /= uAspect;
        vUv = aUv;
        vNdc = vec2(0.0);
        gl_Position = vec4(ndc, 0.0, v.z);
    }
    else
    {
        vUv = vec2(0.0);
        vNdc = aPos.xy;   // triangle verts are already NDC
        gl_Position = vec4(aPos.xy, 0.0, 1.0);
    }
}";

    // 360 sphere: samples the photo at the interpolated sphere UV.
    //
    // U = atan2(z, x) / 2π + 0.75 (wrapped; -Z is U = 0.5, the centre)
    // V = 0.5 - asin(y) / π       (+Y = top edge)
    //
    // Tiny planet: the inverse stereographic projection, then the same
    // yaw-rotated equirect lookup. The yaw uniform comes in radians.
    private const string FragmentShaderSource = @"#version 330 core
in vec2 vUv;
in vec2 vNdc;
uniform sampler2D uTex;
uniform int uMode;      // 0 = 360, 1 = tiny planet
uniform float uAspect;
uniform float uYaw;     // radians: spins the planet with the view
out vec4 oColor;

// Mirrors ProjectionMath.DirectionToEquirectUV:
// U = atan2(z,x) / 2pi + 0.75 (wrapped; -Z is U = 0.5, the frame centre)
// V = 0.5 - asin(y) / pi (+Y = top).
vec2 equirectUv(vec3 d)
{
    float u = fract(atan(d.z, d.x) / 6.283185307179586 + 0.75);
    float v = 0.5 - asin(clamp(d.y, -1.0, 1.0)) / 3.141592653589793;
    return vec2(u, v);
}

void main()
{
    if (uMode == 0)
    {
        oColor = texture(uTex, vUv);
    }
    else
    {
        // Inverse stereographic projection from the zenith onto the
        // plane y = -1 through the nadir (see TinyPlanetUV docs).
        vec2 pc = vNdc * vec2(uAspect, 1.0) * 2.0;
        float r2 = dot(pc, pc);
        float t = 4.0 / (r2 + 4.0);
        vec3 d = vec3(t * pc.x, 1.0 - 2.0 * t, t * pc.y);
        float cy = cos(uYaw), sy = sin(uYaw);
        d = vec3(cy * d.x + sy * d.z, d.y, -sy * d.x + cy * d.z);
        oColor = texture(uTex, equirectUv(d));
    }
}";

    // --- user state ---
    // Camera yaw/pitch in DEGREES, ProjectionMath.YawPitchToDirection's inputs.
    private double _yawDeg;
    private double _pitchDeg;

    // Vertical FOV bounds (the initial/reset value is 75°).
    private const float MinFov = 30f;
    private const float MaxFov = 120f;

    // Pitch is clamped to ±85°.
    private const float MaxPitch = 85f;

    // Degrees of rotation per pixel of drag.
    private const float DegPerPx = 0.18f;
    private const float AutoRotateDegPerSec = 12f;

    // Drag with inertia: live velocity (px/sec), exponential friction in
    // the render tick while released.
    private bool _dragging;
    private int _lastX, _lastY;
    private DateTime _lastMoveUtc;
    private float _velX, _velY;

    // Toggles.
    private bool _autoRotate;
    private bool _tinyPlanet;

    // Loaded photo.
    private string? _photoPath;
    private string? _shownPath; // the last photo that decoded: the one on screen
    private int _photoW;
    private int _photoH;

    // Decoded bitmap waiting to be uploaded. Set on the UI thread once the
    // background decode finishes; consumed by the next paint, which uploads
    // it after making the GL context current.
    private Bitmap? _pendingBitmap;
    private bool _textureDirty;
    private bool _loadingPhoto;
    private int _loadToken;

    // --- GL resources (render-tick only, after the control is current) ---
    private readonly GLControl _gl;
    private bool _glInit;
    private bool _glDead;
    private bool _vsyncSet;
    private int _program;
    private int _textureId;
    private int _sphereVao, _sphereVbo, _sphereIbo, _indexCount;

    // Fullscreen triangle for tiny-planet mode — no projection math,
    // the fragment shader reads NDC straight off it.
    private int _triVao, _triVbo;

    // --- chrome ---
    private DropZone _emptyZone = null!;
    private Panel _hudPanel = null!;
    private Label _hudName = null!;
    private Label _hudMeta = null!;
    private Label _hudMode = null!;
    private Panel _warnBanner = null!;
    private Panel _errorBanner = null!;
    private Label _errorText = null!;
    private ModernCard _loadingCard = null!;
    private ModernButton _btnOpen = null!;
    private ModernButton _btnPrev = null!;
    private ModernButton _btnNext = null!;
    private ModernButton _btnSlideshow = null!;
    private ModernButton _btnReset = null!;
    private ModernButton _btnFullscreen = null!;
    private ComboBox _cmbInterval = null!;
    private ToggleSwitch _tglRotate = null!;
    private ToggleSwitch _tglPlanet = null!;
    private bool _slideshowRunning;

    // --- fullscreen state saved from the host form ---
    private bool _isFullscreen;
    private Form? _fsForm;
    private FormBorderStyle _fsBorderStyle;
    private Rectangle _fsBounds;
    private FormWindowState _fsWindowState;
    private bool _fsKeyPreview;

    private float _fovDeg = 75f;
    private readonly List<string> _folderFiles = new();
    private int _folderIndex = -1;
    private bool _photoIsEquirect = true;

    // Uniform locations (-1 = not present / not yet looked up).
    private int _uViewRot = -1;
    private int _uTanHalf = -1;
    private int _uAspect = -1;
    private int _uMode = -1;
    private int _uYaw = -1;

    private readonly ToolTip _tips = new();
    private readonly System.Windows.Forms.Timer _renderTimer = new();
    private readonly System.Windows.Forms.Timer _slideshowTimer = new();
    private readonly System.Diagnostics.Stopwatch _frameClock = new();

    /// <summary>
    /// Builds the photos view: the GL surface driven by the render timer
    /// (~60 Hz) plus the chrome overlay — card toolbar (Open, ◀ ▶,
    /// Slideshow + interval, Auto-rotate/Tiny Planet pill toggles,
    /// Reset View, Fullscreen), the empty-state drop card (which doubles
    /// as a browse button), the photo HUD, the 2:1 warning banner, the
    /// load failure banner, and the "Loading photo…" card.
    /// </summary>
    public ViewControl()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        BackColor = Theme.Bg;
        AllowDrop = true;

        _gl = new GLControl(new GLControlSettings
        {
            API = ContextAPI.OpenGL,
            Profile = ContextProfile.Core,
        })
        {
            Dock = DockStyle.Fill,
            TabStop = true
        };
        // The GL context may not exist yet at construction. Gl_Paint sets vsync again on the first
        // paint that has a current context.
        try { SetVSync(enabled: true); } catch { }
        _gl.Paint += Gl_Paint;
        _gl.MouseDown += Gl_MouseDown;
        _gl.MouseMove += Gl_MouseMove;
        _gl.MouseUp += Gl_MouseUp;
        _gl.MouseWheel += Gl_MouseWheel;
        _gl.DoubleClick += (_, _) => ToggleFullscreen();
        _gl.MouseEnter += (_, _) =>
        {
            // Mouse wheel messages go to the focused control. Focusing on hover lets the wheel
            // zoom without a click first.
            if (!_gl.Focused)
                _gl.Focus();
        };
        Controls.Add(_gl);

        BuildEmptyState();
        BuildHud();
        BuildBanners();
        BuildLoadingCard();
        BuildToolbar();
        Theme.Tip(_tips, _gl,
            "Drag to look around • Scroll to zoom (30–120°) • Double-click for fullscreen");

        DragEnter += View_DragEnter;
        DragLeave += (_, _) => _emptyZone.DragHighlight = false;
        DragDrop += View_DragDrop;

        // Render loop: ~60 Hz is plenty for drag, inertia and auto-rotate.
        _renderTimer.Interval = 16;
        _renderTimer.Tick += RenderTimer_Tick;

        // Slideshow auto-advance; each step runs LoadPhoto again, which
        // re-reads the folder.
        _slideshowTimer.Tick += (_, _) =>
        {
            if (_folderFiles.Count > 0)
                StepPhoto(1);
        };

        Theme.ApplyDark(this);
        UpdateChrome();
    }

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    /// <summary>
    /// Opens <paramref name="path"/>: decodes off the UI thread (8k photos
    /// are the slow path), stashes the bitmap for the next paint to upload,
    /// and re-pans the view. The texture upload only happens in the paint
    /// handler, with the GL context current.
    /// </summary>
    public void LoadPhoto(string path)
    {
        // A missing path shows an error but leaves the current photo, folder list and view
        // untouched.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            ShowError($"That photo couldn't be found:\n{path}");
            return;
        }

        _photoPath = path;
        // The folder list is rebuilt before the decode, so ◀/▶ reflect the new folder even if this
        // decode later fails.
        RebuildFolderList(path);

        _loadingPhoto = true;
        HideError();
        UpdateChrome();

        // Each load takes a fresh token. Only the continuation whose token still matches
        // _loadToken may touch state, so a slow decode that finishes after a newer pick can't
        // overwrite the newer photo.
        int token = ++_loadToken;
        _ = Task.Run(() =>
        {
            try
            {
                System.Drawing.Bitmap bmp = DecodeBitmap(path);
                bool isEquirect = ProjectionMath.IsEquirectangular(bmp.Width, bmp.Height);
                return (bmp, error: (string?)null, bmp.Width, bmp.Height, isEquirect);
            }
            catch (Exception ex)
            {
                // isEquirect is true on failure so the off-2:1 warning never shows for a photo
                // that didn't load.
                return ((System.Drawing.Bitmap?)null, FriendlyDecodeError(path, ex), 0, 0, true);
            }
        }).ContinueWith(t =>
        {
            // This decode is stale. The lambda above catches every exception, so t.Result never
            // rethrows here.
            if (token != _loadToken)
            {
                // A newer LoadPhoto started while this one was decoding;
                // drop this decode's bitmap.
                t.Result.Item1?.Dispose();
                return;
            }
            _loadingPhoto = false;

            (System.Drawing.Bitmap? bmp, string? error, int w, int h, bool isEquirect) = t.Result;
            if (error != null || bmp == null)
            {
                // _photoPath was set optimistically before decoding. On failure it goes back to
                // the photo still on screen, or to null if none, which brings the empty state
                // back.
                _photoPath = _shownPath; // the HUD keeps naming the photo still shown
                ShowError(error ?? "Couldn't open that photo.");
                UpdateChrome();
                return;
            }

            // Discard a decoded-but-not-yet-uploaded bitmap if the user
            // picked a second photo before it got uploaded.
            _pendingBitmap?.Dispose();
            _pendingBitmap = bmp;
            _shownPath = path;
            _photoW = w;
            _photoH = h;
            _photoIsEquirect = isEquirect;
            _textureDirty = true;
            // Only pitch and zoom reset; yaw is kept across photos so a slideshow keeps facing the
            // same way.
            _pitchDeg = 0;  // re-pan to the equator on a new photo
            _fovDeg = 75f;
            UpdateChrome();
            _gl.Invalidate();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Called when the viewer becomes visible. Resets the frame clock (so
    /// the time the view spent hidden doesn't count toward the first render
    /// tick's dt), restarts rendering, and reloads the current photo if its
    /// texture was released while hidden.
    /// </summary>
    public void OnShow()
    {
        _frameClock.Restart();
        _glDead = false;
        _renderTimer.Start();

        // OnHide releases the texture and any pending bitmap; reload the
        // photo unless an upload or a decode is still on its way.
        if (_photoPath != null && _textureId == 0 && _pendingBitmap == null && !_loadingPhoto)
            LoadPhoto(_photoPath);
    }

    /// <summary>
    /// Called when the user leaves the viewer. Stops the render and
    /// slideshow timers, leaves fullscreen, drops any bitmap still waiting
    /// for upload and releases the GL resources.
    /// </summary>
    public void OnHide()
    {
        _renderTimer.Stop();
        _frameClock.Stop();
        _slideshowTimer.Stop();
        _slideshowRunning = false;
        UpdateSlideshowButton();
        if (_isFullscreen)
            ExitFullscreen();

        // A bitmap still waiting for upload is released here. OnShow then sees no texture and no
        // pending bitmap and reloads from _photoPath.
        _pendingBitmap?.Dispose();
        _pendingBitmap = null;
        _textureDirty = false;

        // Deleting GL objects needs this control's context current. If that fails, the ids are
        // still zeroed so the next Paint rebuilds from scratch.
        if (_glInit && _gl.IsHandleCreated)
        {
            try
            {
                _gl.MakeCurrent();
                DeleteGLResources();
            }
            catch
            {
                // Context may be gone; _glInit ends up false either way so
                // the next Paint rebuilds everything cleanly.
                DeleteGLResources();
            }
        }
        else
        {
            DeleteGLResources();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _renderTimer.Stop();
            _slideshowTimer.Stop();
            _renderTimer.Dispose();
            _slideshowTimer.Dispose();
            _pendingBitmap?.Dispose();
            _tips.Dispose();
            try
            {
                if (_glInit && _gl.IsHandleCreated)
                {
                    _gl.MakeCurrent();
                    DeleteGLResources();
                }
            }
            catch
            {
                // Control handle already gone at shutdown — nothing to free.
            }
        }
        base.Dispose(disposing);
    }

    // ------------------------------------------------------------------
    // Photo loading / folder browsing
    // ------------------------------------------------------------------

    /// <summary>
    /// Decodes an image at its full resolution. The file is copied into
    /// memory first so it isn't kept locked, and the bitmap is copied out
    /// of the decoded image so it doesn't depend on the stream.
    /// </summary>
    private static Bitmap DecodeBitmap(string path)
    {
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                  bufferSize: 4096, FileOptions.SequentialScan);
        using MemoryStream ms = new((int)Math.Min(fs.Length, 512L * 1024 * 1024));
        fs.CopyTo(ms);
        // CopyTo leaves the position at the end; FromStream has to read from the start.
        ms.Position = 0;
        using System.Drawing.Image img = System.Drawing.Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: false);
        // Copying into a new Bitmap detaches it from img and ms, both of which are disposed when
        // this method returns.
        return new Bitmap(img);
    }

    /// <summary>
    /// Raw GDI+ decode failures are unfriendly ("A generic error occurred
    /// in GDI+") — rephrased, while keeping the exception type + message
    /// for diagnosis.
    /// </summary>
    private static string FriendlyDecodeError(string path, Exception ex) =>
        $"Couldn't open \"{Path.GetFileName(path)}\" as a photo. " +
        "It may be corrupt or in an unsupported format — try a JPG or PNG " +
        $"exported from the GoPro app. ({ex.GetType().Name}: {ex.Message})";

    /// <summary>
    /// True if <paramref name="path"/> looks like a JPEG or PNG by
    /// extension.
    /// </summary>
    private static bool IsPhotoFile(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        // Extensions are compared lower-cased, so ".JPG" and ".Png" match as well.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".jpg" or ".jpeg" or ".png";
    }

    /// <summary>
    /// Enumerates the photos in the picked file's own folder, sorted by
    /// path (case-insensitive), and remembers where the picked file sits,
    /// so ◀/▶ and Slideshow can step through them.
    /// </summary>
    private void RebuildFolderList(string path)
    {
        _folderFiles.Clear();
        _folderIndex = -1;
        try
        {
            string? dir = Path.GetDirectoryName(path);
            if (dir == null)
                return;

            // Only the folder's top level is listed, and the sort is case-insensitive so ◀/▶ order
            // doesn't depend on capitalization.
            _folderFiles.AddRange(Directory.EnumerateFiles(dir)
                .Where(IsPhotoFile)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));

            // The picked file may not be in the list (e.g. opened through
            // "All files"); then _folderIndex stays -1 and nav starts at the top.
            _folderIndex = _folderFiles.FindIndex(
                f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // Directory deleted/unreadable mid-load — leave the list empty;
            // prev/next/slideshow already disable when there's only one file.
        }
    }

    /// <summary>Jumps to the previous (-1) or next (+1) photo in the folder list, wrapping.</summary>
    private void StepPhoto(int direction)
    {
        // While a decode is in flight, steps are ignored; that includes slideshow ticks, which are
        // skipped rather than queued.
        if (_folderFiles.Count == 0 || _loadingPhoto)
            return;
        // This is a modulo that stays non-negative, because C# % keeps the sign of the dividend.
        // With 5 files: index 0, step -1 gives (-1 % 5 + 5) % 5 = 4 (the last file). Index -1 (not
        // in the list), step +1 gives 0. Index -1, step -1 gives 3.
        int next = ((_folderIndex + direction) % _folderFiles.Count + _folderFiles.Count) % _folderFiles.Count;
        LoadPhoto(_folderFiles[next]);
    }

    private void BrowsePhoto()
    {
        using OpenFileDialog dialog = new()
        {
            Title = "Open 360° photo",
            Filter = "360 photos (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            LoadPhoto(dialog.FileName);
    }

    // ------------------------------------------------------------------
    // GL lifecycle
    // ------------------------------------------------------------------

    /// <summary>Sets GLControl's swap interval — 1 = vsync, 0 = free-running.</summary>
    private void SetVSync(bool enabled)
    {
        try
        {
            if (_gl.Context is not null)
                _gl.Context.SwapInterval = enabled ? 1 : 0;
        }
        catch
        {
            // A failed swap-interval set is cosmetic — the render timer
            // still drives frames, just with possible tearing.
        }
    }

    /// <summary>
    /// The viewer GLControl's only Paint handler. First paint compiles the
    /// shaders and builds the sphere/triangle VAOs; every paint uploads any
    /// dirty texture, computes the camera, draws and swaps buffers. A GL
    /// error turns into a banner and stops rendering (_glDead).
    /// </summary>
    private void Gl_Paint(object? sender, PaintEventArgs e)
    {
        if (_glDead || !_gl.IsHandleCreated)
            return;
        try
        {
            _gl.MakeCurrent();
            if (!_vsyncSet)
            {
                SetVSync(enabled: true);
                _vsyncSet = true;
            }
            if (!_glInit)
                InitGL();

            // A zero-sized client area happens when minimized. Clamping to 1 keeps the viewport
            // valid and the aspect finite.
            int cw = Math.Max(1, _gl.ClientSize.Width);
            int ch = Math.Max(1, _gl.ClientSize.Height);
            GL.Viewport(0, 0, cw, ch);
            GL.ClearColor(0.055f, 0.063f, 0.082f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit);

            // The upload happens after the clear and before the draw, so a new photo appears in
            // the same frame it is uploaded.
            if (_textureDirty)
                UploadPendingTexture();

            // Until a texture exists, only the cleared background is drawn.
            if (_textureId != 0)
            {
                GL.UseProgram(_program);

                // Camera basis on the CPU: forward is the look direction;
                // right/down are built against world up (Vector3.UnitY).
                Vector3 fwd = ProjectionMath.YawPitchToDirection(_yawDeg, _pitchDeg);
                // Normalize of a zero vector gives NaN, so fwd must never be parallel to UnitY.
                // The ±85° pitch clamp is applied on every path that writes _pitchDeg.
                Vector3 right = Vector3.Normalize(Vector3.Cross(fwd, Vector3.UnitY));
                Vector3 down = Vector3.Cross(right, fwd);
                // With transpose: true the shader sees right, down and fwd as the rows of
                // uViewRot, so uViewRot * aPos = (right·p, down·p, fwd·p). The third component is
                // the depth along the look direction, and the vertex shader passes it on as w for
                // the perspective divide.
                Matrix3 viewRot = new(
                    right.X, right.Y, right.Z,
                    down.X, down.Y, down.Z,
                    fwd.X, fwd.Y, fwd.Z);

                // A location of -1 means the linker dropped or never found the uniform; those
                // uploads are skipped.
                if (_uViewRot >= 0)
                    GL.UniformMatrix3(_uViewRot, transpose: true, ref viewRot);
                if (_uTanHalf >= 0)
                    GL.Uniform1(_uTanHalf, MathF.Tan(_fovDeg * MathF.PI / 360f));
                if (_uAspect >= 0)
                    GL.Uniform1(_uAspect, cw / (float)ch);

                int mode = _tinyPlanet ? 1 : 0;
                if (_uMode >= 0)
                    GL.Uniform1(_uMode, mode);
                if (_uYaw >= 0)
                    GL.Uniform1(_uYaw, (float)(_yawDeg * Math.PI / 180.0));

                GL.BindTexture(TextureTarget.Texture2D, _textureId);
                if (mode == 0)
                {
                    GL.BindVertexArray(_sphereVao);
                    GL.DrawElements(PrimitiveType.Triangles, _indexCount,
                                    DrawElementsType.UnsignedInt, 0);
                }
                else
                {
                    GL.BindVertexArray(_triVao);
                    GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
                }
                // VAO and program are unbound afterwards so no later GL call changes their state
                // by accident.
                GL.BindVertexArray(0);
                GL.UseProgram(0);
            }

            // Buffers are swapped even when there is no texture yet, so the cleared background
            // shows instead of stale contents.
            _gl.SwapBuffers();
        }
        catch (Exception ex)
        {
            // _glDead makes every later Paint and tick return early. Only OnShow clears it and
            // restarts the timer.
            _glDead = true;
            _renderTimer.Stop();
            ShowError($"The 3D view hit a graphics error and stopped:\n{ex.Message}");
        }
    }

    /// <summary>
    /// First-paint GL setup: compiles/links the single shader pair (the
    /// mode uniform selects sphere vs. tiny-planet math per-vertex and
    /// per-fragment), caches every uniform location, then builds the
    /// sphere VAO/VBO/IBO (48 rows × 96 columns) and a one-VBO fullscreen
    /// triangle for tiny-planet mode. Called once per context (after
    /// MakeCurrent), so it's safe to call from Paint.
    /// </summary>
    private void InitGL()
    {
        _program = BuildProgram(VertexShaderSource, FragmentShaderSource);
        _uViewRot = GL.GetUniformLocation(_program, "uViewRot");
        _uTanHalf = GL.GetUniformLocation(_program, "uTanHalf");
        _uAspect = GL.GetUniformLocation(_program, "uAspect");
        _uMode = GL.GetUniformLocation(_program, "uMode");
        _uYaw = GL.GetUniformLocation(_program, "uYaw");

        (float[] positions, float[] sphereUv, uint[] indices) = SphereMesh.BuildSphere(48, 96);

        // Interleave position (3 floats) + equirect UV (2 floats) into one
        // 5-float/20-byte stride.
        float[] interleaved = new float[positions.Length / 3 * 5];
        // Vertex i occupies floats 5i to 5i+4. For i = 2 that is floats 10–12 for the position and
        // 13–14 for the UV.
        for (int i = 0; i < positions.Length / 3; i++)
        {
            interleaved[i * 5 + 0] = positions[i * 3 + 0];
            interleaved[i * 5 + 1] = positions[i * 3 + 1];
            interleaved[i * 5 + 2] = positions[i * 3 + 2];
            interleaved[i * 5 + 3] = sphereUv[i * 2 + 0];
            interleaved[i * 5 + 4] = sphereUv[i * 2 + 1];
        }

        _sphereVao = GL.GenVertexArray();
        GL.BindVertexArray(_sphereVao);
        _sphereVbo = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.ArrayBuffer, _sphereVbo);
        GL.BufferData(BufferTarget.ArrayBuffer, interleaved.Length * sizeof(float),
                      interleaved, BufferUsageHint.StaticDraw);
        _sphereIbo = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, _sphereIbo);
        GL.BufferData(BufferTarget.ElementArrayBuffer, indices.Length * sizeof(uint),
                      indices, BufferUsageHint.StaticDraw);
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 5 * sizeof(float), 0);
        GL.EnableVertexAttribArray(0);
        // The UV attribute starts 12 bytes (3 floats) into each 20-byte vertex.
        GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 5 * sizeof(float), 3 * sizeof(float));
        GL.EnableVertexAttribArray(1);
        GL.BindVertexArray(0);
        _indexCount = indices.Length;

        // Fullscreen triangle (one oversized triangle in NDC — no quad
        // needed). It only carries aPos, in its own 3-float buffer; the
        // fragment shader reads NDC from vNdc in mode 1.
        float[] tri = new[]
        {
            -1f, -1f, 0f,
             3f, -1f, 0f,
            -1f,  3f, 0f,
        };
        _triVao = GL.GenVertexArray();
        GL.BindVertexArray(_triVao);
        _triVbo = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.ArrayBuffer, _triVbo);
        GL.BufferData(BufferTarget.ArrayBuffer, tri.Length * sizeof(float),
                      tri, BufferUsageHint.StaticDraw);
        // This buffer holds only positions, so its stride is 12 bytes. Attribute 1 is left
        // disabled, and aUv reads a constant in mode 1, which the shader ignores.
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 3 * sizeof(float), 0);
        GL.EnableVertexAttribArray(0);
        GL.BindVertexArray(0);

        // The sphere interior is view-only, so depth testing and back-face
        // culling are off.
        GL.Disable(EnableCap.DepthTest);
        GL.Disable(EnableCap.CullFace);
        _glInit = true;
    }

    /// <summary>
    /// Compiles a vertex+fragment pair and links a program, deleting each
    /// stage after linking (the program keeps its own compiled copy).
    /// Throws with the full info log on a compile or link failure.
    /// </summary>
    private static int BuildProgram(string vertexSource, string fragmentSource)
    {
        int vs = CompileShader(ShaderType.VertexShader, vertexSource, "vertex");
        int fs = CompileShader(ShaderType.FragmentShader, fragmentSource, "fragment");

        int program = GL.CreateProgram();
        GL.AttachShader(program, vs);
        GL.AttachShader(program, fs);
        GL.LinkProgram(program);
        // Shaders can be detached and deleted right after linking; the link status and log are
        // still queried from the program.
        GL.DetachShader(program, vs);
        GL.DetachShader(program, fs);
        GL.DeleteShader(vs);
        GL.DeleteShader(fs);

        GL.GetProgram(program, GetProgramParameterName.LinkStatus, out int linkStatus);
        // This exception propagates out of InitGL to Gl_Paint's catch, which shows the log in the
        // banner and sets _glDead.
        if (linkStatus == 0)
        {
            string log = GL.GetProgramInfoLog(program).Trim();
            GL.DeleteProgram(program);
            throw new InvalidOperationException(
                "The view shaders compiled but the graphics driver refused to link them. " +
                "The 3D view can't start until this is fixed.\nDriver said: " + log);
        }

        return program;
    }

    private static int CompileShader(ShaderType type, string source, string kind)
    {
        int id = GL.CreateShader(type);
        GL.ShaderSource(id, source);
        GL.CompileShader(id);
        GL.GetShader(id, ShaderParameter.CompileStatus, out int status);
        if (status == 0)
        {
            string log = GL.GetShaderInfoLog(id).Trim();
            GL.DeleteShader(id);
            throw new InvalidOperationException(
                $"The {kind} shader didn't compile, so the 3D view can't start. " +
                "This is a graphics-driver hiccup, not a problem with your photo.\n" +
                "Driver said: " + log);
        }
        return id;
    }

    /// <summary>
    /// Takes the bitmap the loader left on _pendingBitmap and uploads it
    /// to _textureId (creating the texture on first use). Runs inside
    /// Paint, between MakeCurrent and the draw, so the new texture is drawn
    /// in the SAME frame it arrives in — no blank flash between photos.
    /// The bitmap is disposed once uploaded.
    /// </summary>
    private void UploadPendingTexture()
    {
        // The pending bitmap and the dirty flag are cleared before uploading. A failed upload is
        // therefore not retried every frame, and the bitmap is disposed exactly once.
        Bitmap? bmp = _pendingBitmap;
        _pendingBitmap = null;
        _textureDirty = false;
        if (bmp == null)
            return;

        try
        {
            BitmapData data = bmp.LockBits(
                new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                if (_textureId == 0)
                {
                    _textureId = GL.GenTexture();
                    GL.BindTexture(TextureTarget.Texture2D, _textureId);
                    // GenerateMipmap means LinearMipmapLinear is the right
                    // min filter — plenty for a photo spun slowly on a
                    // sphere.
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
                    // Clamp on V: Repeat on V bleeds the seam into the
                    // pole UVs (v=0 or v=1) and shows as faint smearing
                    // along the top/bottom rows.
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

                    // Anisotropic filtering, up to 8×, for the rows sampled
                    // at grazing angles.
                    try
                    {
                        GL.GetFloat(GetPName.MaxTextureMaxAnisotropy, out float maxAniso);
                        // Anisotropy is only set when the driver reports at least 2×; the value is
                        // capped at 8×.
                        if (maxAniso >= 2f)
                            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxAnisotropy,
                                            Math.Min(8f, maxAniso));
                    }
                    catch { /* anisotropic filtering not supported */ }
                }
                else
                {
                    GL.BindTexture(TextureTarget.Texture2D, _textureId);
                }

                // TexImage2D re-specifies storage on every upload, so the next photo may have
                // different dimensions. Row 0 of the bitmap (the top of the image) lands at v = 0,
                // which the shader maps to +Y.
                GL.TexImage2D(TextureTarget.Texture2D, 0, OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgba8,
                              data.Width, data.Height, 0, GLPixelFormat.Bgra,
                              PixelType.UnsignedByte, data.Scan0);
                // Mipmaps must be regenerated for each new image. With a LinearMipmapLinear min
                // filter, a texture that has only level 0 is incomplete and samples as black.
                GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
            }
            finally
            {
                bmp.UnlockBits(data);
                bmp.Dispose();
            }
        }
        catch (Exception ex)
        {
            ShowError($"The photo decoded, but the graphics card refused the texture:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Releases every GL object this control created, then resets
    /// _glInit/_vsyncSet/uniform slots so a fresh context or a later
    /// OnShow rebuilds cleanly. Must run with the context current, since
    /// OpenGL objects are context-bound.
    /// </summary>
    private void DeleteGLResources()
    {
        try
        {
            // Each id is zeroed after deletion, so calling this twice is harmless. _textureId == 0
            // is also the signal OnShow uses to reload the photo.
            if (_textureId != 0) { GL.DeleteTexture(_textureId); _textureId = 0; }
            if (_sphereIbo != 0) { GL.DeleteBuffer(_sphereIbo); _sphereIbo = 0; }
            if (_sphereVbo != 0) { GL.DeleteBuffer(_sphereVbo); _sphereVbo = 0; }
            if (_sphereVao != 0) { GL.DeleteVertexArray(_sphereVao); _sphereVao = 0; }
            if (_triVbo != 0) { GL.DeleteBuffer(_triVbo); _triVbo = 0; }
            if (_triVao != 0) { GL.DeleteVertexArray(_triVao); _triVao = 0; }
            if (_program != 0) { GL.DeleteProgram(_program); _program = 0; }
        }
        catch
        {
            // The context is already torn down; leaking a stale GL object
            // id beats throwing on app shutdown/tab-switch.
        }
        // These flags are reset even if the deletes threw, so the next Paint always runs InitGL
        // against whatever context is current.
        _glInit = false;
        _vsyncSet = false;
        _uViewRot = _uTanHalf = _uAspect = _uMode = _uYaw = -1;
    }

    // ------------------------------------------------------------------
    // Render loop
    // ------------------------------------------------------------------

    /// <summary>
    /// ~60 Hz tick. While released, the drag velocity keeps spinning the
    /// view under exponential friction until it coasts to a stop, and
    /// auto-rotate advances the yaw. The dt is capped at 0.25 s so a
    /// throttled tick (e.g. after a window move) can't fling the view.
    /// </summary>
    private void RenderTimer_Tick(object? sender, EventArgs e)
    {
        if (!Visible || _glDead)
            return;
        // The frame clock is restarted on each tick, so dt is the time since the previous tick.
        // OnShow restarts it too, so time spent hidden isn't counted.
        float dt = (float)_frameClock.Elapsed.TotalSeconds;
        _frameClock.Restart();
        if (dt <= 0f)
            return;
        if (dt > 0.25f) dt = 0.25f;

        if (!_dragging)
        {
            // Inertia runs only above 4 px/s. Below that the leftover velocity is ignored rather
            // than zeroed.
            if (MathF.Sqrt(_velX * _velX + _velY * _velY) > 4f)
            {
                // These use the same signs as Gl_MouseMove, so a coasting view keeps moving the
                // way the drag was going.
                _yawDeg -= _velX * dt * DegPerPx;
                _pitchDeg = ClampPitch(_pitchDeg + _velY * dt * DegPerPx);
                // At a 16 ms tick, exp(-3.5 × 0.016) ≈ 0.945 is kept per tick, giving a half-life
                // of about 0.2 s. A 1000 px/s flick falls under the 4 px/s threshold after about
                // ln(250) / 3.5 ≈ 1.6 s.
                float decay = MathF.Exp(-3.5f * dt);
                _velX *= decay;
                _velY *= decay;
            }
            // At 12°/s a full turn takes 30 s. Nothing turns while there is no photo.
            if (_autoRotate && _textureId != 0)
                _yawDeg += AutoRotateDegPerSec * dt;
        }

        _gl.Invalidate();
    }

    private static double ClampPitch(double pitchDeg) =>
        Math.Clamp(pitchDeg, -MaxPitch, MaxPitch);

    // ------------------------------------------------------------------
    // Drag / zoom
    // ------------------------------------------------------------------

    private void Gl_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;
        _dragging = true;
        _lastX = e.X;
        _lastY = e.Y;
        _lastMoveUtc = DateTime.UtcNow;
        // Old inertia is cleared on press, so grabbing a coasting view stops it dead.
        _velX = _velY = 0;
        // Capture keeps MouseMove and MouseUp arriving when the cursor leaves the control
        // mid-drag.
        _gl.Capture = true;
        _gl.Focus();
    }

    private void Gl_MouseMove(object? sender, MouseEventArgs e)
    {
        if (!_dragging)
            return;
        int dx = e.X - _lastX;
        int dy = e.Y - _lastY;
        _lastX = e.X;
        _lastY = e.Y;

        DateTime now = DateTime.UtcNow;
        float sampleSec = (float)(now - _lastMoveUtc).TotalSeconds;
        _lastMoveUtc = now;
        // Samples under 0.5 ms are skipped so a burst of near-simultaneous moves can't divide by
        // almost zero and spike the velocity.
        if (sampleSec > 0.0005f)
        {
            // Exponential smoothing: less whippy than a raw last-sample
            // velocity.
            _velX = _velX * 0.65f + (dx / sampleSec) * 0.35f;
            _velY = _velY * 0.65f + (dy / sampleSec) * 0.35f;
        }

        // The photo follows the cursor: yaw against the horizontal drag,
        // pitch with the vertical drag.
        _yawDeg -= dx * DegPerPx;
        _pitchDeg = ClampPitch(_pitchDeg + dy * DegPerPx);
    }

    private void Gl_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;
        _dragging = false;
        _gl.Capture = false;
    }

    /// <summary>
    /// Wheel up zooms IN (smaller FOV), wheel down zooms OUT; 0.05° per
    /// wheel unit, clamped to [30°, 120°].
    /// </summary>
    private void Gl_MouseWheel(object? sender, MouseEventArgs e)
    {
        // A standard wheel notch is 120 units, giving 6° per notch; from 75° one notch up gives
        // 69°.
        _fovDeg = Math.Clamp(_fovDeg - e.Delta * 0.05f, MinFov, MaxFov);
    }

    // ------------------------------------------------------------------
    // Fullscreen (FULLSCREEN BORDERLESS)
    // ------------------------------------------------------------------
    // Entering saves the host form's FormBorderStyle/Bounds/WindowState/
    // KeyPreview, flips it to borderless maximized and hooks its KeyDown
    // for Esc/F11; exiting restores the saved values.

    /// <summary>
    /// Enters/exits borderless fullscreen via the host Form. F11, the
    /// toolbar button and a double-click on the canvas all come here. The
    /// host form is resolved at the moment of the gesture (not in the
    /// constructor) since the control may be parented after construction.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (_isFullscreen)
        {
            ExitFullscreen();
            return;
        }

        Form? form = FindForm();
        if (form == null)
            return;

        _fsForm = form;
        _fsBorderStyle = form.FormBorderStyle;
        _fsBounds = form.Bounds;
        _fsWindowState = form.WindowState;
        _fsKeyPreview = form.KeyPreview;

        // This handler is removed again in ExitFullscreen, so it is attached at most once per
        // fullscreen session.
        form.KeyDown += FullscreenForm_KeyDown;

        form.FormBorderStyle = FormBorderStyle.None;
        // KeyPreview lets the form's KeyDown see Esc and F11 before the focused child control
        // does. The original value is restored on exit.
        form.KeyPreview = true;
        form.WindowState = FormWindowState.Maximized;

        _isFullscreen = true;
        _btnFullscreen.Glyph = "🗗";
        _btnFullscreen.Text = "Exit";
        Theme.Tip(_tips, _btnFullscreen, "Exit borderless fullscreen (Esc)");
    }

    /// <summary>
    /// Restores the host form's style/bounds/state/key preview and unhooks
    /// the fullscreen key handler (skipped if the form is gone), then
    /// resets the fullscreen button.
    /// </summary>
    private void ExitFullscreen()
    {
        if (!_isFullscreen)
            return;
        // The flag is cleared first so a re-entrant call, for example from a key handler during
        // the restore, returns immediately.
        _isFullscreen = false;

        Form? form = _fsForm;
        _fsForm = null;

        // A disposed form is not touched; the saved values are simply dropped.
        if (form != null && !form.IsDisposed)
        {
            form.KeyDown -= FullscreenForm_KeyDown;

            // Back to Normal first so the saved bounds apply, then restore
            // the style and the saved window state.
            form.WindowState = FormWindowState.Normal;
            form.Bounds = _fsBounds;
            form.FormBorderStyle = _fsBorderStyle;
            form.WindowState = _fsWindowState;
            form.KeyPreview = _fsKeyPreview;
        }

        _btnFullscreen.Glyph = "⛶";
        _btnFullscreen.Text = "Fullscreen";
        Theme.Tip(_tips, _btnFullscreen, "Borderless fullscreen on this display (F11)");
    }

    /// <summary>
    /// Host-Form KeyDown handler registered while fullscreen is active:
    /// Esc exits, F11 toggles back.
    /// </summary>
    private void FullscreenForm_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape && _isFullscreen)
        {
            ExitFullscreen();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.F11)
        {
            ToggleFullscreen();
            e.Handled = true;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F11 at the Control level (not only via the host Form's KeyDown
        // hook) so the shortcut works whenever this view has focus, even
        // before fullscreen has ever been entered.
        if (Visible)
        {
            if (keyData == Keys.F11)
            {
                ToggleFullscreen();
                return true;
            }
            // Esc is only consumed while fullscreen; otherwise it goes on to base processing.
            if (keyData == Keys.Escape && _isFullscreen)
            {
                ExitFullscreen();
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ------------------------------------------------------------------
    // Drag & drop: the first JPG/PNG in the drop wins.
    // ------------------------------------------------------------------

    private void View_DragEnter(object? sender, DragEventArgs e)
    {
        // The drop is accepted only if at least one dropped path has a photo extension; otherwise
        // the cursor shows "no drop".
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true &&
            e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } p &&
            p.Any(IsPhotoFile))
        {
            e.Effect = DragDropEffects.Copy;
            _emptyZone.DragHighlight = true;
        }
        else
        {
            e.Effect = DragDropEffects.None;
        }
    }

    private void View_DragDrop(object? sender, DragEventArgs e)
    {
        _emptyZone.DragHighlight = false;
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
        {
            string? photo = paths.FirstOrDefault(IsPhotoFile);
            if (photo != null)
                LoadPhoto(photo);
        }
    }

    // ------------------------------------------------------------------
    // Chrome (overlay — the card toolbar, empty-state drop card, HUD,
    // banners, and loading card).
    // ------------------------------------------------------------------

    /// <summary>
    /// "No 360° photo yet" drop card with a browse button — the whole
    /// card is the drop target and a click anywhere on it opens the photo
    /// browser. Its content is centred vertically in a stack.
    /// </summary>
    private void BuildEmptyState()
    {
        _emptyZone = new DropZone
        {
            Dock = DockStyle.Fill,
            Cursor = Cursors.Hand
        };

        TableLayoutPanel stack = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            BackColor = Color.Transparent,
            Padding = new Padding(24)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        Label glyph = new()
        {
            Text = "🌐",
            Font = Theme.Ui(44f),
            ForeColor = Theme.TextFaint,
            AutoSize = true,
            Anchor = AnchorStyles.None,
            Margin = new Padding(0, 0, 0, 4)
        };
        Label title = new()
        {
            Text = "No 360° photo yet",
            Font = Theme.Ui(14f, FontStyle.Bold),
            ForeColor = Theme.Text,
            AutoSize = true,
            Anchor = AnchorStyles.None,
            Margin = new Padding(0, 8, 0, 0)
        };
        Label subtitle = new()
        {
            Text = "Drop a 360 photo here — or click to browse",
            Font = Theme.Ui(10f),
            ForeColor = Theme.TextDim,
            AutoSize = true,
            Anchor = AnchorStyles.None,
            Margin = new Padding(0, 6, 0, 16)
        };

        ModernButton browse = new()
        {
            Style = ModernButtonStyle.Primary,
            Glyph = "📂",
            Text = "Browse photos…",
            Size = new Size(200, 44),
            Anchor = AnchorStyles.Top
        };
        browse.Click += (_, _) => BrowsePhoto();

        Panel btnWrap = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Height = 52
        };
        btnWrap.Controls.Add(browse);
        browse.Location = new Point(0, 0);
        // The button is recentred by hand on each resize, clamped at 0 so it never slides off the
        // left edge.
        btnWrap.Resize += (_, _) => browse.Left = Math.Max(0, (btnWrap.Width - browse.Width) / 2);

        stack.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }, 0, 0);
        stack.Controls.Add(glyph, 0, 1);
        stack.Controls.Add(title, 0, 2);
        stack.Controls.Add(subtitle, 0, 3);
        stack.Controls.Add(btnWrap, 0, 4);
        stack.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }, 0, 5);

        _emptyZone.Controls.Add(stack);

        // A click anywhere on the card browses, like the button itself.
        HookBrowseClick(_emptyZone);
        Theme.Tip(_tips, _emptyZone,
            "Drop a JPG or PNG 360° photo here, or click to browse");

        Controls.Add(_emptyZone);
        _emptyZone.BringToFront();
    }

    /// <summary>
    /// Wires the browse handler to every control of the empty-state card
    /// by recursing; ModernButtons are skipped since they have their own
    /// Click handler.
    /// </summary>
    private void HookBrowseClick(Control root)
    {
        // ModernButtons already have their own Click handlers; hooking them as well would open the
        // browser twice per click.
        if (root is not ModernButton)
            root.Click += (_, _) => BrowsePhoto();
        foreach (Control child in root.Controls)
            HookBrowseClick(child);
    }

    /// <summary>
    /// Top-left meta card once a photo is open: filename, W × H with an
    /// off-2:1 warning tag, and the mode badge 🌐 360° / 🪐 Tiny Planet.
    /// </summary>
    private void BuildHud()
    {
        _hudPanel = new Panel
        {
            AutoSize = true,
            BackColor = Theme.WithAlpha(Theme.Bg0, 0.62f),
            Padding = new Padding(14, 10, 14, 10),
            Location = new Point(16, 16),
            Visible = false
        };
        _hudName = new Label
        {
            Font = Theme.Ui(11f, FontStyle.Bold),
            ForeColor = Theme.Text,
            AutoSize = true,
            Dock = DockStyle.Top
        };
        _hudMeta = new Label
        {
            Font = Theme.Ui(9.5f),
            ForeColor = Theme.TextDim,
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 2, 0, 0)
        };
        _hudMode = new Label
        {
            Font = Theme.Ui(9.5f, FontStyle.Bold),
            ForeColor = Theme.Accent,
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 2, 0, 0)
        };
        // Dock=Top children are laid out from the back of the z-order, so the last one added ends
        // up topmost. Adding in reverse shows the name, then the meta line, then the mode.
        _hudPanel.Controls.Add(_hudMode);
        _hudPanel.Controls.Add(_hudMeta);
        _hudPanel.Controls.Add(_hudName);
        Controls.Add(_hudPanel);
        _hudPanel.BringToFront();
    }

    /// <summary>
    /// Off-2:1 warning (⚠) and load-failure (✕) top-center banners, each
    /// with a ✕ to dismiss, added up front but hidden until needed.
    /// </summary>
    private void BuildBanners()
    {
        _warnBanner = BuildBanner(Theme.Warning, "⚠",
            "This doesn't look like a 2:1 360° photo — showing it anyway.");
        _errorBanner = BuildBanner(Theme.Danger, "✕", "");
        // This relies on BuildBanner adding the message label first, which puts it at Controls[0].
        _errorText = (Label)_errorBanner.Controls[0];

        Controls.Add(_warnBanner);
        Controls.Add(_errorBanner);
        _warnBanner.BringToFront();
        // The error banner is brought to the front last, so it draws over the warning banner if
        // both ever overlap.
        _errorBanner.BringToFront();
    }

    private Panel BuildBanner(Color accent, string glyph, string text)
    {
        Panel banner = new()
        {
            AutoSize = true,
            MaximumSize = new Size(620, 0),
            BackColor = Theme.WithAlpha(Theme.Bg0, 0.85f),
            Padding = new Padding(14, 10, 10, 10),
            Visible = false
        };
        Label mark = new()
        {
            Text = glyph,
            Font = Theme.Ui(13f, FontStyle.Bold),
            ForeColor = accent,
            AutoSize = true,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 0, 10, 0)
        };
        ModernButton dismiss = new()
        {
            Text = "✕",
            Size = new Size(32, 32),
            Dock = DockStyle.Right,
            Style = ModernButtonStyle.Secondary
        };
        dismiss.Click += (_, _) => banner.Visible = false;
        Label message = new()
        {
            Text = text,
            Font = Theme.Ui(10f),
            ForeColor = Theme.Text,
            AutoSize = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 0, 10, 0)
        };
        // The Fill label is added first so it sits at the front of the z-order and is docked last.
        // It then takes whatever width the Left and Right children leave.
        banner.Controls.Add(message);
        banner.Controls.Add(dismiss);
        banner.Controls.Add(mark);
        return banner;
    }

    /// <summary>"⏳ Loading photo…" card, shown while a photo decodes.</summary>
    private void BuildLoadingCard()
    {
        _loadingCard = new ModernCard { Size = new Size(260, 64), Visible = false };
        Label label = new()
        {
            Text = "⏳  Loading photo…",
            Font = Theme.Ui(11f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };
        _loadingCard.Controls.Add(label);
        Controls.Add(_loadingCard);
        _loadingCard.BringToFront();
    }

    /// <summary>
    /// Bottom toolbar card:
    /// Open • ◀ ▶ • Slideshow + 3/5/10s interval • Auto-rotate /
    /// Tiny Planet toggles (each a pill switch with a shared tooltip
    /// on the label AND the toggle) • Reset View • Fullscreen.
    /// The controls sit in a single non-wrapping row.
    /// </summary>
    private void BuildToolbar()
    {
        Panel bar = new()
        {
            Dock = DockStyle.Bottom,
            Height = 112,
            Padding = new Padding(16, 12, 16, 14),
            BackColor = Color.Transparent
        };
        ModernCard card = new() { Dock = DockStyle.Fill };
        FlowLayoutPanel row = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false,
            Padding = new Padding(10, 12, 10, 6),
            BackColor = Color.Transparent
        };

        _btnOpen = ToolbarButton("📂", "Open", 118, "Open a 360° photo (JPG/PNG)");
        _btnOpen.Click += (_, _) => BrowsePhoto();

        _btnPrev = ToolbarButton("◀", "", 46,
            "Previous photo in this folder");
        _btnPrev.Click += (_, _) => StepPhoto(-1);

        _btnNext = ToolbarButton("▶", "", 46,
            "Next photo in this folder");
        _btnNext.Click += (_, _) => StepPhoto(1);

        _btnSlideshow = ToolbarButton("▶", "Slideshow", 138,
            "Auto-advance through this folder");
        _btnSlideshow.Click += (_, _) => ToggleSlideshow();

        _cmbInterval = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 78,
            Height = 36,
            Margin = new Padding(4, 4, 10, 4)
        };
        _cmbInterval.Items.AddRange(["3 s", "5 s", "10 s"]);
        _cmbInterval.SelectedIndex = 0;
        _cmbInterval.SelectedIndexChanged += (_, _) =>
        {
            // When the slideshow is stopped, the new interval is picked up by ToggleSlideshow on
            // the next start.
            if (_slideshowRunning)
                _slideshowTimer.Interval = SelectedSlideshowMs();
        };
        Theme.Tip(_tips, _cmbInterval, "Slideshow interval");

        _tglRotate = new ToggleSwitch { Margin = new Padding(4, 9, 2, 4) };
        // Switching auto-rotate drops any coasting velocity, so the two motions never add up.
        _tglRotate.CheckedChanged += (_, _) => { _autoRotate = _tglRotate.Checked; _velX = _velY = 0; };
        Panel rotateCell = ToggleRow("Auto-rotate", _tglRotate,
            "Slowly spin the view — nice for showing off a shot");

        _tglPlanet = new ToggleSwitch { Margin = new Padding(4, 9, 2, 4) };
        // UpdateChrome refreshes the HUD badge to the new projection name.
        _tglPlanet.CheckedChanged += (_, _) => { _tinyPlanet = _tglPlanet.Checked; UpdateChrome(); };
        Panel planetCell = ToggleRow("Tiny Planet", _tglPlanet,
            "Stereographic projection: the whole 360° shot as a tiny planet");

        _btnReset = ToolbarButton("⟲", "", 46,
            "Reset view (yaw, pitch, zoom)");
        _btnReset.Click += (_, _) =>
        {
            _yawDeg = 0; _pitchDeg = 0; _fovDeg = 75f;
            _velX = _velY = 0;
        };

        _btnFullscreen = ToolbarButton("⛶", "Fullscreen", 138,
            "Borderless fullscreen on this display (F11)");
        _btnFullscreen.Click += (_, _) => ToggleFullscreen();

        row.Controls.Add(_btnOpen);
        row.Controls.Add(_btnPrev);
        row.Controls.Add(_btnNext);
        row.Controls.Add(_btnSlideshow);
        row.Controls.Add(_cmbInterval);
        row.Controls.Add(rotateCell);
        row.Controls.Add(planetCell);
        row.Controls.Add(_btnReset);
        row.Controls.Add(_btnFullscreen);
        card.Controls.Add(row);
        bar.Controls.Add(card);
        Controls.Add(bar);
        bar.BringToFront();
    }

    private ModernButton ToolbarButton(string glyph, string text, int width, string tip)
    {
        ModernButton button = new()
        {
            Style = ModernButtonStyle.Secondary,
            Glyph = glyph,
            Text = text,
            Size = new Size(width, 36),
            Margin = new Padding(4)
        };
        Theme.Tip(_tips, button, tip);
        return button;
    }

    /// <summary>
    /// One toggle cell: label + pill switch, both carrying the SHARED
    /// tooltip.
    /// </summary>
    private Panel ToggleRow(string label, ToggleSwitch toggle, string tip)
    {
        Panel cell = new()
        {
            AutoSize = true,
            Height = 36,
            MinimumSize = new Size(0, 36), // Mono's AutoSize would drop the height of Dock=Left children to 0
            Margin = new Padding(8, 4, 8, 4),
            BackColor = Color.Transparent
        };
        Label text = new()
        {
            Text = label,
            Font = Theme.Ui(10f),
            ForeColor = Theme.TextDim,
            AutoSize = true,
            Height = 36,
            TextAlign = ContentAlignment.MiddleLeft,
            Dock = DockStyle.Left,
            Padding = new Padding(0, 0, 8, 0)
        };
        toggle.Dock = DockStyle.Left;
        cell.Controls.Add(toggle);
        cell.Controls.Add(text);

        Theme.Tip(_tips, cell, tip);
        Theme.Tip(_tips, text, tip);
        Theme.Tip(_tips, toggle, tip);
        return cell;
    }

    /// <summary>
    /// Which overlays show: empty-state OR photo HUD OR loading card.
    /// The warning banner needs a loaded photo AND an off-2:1 shape;
    /// prev/next need more than one photo in the folder, slideshow at
    /// least one, and both are disabled while a photo loads.
    /// </summary>
    private void UpdateChrome()
    {
        // _photoPath is set before the decode finishes, so the empty state hides as soon as a load
        // starts.
        bool open = _photoPath != null;
        _emptyZone.Visible = !open;
        _hudPanel.Visible = open && !_loadingPhoto;
        _loadingCard.Visible = _loadingPhoto;

        // Prev/next need at least two files. The slideshow is enabled with one, which just reloads
        // the same photo on each tick.
        _btnPrev.Enabled = _btnNext.Enabled = _folderFiles.Count > 1 && !_loadingPhoto;
        _btnSlideshow.Enabled = _folderFiles.Count > 0 && !_loadingPhoto;

        if (open && !_loadingPhoto)
        {
            _hudName.Text = Path.GetFileName(_photoPath!);
            _hudMeta.Text = $"{_photoW} × {_photoH}" + (_photoIsEquirect ? "" : "    ⚠ not 2:1");
            // The badge names the current projection.
            _hudMode.Text = _tinyPlanet ? "🪐 Tiny Planet" : "🌐 360°";
        }
        _warnBanner.Visible = open && !_loadingPhoto && !_photoIsEquirect;

        LayoutOverlays();
    }

    private void UpdateSlideshowButton()
    {
        _btnSlideshow.Glyph = _slideshowRunning ? "⏸" : "▶";
        // The label stays "Slideshow" on both states — the glyph is the
        // playing/paused signal.
        _btnSlideshow.Text = "Slideshow";
    }

    private void ToggleSlideshow()
    {
        _slideshowRunning = !_slideshowRunning;
        if (_slideshowRunning)
        {
            _slideshowTimer.Interval = SelectedSlideshowMs();
            _slideshowTimer.Start();
        }
        else
        {
            _slideshowTimer.Stop();
        }
        UpdateSlideshowButton();
    }

    /// <summary>
    /// The indices follow the combo items "3 s", "5 s", "10 s". Any other index, including -1,
    /// falls back to 3 s.
    /// </summary>
    private int SelectedSlideshowMs() => _cmbInterval.SelectedIndex switch
    {
        1 => 5000,
        2 => 10000,
        _ => 3000
    };

    /// <summary>
    /// Shows <paramref name="message"/> in the red error banner.
    /// </summary>
    private void ShowError(string message)
    {
        _errorText.Text = message;
        _errorBanner.Visible = true;
        LayoutOverlays();
    }

    private void HideError() => _errorBanner.Visible = false;

    /// <summary>
    /// Places the visible banners top-center (16 px from the top) and the
    /// loading card in the middle; everything else docks naturally.
    /// </summary>
    private void LayoutOverlays()
    {
        const int Margin = 16;
        foreach (Panel banner in new[] { _warnBanner, _errorBanner })
        {
            if (!banner.Visible)
                continue;
            // Banners are centred horizontally and clamped at x = 0 on windows narrower than the
            // banner.
            banner.Location = new Point(
                Math.Max(0, (Width - banner.Width) / 2), Margin);
        }
        if (_loadingCard.Visible)
        {
            _loadingCard.Location = new Point(
                Math.Max(0, (Width - _loadingCard.Width) / 2),
                Math.Max(0, (Height - _loadingCard.Height) / 2));
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The overlays have no docking or anchors, so they are repositioned on every resize.
        LayoutOverlays();
    }
}
