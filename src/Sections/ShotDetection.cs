/*
 * Immutable records that carry detected shot spans with tiny frame data, and scored shots whose
 * duration is derived from start and end.
 */
using System.Collections.Generic;

namespace DordaRia.Sections;

public sealed record ShotDetection(
    List<(double Start, double End)> Shots,
    byte[] TinyFrames,
    int FrameCount,
    double Fps);

public sealed record AiShot(
    double StartSec,
    double EndSec,
    double Score,
    double Saliency,
    double Motion,
    double Exposure)
{
    /// <summary>
    /// Computed on each read, so it follows any change made through a with-expression; with EndSec
    /// 12.5 and StartSec 10 it gives 2.5.
    /// </summary>
    public double DurationSec => EndSec - StartSec;
}
