// Stands in for OpenTK.Graphics.OpenGL4 (OpenTK 4): a plain no-op renderer. Object ids count up from 1,
// compile/link status queries report success, info logs are empty, and nothing is drawn.
using OpenTK.Mathematics;

namespace OpenTK.Graphics.OpenGL4;

public enum BufferTarget { ArrayBuffer = 0x8892, ElementArrayBuffer = 0x8893 }
public enum BufferUsageHint { StaticDraw = 0x88E4 }
public enum VertexAttribPointerType { Float = 0x1406 }
public enum PrimitiveType { Triangles = 0x0004 }
public enum DrawElementsType { UnsignedInt = 0x1405 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
[Flags] public enum ClearBufferMask { DepthBufferBit = 0x100, ColorBufferBit = 0x4000 }
public enum EnableCap { CullFace = 0x0B44, DepthTest = 0x0B71 }
public enum DepthFunction { Lequal = 0x0203 }
public enum TextureTarget { Texture2D = 0x0DE1 }
public enum TextureUnit { Texture0 = 0x84C0 }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
public enum TextureMinFilter { Linear = 0x2601, LinearMipmapLinear = 0x2703 }
public enum TextureMagFilter { Linear = 0x2601 }
public enum TextureWrapMode { ClampToEdge = 0x812F }
public enum PixelStoreParameter { UnpackAlignment = 0x0CF5 }
public enum PixelInternalFormat { Rgb8 = 0x8051 }
public enum PixelFormat { Rgb = 0x1907, Bgr = 0x80E0 }
public enum PixelType { UnsignedByte = 0x1401 }
public enum GenerateMipmapTarget { Texture2D = 0x0DE1 }
public enum StringName { Vendor = 0x1F00, Renderer = 0x1F01, Version = 0x1F02 }

public class GL
{
    protected GL() { }

    static int _lastId;
    static readonly Dictionary<(int Program, string Name), int> _uniforms = new();

    /// <summary>Next object id: never 0, never handed out twice.</summary>
    protected static int NextId() => Interlocked.Increment(ref _lastId);

    /// <summary>
    /// One counter serves every kind of object, so ids never repeat across buffers, vertex arrays,
    /// textures, programs and shaders, where a driver numbers several of those kinds independently.
    /// </summary>
    public static int GenBuffer() => NextId();
    public static int GenVertexArray() => NextId();
    public static int GenTexture() => NextId();
    public static int CreateProgram() => NextId();
    public static int CreateShader(ShaderType type) => NextId();

    public static void GetShader(int shader, ShaderParameter pname, out int value) => value = 1;
    public static void GetProgram(int program, GetProgramParameterName pname, out int value) => value = 1;
    public static string GetShaderInfoLog(int shader) => "";
    public static string GetProgramInfoLog(int program) => "";
    /// <summary>No driver stands behind this renderer, so it names none (as GL does with no context current).</summary>
    public static string? GetString(StringName name) => null;

    /// <summary>One location per uniform name of a program, the same one each time it is asked.</summary>
    public static int GetUniformLocation(int program, string name)
    {
        lock (_uniforms)
        {
            // Locations count from 0 in the order names are first asked for, per program, and a
            // name the shaders lack still gets one where GL gives -1: for program 5, uMvp gets 0,
            // uTex then 1, and uMvp 0 again.
            if (!_uniforms.TryGetValue((program, name), out int loc))
                _uniforms[(program, name)] = loc = _uniforms.Count(u => u.Key.Program == program);
            return loc;
        }
    }

    public static void ShaderSource(int shader, string source) { }
    public static void CompileShader(int shader) { }
    public static void AttachShader(int program, int shader) { }
    public static void DetachShader(int program, int shader) { }
    public static void LinkProgram(int program) { }
    public static void UseProgram(int program) { }
    public static void DeleteShader(int shader) { }
    public static void DeleteProgram(int program) { }
    public static void DeleteBuffer(int buffer) { }
    public static void DeleteVertexArray(int array) { }
    public static void DeleteTexture(int texture) { }
    public static void BindVertexArray(int array) { }
    public static void EnableVertexAttribArray(int index) { }
    public static void Viewport(int x, int y, int width, int height) { }
    public static void ClearColor(float red, float green, float blue, float alpha) { }
    public static void Uniform1(int location, int value) { }
    public static void Uniform1(int location, float value) { }

    public static void BindBuffer(BufferTarget target, int buffer) { }
    public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : struct { }
    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) { }
    public static void DrawElements(PrimitiveType mode, int count, DrawElementsType type, int indices) { }
    public static void Clear(ClearBufferMask mask) { }
    public static void Enable(EnableCap cap) { }
    public static void Disable(EnableCap cap) { }
    public static void DepthFunc(DepthFunction func) { }
    public static void ActiveTexture(TextureUnit texture) { }
    public static void BindTexture(TextureTarget target, int texture) { }
    public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) { }
    public static void PixelStore(PixelStoreParameter pname, int param) { }
    public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height,
        int border, PixelFormat format, PixelType type, IntPtr pixels) { }
    public static void TexSubImage2D(TextureTarget target, int level, int xoffset, int yoffset, int width, int height,
        PixelFormat format, PixelType type, IntPtr pixels) { }
    public static void GenerateMipmap(GenerateMipmapTarget target) { }
    public static void Uniform3(int location, Vector3 value) { }
    public static void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix) { }
}
