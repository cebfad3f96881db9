using System.Numerics;

namespace DordaRia.Sections;

/// <summary>
/// A race 'gate' in world space. A ring counts as passed the moment the camera
/// crosses the disc plane <em>within</em> the ring's radius.
/// </summary>
public sealed class Ring
{
    /// <summary>World space center of the ring disc.</summary>
    public Vector3 Center;

    /// <summary>World space unit normal — the direction of travel through the gate.</summary>
    public Vector3 Normal;

    /// <summary>Gate radius in meters. A pass is a disc hit, not exact 3D line crossing.</summary>
    public float Radius;

    /// <summary>True once this ring has been passed — a passed gate doesn't fire again.</summary>
    public bool Passed;
}

public static class RingLogic
{
    private const float Epsilon = 1e-9f;

    /// <summary>
    /// True when the move from <paramref name="prevPos"/> to <paramref name="currPos"/> crosses
    /// the ring's plane inside its radius. A ring already passed, or with no radius, never fires.
    /// </summary>
    public static bool CheckPass(Ring ring, Vector3 prevPos, Vector3 currPos)
    {
        if (ring is null) throw new ArgumentNullException(nameof(ring));
        if (ring.Passed) return false;
        if (ring.Radius <= 0f) return false;

        float prevSide = Vector3.Dot(prevPos - ring.Center, ring.Normal);
        float currSide = Vector3.Dot(currPos - ring.Center, ring.Normal);

        // Moving within the plane itself: count it if the camera is inside the disc.
        if (MathF.Abs(prevSide) < Epsilon && MathF.Abs(currSide) < Epsilon)
        {
            return (currPos - ring.Center).Length() <= ring.Radius;
        }

        bool crossed = (prevSide < 0f && currSide >= 0f) || (prevSide > 0f && currSide <= 0f);
        if (!crossed) return false;

        float denom = prevSide - currSide;
        float t = MathF.Abs(denom) < Epsilon ? 0f : prevSide / denom;
        Vector3 hit = prevPos + (currPos - prevPos) * t;
        return (hit - ring.Center).Length() <= ring.Radius;
    }
}
