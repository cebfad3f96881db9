/*
 * Defines the engine contract, the plain data types that describe a sequence with its tracks,
 * clips and markers, and media items. It also defines a JSON helper that turns command parameter
 * objects into compact JSON. These types hold data only and do no checking.
 */
namespace DordaRia.Sections.FilmCraft
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    /// <summary>
    /// C# bridge to the native FilmCraft core (filmcraft_orbit_ffi.dll).
    /// </summary>
    public interface IFilmCraftEngine
    {
        bool IsAvailable { get; }

        string EngineVersion { get; }

        string Exec(string command, object? paramsObj);

        /// <summary>
        /// Rendered frame at the given time and scale, 4 bytes per pixel. May be null if no native frame.
        /// </summary>
        byte[]? RenderFrame(double seconds, float scale, out int w, out int h);

        ulong ExportStart(string paramsJson);

        FilmCraftJobStatus ExportPoll(ulong jobId, out float progress, out double etaSecs);

        bool ExportCancel(ulong jobId);

        string LastError { get; }
    }

    /// <summary>
    /// Unknown sits at 255, apart from the 0 to 3 range used by the other states.
    /// </summary>
    public enum FilmCraftJobStatus { Running = 0, Done = 1, Failed = 2, Cancelled = 3, Unknown = 255 }

    public sealed class FcClip
    {
        public ulong ClipId, ItemId, TrackId, LinkId;
        public double StartSec, EndSec, SourceInSec;
        /// <summary>
        /// Computed on each read: StartSec 2.5 and EndSec 7 give 4.5; nothing stops a negative
        /// result when EndSec is below StartSec.
        /// </summary>
        public double DurationSec => EndSec - StartSec;
        public long StartFrame, EndFrame;
        public string Name = "";
        public bool IsVideo;
    }

    public sealed class FcTrack
    {
        public ulong Id;
        public string Name = "";
        public bool IsVideo;
        public bool Muted, Locked;
        /// <summary>
        /// The readonly field fixes the list reference only; clips are added to and removed from
        /// this same list.
        /// </summary>
        public readonly List<FcClip> Clips = new();
    }

    public sealed class FcMarker { public double Seconds; public string Name = "", Color = ""; }

    public sealed class FcSequenceInfo
    {
        public ulong Id;
        public string Name = "";
        public double DurationSec, PlayheadSec;
        public long DurationFrames;
        /// <summary>
        /// Defaults to 30 until the field is set.
        /// </summary>
        public double Fps = 30;
        public readonly List<FcTrack> VideoTracks = new(), AudioTracks = new();
        public readonly List<FcMarker> Markers = new();
        /// <summary>
        /// The concatenation is lazy, yielding video tracks before audio tracks as the lists stand
        /// when enumerated.
        /// </summary>
        public IEnumerable<FcTrack> AllTracks => VideoTracks.Concat(AudioTracks);
    }

    public sealed class FcMediaItem { public ulong Id; public string Name = "", Kind = ""; }

    /// <summary>Serialize FilmCraft command params as compact JSON.</summary>
    internal static class FilmCraftJson
    {
        public static string Encode(object? o) =>
            JsonSerializer.Serialize(o, Opts);

        internal static readonly JsonSerializerOptions Opts = new()
        {
            PropertyNamingPolicy = null,
            WriteIndented = false,
        };
    }
}
