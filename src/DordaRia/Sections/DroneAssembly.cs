using System;
using System.Collections.Generic;
using OpenTK.Mathematics;

namespace DordaRia.Sections
{
    // ============================================================
    // A procedural quadcopter "drone" model — no external asset files,
    // everything is built from the Primitives.Box/Cylinder/Sphere
    // helpers. It's intentionally crude (low-poly primitives) but
    // clearly reads as a quadcopter: body, four arms, four prop discs,
    // landing struts.
    //
    // The assembly owns its GlMesh instances and disposes them.
    // ============================================================

    public sealed class DronePart
    {
        public GlMesh Mesh { get; }
        public Matrix4 Local { get; }
        public Vector3 Color { get; }
        public Vector3 Emissive { get; }
        public bool IsRotor { get; }
        public DronePart(GlMesh mesh, Matrix4 local, Vector3 color, Vector3 emissive, bool isRotor = false)
        { Mesh = mesh; Local = local; Color = color; Emissive = emissive; IsRotor = isRotor; }
    }

    public sealed class DroneAssembly : IDisposable
    {
        /// <summary>
        /// Several parts reference the same GlMesh; disposal belongs to the assembly, not to
        /// individual parts.
        /// </summary>
        public IReadOnlyList<DronePart> Parts { get; }

        /// <summary>
        /// Instances come only from Create.
        /// </summary>
        private DroneAssembly(List<DronePart> parts) => Parts = parts;

        /// <summary>
        /// Build the quadcopter. Coordinate convention (drone-local, before
        /// the world orientation is applied): +Y = up out of the top of the
        /// body, X = starboard.
        /// </summary>
        public static DroneAssembly Create()
        {
            var parts = new List<DronePart>();

            // Body — a flattened box.
            var shellColor = new Vector3(0.42f, 0.44f, 0.47f);  // body shell
            var secondaryColor = new Vector3(0.22f, 0.23f, 0.25f);  // arms / secondary
            var dark = new Vector3(0.08f, 0.08f, 0.09f);       // motor bells
            var glow = new Vector3(0.10f, 0.25f, 0.45f);       // a subtle navigation-light accent
            var emi = Vector3.Zero;

            var bodyMesh = Primitives.Box(0.72f, 0.22f, 1.05f);
            parts.Add(new DronePart(bodyMesh, Matrix4.Identity, shellColor, emi));

            // Flattened nose cone (cockpit hump).
            var noseMesh = Primitives.Box(0.62f, 0.16f, 0.92f);
            parts.Add(new DronePart(noseMesh, Matrix4.CreateTranslation(0f, 0.18f, -0.04f), shellColor, emi));

            // Thruster nozzle — tapered cylinder turned onto the Z axis.
            var nozzleMesh = Primitives.Cylinder(0.16f, 0.28f, 0.35f, 12);
            parts.Add(new DronePart(nozzleMesh,
                Matrix4.CreateRotationX(MathF.PI / 2f) * Matrix4.CreateTranslation(0f, 0.08f, -0.62f),
                shellColor, emi));

            // Cockpit/visor slab on top of the hump.
            var visorMesh = Primitives.Box(0.44f, 0.1f, 0.42f);
            parts.Add(new DronePart(visorMesh, Matrix4.CreateTranslation(0f, 0.28f, 0.22f), secondaryColor, emi));

            // Two dark navigation dots on the nose.
            var navMesh = Primitives.Sphere(0.045f, 12, 12);
            parts.Add(new DronePart(navMesh, Matrix4.CreateTranslation(-0.14f, 0.10f, -0.54f), dark, emi));
            parts.Add(new DronePart(navMesh, Matrix4.CreateTranslation(0.14f, 0.10f, -0.54f), dark, emi));

            // Downward-facing camera gondola on the belly.
            var gondolaMesh = Primitives.Box(0.22f, 0.08f, 0.18f);
            parts.Add(new DronePart(gondolaMesh, Matrix4.CreateTranslation(0f, -0.14f, -0.42f), secondaryColor, emi));
            var lensMesh = Primitives.Sphere(0.11f, 16, 16);
            parts.Add(new DronePart(lensMesh, Matrix4.CreateTranslation(0f, -0.22f, -0.44f), dark, emi));
            // Tiny emissive disc behind the lens to sell the "electronics".
            var lensLedMesh = Primitives.Cylinder(0.055f, 0.065f, 0.06f, 12);
            parts.Add(new DronePart(lensLedMesh,
                Matrix4.CreateRotationX(MathF.PI / 2f) * Matrix4.CreateTranslation(0f, -0.22f, -0.53f),
                glow, glow * 0.4f));

            // Four quad arms radiating from the body center.
            var armMesh = Primitives.Box(0.09f, 0.06f, 0.78f);
            var motorCupMesh = Primitives.Cylinder(0.075f, 0.085f, 0.14f, 12);
            var propDiscMesh = Primitives.Box(0.72f, 0.018f, 0.085f);
            foreach (var (sx, sz, yaw) in new[]
            {
                (-0.52f, -0.48f, -28f),
                ( 0.52f, -0.48f,  28f),
                (-0.55f,  0.50f, -32f),
                ( 0.55f,  0.50f,  32f),
            })
            {
                // OpenTK multiplies row vectors, so each arm is yawed about its own centre first
                // and then moved out. The centre sits at 55% of the motor offset, e.g. x = 0.52 *
                // 0.55 = 0.286, so the 0.78-long arm spans from the body to the motor.
                var m = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(yaw))
                      * Matrix4.CreateTranslation(sx * 0.55f, 0.02f, sz * 0.55f);
                parts.Add(new DronePart(armMesh, m, shellColor, emi));

                // Motor cups and prop discs sit at the full (sx, sz) offset, at the outer end of
                // each arm.
                parts.Add(new DronePart(motorCupMesh, Matrix4.CreateTranslation(sx, 0.08f, sz), secondaryColor, emi));
                // Propeller disc above the motor cup, flagged as a rotor.
                parts.Add(new DronePart(propDiscMesh, Matrix4.CreateTranslation(sx, 0.17f, sz),
                    new Vector3(0.15f, 0.15f, 0.16f), emi, isRotor: true));
            }

            // Landing struts — two thin legs under the body.
            var strutMesh = Primitives.Cylinder(0.028f, 0.035f, 0.3f, 8);
            parts.Add(new DronePart(strutMesh, Matrix4.CreateTranslation(-0.28f, -0.24f, -0.3f), secondaryColor, emi));
            parts.Add(new DronePart(strutMesh, Matrix4.CreateTranslation(0.28f, -0.24f, -0.3f), secondaryColor, emi));
            // Feet.
            var footMesh = Primitives.Box(0.08f, 0.06f, 0.12f);
            parts.Add(new DronePart(footMesh, Matrix4.CreateTranslation(-0.25f, -0.14f, 0.42f), secondaryColor, emi));
            parts.Add(new DronePart(footMesh, Matrix4.CreateTranslation(0.25f, -0.14f, 0.42f), secondaryColor, emi));

            // A bright single status LED.
            var led = Primitives.Sphere(0.03f, 8, 8);
            var ledColor = new Vector3(0.8f, 0.12f, 0.1f);
            parts.Add(new DronePart(led, Matrix4.CreateTranslation(0f, 0.05f, 0.55f), ledColor, ledColor * 0.8f));

            return new DroneAssembly(parts);
        }

        public void Dispose()
        {
            // Several parts share a mesh — dispose each mesh only once.
            var disposed = new HashSet<GlMesh>();
            foreach (var part in Parts)
            {
                // HashSet.Add returns false for a mesh already seen. Shared meshes such as the
                // arm, the motor cup and the nav dots are therefore disposed once.
                if (disposed.Add(part.Mesh))
                    part.Mesh.Dispose();
            }
        }
    }

    // ============================================================
    // Pure zero-gravity quadcopter flight model — no GL, no Form, no
    // keyboard state. Coordinate system: +Y is up and -Z is "forward"
    // at yaw 0. Yaw spins that frame about +Y.
    // ============================================================

    public static class DronePhysics
    {
        // ---------------------------------------------------------------
        // Thrust-vectored 3D flight:
        //   - thrust = acceleration along the facing tilted up by pitch.
        //   - roll input = pure lateral thrust along the facing's
        //     horizontal right axis.
        //   - yaw = rotation about the up axis only.
        //   - pitch = tilts the thrust direction and adds pure vertical
        //     acceleration.
        // No gravity: motion is inertial + an exp-decay so the craft
        // settles instead of drifting forever. Position is clamped to a
        // sphere of worldRadius and kept above MinAltitude.
        public const float MaxThrustAccel = 26f;      // along facing/vertical
        public const float StrafeAccel = 16f;         // pure lateral
        public const float VerticalAccel = 14f;       // pure vertical
        public const float MaxYawRate = 2.4f;         // rad/s
        public const float ThrustTiltMax = 1.0f;      // rad (~57 deg) at full pitch input
        public const float Damping = 2.5f;            // exp decay per second
        public const float MaxBank = 0.5f;            // visual roll / pitch cap (rad)
        public const float MinAltitude = 0.4f;        // floor clamp

        // Walk-mode (first-person) ground camera.
        public const float WalkSpeed = 4.5f;          // render units/s
        public const float EyeHeight = 1.7f;
        public const float MaxLookPitch = 1.45f;      // ~83 deg, avoid flip
        // ---------------------------------------------------------------

        /// <summary>Advance the drone by dt seconds. Returns the same
        /// state instance, mutated.</summary>
        public static DroneState Step(DroneState s, DroneInput input, float dt, float worldRadius)
        {
            // A non-positive dt returns before worldRadius is checked, so a bad radius only throws
            // on a real step.
            if (dt <= 0) return s;
            if (worldRadius <= 0) throw new ArgumentOutOfRangeException(nameof(worldRadius));

            float thrust = Math.Clamp(input.Thrust, -1f, 1f);
            float yawIn = Math.Clamp(input.Yaw, -1f, 1f);
            float pitchIn = Math.Clamp(input.Pitch, -1f, 1f);
            float rollIn = Math.Clamp(input.Roll, -1f, 1f);

            // Heading: yaw about local up.
            float yawRate = yawIn * MaxYawRate;
            // Yaw is never wrapped; sin and cos accept any angle.
            s.Yaw += yawRate * dt;

            float sy = MathF.Sin(s.Yaw), cy = MathF.Cos(s.Yaw);
            var forward = new System.Numerics.Vector3(sy, 0, -cy);  // -Z when yaw=0
            // This is forward rotated 90 degrees; their dot product sy*cy - cy*sy is always zero.
            var right = new System.Numerics.Vector3(cy, 0, sy);     // +X when yaw=0

            // Pitch tilts the thrust direction out of the horizontal
            // facing, capped by ThrustTiltMax.
            float tilt = pitchIn * ThrustTiltMax;
            // forward is unit and horizontal, so the result is unit length. At tilt = 1 rad it is
            // about 0.54 horizontal and 0.84 vertical.
            var upThrustDir = System.Numerics.Vector3.Normalize(forward * MathF.Cos(tilt)
                                                               + System.Numerics.Vector3.UnitY * MathF.Sin(tilt));

            // Pitch acts twice. Through tilt it only matters when thrust is nonzero. Through
            // VerticalAccel it lifts or sinks the craft even at zero thrust. Negative thrust
            // pushes backwards along the tilted direction.
            var accel = upThrustDir * (thrust * MaxThrustAccel)
                      + right * (rollIn * StrafeAccel)
                      + System.Numerics.Vector3.UnitY * (pitchIn * VerticalAccel);

            // Velocity is updated before position, so this step's acceleration already moves the
            // craft this frame.
            s.Velocity += accel * dt;
            // Damping is applied after acceleration as exp(-2.5 * dt), which keeps the decay rate
            // independent of frame rate. At dt = 1/60 the factor is about 0.959. Full thrust alone
            // settles near 26 / 2.5 ≈ 10.4 units/s.
            s.Velocity *= MathF.Exp(-Damping * dt);
            s.Position += s.Velocity * dt;

            // Spherical boundary: clamp onto the shell and drop the
            // outward velocity component.
            float distFromCenter = s.Position.Length();
            // The length check also keeps the division below from using a zero length.
            if (distFromCenter > worldRadius && distFromCenter > 1e-6f)
            {
                var radial = s.Position / distFromCenter;
                s.Position = radial * worldRadius;
                float outward = System.Numerics.Vector3.Dot(s.Velocity, radial);
                // Only the outward component is removed, so the craft can still slide along the
                // shell or fly back inward.
                if (outward > 0) s.Velocity -= radial * outward;
            }

            // Floor.
            if (s.Position.Y < MinAltitude)
            {
                // The floor runs after the shell clamp, so near the bottom of the sphere the
                // altitude floor takes precedence.
                s.Position.Y = MinAltitude;
                if (s.Velocity.Y < 0) s.Velocity.Y = 0;
            }

            // Bank the visual mesh, not the position.
            float bankRoll = -rollIn * MaxBank - yawRate * 0.12f;
            float bankPitch = -thrust * 0.3f + pitchIn * 0.18f;
            // At dt = 1/60 the bank closes about 13% of the remaining gap per step. Any dt of
            // 0.125 s or more snaps straight to the target, and the cap at 1 prevents overshoot.
            float settle = MathF.Min(1f, 8f * dt);
            s.Roll += (bankRoll - s.Roll) * settle;
            s.Pitch += (bankPitch - s.Pitch) * settle;

            return s;
        }

        /// <summary>Walk-mode (first-person) camera advance — kept at eye
        /// height and inside a horizontal radius, driven by
        /// plane-projected input.</summary>
        public static WalkState WalkStep(WalkState s, float fwd, float strafe,
            float yawDelta, float pitchDelta, float dt, float worldRadius)
        {
            if (dt <= 0) return s;
            if (worldRadius <= 0) throw new ArgumentOutOfRangeException(nameof(worldRadius));

            // yawDelta and pitchDelta are absolute angle changes and are not scaled by dt. Pitch
            // stays within about ±83 degrees so the view never passes vertical.
            s.Yaw += yawDelta;
            s.Pitch = Math.Clamp(s.Pitch + pitchDelta, -MaxLookPitch, MaxLookPitch);

            float cy = MathF.Cos(s.Yaw); float sy = MathF.Sin(s.Yaw);
            var fwdHoriz = new System.Numerics.Vector3(sy, 0, -cy);
            var rightHoriz = new System.Numerics.Vector3(cy, 0, sy);
            var wish = fwdHoriz * Math.Clamp(fwd, -1f, 1f)
                     + rightHoriz * Math.Clamp(strafe, -1f, 1f);
            // Only over-unit input is normalised, so diagonal input (1, 1), whose length is √2,
            // moves no faster than straight input, while partial input keeps its magnitude.
            if (wish.LengthSquared() > 1f) wish = System.Numerics.Vector3.Normalize(wish);

            s.Position += wish * (WalkSpeed * dt);
            s.Position.Y = EyeHeight;

            // This keeps a 6-unit margin from the world radius but never less than 1. Radius 50
            // allows 44; radius 4 allows 1.
            float allow = MathF.Max(1f, worldRadius - 6f);
            float d = MathF.Sqrt(s.Position.X * s.Position.X + s.Position.Z * s.Position.Z);
            if (d > allow)
            {
                s.Position.X *= allow / d;
                s.Position.Z *= allow / d;
            }
            return s;
        }

        public static System.Numerics.Vector3 ForwardOf(float yaw)
            => new System.Numerics.Vector3(MathF.Sin(yaw), 0, -MathF.Cos(yaw));

        /// <summary>
        /// This returns a unit vector, and at pitch 0 it equals ForwardOf(yaw).
        /// </summary>
        public static System.Numerics.Vector3 LookDirOf(float yaw, float pitch)
        {
            float cp = MathF.Cos(pitch);
            return new System.Numerics.Vector3(
                MathF.Sin(yaw) * cp,
                MathF.Sin(pitch),
                -MathF.Cos(yaw) * cp);
        }
    }
}
