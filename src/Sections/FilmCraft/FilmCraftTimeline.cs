/*
 * Turns the engine's JSON inspection replies into view models: either a sequence with its video
 * and audio tracks, clips and markers, or a flat list of project media items. Times arrive as
 * integer ticks and are converted to seconds with TicksToSeconds. Missing fields fall back to
 * defaults instead of causing an error.
 */
namespace DordaRia.Sections.FilmCraft
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    public static class FilmCraftTimeline
    {
        /// <summary>
        /// Example: 254_016_000_000 ticks is 1.0 s, and 127_008_000_000 ticks is 0.5 s.
        /// </summary>
        public const long TicksPerSecond = 254_016_000_000L;
        /// <summary>
        /// Dividing as a double keeps the fractional seconds that integer division would drop.
        /// </summary>
        public static double TicksToSeconds(long ticks) => ticks / (double)TicksPerSecond;

        /// <summary>
        /// Returns null when the text is not valid JSON, the root is not an object, or "ok" is
        /// exactly false; a missing "ok" counts as success.
        /// </summary>
        public static FcSequenceInfo? ParseSequenceInspect(string json)
        {
            JsonNode? node;
            try { node = JsonNode.Parse(json); } catch { return null; }
            if (node is not JsonObject obj) return null;
            if (obj["ok"]?.GetValue<bool>() == false) return null;
            // Absent fields take defaults: id 0, name "Sequence" and zero times. The frame rate is
            // read from settings.frame_rate, then from settings.fps, and is 30.0 if neither is
            // present.
            var seq = new FcSequenceInfo
            {
                Id = obj["id"]?.GetValue<ulong>() ?? 0,
                Name = obj["name"]?.GetValue<string>() ?? "Sequence",
                DurationSec = TicksToSeconds(obj["duration"]?.GetValue<long>() ?? 0),
                DurationFrames = obj["durationFrames"]?.GetValue<long>() ?? 0,
                PlayheadSec = TicksToSeconds(obj["playhead"]?.GetValue<long>() ?? 0),
                Fps = obj["settings"]?["frame_rate"]?.GetValue<double>()
                    ?? obj["settings"]?["fps"]?.GetValue<double>()
                    ?? 30.0,
            };

            // One loop walks both the video and the audio arrays. The flag decides the default
            // track name ("V?" or "A?"), each clip's IsVideo value, and which sequence list
            // receives the track.
            foreach (var (arr, isVideo) in new[]
            {
                (obj["video"]?.AsArray(), true),
                (obj["audio"]?.AsArray(), false),
            })
            {
                // A missing array means no tracks of that kind, not an error.
                if (arr is null) continue;
                foreach (var t in arr)
                {
                    // Non-object entries are skipped without an error, here and for clips and
                    // markers.
                    if (t is not JsonObject to) continue;
                    var track = new FcTrack
                    {
                        Id = to["id"]?.GetValue<ulong>() ?? 0,
                        Name = to["name"]?.GetValue<string>() ?? (isVideo ? "V?" : "A?"),
                        IsVideo = isVideo,
                        Muted = to["muted"]?.GetValue<bool>() ?? false,
                        Locked = to["locked"]?.GetValue<bool>() ?? false,
                    };
                    foreach (var ci in to["items"]?.AsArray() ?? new JsonArray())
                    {
                        if (ci is not JsonObject o) continue;
                        // Each clip carries its track's id and video flag, so a clip on its own
                        // identifies its track; missing times become 0 s and a missing link
                        // becomes 0.
                        track.Clips.Add(new FcClip
                        {
                            ClipId = o["clip"]?.GetValue<ulong>() ?? 0,
                            ItemId = o["item"]?.GetValue<ulong>() ?? 0,
                            Name = o["name"]?.GetValue<string>() ?? "clip",
                            StartSec = TicksToSeconds(o["start"]?.GetValue<long>() ?? 0),
                            EndSec = TicksToSeconds(o["end"]?.GetValue<long>() ?? 0),
                            StartFrame = o["startFrame"]?.GetValue<long>() ?? 0,
                            EndFrame = o["endFrame"]?.GetValue<long>() ?? 0,
                            SourceInSec = TicksToSeconds(o["sourceIn"]?.GetValue<long>() ?? 0),
                            TrackId = track.Id,
                            IsVideo = isVideo,
                            LinkId = o["link"]?.GetValue<ulong>() ?? 0,
                        });
                    }
                    // Clips are ordered by start time whatever order the engine sent them in;
                    // clips with equal starts may end up in any order, because List.Sort is not
                    // stable.
                    track.Clips.Sort((a, b) => a.StartSec.CompareTo(b.StartSec));
                    (isVideo ? seq.VideoTracks : seq.AudioTracks).Add(track);
                }
            }

            // Markers keep only time, name and colour, with empty strings for missing text.
            foreach (var mi in obj["markers"]?.AsArray() ?? new JsonArray())
            {
                if (mi is not JsonObject o) continue;
                seq.Markers.Add(new FcMarker
                {
                    Seconds = TicksToSeconds(o["time"]?.GetValue<long>() ?? 0),
                    Name = o["name"]?.GetValue<string>() ?? "",
                    Color = o["color"]?.GetValue<string>() ?? "",
                });
            }
            return seq;
        }

        /// <summary>
        /// A parse or type error ends the loop and returns the items read so far. A bad reply
        /// therefore yields an empty or partial list, never an exception or null.
        /// </summary>
        public static List<FcMediaItem> ParseProjectInspect(string json)
        {
            var list = new List<FcMediaItem>();
            try
            {
                var node = JsonNode.Parse(json) as JsonObject;
                foreach (var it in node?["items"]?.AsArray() ?? new JsonArray())
                {
                    if (it is not JsonObject o) continue;
                    list.Add(new FcMediaItem
                    {
                        Id = o["id"]?.GetValue<ulong>() ?? 0,
                        Name = o["name"]?.GetValue<string>() ?? "?",
                        Kind = o["kind"]?.GetValue<string>() ?? "",
                    });
                }
            }
            catch { /* engine errors surface elsewhere */ }
            return list;
        }
    }
}
