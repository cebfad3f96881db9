/*
 * Simulates the FilmCraft engine in memory so the UI can run without a native library. Exec turns
 * the parameter object into a JsonObject and dispatches on the command string. Timeline commands
 * edit a list of clips kept in start order, and sequence.inspect reports that list back as JSON in
 * ticks and 30 fps frames. RenderFrame draws a test pattern only after file.newSequence has run.
 * The export methods fake a job that finishes on its fourth poll.
 */
using System.Text.Json.Nodes;

namespace DordaRia.Sections.FilmCraft;

/// <summary>
/// In-process test double. Lets the whole UI be exercised without the native DLL.
/// </summary>
public sealed class MockFilmCraftEngine : IFilmCraftEngine
{
    /// <summary>
    /// Clips are re-sorted by StartSec after every insert, so the list stays in timeline order.
    /// </summary>
    private readonly List<MockClip> _clips = new();
    /// <summary>
    /// Clip ids start at 100 and grow by one for each placed or razor-created clip; job ids count
    /// separately from 1.
    /// </summary>
    private ulong _nextClip = 100;
    private ulong _nextJob = 1;
    private double _playheadSec;
    private bool _hasSequence;
    /// <summary>
    /// Entries are never removed, so polling a finished or cancelled job still finds it.
    /// </summary>
    private readonly Dictionary<ulong, (float progress, bool cancelled)> _jobs = new();
    private bool _disposed;

    public bool IsAvailable => false; // native path not active
    public string EngineVersion => "mock-filmcraft-engine 0.1.0 (no native DLL)";
    public string LastError => string.Empty;

    public string Exec(string command, object? paramsObj)
    {
        // Round-tripping through FilmCraftJson.Encode turns any parameter object into a
        // JsonObject. A null argument gives an empty object, so every lookup below returns null
        // and falls back to its default.
        var p = paramsObj == null ? new JsonObject() : JsonNode.Parse(FilmCraftJson.Encode(paramsObj))!.AsObject();
        // Several commands return fixed replies without touching clip state. An unknown command
        // yields an ok:false reply rather than throwing.
        return command switch
        {
            "file.import" => Ok(new { assets = new[] { 1UL }, errors = Array.Empty<string>() }),
            "file.newSequence" => Ok(SeqCreated()),
            "timeline.place" => Ok(Place(p)),
            "timeline.razor" => Ok(Razor(p)),
            "edit.rippleDelete" => Ok(RippleDelete(p)),
            "playhead.set" => Ok(SetPlayhead(p)),
            "markers.add" => Ok(new { inserted = 1 }),
            "sequence.inspect" => Inspect(),
            "project.inspect" => "{\"items\":[{\"id\":1,\"name\":\"mock-clip.mp4\",\"kind\":\"media\"}]}",
            "edit.undo" => Ok(new { applied = (string?)null }),
            "edit.redo" => Ok(new { redone = (string?)null }),
            _ => "{\"ok\":false,\"error\":\"mock: unknown command\"}",
        };
    }

    private static string Ok(object o) => FilmCraftJson.Encode(o);
    /// <summary>
    /// Flags that a sequence exists, which RenderFrame checks before drawing.
    /// </summary>
    private object SeqCreated() { _hasSequence = true; return new { id = 7UL }; }

    private object Place(JsonObject p)
    {
        // With no seconds given, the clip lands at the current playhead. Every clip gets a fixed
        // 10 s length, and the item id defaults to 1.
        double at = p["seconds"]?.GetValue<double>() ?? _playheadSec;
        var c = new MockClip
        {
            ClipId = _nextClip++,
            ItemId = (ulong)(p["item"]?.GetValue<double>() ?? 1),
            Name = "mock-clip.mp4",
            StartSec = at,
            DurationSec = 10,
        };
        _clips.Add(c);
        // The re-sort keeps Inspect's item order and Razor's first-match search in timeline order.
        _clips.Sort((a, b) => a.StartSec.CompareTo(b.StartSec));
        return new { clips = new[] { c.ClipId } };
    }

    private object Razor(JsonObject p)
    {
        double t = p["seconds"]?.GetValue<double>() ?? _playheadSec;
        // Only a cut strictly inside a clip counts. The 1e-6 margin means cutting exactly at a
        // clip's start or end reports hit 0. Example: for a clip at 0 s lasting 10 s and t = 4,
        // the original keeps its id and shrinks to 4 s, and a new clip starts at 4 s with 6 s.
        var c = _clips.FirstOrDefault(c => t > c.StartSec + 1e-6 && t < c.StartSec + c.DurationSec - 1e-6);
        if (c == null) return new { hit = 0 };
        var right = new MockClip
        {
            ClipId = _nextClip++,
            ItemId = c.ItemId,
            Name = c.Name,
            StartSec = t,
            DurationSec = c.StartSec + c.DurationSec - t
        };
        c.DurationSec = t - c.StartSec;
        _clips.Add(right);
        _clips.Sort((a, b) => a.StartSec.CompareTo(b.StartSec));
        return new { hit = 1 };
    }

    private object RippleDelete(JsonObject p)
    {
        // Ids arrive as JSON numbers read as double and cast. A missing array deletes nothing.
        var ids = p["clips"]?.AsArray().Select(n => (ulong)n!.GetValue<double>()).ToHashSet() ?? new HashSet<ulong>();
        var doomed = _clips.Where(c => ids.Contains(c.ClipId)).ToList();
        if (doomed.Count == 0) return new { removed = 0 };
        // The gap opens at the earliest removed clip, and every remaining clip starting at or
        // after it moves left by the summed removed duration. Example: with A 0–10, B 10–20 and C
        // 20–30, deleting B gives gap 10 and removed 10, so C moves to 10.
        double gapStart = doomed.Min(c => c.StartSec);
        double removed = doomed.Sum(c => c.DurationSec);
        _clips.RemoveAll(c => ids.Contains(c.ClipId));
        foreach (var c in _clips.Where(c => c.StartSec >= gapStart)) c.StartSec -= removed;
        return new { removed = doomed.Count };
    }

    private object SetPlayhead(JsonObject p)
    {
        // A missing seconds value resets the playhead to 0.
        _playheadSec = p["seconds"]?.GetValue<double>() ?? 0;
        return new { stored = _playheadSec };
    }

    private string Inspect()
    {
        // The sequence length is the latest clip end, or 0 with no clips.
        double end = _clips.Count == 0 ? 0 : _clips.Max(c => c.StartSec + c.DurationSec);
        var items = new JsonArray();
        // Times are truncated to ticks via FilmCraftTimeline.TicksPerSecond and to frames at a
        // fixed 30 fps; a start of 1.5 s gives startFrame 45. sourceIn is always 0.
        foreach (var c in _clips)
            items.Add(new JsonObject
            {
                ["clip"] = c.ClipId,
                ["item"] = c.ItemId,
                ["name"] = c.Name,
                ["start"] = (long)(c.StartSec * FilmCraftTimeline.TicksPerSecond), // ticks
                ["end"] = (long)((c.StartSec + c.DurationSec) * FilmCraftTimeline.TicksPerSecond),
                ["duration"] = (long)(c.DurationSec * FilmCraftTimeline.TicksPerSecond),
                ["startFrame"] = (long)(c.StartSec * 30),
                ["endFrame"] = (long)((c.StartSec + c.DurationSec) * 30),
                ["durationFrames"] = (long)(c.DurationSec * 30),
                ["sourceIn"] = 0L,
                ["sourceOut"] = (long)(c.DurationSec * FilmCraftTimeline.TicksPerSecond),
                ["enabled"] = true,
            });
        var s = new JsonObject
        {
            ["id"] = 7UL,
            ["name"] = "Mock Sequence",
            ["duration"] = (long)(end * FilmCraftTimeline.TicksPerSecond),
            ["durationFrames"] = (long)(end * 30),
            ["playhead"] = (long)(_playheadSec * FilmCraftTimeline.TicksPerSecond),
            ["markers"] = new JsonArray(),
            ["settings"] = new JsonObject { ["frame_rate"] = 30.0 },
        };
        // All clips sit on one video track with id 2, and the audio and marker lists are always
        // empty.
        s["video"] = new JsonArray
        {
            new JsonObject
            {
                ["id"] = 2UL, ["name"] = "Video 1", ["enabled"] = true, ["muted"] = false, ["locked"] = false,
                ["items"] = items,
            }
        };
        s["audio"] = new JsonArray();
        return s.ToJsonString();
    }

    public byte[]? RenderFrame(double seconds, float scale, out int w, out int h)
    {
        // The size is set even when null is returned, so the out values are always 320×180.
        w = 320; h = 180;
        // No frame is produced until file.newSequence has run.
        if (!_hasSequence) return null;
        var px = new byte[w * h * 4];
        // Simple deterministic pattern so the monitor visibly updates with the playhead.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                // Red ramps across x and shifts by 40 per second of time, wrapping at 256. Green
                // ramps down the rows, and blue swings between 1 and 255 with sin(seconds).
                px[i]     = (byte)((x * 255 / w + seconds * 40) % 256); // R
                px[i + 1] = (byte)(y * 255 / h);                          // G
                px[i + 2] = (byte)(128 + 127 * Math.Sin(seconds));        // B
                px[i + 3] = 255;
            }
        return px;
    }

    public ulong ExportStart(string paramsJson)
    {
        var id = _nextJob++;
        _jobs[id] = (0f, false);
        return id;
    }

    public FilmCraftJobStatus ExportPoll(ulong jobId, out float progress, out double etaSecs)
    {
        progress = 0; etaSecs = -1;
        // For an unknown id, progress stays 0 and the ETA stays -1.
        if (!_jobs.TryGetValue(jobId, out var j)) return FilmCraftJobStatus.Unknown;
        // A cancelled job stops advancing and keeps its stored progress.
        if (j.cancelled) return FilmCraftJobStatus.Cancelled;
        // accelerate to completion over a few polls
        j.progress = Math.Min(1f, j.progress + 0.25f);
        _jobs[jobId] = j;
        progress = j.progress;
        etaSecs = (1f - j.progress) * 4;
        return j.progress >= 1f ? FilmCraftJobStatus.Done : FilmCraftJobStatus.Running;
    }

    public bool ExportCancel(ulong jobId)
    {
        if (!_jobs.ContainsKey(jobId)) return false;
        // Progress is kept and only the cancelled flag is set, so the next poll returns Cancelled.
        _jobs[jobId] = (_jobs[jobId].progress, true);
        return true;
    }

    public void Dispose() => _disposed = true;

    /// <summary>
    /// Times are held in seconds; Inspect converts them to ticks and frames.
    /// </summary>
    private sealed class MockClip
    {
        public ulong ClipId, ItemId;
        public string Name = "";
        public double StartSec, DurationSec;
    }
}
