/*
 * Generates triangle meshes by appending interleaved position, normal and UV floats plus triangle
 * indices to a private Builder, then handing both arrays to a new GlMesh. Curved shapes loop one
 * step past their last segment, so the closing seam gets duplicate vertices with U of 1 instead of
 * reusing index 0, letting textures wrap without a jump. Index values are absolute vertex numbers,
 * computed either from loop positions or from the vertex count when a section starts.
 */
using OpenTK.Mathematics;

namespace DordaRia.Sections;

/// <summary>Procedural meshes — box, cylinder, torus, UV sphere and disc — each built
/// as a new <see cref="GlMesh"/>. The box maps each of its six faces to the full
/// texture; the cylinder wraps its side continuously and adds flat caps.</summary>
public static class Primitives
{
    public static GlMesh Box(float w, float h, float d)
    {
        // Each face gets its own four vertices, so the box has 24 vertices, 36 indices and hard
        // per-face normals.
        float hx = w / 2f, hy = h / 2f, hz = d / 2f;
        var b = new Builder();
        b.Quad(new Vector3(-hx, -hy, hz), new Vector3(hx, -hy, hz), new Vector3(hx, hy, hz), new Vector3(-hx, hy, hz), Vector3.UnitZ);
        b.Quad(new Vector3(hx, -hy, -hz), new Vector3(-hx, -hy, -hz), new Vector3(-hx, hy, -hz), new Vector3(hx, hy, -hz), -Vector3.UnitZ);
        b.Quad(new Vector3(hx, -hy, hz), new Vector3(hx, -hy, -hz), new Vector3(hx, hy, -hz), new Vector3(hx, hy, hz), Vector3.UnitX);
        b.Quad(new Vector3(-hx, -hy, -hz), new Vector3(-hx, -hy, hz), new Vector3(-hx, hy, hz), new Vector3(-hx, hy, -hz), -Vector3.UnitX);
        b.Quad(new Vector3(-hx, hy, hz), new Vector3(hx, hy, hz), new Vector3(hx, hy, -hz), new Vector3(-hx, hy, -hz), Vector3.UnitY);
        b.Quad(new Vector3(-hx, -hy, -hz), new Vector3(hx, -hy, -hz), new Vector3(hx, -hy, hz), new Vector3(-hx, -hy, hz), -Vector3.UnitY);
        return b.Build();
    }

    public static GlMesh Cylinder(float rTop, float rBottom, float height, int segments)
    {
        // Fewer than three segments is raised to three, the smallest closed ring.
        segments = Math.Max(3, segments);
        var b = new Builder();

        void Cap(float r, float y, Vector3 n)
        {
            var centre = b.Add(new Vector3(0, y, 0), n, new Vector2(0.5f, 0.5f));
            // Rim vertices start right after the centre, whatever was added before, so cap indices
            // stay correct even though the side comes first.
            var rim = (uint)(b.V.Count / 8);
            for (int i = 0; i <= segments; i++)
            {
                float a = i / (float)segments * MathF.PI * 2f;
                b.Add(new Vector3(r * MathF.Cos(a), y, r * MathF.Sin(a)), n, new Vector2(0.5f + 0.5f * MathF.Cos(a), 0.5f + 0.5f * MathF.Sin(a)));
            }
            for (int i = 0; i < segments; i++)
            {
                // Triangle order is reversed between the top and bottom caps to match their
                // opposite normals, so each cap winds the same way relative to its own facing.
                if (n.Y > 0) { b.I.Add(centre); b.I.Add(rim + (uint)i + 1); b.I.Add(rim + (uint)i); }
                else         { b.I.Add(centre); b.I.Add(rim + (uint)i);     b.I.Add(rim + (uint)i + 1); }
            }
        }

        float hy = height / 2f;
        // Side vertices are interleaved bottom then top per column; with segments 4 this makes 10
        // vertices, column i sitting at indices 2i and 2i+1.
        for (int i = 0; i <= segments; i++)
        {
            float a = i / (float)segments * MathF.PI * 2f;
            float cx = MathF.Cos(a), cz = MathF.Sin(a);
            var n = new Vector3(cx, 0, cz);
            b.Add(new Vector3(rBottom * cx, -hy, rBottom * cz), n, new Vector2(i / (float)segments, 0));
            b.Add(new Vector3(rTop * cx, hy, rTop * cz), n, new Vector2(i / (float)segments, 1));
        }
        for (int i = 0; i < segments; i++)
        {
            // These indices assume the side starts at vertex 0, so the side must be added before
            // either cap.
            uint b0 = (uint)(i * 2), t0 = (uint)(i * 2 + 1), b1 = (uint)(i * 2 + 2), t1 = (uint)(i * 2 + 3);
            b.I.Add(b0); b.I.Add(t0); b.I.Add(b1);
            b.I.Add(t0); b.I.Add(t1); b.I.Add(b1);
        }

        Cap(rTop, hy, Vector3.UnitY);
        Cap(rBottom, -hy, -Vector3.UnitY);
        return b.Build();
    }

    public static GlMesh Torus(float majorRadius, float minorRadius, int majorSegs = 48, int minorSegs = 16)
    {
        var b = new Builder();
        for (int i = 0; i <= majorSegs; i++)
        {
            float u = i / (float)majorSegs * MathF.PI * 2f;
            float cu = MathF.Cos(u), su = MathF.Sin(u);
            for (int j = 0; j <= minorSegs; j++)
            {
                float v = j / (float)minorSegs * MathF.PI * 2f;
                float cv = MathF.Cos(v), sv = MathF.Sin(v);
                // u sweeps around the main ring and v around the tube; the normal is the unit
                // direction from the tube's centre circle out to the surface.
                var pos = new Vector3((majorRadius + minorRadius * cv) * cu, minorRadius * sv, (majorRadius + minorRadius * cv) * su);
                var n = new Vector3(cv * cu, sv, cv * su);
                b.Add(pos, n, new Vector2(i / (float)majorSegs, j / (float)minorSegs));
            }
        }
        // Each row holds minorSegs+1 vertices; with the defaults that gives 49 × 17 = 833 vertices
        // and 48 × 16 × 2 = 1536 triangles.
        int stride = minorSegs + 1;
        for (int i = 0; i < majorSegs; i++)
            for (int j = 0; j < minorSegs; j++)
            {
                uint a = (uint)(i * stride + j), c2 = (uint)((i + 1) * stride + j);
                b.I.Add(a); b.I.Add(c2); b.I.Add(a + 1);
                b.I.Add(a + 1); b.I.Add(c2); b.I.Add(c2 + 1);
            }
        return b.Build();
    }

    /// <summary>Texture-wrap coordinate for latitude row <paramref name="latRow"/> of
    /// <paramref name="latSegs"/> and longitude column <paramref name="lonCol"/> of
    /// <paramref name="lonSegs"/>, both forming a full UV-sphere grid.</summary>
    public static Vector2 SphereUv(int latRow, int latSegs, int lonCol, int lonSegs)
        => new(lonCol / (float)lonSegs, latRow / (float)latSegs);

    public static GlMesh Sphere(float radius, int latSegs, int lonSegs, bool invertNormals = false)
    {
        var b = new Builder();
        for (int y = 0; y <= latSegs; y++)
        {
            // v runs from 0 to π, top (y = radius) to bottom; at both poles sin v is 0, so each
            // pole row collapses to a single point.
            float v = y / (float)latSegs * MathF.PI;
            float sv = MathF.Sin(v), cv = MathF.Cos(v);
            for (int x = 0; x <= lonSegs; x++)
            {
                float u = x / (float)lonSegs * MathF.PI * 2f;
                var pos = new Vector3(sv * MathF.Cos(u) * radius, cv * radius, sv * MathF.Sin(u) * radius);
                var n = Vector3.Normalize(pos);
                // Inverting flips the normals here and the triangle order below, so the sphere
                // faces inward.
                if (invertNormals) n = -n;
                b.Add(pos, n, SphereUv(y, latSegs, x, lonSegs));
            }
        }
        int stride = lonSegs + 1;
        for (int y = 0; y < latSegs; y++)
            for (int x = 0; x < lonSegs; x++)
            {
                // a is the current row's vertex and c2 the one below it; a+1 and c2+1 are their
                // neighbours in the next column.
                uint a = (uint)(y * stride + x), c2 = (uint)((y + 1) * stride + x);
                if (!invertNormals)
                {
                    b.I.Add(a); b.I.Add(c2); b.I.Add(a + 1);
                    b.I.Add(a + 1); b.I.Add(c2); b.I.Add(c2 + 1);
                }
                else
                {
                    b.I.Add(a); b.I.Add(a + 1); b.I.Add(c2);
                    b.I.Add(a + 1); b.I.Add(c2 + 1); b.I.Add(c2);
                }
            }
        return b.Build();
    }

    /// <summary>Filled circle centred at the local origin, facing +Y.</summary>
    public static GlMesh Disc(float radius, int segments)
    {
        segments = Math.Max(3, segments);
        var b = new Builder();
        var centre = b.Add(Vector3.Zero, Vector3.UnitY, new Vector2(0.5f, 0.5f));
        // Equals 1 here, since only the centre exists so far.
        var rim = (uint)(b.V.Count / 8);
        for (int i = 0; i <= segments; i++)
        {
            float a = i / (float)segments * MathF.PI * 2f;
            float cx = MathF.Cos(a), cz = MathF.Sin(a);
            b.Add(new Vector3(radius * cx, 0, radius * cz), Vector3.UnitY, new Vector2(0.5f + 0.5f * cx, 0.5f + 0.5f * cz));
        }
        for (int i = 0; i < segments; i++)
        {
            // Uses the same order as the cylinder's top cap, whose normal is also +Y.
            b.I.Add(centre); b.I.Add(rim + (uint)i + 1); b.I.Add(rim + (uint)i);
        }
        return b.Build();
    }

    sealed class Builder
    {
        public readonly List<float> V = new();
        public readonly List<uint> I = new();

        public uint Add(Vector3 p, Vector3 n, Vector2 uv)
        {
            V.Add(p.X); V.Add(p.Y); V.Add(p.Z);
            V.Add(n.X); V.Add(n.Y); V.Add(n.Z);
            V.Add(uv.X); V.Add(uv.Y);
            // Returns the index of the vertex just appended: after the first call V holds 8
            // floats, so it returns 0.
            return (uint)(V.Count / 8 - 1);
        }

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
        {
            // Corners map to UV (0,0), (1,0), (1,1), (0,1) in order, and the quad splits along a–c
            // into triangles a,b,c and a,c,d.
            uint ia = Add(a, n, new Vector2(0, 0)), ib = Add(b, n, new Vector2(1, 0)), ic = Add(c, n, new Vector2(1, 1)), id = Add(d, n, new Vector2(0, 1));
            I.Add(ia); I.Add(ib); I.Add(ic);
            I.Add(ia); I.Add(ic); I.Add(id);
        }

        public GlMesh Build() => new(V.ToArray(), I.ToArray());
    }
}
