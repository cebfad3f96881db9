namespace DordaRia.Sections;

public enum VideoCodec { H264, H265 }

public enum EncoderMode { Auto, Nvenc, Cpu }

/// <summary>What the library, search and share views read from a media file.</summary>
public sealed class MediaInfo
{
    public TimeSpan Duration { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double Fps { get; set; }
    public string VideoCodec { get; set; } = "";
    public long Bitrate { get; set; }
    public bool HasAudio { get; set; }
    public bool HasGps { get; set; }
}

/// <summary>Probes a video or photo with ffmpeg; the converter's probe under the name the other views use.</summary>
public static class MediaProbe
{
    public static async Task<MediaInfo> ProbeAsync(string ffmpeg, string path, CancellationToken ct)
    {
        // ConfigureAwait(false) means the result may come back off the UI thread; callers must
        // marshal before touching controls.
        var p = await Converter.ProbeAsync(ffmpeg, path, ct).ConfigureAwait(false);
        return new MediaInfo
        {
            Duration = p.Duration, Width = p.Width, Height = p.Height, Fps = p.Fps, VideoCodec = p.VideoCodecName,
            Bitrate = p.Bitrate, HasAudio = p.AudioStreams > 0, HasGps = p.GpmdStreamIndex >= 0,
        };
    }
}
