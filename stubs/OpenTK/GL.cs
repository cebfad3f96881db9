// Stands in for OpenTK.Graphics.OpenGL (OpenTK 4, the compatibility bindings): the same no-op renderer as the
// OpenGL4 stand-in (it inherits its id counter and queries), with this namespace's own enums.
using OpenTK.Mathematics;
using GL4 = OpenTK.Graphics.OpenGL4.GL;

namespace OpenTK.Graphics.OpenGL;

public enum BufferTarget { ArrayBuffer = 0x8892, ElementArrayBuffer = 0x8893 }
public enum BufferUsageHint { StaticDraw = 0x88E4 }
public enum VertexAttribPointerType { Float = 0x1406 }
public enum PrimitiveType { Triangles = 0x0004 }
public enum DrawElementsType { UnsignedInt = 0x1405 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
[Flags] public enum ClearBufferMask { ColorBufferBit = 0x4000 }
public enum EnableCap { CullFace = 0x0B44, DepthTest = 0x0B71 }
public enum TextureTarget { Texture2D = 0x0DE1 }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803, TextureMaxAnisotropy = 0x84FE }
public enum TextureMinFilter { LinearMipmapLinear = 0x2703 }
public enum TextureMagFilter { Linear = 0x2601 }
public enum TextureWrapMode { Repeat = 0x2901, ClampToEdge = 0x812F }
public enum PixelInternalFormat { Rgba8 = 0x8058 }
public enum PixelFormat { Bgra = 0x80E1 }
public enum PixelType { UnsignedByte = 0x1401 }
public enum GenerateMipmapTarget { Texture2D = 0x0DE1 }
public enum GetPName { MaxTextureMaxAnisotropy = 0x84FF }

public sealed class GL : GL4
{
    GL() { }

    public static int CreateShader(ShaderType type) => NextId();
    public static void GetShader(int shader, ShaderParameter pname, out int value) => value = 1;
    public static void GetProgram(int program, GetProgramParameterName pname, out int value) => value = 1;
    /// <summary>No anisotropic filtering on a renderer that draws nothing.</summary>
    public static void GetFloat(GetPName pname, out float value) => value = 0;

    /// <summary>
    /// This call and the ones around it do nothing here, whereas OpenTK passes each to the current
    /// context's driver.
    /// </summary>
    public static void BindBuffer(BufferTarget target, int buffer) { }
    public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : struct { }
    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) { }
    public static void DrawElements(PrimitiveType mode, int count, DrawElementsType type, int indices) { }
    public static void DrawArrays(PrimitiveType mode, int first, int count) { }
    public static void Clear(ClearBufferMask mask) { }
    public static void Disable(EnableCap cap) { }
    public static void BindTexture(TextureTarget target, int texture) { }
    public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) { }
    public static void TexParameter(TextureTarget target, TextureParameterName pname, float param) { }
    public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height,
        int border, PixelFormat format, PixelType type, IntPtr pixels) { }
    public static void GenerateMipmap(GenerateMipmapTarget target) { }
    public static void UniformMatrix3(int location, bool transpose, ref Matrix3 matrix) { }
}
