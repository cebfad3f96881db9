using System.Diagnostics;
using System.Globalization;

namespace DordaRia.Sections.Player;

/// <summary>
/// The Player's decoder: ffmpeg writes bgr24 frames of the probed size into VideoPipe's pipe, started at the play
/// position with <c>-ss</c>; a clock paces them out. GoPro .360 (EAC) files are unwrapped into a 2:1 panorama as
/// tall as one face. Sound is ffplay's, when ffplay sits beside ffmpeg; otherwise playback is silent.
/// </summary>
public sealed class PlayerEngine : IAsyncDisposable
{
    readonly string _ffmpeg, _path, _filter;
    readonly string? _ffplay;
    readonly ProbeInfo _probe;
    readonly double _fps;
    readonly object _gate = new();
    CancellationTokenSource? _run;
    VideoPipe? _pipe;
    Process? _audio;
    Task _pump = Task.CompletedTask;
    TimeSpan _start;
    long _shown;
    float _volume = 1f;

    /// <summary>One packed FrameWidth×FrameHeight×3 frame (B,G,R), a fresh array each time, off the UI thread.</summary>
    public event Action<byte[]>? FrameReady;
    public event Action? PlaybackEnded;
    public event Action<Exception>? PlaybackError;

    public bool Is360 { get; }
    public int FrameWidth { get; }
    public int FrameHeight { get; }
    public TimeSpan Duration => _probe.Duration;

    /// <summary>The time of the frame last shown (or where play will start).</summary>
    public TimeSpan Position
    {
        get
        {
            // The playhead is the start time plus the frames shown at the frame rate, e.g. 10 s +
            // 60 frames at 30 fps = 12 s. It is capped at Duration only when a duration is known.
            var p = _start + TimeSpan.FromSeconds(Interlocked.Read(ref _shown) / _fps);
            return Duration > TimeSpan.Zero && p > Duration ? Duration : p;
        }
    }

    PlayerEngine(string ffmpeg, string path, ProbeInfo probe)
    {
        _ffmpeg = ffmpeg;
        _path = path;
        _probe = probe;
        // If the probe reports no frame rate, 30 is used, so Position and the pump never divide by
        // zero.
        _fps = probe.Fps > 0 ? probe.Fps : 30;
        bool eac = probe.DetectedFormat == InputFormat.Eac360;
        Is360 = eac || probe.SphericalEquirect;
        // The unwrapped panorama is twice as wide as it is tall, e.g. a height of 1000 gives a
        // 2000×1000 frame.
        FrameWidth = eac ? 2 * probe.Height : probe.Width;
        FrameHeight = probe.Height;
        string size = $"scale={FrameWidth}:{FrameHeight},setsar=1,format=bgr24";
        _filter = !eac ? $"-map 0:v:0 -vf \"{size}\""
            : probe.VideoStreams >= 2 ? $"-filter_complex \"{Converter.GoproEacUnwrapFilter(probe.Width, probe.Height)},{size}[v]\" -map \"[v]\""
            : $"-map 0:v:0 -vf \"v360=eac:e,{size}\"";
        // ffplay carries ffmpeg's extension, so it is found the same way on every platform.
        string ffplay = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? "", "ffplay" + Path.GetExtension(ffmpeg));
        _ffplay = probe.AudioStreams > 0 && File.Exists(ffplay) ? ffplay : null;
    }

    /// <summary>Probes <paramref name="path"/>; a file ffmpeg cannot read throws with a plain message.</summary>
    public static async Task<PlayerEngine> OpenAsync(string ffmpeg, string path, CancellationToken ct)
    {
        VideoPipe.ValidateArgs(ffmpeg, path);
        return new PlayerEngine(ffmpeg, path, await VideoPipe.ProbeOrThrowAsync(ffmpeg, path, ct).ConfigureAwait(false));
    }

    public async Task PlayAsync()
    {
        // This token identifies the run. Later steps act only while it is still the current
        // `_run`.
        var run = new CancellationTokenSource();
        lock (_gate)
        {
            if (_run != null) return;
            // Playing at or past the end starts again from zero.
            if (Duration > TimeSpan.Zero && Position >= Duration) { _start = TimeSpan.Zero; Interlocked.Exchange(ref _shown, 0); }
            _run = run;
        }
        VideoPipe pipe;
        try
        {
            // The start time is written with the invariant culture, so the decimal point never
            // depends on the locale.
            string args = $"-hide_banner -loglevel error -nostdin -ss {Seconds(_start)} -i {VideoPipe.Quote(_path)} {_filter} -f rawvideo -pix_fmt bgr24 pipe:1";
            pipe = await VideoPipe.StartAsync(_ffmpeg, args, _probe.DetectedFormat, run.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only this run is cleared. An error is not reported when a stop cancelled the start.
            lock (_gate) if (_run == run) _run = null;
            if (!run.IsCancellationRequested) PlaybackError?.Invoke(ex);
            return;
        }
        lock (_gate)
        {
            // A pause or another play took over while ffmpeg was starting, so this pipe is
            // dropped.
            if (_run != run) { _ = pipe.DisposeAsync(); return; }
            _pipe = pipe;
            RestartAudio();
            _pump = Task.Run(() => PumpAsync(pipe, run));
        }
    }

    public async Task PauseAsync()
    {
        // The pump is taken before stopping so that this run's pump is awaited. No frame from it
        // is raised after PauseAsync returns.
        var pump = _pump;
        if (await StopAsync(null, null).ConfigureAwait(false)) await pump.ConfigureAwait(false);
    }

    public async Task SeekAsync(TimeSpan position)
    {
        // This is read before the pause, so playback resumes only if it was playing.
        bool playing = _run != null;
        await PauseAsync().ConfigureAwait(false);
        if (position < TimeSpan.Zero) position = TimeSpan.Zero;
        if (Duration > TimeSpan.Zero && position > Duration) position = Duration;
        lock (_gate) { _start = position; Interlocked.Exchange(ref _shown, 0); }
        if (playing) await PlayAsync().ConfigureAwait(false);
    }

    /// <summary>0..1; ffplay takes its volume at start, so a playing sound restarts at the playhead.</summary>
    public void SetVolume(float volume)
    {
        _volume = Math.Clamp(volume, 0f, 1f);
        // While paused, the new volume is used at the next start.
        lock (_gate) if (_run != null) RestartAudio();
    }

    async Task PumpAsync(VideoPipe pipe, CancellationTokenSource run)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            for (long n = 0; ; n++)
            {
                // Each frame gets a new array because it is handed to FrameReady handlers.
                var frame = new byte[FrameWidth * FrameHeight * 3];
                if (!await pipe.ReadAsync(frame, run.Token).ConfigureAwait(false)) break;
                // Frame n is due n/fps after the pump started, e.g. frame 50 at 25 fps is due at 2
                // s. Late frames are shown at once, not dropped.
                var wait = TimeSpan.FromSeconds(n / _fps) - clock.Elapsed;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, run.Token).ConfigureAwait(false);
                lock (_gate) { if (run.IsCancellationRequested) break; Interlocked.Exchange(ref _shown, n); } // not over a stop's reset
                FrameReady?.Invoke(frame);
            }
        }
        catch (Exception ex) when (!run.IsCancellationRequested)
        {
            // This is false when a stop already ended this run, so the error is raised at most
            // once.
            if (await StopAsync(run, null).ConfigureAwait(false)) PlaybackError?.Invoke(ex);
            return;
        }
        catch { return; }
        // The end of the stream rewinds to zero so the next play starts from the beginning.
        if (!run.IsCancellationRequested && await StopAsync(run, TimeSpan.Zero).ConfigureAwait(false)) PlaybackEnded?.Invoke();
    }

    /// <summary>Stops the playing run (only <paramref name="run"/> when given) and keeps the playhead, or moves it
    /// to <paramref name="rewindTo"/>. False when nothing was playing.</summary>
    async Task<bool> StopAsync(CancellationTokenSource? run, TimeSpan? rewindTo)
    {
        VideoPipe? pipe;
        lock (_gate)
        {
            if (_run == null || (run != null && _run != run)) return false;
            _run.Cancel();
            _run = null;
            // Position must be read before _shown is reset below.
            _start = rewindTo ?? Position;
            Interlocked.Exchange(ref _shown, 0);
            pipe = _pipe;
            _pipe = null;
            KillAudio();
        }
        // The pipe is disposed outside the lock.
        if (pipe != null) await pipe.DisposeAsync().ConfigureAwait(false);
        return true;
    }

    void RestartAudio()
    {
        KillAudio();
        if (_ffplay == null) return;
        try
        {
            // Volume 0..1 becomes ffplay's 0..100, e.g. 0.5 → 50.
            _audio = Process.Start(new ProcessStartInfo(_ffplay,
                $"-hide_banner -loglevel quiet -nostats -nodisp -autoexit -vn -ss {Seconds(Position)} -volume {(int)(_volume * 100)} {VideoPipe.Quote(_path)}")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true });
            _audio?.BeginErrorReadLine(); // sound-device chatter is dropped
        }
        catch { _audio = null; } // no sound: the picture plays on
    }

    void KillAudio()
    {
        // The process can exit between the check and Kill. That error is ignored.
        try { if (_audio != null && !_audio.HasExited) _audio.Kill(); } catch { }
        _audio?.Dispose();
        _audio = null;
    }

    /// <summary>
    /// Up to three decimals, e.g. 1.23456 s → "1.235".
    /// </summary>
    static string Seconds(TimeSpan t) => t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);

    public async ValueTask DisposeAsync() => await PauseAsync().ConfigureAwait(false);
}
