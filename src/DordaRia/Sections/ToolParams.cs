/*
 * Plain settings object read by the 360 tools: public mutable fields with default values and no
 * validation or methods. InputFormat lists the source layouts SourceFormat can take, and it
 * defaults to equirectangular passthrough. Outputs default to 3840×2160 at 30 fps.
 */
namespace DordaRia.Sections;


public enum InputFormat { EquirectPassthrough, DualFish, Auto, Eac360 }

/// <summary>Knobs the 360 tools read.</summary>
public sealed class ToolParams
{
    public int SourceWidth, SourceHeight;
    public InputFormat SourceFormat = InputFormat.EquirectPassthrough;
    public int SourceVideoStreams = 1;
    /// <summary>
    /// FovDeg starts at 90; the other angles start at 0.
    /// </summary>
    public double YawDeg, PitchDeg, RollDeg, FovDeg = 90, BulletYaw, BulletPitch;
    public int OutWidth = 3840, OutHeight = 2160, PlanetSize = 1080;
    public double ClipDurationSec, StartSec, EndSec;
    public double HyperSpeed = 8, OutFps = 30;
    public bool HyperSmooth = true;
    public int SplitParts;
    /// <summary>
    /// Several related settings share a line here, each with its own default.
    /// </summary>
    public bool ShotReverse; public double SlowFactor = 0.5; public bool SlowMotionCompensated = true;
    public double BulletSpeed = 0.25, BulletFov = 75; public bool BulletSmooth = true, BulletTrack = true;
    public double NadirSize = 0.18; public string NadirMode = "blur";
    public int ShotTurns = 1; public string ShotFlipMode = "full";
    public int TrailFrames = 10; public bool HasAudio = true;
    public int NdFrames = 8;
    public double RampStartSpeed = 4, RampEndSpeed = 0.25;
    public string RampCurve = "smooth";
    public VideoCodec Codec;
    public double AiGradeStrength = 0.65;
    public int    InterpFactor    = 2;
    public int    InterpWidth     = 1920;
    public int    HighlightMaxShots    = 6;
    public double HighlightMaxTotalSec = 60;
    public bool   FastCut              = true;
    public string StillFormat   = "jpg"; public double StillIntervalSec = 5;
    public string StillTimestamps = "";
    public int SheetCols = 4, SheetRows = 3, SheetThumbWidth = 480, SheetEveryN = 30;
    public string AudioFormat = "mp3";
    public int    EnhanceHeight = 2160;
    public string AiUpscaler    = "off";
    public string AiDenoiser    = "off";
    public string FaceRestore   = "off";
    public string AiInpainter     = "off";
    public string Sharpen         = "Subtle";
    public string Container       = "mp4";
    public string FormatPresetName = "YouTube 4K";
    public string GradeName       = "Vivid";
    public int    MergeWidth      = 1920;
    public int    MergeHeight     = 1080;
    public double MergeFps        = 30;
    /// <summary>
    /// These GPS fields have the same defaults as GpsOverlayOptions' Imperial, Corner and Show
    /// flags, and GpsCorner is read by the same corner rules. GpsTelemetryFile defaults to empty.
    /// </summary>
    public bool GpsImperial = true; public string GpsCorner = "BottomRight"; public bool GpsShowSpeed = true, GpsShowAlt = true, GpsShowDist = true, GpsShowCompass = true, GpsShowMap = true; public string GpsTelemetryFile = "";
}
