/*
 * Stores the shared folder, port and autostart flag as indented JSON in the app-data directory.
 * Load repairs a bad port or blank folder field by field and falls back to defaults on any
 * failure, while Save ignores errors silently.
 */
using System.Text.Json;

namespace DordaRia.Sections;

/// <summary>
/// Persisted Quest share settings. Lives in the per-user app-data folder (never inside the
/// shared folder).
/// </summary>
public sealed class QuestShareSettings
{
    public static string DefaultSharedFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "QuestShare");

    public string SharedFolder { get; set; } = DefaultSharedFolder;

    public int Port { get; set; } = 8080;

    public bool Autostart { get; set; }

    public static string SettingsPath => Path.Combine(ToolPaths.AppDataDir, "questshare.json");

    public static QuestShareSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var s = JsonSerializer.Deserialize<QuestShareSettings>(File.ReadAllText(SettingsPath));
                if (s is not null)
                {
                    // For example, a port of 0 or 70000 becomes 8080 while the other loaded values
                    // are kept.
                    if (s.Port is < 1 or > 65535)
                        s.Port = 8080;
                    if (string.IsNullOrWhiteSpace(s.SharedFolder))
                        s.SharedFolder = DefaultSharedFolder;
                    return s;
                }
            }
        }
        catch
        {
        }

        // This is reached when the file is absent, holds JSON null, or reading or parsing throws.
        return new QuestShareSettings();
    }

    public void Save()
    {
        try
        {
            // The directory is created first because WriteAllText fails when the folder does not
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }
}
