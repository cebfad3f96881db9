/*
 * Builds ffmpeg and ffprobe argument strings for each toolbox job as plain text, with no process
 * launching. Paths go through Q and times through Ts, so every command formats numbers the same
 * way whatever the machine's locale is. Two methods do more than format. ApplyRenamePattern
 * expands a filename template. ParseLoudness reads the stderr text produced by running the
 * LoudnessArgs command. The GIF job takes two calls in order: GifPaletteArgs writes the palette
 * file, and GifEncodeArgs then reads it.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DordaRia.Sections;

/// <summary>
/// Pure command-building functions — kept separate from the UI so every filter
/// argument string can be checked without ffmpeg in the loop.
/// </summary>
public static class ToolboxJobs
{
	/// <summary>
	/// Invariant culture keeps the decimal separator a dot. A comma from another locale would break
	/// ffmpeg's number parsing.
	/// </summary>
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	/// <summary>
	/// Double quotes keep a path that contains spaces as one argument.
	/// </summary>
	static string Q(string s) => "\"" + s + "\"";
	/// <summary>
	/// Keeps at most three decimals and drops trailing zeros: 1.5 gives "1.5", 2.0 gives "2", and
	/// 0.12345 gives "0.123".
	/// </summary>
	static string Ts(double s) => s.ToString("0.###", Inv);

	/// <summary>
	/// With -c copy the streams are copied without re-encoding. -ss placed before -i seeks on the
	/// input.
	/// </summary>
	public static string QuickCutArgs(string input, double startSec, double durSec, string output) =>
		$"-hide_banner -y -ss {Ts(startSec)} -t {Ts(durSec)} -i {Q(input)} -c copy -movflags +faststart {Q(output)}";

	/// <summary>GIF pass 1: palettegen writes the palette file used by the encode pass.</summary>
	public static string GifPaletteArgs(string input, double startSec, double durSec, int width, int fps, string palettePath) =>
		$"-hide_banner -y -ss {Ts(startSec)} -t {Ts(durSec)} -i {Q(input)} " +
		$"-vf \"fps={fps},scale={width}:-1:flags=lanczos,palettegen\" {Q(palettePath)}";

	/// <summary>
	/// The palette is the second input, so [1:v] refers to it. The scaled frames are labelled x and
	/// fed to paletteuse with that palette. Start, duration, width and fps should match the palette
	/// pass.
	/// </summary>
	public static string GifEncodeArgs(string input, string palettePath, double startSec, double durSec, int width, int fps, string output) =>
		$"-hide_banner -y -ss {Ts(startSec)} -t {Ts(durSec)} -i {Q(input)} -i {Q(palettePath)} " +
		$"-lavfi \"fps={fps},scale={width}:-1:flags=lanczos[x];[x][1:v]paletteuse\" {Q(output)}";

	/// <summary>
	/// -loop 0 makes the WebP loop endlessly.
	/// </summary>
	public static string WebpArgs(string input, double startSec, double durSec, int width, int fps, string output) =>
		$"-hide_banner -y -ss {Ts(startSec)} -t {Ts(durSec)} -i {Q(input)} " +
		$"-vf \"fps={fps},scale={width}:-1:flags=lanczos\" -c:v libwebp -loop 0 -q:v 80 {Q(output)}";

	/// <summary>Timelapse from a photo sequence via glob input.</summary>
	public static string TimelapseArgs(string photoGlobDir, string pattern, int fps, int width, string output) =>
		$"-hide_banner -y -framerate {fps} -pattern_type glob -i {Q(Path.Combine(photoGlobDir, pattern))} " +
		$"-vf \"scale={width}:-2\" -c:v libx264 -pix_fmt yuv420p -crf 18 -movflags +faststart {Q(output)}";

	/// <summary>
	/// The subtitle path sits inside the filter string, so it is escaped with EscapeFilterPath
	/// instead of quoted with Q.
	/// </summary>
	public static string SubtitleBurnArgs(string input, string srtPath, string output) =>
		$"-hide_banner -y -i {Q(input)} -vf \"subtitles={EscapeFilterPath(srtPath)}\" " +
		$"-c:a copy -movflags +faststart {Q(output)}";

	/// <summary>
	/// Example: C:\clips\a.srt becomes C\:/clips/a.srt.
	/// </summary>
	internal static string EscapeFilterPath(string p) =>
		// Forward slashes + escape the filter-graph meta chars ffmpeg needs.
		p.Replace("\\", "/").Replace(":", "\\:").Replace("'", "\\'").Replace(",", "\\,");

	/// <summary>
	/// -itsoffset applies to the input that follows it, the audio, so a positive value delays the
	/// audio. -shortest ends the output with the shorter stream.
	/// </summary>
	public static string AudioSwapArgs(string videoInput, string audioInput, double audioDelaySec, string output) =>
		$"-hide_banner -y -i {Q(videoInput)} -itsoffset {Ts(audioDelaySec)} -i {Q(audioInput)} " +
		$"-c:v copy -map 0:v:0 -map 1:a:0 -shortest -movflags +faststart {Q(output)}";

	/// <summary>Batch rename from a pattern with {name} {ext} {parent} {date} {time} {counter:3}.</summary>
	public static string ApplyRenamePattern(string pattern, string filePath, DateTime taken, int counter)
	{
		var name = System.IO.Path.GetFileNameWithoutExtension(filePath);
		var ext = System.IO.Path.GetExtension(filePath);
		// This is the parent folder's name. When GetDirectoryName returns null, the "" fallback
		// gives an empty name.
		var parent = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(filePath) ?? "");
		string r = pattern;
		r = r.Replace("{name}", name).Replace("{ext}", ext).Replace("{parent}", parent);
		r = r.Replace("{date}", taken.ToString("yyyy-MM-dd"));
		r = r.Replace("{time}", taken.ToString("HH-mm-ss"));
		// Width defaults to 3: counter 7 gives "007", and {counter:5} gives "00007". Longer
		// numbers are never truncated.
		r = Regex.Replace(r, @"\{counter(?::(\d+))?\}",
			m => counter.ToString("D" + (m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 3)));
		// Runs after substitution, so a path separator typed into the pattern also becomes '_'.
		foreach (var c in System.IO.Path.GetInvalidFileNameChars()) r = r.Replace(c, '_');
		// A pattern that already ends with {ext} gets no second extension. An empty extension
		// always satisfies EndsWith, so nothing is appended.
		if (!r.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) r += ext;
		return r;
	}

	/// <summary>
	/// Each entry pairs a display label with a -vf filter for RotateFlipArgs. The 180° entry is two
	/// chained transposes.
	/// </summary>
	public static readonly (string Label, string Filter)[] RotateFlipPresets =
	{
		("Rotate 90° clockwise", "transpose=1"),
		("Rotate 90° counter-clockwise", "transpose=2"),
		("Rotate 180°", "transpose=1,transpose=1"),
		("Flip horizontal", "hflip"),
		("Flip vertical", "vflip")
	};

	/// <summary>
	/// v360 with e:e keeps equirectangular projection on both sides and rotates the view by pitch
	/// and roll.
	/// </summary>
	public static string HorizonArgs(string input, double pitchDeg, double rollDeg, string output) =>
		$"-hide_banner -y -i {Q(input)} -vf \"v360=e:e:pitch={Ts(pitchDeg)}:roll={Ts(rollDeg)}\" " +
		$"-c:a copy -movflags +faststart {Q(output)}";

	public static string RotateFlipArgs(string input, string transform, string output) =>
		$"-hide_banner -y -i {Q(input)} -vf \"{transform}\" -c:a copy -movflags +faststart {Q(output)}";

	/// <summary>
	/// split makes two copies of a single frame. One copy becomes a waveform, the other a
	/// vectorscope, and hstack places them side by side in one image.
	/// </summary>
	public static string ScopesArgs(string input, double atSec, string output) =>
		$"-hide_banner -y -ss {Ts(atSec)} -i {Q(input)} -frames:v 1 " +
		$"-vf \"split=2[a][b];[a]waveform=mode=column:mirror=1:c=7:graticule=green:display=overlay[w];" +
		$"[b]vectorscope=mode=color:graticule=green[v];[w][v]hstack\" {Q(output)}";

	/// <summary>
	/// streamIndex counts data streams only, because of the 0:d:N mapping.
	/// </summary>
	public static string TelemetryExtractArgs(string input, int streamIndex, string output) =>
		$"-hide_banner -y -i {Q(input)} -map 0:d:{streamIndex} -c copy -f data {Q(output)}";

	/// <summary>List data streams as codec=… tag pairs for telemetry autodetection.</summary>
	public static string TelemetryProbeArgs(string input) =>
		"-hide_banner -v error -show_streams -select_streams d -of flat " + Q(input);

	/// <summary>Star-trail / panning-movement blend across N frames.</summary>
	public static string LongExposureArgs(string input, int frames, string output) =>
		$"-hide_banner -y -i {Q(input)} -vf \"tmix=frames={frames}\" " +
		$"-c:a copy {Q(output)}";

	/// <summary>
	/// Loudness analysis via ebur128 — output goes to the null muxer, the
	/// values are parsed out of stderr's "Summary:" block.
	/// </summary>
	public static string LoudnessArgs(string input) =>
		"-hide_banner -i " + Q(input) + " -map 0:a:0 -af ebur128=peak=true:framelog=verbose -f null -";

	public static Dictionary<string, string> ParseLoudness(string stderr)
	{
		// Keys are matched case-insensitively.
		var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		bool inSummary = false;
		foreach (var raw in stderr.Split('\n'))
		{
			var line = raw.Trim();
			// Lines before the first line ending in "Summary:" are skipped.
			if (line.EndsWith("Summary:", StringComparison.Ordinal)) { inSummary = true; continue; }
			if (!inSummary || string.IsNullOrWhiteSpace(line)) continue;
			int colon = line.IndexOf(':');
			// a key met again (the range's Threshold) keeps its first, integrated value
			if (colon > 0 && colon < line.Length - 1 && !result.ContainsKey(line[..colon].Trim())) result[line[..colon].Trim()] = line[(colon + 1)..].Trim();
		}
		// Stays empty when no Summary block is found.
		return result;
	}

	/// <summary>
	/// The -vsync vfr option drops the removed frames' timestamps instead of duplicating frames to
	/// fill the gaps.
	/// </summary>
	public static string DedupArgs(string input, double threshold, string output) =>
		$"-hide_banner -y -i {Q(input)} -vf \"mpdecimate=hi=64*12:lo=64*5:frac={Ts(threshold)}\" " +
		$"-vsync vfr -c:a copy -movflags +faststart {Q(output)}";

	public static string ReverseArgs(string input, string output) =>
		$"-hide_banner -y -i {Q(input)} -vf reverse -af areverse -movflags +faststart {Q(output)}";

	public static string DeflickerArgs(string input, int size, string output) =>
		$"-hide_banner -y -i {Q(input)} -vf \"deflicker=size={size}:mode=pm\" -c:a copy -movflags +faststart {Q(output)}";

	/// <summary>Change playback length by altering PTS + atempo (audio kept, stretched).</summary>
	public static string RetimeArgs(string input, double srcDurSec, double targetSec, string output)
	{
		// A zero or negative source length would make the ratio meaningless.
		if (srcDurSec <= 0) throw new ArgumentException("Enter the clip's source length in seconds.");
		// The target is floored at 0.1 s. Example: source 10 and target 5 give ratio 2.
		double ratio = srcDurSec / Math.Max(0.1, targetSec);   // >1 speeds up
		var atempo = new List<string>();
		double r = ratio;
		// Each atempo step is kept inside its range by chaining filters. Ratio 0.2 gives
		// atempo=0.5,atempo=0.5,atempo=0.8, whose product is 0.2.
		while (r > 100) { atempo.Add("atempo=100"); r /= 100; }
		while (r < 0.5) { atempo.Add("atempo=0.5"); r /= 0.5; }
		atempo.Add("atempo=" + r.ToString("0.####", Inv));
		var af = string.Join(",", atempo);
		// Ratio 2 gives setpts=0.5*PTS, which halves the duration. The factor is rounded to three
		// decimals by Ts.
		return $"-hide_banner -y -i {Q(input)} -vf \"setpts={Ts(1.0 / ratio)}*PTS\" -af \"{af}\" " +
		       $"-movflags +faststart {Q(output)}";
	}

	/// <summary>
	/// Height -2 keeps the aspect ratio and makes the height even.
	/// </summary>
	public static string SnapshotArgs(string input, double atSec, int width, string output) =>
		$"-hide_banner -y -ss {Ts(atSec)} -i {Q(input)} -frames:v 1 -vf \"scale={width}:-2\" -q:v 3 {Q(output)}";
	/// <summary>
	/// Produces JSON with the container and stream details.
	/// </summary>
	public static string InspectArgs(string input) =>
		"-hide_banner -v error -show_format -show_streams -of json " + Q(input);

	/// <summary>Chapter embedding — delegates to the Engine builder.</summary>
	public static string ChaptersWriteArgs(string input, string metadataFile, string output) =>
		Engine.ChapterTools.BuildWriteArgs(input, metadataFile, output);
}
