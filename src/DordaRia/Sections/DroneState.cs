using System.Numerics;

namespace DordaRia.Sections;

/// <summary>The drone's flight state, advanced by <see cref="DronePhysics.Step"/>; Yaw/Pitch/Roll in radians.</summary>
public struct DroneState
{
    public Vector3 Position, Velocity;
    public float Yaw, Pitch, Roll;
}

/// <summary>The walk-mode eye, advanced by <see cref="DronePhysics.WalkStep"/>; Yaw/Pitch in radians.</summary>
public struct WalkState
{
    public Vector3 Position;
    public float Yaw, Pitch;
}

/// <summary>One step's stick input, each axis -1..1.</summary>
public struct DroneInput
{
    public float Thrust, Roll, Yaw, Pitch;
}
