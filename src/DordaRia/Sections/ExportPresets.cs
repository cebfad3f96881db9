/*
 * Combines a fixed list of ffmpeg export presets with user presets stored as JSON under local app
 * data. Load returns the built-ins followed by the saved ones. SaveCustom writes only what it is
 * given, so callers should pass just the user presets, or built-ins would appear twice after the
 * next Load. BuildArgs turns one preset into an ffmpeg argument string.
 */
using System.Text.Json;

namespace DordaRia.Sections;

public sealed record ExportPreset(string Name, string VideoCodec, string Crf,
	string Scale, string AudioCodec, string ExtraArgs);

/// <summary>
/// Built-in export presets + user-saved ones. User presets are stored as JSON
/// in the local application data folder and appended after the built-in ones.
/// </summary>
public static class ExportPresets
{
	/// <summary>
	/// In ffmpeg's scale filter, -2 derives the height from the aspect ratio, rounded to an even
	/// number, and iw keeps the input width.
	/// </summary>
	public static readonly ExportPreset[] BuiltIn =
	{
		new("YouTube 4K", "libx264", "18", "3840:-2", "aac", "-pix_fmt yuv420p -movflags +faststart"),
		new("YouTube 8K", "libx264", "20", "7680:-2", "aac", "-pix_fmt yuv420p -movflags +faststart"),
		new("Quest 3 (HEVC)", "libx265", "22", "3840:-2", "aac", "-pix_fmt yuv420p -tag:v hvc1 -movflags +faststart"),
		new("Archive (ProRes-ish)", "libx264", "12", "iw:-2", "alac", "-pix_fmt yuv420p"),
		new("Social 1080p", "libx264", "21", "1920:-2", "aac", "-pix_fmt yuv420p -movflags +faststart"),
		new("Tiny preview", "libx264", "26", "960:-2", "aac", "-pix_fmt yuv420p -movflags +faststart"),
	};

	static string StorePath => Path.Combine(Environment.GetFolderPath(
		Environment.SpecialFolder.LocalApplicationData), "DordaRia", "export-presets.json");

	public static List<ExportPreset> Load()
	{
		var all = new List<ExportPreset>(BuiltIn);
		// Any read or parse failure falls through, so only the built-ins are returned.
		try
		{
			if (File.Exists(StorePath))
			{
				var custom = JsonSerializer.Deserialize<List<ExportPreset>>(File.ReadAllText(StorePath));
				// A file containing the JSON literal null deserializes to null and adds nothing.
				if (custom != null) all.AddRange(custom);
			}
		}
		catch { }
		return all;
	}

	public static void SaveCustom(IEnumerable<ExportPreset> custom)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
			File.WriteAllText(StorePath, JsonSerializer.Serialize(custom.ToList(),
				new JsonSerializerOptions { WriteIndented = true }));
		}
		catch { }
	}

	/// <summary>
	/// Preset fields are inserted as-is. Only input and output are wrapped in quotes, so ExtraArgs
	/// splits into separate arguments on spaces.
	/// </summary>
	public static string BuildArgs(ExportPreset p, string input, string output) =>
		$"-hide_banner -y -i \"{input}\" -vf \"scale={p.Scale}\" -c:v {p.VideoCodec} -crf {p.Crf} " +
		$"-c:a {p.AudioCodec} {p.ExtraArgs} \"{output}\"";
}
