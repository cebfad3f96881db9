/*
 * Puts bgr24 equirect video frames on the inside of a sphere with OpenGL, inside a WinForms
 * control that hosts a GLControl. ShowFrame stores the newest frame and invalidates; the next
 * paint uploads it to a texture and draws the sphere from a view-projection built from yaw, pitch
 * and field of view. The GL objects are built lazily by Render, first on the control's Load and
 * again after Shutdown has freed them. Mouse drag and wheel change the view angles and repaint.
 * Any exception while rendering marks the view failed for good, after which frames and paints are
 * ignored and ViewFailed has been raised.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.WinForms;
using PixelFormat = OpenTK.Graphics.OpenGL4.PixelFormat;

namespace DordaRia.Sections.Player;

/// <summary>
/// The Player's interactive 360° view: each equirect video frame (bgr24) becomes the texture of a sphere seen from
/// inside, as in the View section. Drag looks around, the wheel zooms. When no GL renderer is there (or GL fails)
/// the view reports itself unavailable and raises <see cref="ViewFailed"/>, so the player shows the flat frame.
/// </summary>
public sealed class Video360Viewer : Control
{
    /// <summary>
    /// The shader reads position from attribute location 0 and UV from location 2, so the sphere
    /// mesh's vertex layout must use those locations.
    /// </summary>
    const string VertSrc = "#version 330 core\nlayout(location = 0) in vec3 aPos;\nlayout(location = 2) in vec2 aUV;\n" +
        "uniform mat4 uMVP;\nout vec2 vUV;\nvoid main() { vUV = aUV; gl_Position = uMVP * vec4(aPos, 1.0); }";
    const string FragSrc = "#version 330 core\nin vec2 vUV;\nout vec4 FragColor;\nuniform sampler2D uTex;\n" +
        "void main() { FragColor = texture(uTex, vUV); }";

    readonly GLControl _gl;
    bool _failed, _init;
    int _program, _texture, _texW, _texH;
    GlMesh? _sphere;
    byte[]? _frame;
    int _frameW, _frameH;
    /// <summary>
    /// Angles in degrees; the mouse handlers keep pitch within ±89 and fov within 30..120.
    /// </summary>
    float _yaw, _pitch, _fov = 75f;
    Point? _drag;

    public event Action? ViewFailed;

    /// <summary>False once the 3D view could not be used.</summary>
    public bool ViewAvailable => !_failed;

    public Video360Viewer()
    {
        BackColor = Color.Black;
        _gl = new GLControl(new GLControlSettings { API = ContextAPI.OpenGL, Profile = ContextProfile.Core }) { Dock = DockStyle.Fill };
        _gl.Load += (_, _) => Render(draw: false);
        _gl.Paint += (_, _) => Render(draw: true);
        _gl.MouseDown += (_, e) => _drag = e.Location;
        _gl.MouseUp += (_, _) => _drag = null;
        _gl.MouseMove += (_, e) =>
        {
            if (_drag is not Point p) return;
            // Pixels are scaled by fov over control height, so a full-height drag turns by one
            // field of view: at fov 75 and height 600, a 60 px drag turns 7.5. Max(1, …) guards a
            // zero-height control.
            _yaw -= (e.X - p.X) * _fov / Math.Max(1, _gl.Height);
            _pitch = Math.Clamp(_pitch + (e.Y - p.Y) * _fov / Math.Max(1, _gl.Height), -89f, 89f);
            _drag = e.Location;
            _gl.Invalidate();
        };
        // A standard 120-delta wheel notch changes fov by 3; wheeling forward narrows it, zooming
        // in.
        _gl.MouseWheel += (_, e) => { _fov = Math.Clamp(_fov - e.Delta / 40f, 30f, 120f); _gl.Invalidate(); };
        _gl.DoubleClick += (_, e) => OnDoubleClick(e);
        Controls.Add(_gl);
    }

    public void ResetView()
    {
        _yaw = _pitch = 0f;
        _fov = 75f;
        _gl.Invalidate();
    }

    /// <summary>Shows one equirect frame (B,G,R rows of <paramref name="w"/>×<paramref name="h"/>); on the UI thread.</summary>
    public void ShowFrame(byte[] frame, int w, int h)
    {
        if (_failed) return;
        (_frame, _frameW, _frameH) = (frame, w, h);
        _gl.Invalidate();
    }

    /// <summary>Frees the GL objects; the next paint builds them again.</summary>
    public void Shutdown()
    {
        _frame = null;
        // Nothing was built, or MakeCurrent would throw without a window, so there is nothing to
        // free.
        if (!_init || _failed || !_gl.IsHandleCreated) return;
        try
        {
            _gl.MakeCurrent();
            _sphere?.Dispose();
            GL.DeleteTexture(_texture);
            GL.DeleteProgram(_program);
        }
        catch { }
        (_sphere, _texture, _program, _init) = (null, 0, 0, false);
    }

    void Render(bool draw)
    {
        if (_failed || !_gl.IsHandleCreated) return;
        try
        {
            _gl.MakeCurrent();
            // Builds the program, mesh and texture on the first render and after Shutdown reset
            // _init.
            if (!_init) Init();
            if (!draw) return;
            GL.Viewport(0, 0, Math.Max(1, _gl.Width), Math.Max(1, _gl.Height));
            GL.Clear(ClearBufferMask.ColorBufferBit);
            // Uploads only when a new frame is pending; otherwise the texture already on the card
            // is drawn again.
            if (_frame is byte[] f) Upload(f);
            // A zero texture width means no frame has been uploaded since Init, so only the clear
            // is shown.
            if (_texW > 0)
            {
                var mvp = ProjectionMath.BuildViewProjection(_yaw, _pitch, _fov, _gl.Width / (double)Math.Max(1, _gl.Height));
                GL.UseProgram(_program);
                GL.UniformMatrix4(GL.GetUniformLocation(_program, "uMVP"), false, ref mvp);
                GL.BindTexture(TextureTarget.Texture2D, _texture);
                _sphere!.Draw();
            }
            _gl.SwapBuffers();
        }
        catch (Exception ex)
        {
            AppLog.Write("player", "3D view unavailable: " + ex.Message);
            _failed = true;
            ViewFailed?.Invoke();
        }
    }

    void Init()
    {
        // An empty renderer string is treated as no usable GL, which fails the view.
        if (string.IsNullOrEmpty(GL.GetString(StringName.Renderer)))
            throw new InvalidOperationException("no OpenGL renderer");
        _program = GL.CreateProgram();
        foreach (var (type, src) in new[] { (ShaderType.VertexShader, VertSrc), (ShaderType.FragmentShader, FragSrc) })
        {
            int sh = GL.CreateShader(type);
            GL.ShaderSource(sh, src);
            GL.CompileShader(sh);
            GL.GetShader(sh, ShaderParameter.CompileStatus, out int ok);
            if (ok == 0) throw new InvalidOperationException("shader: " + GL.GetShaderInfoLog(sh));
            GL.AttachShader(_program, sh);
            GL.DeleteShader(sh);
        }
        GL.LinkProgram(_program);
        GL.GetProgram(_program, GetProgramParameterName.LinkStatus, out int linked);
        if (linked == 0) throw new InvalidOperationException("shader link: " + GL.GetProgramInfoLog(_program));
        // Inverted normals face inward for the viewer at the centre; with one sphere, depth
        // testing and face culling are turned off so every triangle draws.
        _sphere = Primitives.Sphere(5f, 48, 96, invertNormals: true);
        _texture = GL.GenTexture();
        _texW = _texH = 0;
        GL.Disable(EnableCap.DepthTest);
        GL.Disable(EnableCap.CullFace);
        _init = true;
    }

    void Upload(byte[] frame)
    {
        _frame = null;
        // Pinning keeps the array from moving while GL reads it through the raw pointer.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(frame, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            GL.BindTexture(TextureTarget.Texture2D, _texture);
            // A bgr24 row is width×3 bytes, not always a multiple of 4 (width 5 gives 15), so rows
            // are read unpadded.
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            // A size change reallocates the texture storage; same-size frames overwrite it in
            // place.
            if (_texW != _frameW || _texH != _frameH)
            {
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgb8, _frameW, _frameH, 0,
                    PixelFormat.Bgr, PixelType.UnsignedByte, pin.AddrOfPinnedObject());
                (_texW, _texH) = (_frameW, _frameH);
            }
            else
                GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, _frameW, _frameH, PixelFormat.Bgr, PixelType.UnsignedByte, pin.AddrOfPinnedObject());
        }
        finally { pin.Free(); }
    }
}
