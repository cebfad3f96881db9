/*
 * Builds ffmpeg command-line argument strings for single-file video tools (reframing, speed
 * effects, trims, stills, audio jobs, format conversion, color grading and others), plus separate
 * builders for two-pass stabilization, splitting, merging, single-frame grabs and GPS overlays.
 * Each builder appends global flags, the input, a filter graph, stream maps and encoder settings,
 * then the shared progress flags, and ends with the quoted output path. Most video recipes pass
 * their filter chain through WithSourceUnwrap, so EAC sources are converted to equirectangular
 * before the tool's own filters run. Values reach ffmpeg through F, which prints numbers with the
 * invariant culture. NvencProbeSize reports the codec and frame size each recipe's encoder will
 * receive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DordaRia.Core;
using DordaRia.Forms;

namespace DordaRia.Sections
{
    public static class ToolRecipes
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Sends machine-readable key=value progress to stdout and turns off ffmpeg's usual stats
        /// line. It goes just before the output path in the builders that use it.
        /// </summary>
        private const string ProgressTail = "-progress pipe:1 -nostats";


        // Dış LUT paketi (.cube) dizini — ffmpeg'in lut3d kaynağı.
        public static string LutDir { get; set; } = "";

        /// <summary>
        /// W and H of 0 mean the source size is kept: FormatConvert then skips scaling, and
        /// NvencProbeSize falls back to the probed size. Quality is handed to VideoEncArgs instead
        /// of the fixed 19 the other recipes use.
        /// </summary>
        public static readonly Dictionary<string, (int W, int H, VideoCodec Codec, int Quality)> FormatPresets =
            new()
            {
                ["YouTube 8K"]      = (7680, 4320, VideoCodec.H264, 18),
                ["YouTube 4K"]      = (3840, 2160, VideoCodec.H264, 18),
                ["Instagram"]       = (1920, 1080, VideoCodec.H264, 20),
                ["Archive (H.265)"] = (0, 0, VideoCodec.H265, 21),
            };

        /// <summary>
        /// These labels match the names GradeFileName maps to .cube files.
        /// </summary>
        public static readonly string[] Grades = { "Vivid", "Cinematic", "Warm Sunset", "Black & White" };

        public static readonly Dictionary<string, double> VerticalPresets = new()
        {
            ["YouTube Shorts"] = 90,
            ["Reels"]          = 100,
            ["TikTok"]         = 110,
        };

        /// <summary>
        /// Removes every double quote from the value and then wraps it in quotes, so it can't end
        /// the quoted argument early. For example a"b becomes "ab".
        /// </summary>
        public static string Q(string s) => '"' + s.Replace("\"", "") + '"';

        // ffmpeg filtre değeri içindeki yol kaçışları: ters eğik çizgi düzleminden,
        // sonra : ve ' kaçış, içeri tek tırnaktan.
        public static string EscapeFilterPath(string path) =>
            path.Replace("\\", "/").Replace(":", "\\:").Replace("'", "\\'");

        /// <summary>
        /// Prints at most three decimals with a '.' separator whatever the machine locale, e.g.
        /// 1.23456 gives "1.235" and 2.0 gives "2".
        /// </summary>
        private static string F(double v) => v.ToString("0.###", Inv);

        /// <summary>
        /// Puts the output next to the input as name_suffix.ext and never overwrites. If
        /// clip_reframe.mp4 already exists it tries "clip_reframe (2).mp4", then (3), and so on
        /// until a free name turns up. The directory is created first, so a later write to it will
        /// not fail for a missing folder.
        /// </summary>
        public static string OutputName(string input, string suffix, string ext = ".mp4")
        {
            string dir = Path.GetDirectoryName(input) ?? "";
            if (dir.Length > 0) Directory.CreateDirectory(dir);
            string baseName = Path.GetFileNameWithoutExtension(input) + "_" + suffix;
            string outPath = Path.Combine(dir, baseName + ext);
            int n = 2;
            while (File.Exists(outPath))
                outPath = Path.Combine(dir, $"{baseName} ({n++}){ext}");
            return outPath;
        }

        /// <summary>
        /// Picks the encoder and rate-control flag for the codec, with NVENC using -cq and the
        /// software encoders using -crf at the same number. Quality is clamped to 1..51 first. Any
        /// codec other than H264 goes to an HEVC encoder and gets the hvc1 tag.
        /// </summary>
        public static string VideoEncArgs(VideoCodec codec, bool useNvenc, int quality)
        {
            quality = Math.Clamp(quality, 1, 51);
            if (useNvenc)
                return codec != VideoCodec.H264
                    ? $"-c:v hevc_nvenc -preset p5 -cq {quality} -tag:v hvc1"
                    : $"-c:v h264_nvenc -preset p5 -cq {quality}";
            return codec != VideoCodec.H264
                ? $"-c:v libx265 -preset medium -crf {quality} -tag:v hvc1"
                : $"-c:v libx264 -preset medium -crf {quality}";
        }

        /// <summary>
        /// Returns the filter argument and the matching video map for a chain that expects
        /// equirectangular input. An EAC source with two or more video streams needs the Converter
        /// unwrap graph and so -filter_complex with a [v] label. A single-stream EAC source only
        /// needs a v360 eac-to-equirect step before the chain. Any other source gets the chain as a
        /// plain -vf on the first video stream. Both returned strings end in a space so callers can
        /// append them directly.
        /// </summary>
        internal static (string Filter, string VMap) WithSourceUnwrap(
            ToolParams p, string chain)
        {
            if (p.SourceFormat == InputFormat.Eac360 && p.SourceVideoStreams >= 2)
            {
                return ("-filter_complex " +
                        Q(Converter.GoproEacUnwrapFilter(p.SourceWidth, p.SourceHeight,
                                                          "[0:v", "") + "," + chain + "[v]") + " ",
                        "-map \"[v]\" ");
            }
            if (p.SourceFormat == InputFormat.Eac360)
                return ("-vf " + Q("v360=eac:e," + chain) + " ", "-map 0:v:0 ");
            return ("-vf " + Q(chain) + " ", "-map 0:v:0 ");
        }

        /// <summary>
        /// True for every tool outside this list. The listed tools project the sphere to a flat or
        /// stereographic view, so their output is no longer 360.
        /// </summary>
        public static bool Preserves360(ToolId id) => id is not (ToolId.Reframe or ToolId.TinyPlanet or
                                                                 ToolId.Vertical or ToolId.BulletTime or
                                                                 ToolId.KeyframeReframe or ToolId.ShotOrbit or
                                                                 ToolId.ShotSkyFlip or ToolId.ShotCloneTrail or
                                                                 ToolId.ShotPlanetInvert);

        /// <summary>
        /// Tests in order: the probed EAC format, spherical XMP in the file, then a 2:1 frame such
        /// as 5760x2880. Any exception from the XMP check is ignored and the size test still runs.
        /// Both dimensions must be positive, so a failed probe with 0x0 is not counted as 360.
        /// </summary>
        public static bool InputIs360(ProbeInfo probe, string input)
        {
            if (probe.DetectedFormat == InputFormat.Eac360)
                return true;
            try { if (SphericalMetadata.HasSphericalXmp(input)) return true; } catch { }
            if (probe.Width > 0 && probe.Height > 0 && probe.Width == 2 * probe.Height)
                return true;
            return false;
        }

        /// <summary>
        /// Builds the full argument string for one input and one output, and throws for tools
        /// without a case. Every case puts -i before its filters, and the output path always comes
        /// last. "0:a:0?" maps the first audio stream only if one exists, so silent sources don't
        /// fail.
        /// </summary>
        public static string BuildArgs(ToolId id, ToolParams p, string input, string output, bool useNvenc = false)
        {
            var cmd = new StringBuilder();
            cmd.Append($"-hide_banner -y ");

            switch (id)
            {
                // Renders a flat perspective view at the given yaw, pitch, roll and horizontal
                // FOV, at OutWidth x OutHeight.
                case ToolId.Reframe:
                {
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p,
                        $"v360=e:flat:yaw={F(p.YawDeg)}:pitch={F(p.PitchDeg)}:roll={F(p.RollDeg)}:h_fov={F(p.FovDeg)}:w={p.OutWidth}:h={p.OutHeight},format=yuv420p");
                    cmd.Append($"{vf}{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // A stereographic projection looking straight down (pitch -90) gives the
                // tiny-planet look. The output is a square PlanetSize on each side.
                case ToolId.TinyPlanet:
                {
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, $"v360=e:sg:yaw={F(p.YawDeg)}:pitch=-90:h_fov=140:v_fov=140:w={p.PlanetSize}:h={p.PlanetSize},format=yuv420p");
                    cmd.Append($"{vf}{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // Clamps the speed to 4..32, and setpts=PTS/8 gives 8x speed. The fps filter then
                // resamples to OutFps, and tblend averages each pair of neighbouring frames when
                // smoothing is on. Audio is dropped with -an, since it would not match the sped-up
                // video.
                case ToolId.Hyperlapse:
                {
                    double speed = Math.Clamp(p.HyperSpeed, 4, 32);
                    string setpts = "setpts=PTS/" + F(speed) + ",fps=" + F(p.OutFps);
                    if (p.HyperSmooth) setpts += ",tblend=all_mode=average";
                    setpts += ",format=yuv420p";
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, setpts);
                    cmd.Append(vf);
                    cmd.Append(vmap);
                    cmd.Append($"-an {VideoEncArgs(p.Codec, useNvenc, 19)} -movflags +faststart ");
                    break;
                }
                // The factor is clamped to 0.25..0.5. A factor of 0.5 gives setpts=2*PTS, twice as
                // long, and 0.25 gives 4*PTS. minterpolate then fills frames up to 60 fps, using
                // motion-compensated or blended interpolation. The audio is slowed by the same
                // factor through BuildAtempoChain, so both streams keep the same length.
                case ToolId.SlowMo:
                {
                    double f = Math.Clamp(p.SlowFactor, 0.25, 0.5);
                    string mi = p.SlowMotionCompensated
                        ? "minterpolate=mi_mode=mci:mc_mode=aobmc:me_mode=bidir:vsbmc=1:fps=60"
                        : "minterpolate=mi_mode=blend:fps=60";
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, $"setpts={F(1.0 / f)}*PTS,{mi},format=yuv420p");
                    cmd.Append(vf);
                    cmd.Append($"-af {Q(BuildAtempoChain(f))} ");
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                case ToolId.BulletTime:
                {
                    // Only two slow-down levels exist: speeds at or below 0.375 snap to 0.25, and
                    // everything else to 0.5.
                    double slow = p.BulletSpeed <= 0.375 ? 0.25 : 0.5;
                    string interp = p.BulletSmooth
                        ? "minterpolate=mi_mode=mci:mc_mode=aobmc:me_mode=bidir:vsbmc=1:fps=60"
                        : "fps=60";
                    // For equirectangular or EAC sources the frame is scaled to OutWidth x
                    // OutWidth/2 before the costly interpolation. For example OutWidth 1920 gives
                    // 1920x960, which keeps the 2:1 shape and cuts the pixel count that
                    // minterpolate has to process.
                    string equirectScale = p.SourceFormat == InputFormat.Eac360 ||
                                           p.SourceFormat == InputFormat.EquirectPassthrough
                        ? $"scale={p.OutWidth}:{p.OutWidth / 2},"
                        : "";
                    cmd.Append($"-i {Q(input)} ");
                    // The order is slow down, interpolate to 60 fps, then reframe to a flat view.
                    // The FOV is clamped to 30..150 degrees, and -r 60 fixes the output rate to
                    // match.
                    var (vf, vmap) = WithSourceUnwrap(p,
                        $"{equirectScale}setpts={F(1.0 / slow)}*PTS,{interp}," +
                        $"v360=e:flat:yaw={F(p.BulletYaw)}:pitch={F(p.BulletPitch)}:h_fov={F(Math.Clamp(p.BulletFov, 30, 150))}:w={p.OutWidth}:h={p.OutHeight},format=yuv420p");
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} ");
                    cmd.Append($"-af {Q(BuildAtempoChain(slow))} -c:a aac -ac 2 -b:a 192k -r 60 -movflags +faststart ");
                    break;
                }
                // Covers the bottom band of the equirectangular frame, which shows the camera
                // mount. The band height h is clamped to 0.10..0.35 of the frame. A patch 55% of
                // the width, centred because 0.225 + 0.55 + 0.225 = 1, is cropped and overlaid
                // back at y = H*(1-h). "mirror" takes the band just above the nadir and flips it
                // vertically: with h=0.2 it copies rows 0.6H..0.8H upside down onto 0.8H..H.
                // "darken" and the default blur reuse the bottom band itself.
                case ToolId.NadirPatch:
                {
                    string h = F(Math.Clamp(p.NadirSize, 0.10, 0.35));
                    string cover = p.NadirMode switch
                    {
                        "mirror"  => $"crop=w='iw*0.55':h='ih*{h}':x='iw*0.225':y='ih*(1-2*{h})',vflip",
                        "darken"  => $"crop=w='iw*0.55':h='ih*{h}':x='iw*0.225':y='ih*(1-{h})',eq=brightness=-0.95",
                        _         => $"crop=w='iw*0.55':h='ih*{h}':x='iw*0.225':y='ih*(1-{h})',gblur=sigma=28",
                    };
                    // split gives one copy for the background and one for the patch. The overlay's
                    // x and y use the same fractions as the crop, so the patch lands exactly over
                    // the area it was cut from.
                    string chain = $"split=2[a][b];[b]{cover}[p];" +
                                   $"[a][p]overlay='x=W*0.225:y=H*(1-{h})':format=auto,format=yuv420p";
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, chain);
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // hstack puts the frame next to itself so a window of the original width can slide
                // across the seam without running out of pixels. In the crop, iw is the doubled
                // width, so iw/2 is one source width. x = mod(turns*(iw/2)*t/dur, iw/2) sweeps
                // `turns` full revolutions over the clip; turns 2 and dur 10 means one turn every
                // 5 seconds. Reverse mirrors the sweep. The \, escapes the comma inside the ffmpeg
                // expression so it is not read as a filter separator.
                case ToolId.ShotOrbit:
                {
                    double dur = Math.Max(0.5, p.ClipDurationSec);
                    int turns = Math.Clamp(p.ShotTurns, 1, 3);
                    string sweep = p.ShotReverse ? $"(iw/2)-mod({turns}*iw/2*t/{F(dur)}\\,iw/2)" : $"mod({turns}*iw/2*t/{F(dur)}\\,iw/2)";
                    string chain = $"split=2[orb_a][orb_b];[orb_a][orb_b]hstack=inputs=2[orb_d];" +
                                   $"[orb_d]crop=w='iw/2':h=ih:x='{sweep}':y=0," +
                                   $"v360=e:flat:yaw={F(p.YawDeg)}:pitch={F(p.PitchDeg)}:h_fov={F(Math.Clamp(p.FovDeg, 30, 150))}:w={p.OutWidth}:h={p.OutHeight},format=yuv420p";
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, chain);
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // Stacks the frame on top of itself so a window of the original height can move
                // vertically through the doubled image. In "half" mode, y = ih/4 -
                // ih/4*cos(2πt/dur), and since ih here is doubled this runs from 0 up to one
                // source height and back once per clip. Any other mode scrolls linearly and wraps
                // with mod.
                case ToolId.ShotSkyFlip:
                {
                    double dur = Math.Max(0.5, p.ClipDurationSec);
                    string flipY = p.ShotFlipMode == "half"
                        ? "ih/4-ih/4*cos(2*PI*t/" + F(dur) + ")"
                        : "mod(ih/2*t/" + F(dur) + "\\,ih/2)";
                    string chain = $"split=2[fl_a][fl_b];[fl_a][fl_b]vstack=inputs=2[fl_d];" +
                                   $"[fl_d]crop=w=iw:h='ih/2':x=0:y='{flipY}'," +
                                   $"v360=e:flat:yaw={F(p.YawDeg)}:pitch={F(p.PitchDeg)}:h_fov={F(Math.Clamp(p.FovDeg, 30, 150))}:w={p.OutWidth}:h={p.OutHeight},format=yuv420p";
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, chain);
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // Reframes first, then tmix averages the last 4..24 flat frames into ghosted
                // trails of moving subjects. Mixing after v360 keeps the averaging at output
                // resolution.
                case ToolId.ShotCloneTrail:
                {
                    int frames = Math.Clamp(p.TrailFrames, 4, 24);
                    string chain = $"v360=e:flat:yaw={F(p.YawDeg)}:pitch={F(p.PitchDeg)}:h_fov={F(Math.Clamp(p.FovDeg, 30, 150))}:w={p.OutWidth}:h={p.OutHeight}," +
                                   $"tmix=frames={frames},format=yuv420p";
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, chain);
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // Same stereographic setup as TinyPlanet but with pitch=90, looking up, which
                // turns the sky into the disc. The size is clamped to 480..2160.
                case ToolId.ShotPlanetInvert:
                {
                    int size = Math.Clamp(p.PlanetSize, 480, 2160);
                    string chain = $"v360=e:sg:yaw={F(p.YawDeg)}:pitch=90:h_fov=140:v_fov=140:w={size}:h={size},format=yuv420p";
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, chain);
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // Averages 2..24 consecutive frames on the full frame, which gives motion blur
                // like a long exposure.
                case ToolId.MotionNd:
                {
                    int frames = Math.Clamp(p.NdFrames, 2, 24);
                    string chain = $"tmix=frames={frames},format=yuv420p";
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, chain);
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // Cuts the clip into K=8 input ranges from SpeedRampSegments and retimes each one
                // by its own constant speed. The trimmed pieces are then concatenated, which
                // approximates a smooth ramp in steps. This needs its own filter_complex instead
                // of WithSourceUnwrap, because the unwrapped stream must be split into labelled
                // branches. HasAudio must match the file: with it set, [0:a] is required, and
                // without it audio is dropped.
                case ToolId.SpeedRamp:
                {
                    double dur = Math.Max(0.5, p.ClipDurationSec);
                    const int K = 8;
                    var segs = SpeedRampSegments(p.RampStartSpeed, p.RampEndSpeed, dur, p.RampCurve, K);

                    bool eac2 = p.SourceFormat == InputFormat.Eac360 && p.SourceVideoStreams >= 2;
                    string pre = "";
                    string srcRef = "[0:v]";
                    if (eac2)
                    {
                        pre = Converter.GoproEacUnwrapFilter(p.SourceWidth, p.SourceHeight,
                                                              "[0:v", "") + "[er];";
                        srcRef = "[er]";
                    }
                    else if (p.SourceFormat == InputFormat.Eac360)
                    {
                        pre = "[0:v]v360=eac:e[er];";
                        srcRef = "[er]";
                    }
                    // split and asplit make K labelled copies, since a filter output pad can feed
                    // only one consumer.
                    var sb = new StringBuilder(pre);
                    sb.Append(srcRef).Append("split=").Append(K);
                    for (int i = 0; i < K; i++) sb.Append($"[sv{i}]");
                    sb.Append(';');
                    if (p.HasAudio)
                    {
                        sb.Append("[0:a]asplit=").Append(K);
                        for (int i = 0; i < K; i++) sb.Append($"[sa{i}]");
                        sb.Append(';');
                    }
                    for (int i = 0; i < K; i++)
                    {
                        var sgm = segs[i];
                        // setpts divides the zero-based timestamps by the speed, so a 2 s input
                        // range at speed 2 lasts 1 s. The audio uses the general atempo chain,
                        // because ramp speeds range from 0.125 to 8.
                        sb.Append($"[sv{i}]trim=start={F(sgm.InStart)}:end={F(sgm.InEnd)}," +
                                   $"setpts=(PTS-STARTPTS)/{F(sgm.Speed)}[vo{i}];");
                        if (p.HasAudio)
                            sb.Append($"[sa{i}]atrim=start={F(sgm.InStart)}:end={F(sgm.InEnd)}," +
                                       $"asetpts=PTS-STARTPTS,{BuildAtempoChainGeneral(sgm.Speed)}[ao{i}];");
                    }
                    // concat needs its inputs grouped by segment as video then audio
                    // ([vo0][ao0][vo1][ao1]...), which is why this loop interleaves the labels.
                    for (int i = 0; i < K; i++)
                    {
                        sb.Append($"[vo{i}]");
                        if (p.HasAudio) sb.Append($"[ao{i}]");
                    }
                    // fps after concat gives the output a constant OutFps, even where the segments
                    // have different effective frame rates.
                    sb.Append($"concat=n={K}:v=1:a={(p.HasAudio ? 1 : 0)}[vcat]{(p.HasAudio ? "[a]" : "")};" +
                               $"[vcat]fps={F(p.OutFps)},format=yuv420p[v]");

                    cmd.Append($"-i {Q(input)} ");
                    cmd.Append($"-filter_complex {Q(sb.ToString())} ");
                    cmd.Append($"-map \"[v]\" ");
                    if (p.HasAudio) cmd.Append($"-map \"[a]\" -c:a aac -ac 2 -b:a 192k ");
                    cmd.Append($"{VideoEncArgs(p.Codec, useNvenc, 19)} -movflags +faststart ");
                    break;
                }
                // Plays the trimmed range forward and then backwards. When EndSec is not greater
                // than StartSec, the trim runs from StartSec to the end of the clip. setpts resets
                // the start to zero before split, so both copies join smoothly in concat. Audio is
                // dropped.
                case ToolId.Boomerang:
                {
                    string trim = p.EndSec > p.StartSec ? "trim=start=" + F(p.StartSec) + ":end=" + F(p.EndSec) : "trim=start=" + F(p.StartSec);
                    bool eac2 = p.SourceFormat == InputFormat.Eac360 && p.SourceVideoStreams >= 2;
                    string pre = "";
                    string srcRef = "[0:v]";
                    if (eac2)
                    {
                        pre = Converter.GoproEacUnwrapFilter(p.SourceWidth, p.SourceHeight,
                                                              "[0:v", "") + "[er];";
                        srcRef = "[er]";
                    }
                    else if (p.SourceFormat == InputFormat.Eac360)
                    {
                        pre = "[0:v]v360=eac:e[er];";
                        srcRef = "[er]";
                    }
                    string chain = $"{pre}{srcRef}{trim},setpts=PTS-STARTPTS,split[f][r];" +
                                   $"[r]reverse[rr];[f][rr]concat=n=2:v=1:a=0,format=yuv420p[v]";
                    cmd.Append($"-i {Q(input)} ");
                    cmd.Append($"-filter_complex {Q(chain)} ");
                    cmd.Append($"-map \"[v]\" -an {VideoEncArgs(p.Codec, useNvenc, 19)} -movflags +faststart ");
                    break;
                }
                // fps=1/iv emits one frame every iv seconds, with iv at least 0.5, so at most 2
                // stills per second. PNG gets compression level 6 and other formats get JPEG-style
                // quality 3.
                case ToolId.Stills:
                {
                    double iv = Math.Max(0.5, p.StillIntervalSec);
                    cmd.Append($"-i {Q(input)} ");
                    cmd.Append($"-vf {Q("fps=1/" + F(iv) + ",format=yuv420p")} ");
                    if (p.StillFormat == "png")
                        cmd.Append("-compression_level 6 ");
                    else
                        cmd.Append("-q:v 3 ");
                    break;
                }
                // keep is the span length, e.g. StartSec 10 and EndSec 25 gives -t 15. A
                // non-positive span omits -t and cuts to the end. FastCut puts -ss before -i, so
                // ffmpeg seeks in the input and stream-copies, which is fast but starts on a
                // keyframe. Otherwise -ss comes after -i and the video is decoded and re-encoded
                // from the exact time.
                case ToolId.Trim:
                {
                    double keep = p.EndSec > p.StartSec ? p.EndSec - p.StartSec : 0;
                    string tArg = keep > 0 ? " -t " + F(keep) : "";
                    if (p.FastCut)
                    {
                        cmd.Append($"-ss {F(p.StartSec)} -i {Q(input)}{tArg} -c copy -movflags +faststart ");
                    }
                    else
                    {
                        cmd.Append($"-i {Q(input)} -ss {F(p.StartSec)}{tArg} ");
                        var (vf, vmap) = WithSourceUnwrap(p, "format=yuv420p");
                        cmd.Append(vf);
                        cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    }
                    break;
                }
                // Keeps frames whose index is a multiple of nth, scales them to SheetThumbWidth
                // with proportional height, and tiles them into a Cols x Rows grid. -frames:v 1
                // writes only the first full sheet. For example nth 30 in a 4x4 grid uses frames
                // 0, 30, …, 450.
                case ToolId.ContactSheet:
                {
                    int nth = Math.Max(1, p.SheetEveryN);
                    cmd.Append($"-i {Q(input)} ");
                    var chain = $"select='not(mod(n\\,{nth}))',scale={p.SheetThumbWidth}:-1,tile={p.SheetCols}x{p.SheetRows},format=yuv420p";
                    cmd.Append($"-vf {Q(chain)} ");
                    cmd.Append("-frames:v 1 -q:v 3 ");
                    break;
                }
                // "wav" gives uncompressed 16-bit PCM, and any other value gives 192k MP3.
                case ToolId.ExtractAudio:
                {
                    cmd.Append($"-i {Q(input)} -vn ");
                    if (p.AudioFormat == "wav")
                        cmd.Append("-c:a pcm_s16le ");
                    else
                        cmd.Append("-c:a libmp3lame -b:a 192k ");
                    break;
                }
                // Copies the video stream unchanged and drops every audio stream.
                case ToolId.MuteAudio:
                    cmd.Append($"-i {Q(input)} -c:v copy -an -movflags +faststart ");
                    break;
                // A single loudnorm pass with default targets; the video is copied as-is.
                case ToolId.NormalizeAudio:
                    cmd.Append($"-i {Q(input)} -af {Q("loudnorm")} -c:v copy -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                // scale=-2:H sets the height and picks an even width that keeps the aspect ratio.
                // An EnhanceHeight of 0 or less skips scaling. "Strong" uses cas and "Subtle" uses
                // a light unsharp. Any other value adds no sharpening, leaving just the format
                // step.
                case ToolId.Enhance:
                {
                    var chain = new StringBuilder();
                    if (p.EnhanceHeight > 0)
                        chain.Append($"scale=-2:{p.EnhanceHeight}:flags=lanczos,");
                    chain.Append(p.Sharpen switch
                    {
                        "Strong" => "cas=0.8,",
                        "Subtle" => "unsharp=5:5:0.6:5:5:0.0,",
                        _ => ""
                    });
                    chain.Append("format=yuv420p");
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, chain.ToString());
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // An unknown FormatPresetName makes the dictionary indexer throw
                // KeyNotFoundException. The preset's own codec and quality replace p.Codec and the
                // usual fixed 19. faststart is added only for mp4 and mov, the containers that
                // flag applies to.
                case ToolId.FormatConvert:
                {
                    var preset = FormatPresets[p.FormatPresetName];
                    cmd.Append($"-i {Q(input)} ");
                    string convChain = preset.W > 0
                        ? $"scale={preset.W}:{preset.H}:flags=lanczos,format=yuv420p"
                        : "format=yuv420p";
                    var (vf, vmap) = WithSourceUnwrap(p, convChain);
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(preset.Codec, useNvenc, preset.Quality)} -c:a aac -ac 2 -b:a 192k ");
                    if (p.Container is "mp4" or "mov") cmd.Append("-movflags +faststart ");
                    break;
                }
                // Remuxes with every stream copied, only rewriting the container with the index
                // moved to the front.
                case ToolId.MetadataDoctor:
                    cmd.Append($"-i {Q(input)} -c copy -movflags +faststart ");
                    break;
                // Makes a fast, low-cost 720p edit proxy. It ignores p.Codec, always uses H.264
                // with the quickest presets, and uses lower audio bitrate than the other recipes.
                case ToolId.Proxy:
                {
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, "scale=-2:720:flags=fast_bilinear,format=yuv420p");
                    cmd.Append(vf);
                    cmd.Append(vmap);
                    cmd.Append($"-map 0:a:0? ");
                    cmd.Append(useNvenc ? "-c:v h264_nvenc -preset p1 -cq 28 " : "-c:v libx264 -preset veryfast -crf 23 ");
                    cmd.Append("-c:a aac -ac 2 -b:a 128k -movflags +faststart ");
                    break;
                }
                // Same reframe as Reframe, but the size is fixed at 1080x1920 portrait instead of
                // OutWidth and OutHeight.
                case ToolId.Vertical:
                {
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, $"v360=e:flat:yaw={F(p.YawDeg)}:pitch={F(p.PitchDeg)}:roll={F(p.RollDeg)}:h_fov={F(p.FovDeg)}:w=1080:h=1920,format=yuv420p");
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // The LUT path is escaped and put in single quotes so drive colons and apostrophes
                // survive filter parsing.
                case ToolId.ColorGrade:
                {
                    cmd.Append($"-i {Q(input)} ");
                    var (vf, vmap) = WithSourceUnwrap(p, "lut3d=file='" +
                                               EscapeFilterPath(LutFilePath(p.GradeName)) + "',format=yuv420p");
                    cmd.Append(vf);
                    cmd.Append($"{vmap}-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
                    break;
                }
                // Any tool id without a case lands here.
                default:
                    throw new ArgumentOutOfRangeException(nameof(id), id, "No single-input recipe for this tool.");
            }

            // The output path must come last, because ffmpeg takes the final bare argument as the
            // output file.
            cmd.Append($"{ProgressTail} ");
            cmd.Append(Q(output));
            return cmd.ToString();
        }

        /// <summary>
        /// atempo takes factors only from 0.5 upward, so slower rates are built as a product of
        /// stages. 0.25 gives "atempo=0.5,atempo=0.5", 0.4 gives "atempo=0.5,atempo=0.8", and 0.5
        /// gives "atempo=0.5". The threshold sits just below 0.5, so a factor that doubles back to
        /// nearly 0.5 through float error does not add an extra stage.
        /// </summary>
        public static string BuildAtempoChain(double factor)
        {
            factor = Math.Clamp(factor, 0.25, 0.5);
            var chain = new List<string>();
            while (factor < 0.499999999)
            {
                chain.Add("atempo=0.5");
                factor *= 2.0;
            }
            chain.Add("atempo=" + factor.ToString("0.###", Inv));
            return string.Join(",", chain);
        }

        /// <summary>
        /// Splits any factor in 0.125..8 into stages each between 0.5 and 2. 8 gives
        /// "atempo=2.0,atempo=2.0,atempo=2", 3 gives "atempo=2.0,atempo=1.5", and 0.125 gives three
        /// 0.5 stages. Only one of the two loops can run for a given factor.
        /// </summary>
        public static string BuildAtempoChainGeneral(double factor)
        {
            factor = Math.Clamp(factor, 0.125, 8.0);
            var chain = new List<string>();
            while (factor > 2.000000001)
            {
                chain.Add("atempo=2.0");
                factor /= 2.0;
            }
            while (factor < 0.499999999)
            {
                chain.Add("atempo=0.5");
                factor *= 2.0;
            }
            chain.Add("atempo=" + factor.ToString("0.###", Inv));
            return string.Join(",", chain);
        }

        /// <summary>
        /// One piece of a speed ramp: the input time range in seconds and the constant playback
        /// speed applied to it.
        /// </summary>
        public sealed record RampSegment(double InStart, double InEnd, double Speed);

        /// <summary>
        /// Splits a speed ramp into k constant-speed pieces. x is the normalized output time from 0
        /// to 1 and Speed(x) is the playback rate at that point. The ramp runs from v1 to v2 along
        /// a linear, "punch" (quadratic ease-in-out) or default smoothstep curve; any unknown curve
        /// name gets smoothstep. Integrating the speed gives the input time used by output time x.
        /// Both speeds are clamped to 0.125..8 to match BuildAtempoChainGeneral.
        /// </summary>
        public static List<RampSegment> SpeedRampSegments(double v1, double v2, double duration,
                                                           string curve, int k = 8)
        {
            v1 = Math.Clamp(v1, 0.125, 8.0);
            v2 = Math.Clamp(v2, 0.125, 8.0);
            duration = Math.Max(0.5, duration);
            k = Math.Clamp(k, 2, 16);

            // cum[i] is the integral of Speed from 0 to i/N, worked out with the midpoint rule on
            // 2048 steps.
            const int N = 2048;
            double[] cum = new double[N + 1];
            double Speed(double x) => curve switch
            {
                "linear" => v1 + (v2 - v1) * x,
                "punch" => v1 + (v2 - v1) * (x < 0.5 ? 2 * x * x : 1 - 2 * (1 - x) * (1 - x)),
                _ => v1 + (v2 - v1) * (3 * x * x - 2 * x * x * x), // smooth
            };
            double dx = 1.0 / N;
            double cumT = 0;
            for (int i = 0; i < N; i++)
            {
                cumT += Speed((i + 0.5) * dx) * dx; // midpoint rule
                cum[i + 1] = cumT;
            }
            // Since x spans [0,1], total is the average speed. The output length is then
            // duration/total: a 20 s clip ramping linearly from 1 to 3 has average 2, so it plays
            // in 10 s.
            double total = cumT;
            double outDur = duration / total;

            // Maps an output fraction to input seconds by linear interpolation in cum, scaled by
            // outDur. At x=1 it returns outDur*total, which is the full duration. idx is capped at
            // N-1 so idx+1 never passes the end of the array.
            double CumT(double x)
            {
                double u = Math.Clamp(x, 0, 1) * N;
                int idx = Math.Min(N - 1, (int)u);
                double frac = u - idx;
                return outDur * (cum[idx] * (1 - frac) + cum[idx + 1] * frac);
            }

            var list = new List<RampSegment>(k);
            for (int i = 0; i < k; i++)
            {
                double inA = CumT((double)i / k);
                double inB = CumT((double)(i + 1) / k);
                // Speed is input span divided by equal output span. In the 1-to-3 linear example,
                // the first eighth covers 0 to 1.40625 s of input in 1.25 s of output, a speed of
                // 1.125, which is the curve's value at that segment's midpoint.
                double sp = (inB - inA) / (outDur / k);
                list.Add(new RampSegment(inA, inB, sp));
            }
            return list;
        }

        /// <summary>
        /// Each segment lasts outDur/k in output time by construction, so the sum equals duration
        /// divided by the ramp's average speed. It uses the same default k=8 that BuildArgs passes.
        /// </summary>
        public static double SpeedRampOutputDuration(double v1, double v2, double duration, string curve)
        {
            var segs = SpeedRampSegments(v1, v2, duration, curve);
            double t = 0;
            foreach (var s in segs) t += (s.InEnd - s.InStart) / s.Speed;
            return t;
        }

        /// <summary>
        /// Pass 1 runs vidstabdetect and writes motion data to trfPath, sending the video to the
        /// null muxer with no output file. Any other pass value builds the vidstabtransform encode
        /// that reads that file. Both passes run the same source unwrap, so the transforms from
        /// pass 1 refer to the same frames that pass 2 changes.
        /// </summary>
        public static string BuildStabilizeArgs(int pass, string input, string output, string trfPath, ToolParams p, bool useNvenc)
        {
            string trf = EscapeFilterPath(trfPath);
            if (pass == 1)
            {
                var (vf, vmap) = WithSourceUnwrap(p,
                    "vidstabdetect=shakiness=5:accuracy=15:result='" + trf + "':tripod=0");
                return $"-hide_banner -y -i {Q(input)} {vf}{vmap}" +
                       $"-f null - {ProgressTail}";
            }
            {
                var (vf, vmap) = WithSourceUnwrap(p,
                    "vidstabtransform=input='" + trf + "':zoom=1:smoothing=10:interpol=bicubic,format=yuv420p");
                return $"-hide_banner -y -i {Q(input)} {vf}{vmap}" +
                       $"-map 0:a:0? {VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart {ProgressTail} {Q(output)}";
            }
        }

        /// <summary>
        /// Cuts part `index` of `parts` equal pieces. With 90 s and 3 parts, index 1 starts at 30 s
        /// and lasts 30 s. fastCut seeks in the input and stream-copies. Otherwise it seeks after
        /// -i, unwraps EAC the same way as SpeedRamp, and re-encodes frame-accurately.
        /// </summary>
        public static string BuildSplitArgs(string input, string output, int index, int parts,
                                            double totalDurSec, bool fastCut, bool useNvenc, VideoCodec codec,
                                            InputFormat srcFormat = InputFormat.EquirectPassthrough,
                                            int srcStreams = 1, int srcWidth = 0, int srcHeight = 0)
        {
            double segDur = totalDurSec / parts;
            double ss = index * segDur;
            var cmd = new StringBuilder("-hide_banner -y ");
            if (fastCut)
                cmd.Append($"-ss {F(ss)} -i {Q(input)} -t {F(segDur)} -c copy -movflags +faststart ");
            else
            {
                string pre = "";
                string srcRef = "[0:v]";
                if (srcFormat == InputFormat.Eac360 && srcStreams >= 2)
                {
                    pre = Converter.GoproEacUnwrapFilter(srcWidth, srcHeight, "[0:v", "") + "[er];";
                    srcRef = "[er]";
                }
                else if (srcFormat == InputFormat.Eac360)
                {
                    pre = "[0:v]v360=eac:e[er];";
                    srcRef = "[er]";
                }
                cmd.Append($"-i {Q(input)} -ss {F(ss)} -t {F(segDur)} ");
                cmd.Append($"-filter_complex {Q(pre + srcRef + "format=yuv420p[v]")} ");
                cmd.Append($"-map \"[v]\" -map 0:a:0? {VideoEncArgs(codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
            }
            cmd.Append($"{ProgressTail} {Q(output)}");
            return cmd.ToString();
        }

        /// <summary>
        /// Uses ffmpeg's concat demuxer on a list file; -safe 0 allows absolute paths in that list.
        /// Stream copy expects all inputs to share codecs and parameters. The re-encode path scales
        /// to MergeWidth x MergeHeight, resets the sample aspect ratio and forces MergeFps, so
        /// mixed sources join smoothly.
        /// </summary>
        public static string BuildMergeArgs(string listFile, string output, bool streamCopy, ToolParams p, bool useNvenc)
        {
            var cmd = new StringBuilder("-hide_banner -y ");
            cmd.Append($"-f concat -safe 0 -i {Q(listFile)} ");
            if (streamCopy)
                cmd.Append("-c copy -movflags +faststart ");
            else
            {
                cmd.Append($"-vf {Q($"scale={p.MergeWidth}:{p.MergeHeight}:flags=lanczos,setsar=1,fps={F(p.MergeFps)},format=yuv420p")} ");
                cmd.Append($"{VideoEncArgs(p.Codec, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart ");
            }
            cmd.Append($"{ProgressTail} {Q(output)}");
            return cmd.ToString();
        }

        /// <summary>
        /// Seeks in the input to atSec and writes exactly one frame, as PNG level 6 or quality 3
        /// for other formats.
        /// </summary>
        public static string BuildStillAtArgs(string input, string output, double atSec, string format)
        {
            var sb = new StringBuilder("-hide_banner -y ");
            sb.Append($"-ss {F(atSec)} -i {Q(input)} -frames:v 1 ");
            sb.Append(format == "png" ? "-compression_level 6 " : "-q:v 3 ");
            sb.Append(Q(output));
            return sb.ToString();
        }

        /// <summary>
        /// Takes the video as input 0 and an image sequence read at 10 fps as input 1. The overlay
        /// is scaled to outW x outH and laid over the top-left corner of the (unwrapped if EAC)
        /// video. Audio comes only from the video, and the encode always uses H.264.
        /// </summary>
        public static string BuildGpsOverlayArgs(string video, string overlayPattern, int outW, int outH, string output, bool useNvenc,
                                                 InputFormat srcFormat = InputFormat.EquirectPassthrough,
                                                 int srcStreams = 1, int srcWidth = 0, int srcHeight = 0)
        {
            string pre = "";
            string srcRef = "[0:v]";
            if (srcFormat == InputFormat.Eac360 && srcStreams >= 2)
            {
                pre = Converter.GoproEacUnwrapFilter(srcWidth, srcHeight, "[0:v", "") + "[er];";
                srcRef = "[er]";
            }
            else if (srcFormat == InputFormat.Eac360)
            {
                pre = "[0:v]v360=eac:e[er];";
                srcRef = "[er]";
            }
            string chain = $"{pre}[1:v]scale={outW}:{outH}:flags=lanczos[ov];{srcRef}[ov]overlay=0:0:format=auto,format=yuv420p[v]";
            return $"-hide_banner -y -i {Q(video)} -framerate 10 -i {Q(overlayPattern)} " +
                   $"-filter_complex {Q(chain)} " +
                   $"-map \"[v]\" -map 0:a:0? {VideoEncArgs(VideoCodec.H264, useNvenc, 19)} -c:a aac -ac 2 -b:a 192k -movflags +faststart {ProgressTail} {Q(output)}";
        }

        /// <summary>
        /// Joins LutDir with the file name, so an empty LutDir yields a bare relative file name.
        /// </summary>
        public static string LutFilePath(string gradeName)
            => Path.Combine(LutDir, GradeFileName(gradeName));

        /// <summary>
        /// Unknown or empty grade names fall back to the vivid LUT.
        /// </summary>
        public static string GradeFileName(string gradeName) => gradeName switch
        {
            "Cinematic"    => "cinematic.cube",
            "Warm Sunset"  => "warm_sunset.cube",
            "Black & White"=> "blackwhite.cube",
            _              => "vivid.cube",
        };

        /// <summary>
        /// Returns the codec and frame size each recipe's encoder is handed, matching the sizes set
        /// in BuildArgs and the other builders. Tools that keep the source size return the probed
        /// size.
        /// </summary>
        public static (VideoCodec Codec, int W, int H) NvencProbeSize(ToolId id, ToolParams p, ProbeInfo probe)
        {
            switch (id)
            {
                case ToolId.Reframe:
                    return (p.Codec, p.OutWidth, p.OutHeight);
                case ToolId.Vertical:
                    return (p.Codec, 1080, 1920);
                case ToolId.TinyPlanet:
                    return (p.Codec, p.PlanetSize, p.PlanetSize);
                case ToolId.ShotOrbit:
                case ToolId.ShotSkyFlip:
                case ToolId.ShotCloneTrail:
                    return (p.Codec, p.OutWidth, p.OutHeight);
                case ToolId.ShotPlanetInvert:
                    return (p.Codec, p.PlanetSize, p.PlanetSize);
                case ToolId.FormatConvert:
                    // When the name isn't found, TryGetValue leaves pre at its default, so the
                    // codec returned is the enum's default value and the probed size is used.
                    return FormatPresets.TryGetValue(p.FormatPresetName, out var pre) && pre.W > 0
                        ? (pre.Codec, pre.W, pre.H)
                        : (pre.Codec, probe.Width, probe.Height);
                case ToolId.Enhance:
                    // The arithmetic mirrors scale=-2:H: 1920x1080 at height 720 gives
                    // 1920*720/1080/2 = 640, so width 1280. 1000x562 gives 640.57, which rounds to
                    // 641 and then to 1282.
                    return p.EnhanceHeight > 0   // scale=-2:H keeps the aspect, width rounded to even
                        ? (p.Codec, (int)Math.Round(probe.Width * (double)p.EnhanceHeight / probe.Height / 2, MidpointRounding.AwayFromZero) * 2, p.EnhanceHeight)
                        : (p.Codec, probe.Width, probe.Height);
                case ToolId.Merge:
                    return (p.Codec, p.MergeWidth, p.MergeHeight);
                // Both return H264 at the probed size whatever p.Codec holds. For GpsOverlay this
                // matches the fixed H264 in BuildGpsOverlayArgs.
                case ToolId.GpsOverlay:
                case ToolId.KeyframeReframe:
                    return (VideoCodec.H264, probe.Width, probe.Height);
                default:
                    return (p.Codec, probe.Width, probe.Height);
            }
        }
    }
}
