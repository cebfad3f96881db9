/*
 * Lists the Utilities section's tools. Each member's value follows declaration order from zero, so
 * inserting a member renumbers every member after it.
 */
namespace DordaRia.Sections;

/// <summary>The Utilities section's tools.</summary>
public enum ToolId
{
    Reframe, TinyPlanet, Hyperlapse, Stabilize, SlowMo, Boomerang, Stills, Trim, Merge, ContactSheet, ExtractAudio,
    MuteAudio, NormalizeAudio, Enhance, AiInterp, FormatConvert, MetadataDoctor, Proxy, GpsOverlay, KeyframeReframe,
    Vertical, ColorGrade, BulletTime, NadirPatch, ShotOrbit, ShotSkyFlip, ShotCloneTrail, ShotPlanetInvert, MotionNd,
    SpeedRamp, AiGrade, AutoHighlights
}
