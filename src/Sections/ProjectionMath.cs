using OpenTK.Mathematics;
using Vector3 = System.Numerics.Vector3;

namespace DordaRia.Sections;

public static class ProjectionMath
{
    public static bool IsEquirectangular(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // Equirectangular frames are 2:1, with a small tolerance.
        return Math.Abs(width / (double)height - 2.0) <= 0.1000000001;
    }

    private const double TwoPi = Math.PI * 2.0;

    // Converts a view direction into an equirectangular (lon, lat) texture coordinate.
    // The +0.75 longitude shift puts the texture center straight along the
    // camera's local -Z, so a 360 clip is centered when the viewer looks at the front.
    public static (double U, double V) DirectionToEquirectUV(Vector3 dir)
    {
        // A zero vector falls back to +X instead of normalizing to NaN.
        var n = dir.LengthSquared() > 0 ? Vector3.Normalize(dir) : Vector3.UnitX;
        var rawU = Math.Atan2(n.Z, n.X) / TwoPi + 0.75;
        // This wraps u into [0, 1). The -Z direction gives atan2 = -π/2, and -0.25 + 0.75 = 0.5,
        // the centre; +X gives 0.75.
        var u = rawU - Math.Floor(rawU);
        // Straight up maps to v=0, the top row, and the horizon to 0.5; the clamp keeps rounding
        // past ±1 from giving Asin a NaN.
        var v = 0.5 - Math.Asin(Math.Clamp(n.Y, -1f, 1f)) / Math.PI;
        return (u, v);
    }

    // Polar stereographic sample of a zenith-up spherical photo, for a tiny-planet preview.
    public static (double U, double V) TinyPlanetUV(Vector3 dir)
    {
        // A zero vector falls back to the nadir, which maps to (0.5, 0.5).
        var n = dir.LengthSquared() > 0 ? Vector3.Normalize(dir) : -Vector3.UnitY;
        var den = 1 - n.Y; // 0 at the zenith, grows toward the horizon
        // The floor stops division by zero at the zenith, where the result lies far outside 0..1.
        // A horizon direction such as +X has den=1, x=2 and u=1.0.
        if (den < 0.0001)
        {
            den = 0.0001f;
        }

        var x = 2 * n.X / den;
        var z = 2 * n.Z / den;
        return (0.5 + 0.25 * x, 0.5 + 0.25 * z);
    }

    /// <summary>
    /// Yaw 0 and pitch 0 give (0, 0, -1); yaw 90 gives +X; pitch 90 gives straight up.
    /// </summary>
    public static Vector3 YawPitchToDirection(double yawDeg, double pitchDeg)
    {
        var yaw = yawDeg * Math.PI / 180.0;
        var pitch = pitchDeg * Math.PI / 180.0;
        var cp = (float)Math.Cos(pitch);
        return new Vector3(cp * (float)Math.Sin(yaw), (float)Math.Sin(pitch), -cp * (float)Math.Cos(yaw));
    }

    // View * projection for a camera at the origin looking along the yaw/pitch direction.
    public static Matrix4 BuildViewProjection(double yawDeg, double pitchDeg, double fovDeg, double aspect)
    {
        var dir = YawPitchToDirection(yawDeg, pitchDeg);
        var viewTarget = new OpenTK.Mathematics.Vector3(dir.X, dir.Y, dir.Z);
        var view = Matrix4.LookAt(OpenTK.Mathematics.Vector3.Zero, viewTarget, OpenTK.Mathematics.Vector3.UnitY);
        // OpenTK multiplies row vectors, so view * proj applies the view first. Geometry between
        // 0.1 and 10 units from the camera is drawn.
        var proj = Matrix4.CreatePerspectiveFieldOfView(MathHelper.DegreesToRadians((float)fovDeg), (float)aspect, 0.1f, 10f);
        return view * proj;
    }
}

public static class SphereMesh
{
    /// <summary>
    /// Example: latSegs 2 and lonSegs 4 give 3×5 = 15 vertices and 2×4×6 = 48 indices.
    /// </summary>
    public static (float[] Positions, float[] Uvs, uint[] Indices) BuildSphere(int latSegs, int lonSegs)
    {
        if (latSegs < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(latSegs), "Need at least 1 latitude band.");
        }

        if (lonSegs < 3)
        {
            throw new ArgumentOutOfRangeException(nameof(lonSegs), "Need at least 3 longitude bands.");
        }

        var ringSize = lonSegs + 1;
        var vertexCount = (latSegs + 1) * ringSize;

        var positions = new float[vertexCount * 3];
        var uvs = new float[vertexCount * 2];

        for (var lat = 0; lat <= latSegs; lat++)
        {
            var theta = Math.PI * lat / latSegs; // 0 (zenith) .. PI (nadir)
            var sinTheta = Math.Sin(theta);
            var cosTheta = Math.Cos(theta);

            for (var lon = 0; lon <= lonSegs; lon++)
            {
                var phi = 2.0 * Math.PI * (lon / (double)lonSegs - 0.25);
                var idx = lat * ringSize + lon;

                // At lon/lonSegs = 0.5, phi is π/2, so the equator vertex there is (0, 0, -1),
                // straight ahead.
                positions[idx * 3] = (float)(-sinTheta * Math.Cos(phi));
                positions[idx * 3 + 1] = (float)cosTheta;
                positions[idx * 3 + 2] = (float)(-sinTheta * Math.Sin(phi));

                // phi starts a quarter turn back so the texture's center (u = 0.5) lands on local -Z (straight ahead),
                // not at the camera's side, and u runs 0..1 along the ring (its seam is the ring's doubled end vertex).
                // Looking at Yaw 0 then shows the clip's visual center.
                uvs[idx * 2] = (float)lon / lonSegs;
                uvs[idx * 2 + 1] = (float)lat / latSegs;
            }
        }

        // Each quad between rings becomes two triangles, which is 6 indices.
        var indices = new uint[latSegs * lonSegs * 6];
        var i = 0;
        for (var lat = 0; lat < latSegs; lat++)
        {
            for (var lon = 0; lon < lonSegs; lon++)
            {
                var current = (uint)(lat * ringSize + lon);
                var right = (uint)(lat * ringSize + lon + 1);
                var below = (uint)((lat + 1) * ringSize + lon);
                var belowRight = (uint)((lat + 1) * ringSize + lon + 1);

                indices[i++] = current;
                indices[i++] = below;
                indices[i++] = right;

                indices[i++] = right;
                indices[i++] = below;
                indices[i++] = belowRight;
            }
        }

        return (positions, uvs, indices);
    }

    // Checks that the buffers form a well-formed triangle mesh with UVs inside [0, 1].
    public static bool Validate(float[] positions, float[] uvs, uint[] indices)
    {
        if (positions is null || uvs is null || indices is null)
        {
            return false;
        }

        if (positions.Length == 0 || positions.Length % 3 != 0)
        {
            return false;
        }

        if (uvs.Length % 2 != 0)
        {
            return false;
        }

        // Comparing a uint index with this long widens both values, so the bounds check cannot
        // wrap.
        long vertexCount = positions.Length / 3;
        if (uvs.Length / 2 != vertexCount)
        {
            return false;
        }

        if (indices.Length == 0 || indices.Length % 3 != 0)
        {
            return false;
        }

        for (var i = 0; i < indices.Length; i++)
        {
            if (indices[i] >= vertexCount)
            {
                return false;
            }
        }

        for (var i = 0; i < uvs.Length; i++)
        {
            // Every comparison with NaN is false, so NaN would pass the range test without the
            // explicit check.
            if (uvs[i] < 0f || uvs[i] > 1f || float.IsNaN(uvs[i]))
            {
                return false;
            }
        }

        return true;
    }

    // The unit vector a vertex sits at (BuildSphere makes a unit sphere, so this is its position).
    public static Vector3 VertexDirection(float[] positions, int vertexIndex) =>
        new(positions[vertexIndex * 3], positions[vertexIndex * 3 + 1], positions[vertexIndex * 3 + 2]);
}
