/*
 * Holds one timed piece of transcript text, with start and end in seconds.
 */
namespace DordaRia.Engine;

public sealed record TranscriptSegment(double StartSec, double EndSec, string Text);
