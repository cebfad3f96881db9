using System.Text.Json.Serialization;

namespace DordaRia.Sections;

/// <summary>
/// One video served by the local Quest-share HTTP server.
/// Serialized as camelCase JSON so the headset-side browser can parse it with a
/// plain JSON parser.
/// </summary>
public sealed class QuestVideoEntry
{
    /// <summary>Display name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Absolute URL on the LAN.</summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>File size in bytes.</summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>Duration in seconds. 0 when unknown.</summary>
    [JsonPropertyName("duration")]
    public double Duration { get; set; }
}
