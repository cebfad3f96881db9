/*
 * Uploads one interleaved vertex array and one index array to GPU buffers and records their layout
 * in a vertex array object, so Draw needs only one bind and one draw call. Construction and
 * Dispose both issue GL calls and need a current context.
 */
using OpenTK.Graphics.OpenGL4;

namespace DordaRia.Sections;

/// <summary>One immutable vertex+element-buffer pair with a matching VAO. Each vertex
/// holds 8 floats: position (3), normal (3) and UV (2). <c>Dispose()</c> deletes all
/// three GL objects.</summary>
public sealed class GlMesh : IDisposable
{
    public int Vao { get; }
    public int IndexCount { get; }
    readonly int _vbo, _ebo;
    bool _disposed;

    public GlMesh(float[] vertices, uint[] indices)
    {
        if (vertices.Length % 8 != 0)
            throw new ArgumentException("Vertex array must hold 8 floats per vertex.", nameof(vertices));

        IndexCount = indices.Length;
        Vao = GL.GenVertexArray();
        _vbo = GL.GenBuffer();
        _ebo = GL.GenBuffer();

        GL.BindVertexArray(Vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), vertices, BufferUsageHint.StaticDraw);
        // Binding the element buffer while the VAO is bound stores it in the VAO, which is why the
        // VAO is unbound before the array buffer at the end.
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, _ebo);
        GL.BufferData(BufferTarget.ElementArrayBuffer, indices.Length * sizeof(uint), indices, BufferUsageHint.StaticDraw);

        var stride = 8 * sizeof(float);
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, 0);
        GL.EnableVertexAttribArray(0);
        // The stride is 32 bytes; normals start after 3 floats (12 bytes) and UVs after 6 (24
        // bytes), at attribute locations 1 and 2.
        GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, 12);
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, stride, 24);
        GL.EnableVertexAttribArray(2);

        GL.BindVertexArray(0);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
    }

    public void Draw()
    {
        GL.BindVertexArray(Vao);
        GL.DrawElements(PrimitiveType.Triangles, IndexCount, DrawElementsType.UnsignedInt, 0);
        GL.BindVertexArray(0);
    }

    public void Dispose()
    {
        // The flag turns repeated Dispose calls into no-ops, so GL names are not deleted twice.
        if (_disposed) return;
        _disposed = true;
        GL.DeleteVertexArray(Vao);
        GL.DeleteBuffer(_vbo);
        GL.DeleteBuffer(_ebo);
    }
}
