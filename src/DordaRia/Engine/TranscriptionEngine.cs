/*
 * Turns an audio or video file into an SRT subtitle file by running an embedded Python
 * faster-whisper script inside the sidecar virtual environment. TranscribeAsync works in order: it
 * ensures the venv exists, installs the package if `pip show` fails, writes the driver script if
 * it is absent, extracts 16 kHz mono WAV with ffmpeg to a temp file, picks cuda or cpu, and runs
 * the driver. The driver writes the .srt beside the source, and its path is then stored on the
 * clip's AiMeta record. The static helpers parse and produce SRT text and convert between seconds
 * and SRT timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DordaRia.Engine;

/// <summary>
/// Local whisper transcription via faster-whisper inside our dedicated sidecar venv.
/// Python driver emits PROGRESS lines + SRT; srt gets stored on the clip's AiMeta.
/// </summary>
public static class TranscriptionEngine
{
    /// <summary>
    /// This id is passed unquoted to the driver as its third argument.
    /// </summary>
    public const string ModelId = "Systran/faster-whisper-small"; // ~460 MB
    public const string ModelApproxMb = "460";

    public static string DriverDir => Path.Combine(PythonSidecar.DataDir, "drivers");
    public static string DriverPath => Path.Combine(DriverDir, "transcribe_driver.py");

    /// <summary>
    /// The driver expects source, output path, model id and device as positional arguments. It uses
    /// float16 on cuda and int8 otherwise, filters on 500 ms silences and ends with a JSON summary
    /// line.
    /// </summary>
    public static string DriverSource => """
import json, sys
from faster_whisper import WhisperModel

def main():
    src, out_srt, model_id, device = sys.argv[1], sys.argv[2], sys.argv[3], sys.argv[4]
    print("PROGRESS 0.05", flush=True)
    model = WhisperModel(model_id, device=device, compute_type="float16" if device == "cuda" else "int8")
    print("PROGRESS 0.15", flush=True)
    segments, info = model.transcribe(src, beam_size=5, vad_filter=True,
                                      vad_parameters=dict(min_silence_duration_ms=500))
    segs = list(segments)
    print("PROGRESS 0.9", flush=True)
    with open(out_srt, "w", encoding="utf-8") as f:
        for i, s in enumerate(segs, 1):
            f.write(f"{i}\n{fmt(s.start)} --> {fmt(s.end)}\n{s.text.strip()}\n\n")
    print("PROGRESS 1.0", flush=True)
    print(json.dumps({"segments": len(segs), "language": info.language,
                      "duration": info.duration}))

def fmt(t):
    h, r = divmod(int(t), 3600); m, r = divmod(r, 60); s = r; ms = int((t - int(t)) * 1000)
    return f"{h:02d}:{m:02d}:{s:02d},{ms:03d}"

main()
""";

    /// <summary>
    /// Paths are quoted so that spaces in them survive; the model id and the device word are passed
    /// bare.
    /// </summary>
    public static string BuildDriverArgs(string driverPath, string audioOrVideo, string outSrt, string device)
        => $"\"{driverPath}\" \"{audioOrVideo}\" \"{outSrt}\" {ModelId} {device}";

    public static string BuildPipArgs() => "faster-whisper";

    /// <summary>
    /// For example, "clips/a.mp4" gives "clips/a.srt". A bare file name has no directory, so the
    /// result is just the name with .srt.
    /// </summary>
    public static string DefaultSrtPath(string source) =>
        Path.Combine(Path.GetDirectoryName(source) ?? "", Path.GetFileNameWithoutExtension(source) + ".srt");

    public static List<TranscriptSegment> ParseSrt(string srt)
    {
        var result = new List<TranscriptSegment>();
        // Line endings are normalised to \n so that blank lines split the text into cue blocks;
        // blocks with fewer than two lines are skipped.
        foreach (var block in srt.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Split('\n');
            if (lines.Length < 2) continue;
            int ti = int.TryParse(lines[0].Trim(), out _) ? 1 : 0;
            if (ti >= lines.Length) continue;
            var parts = lines[ti].Split(new[] { "-->" }, StringSplitOptions.None);
            if (parts.Length != 2) continue;
            if (!TryParseStamp(parts[0].Trim(), out double start)) continue;
            if (!TryParseStamp(parts[1].Trim(), out double end)) continue;
            // All lines after the timing line are joined with spaces, and cues whose text ends up
            // empty are dropped.
            var text = string.Join(" ", lines.Skip(ti + 1)).Trim();
            if (text.Length > 0) result.Add(new TranscriptSegment(start, end, text));
        }
        return result;
    }

    public static bool TryParseStamp(string stamp, out double sec)
    {
        sec = 0;
        // Replacing the comma gives four fields: "01:02:03,450" becomes 1, 2, 3 and 450, which is
        // 3600 + 120 + 3 + 0.45 = 3723.45 s. The milliseconds are read as an integer, so ",45"
        // means 45 ms.
        var core = stamp.Replace(',', ':').Split(':');
        if (core.Length != 4) return false;
        if (!int.TryParse(core[0], out int h) || !int.TryParse(core[1], out int m) ||
            !int.TryParse(core[2], out int s) || !int.TryParse(core[3], out int ms)) return false;
        sec = h * 3600 + m * 60 + s + ms / 1000.0;
        return true;
    }

    public static string ToSrt(IEnumerable<TranscriptSegment> segs)
    {
        var sb = new StringBuilder(); int i = 1;
        // Cues are numbered from 1 and the text is written unchanged.
        foreach (var s in segs) sb.Append($"{i++}\n{Stamp(s.StartSec)} --> {Stamp(s.EndSec)}\n{s.Text}\n\n");
        return sb.ToString();
    }

    public static string Stamp(double t)
    {
        // Each unit is peeled off in turn and the milliseconds are truncated, not rounded: 3723.5
        // gives h=1, then m=2, then s=3, ms=500, so "01:02:03,500".
        int h = (int)(t / 3600); t -= h * 3600;
        int m = (int)(t / 60); t -= m * 60;
        int s = (int)t; int ms = (int)((t - s) * 1000);
        return $"{h:00}:{m:00}:{s:00},{ms:000}";
    }

    public static string Flatten(IEnumerable<TranscriptSegment> segs) =>
        string.Join(" ", segs.Select(s => s.Text));

    /// <summary>
    /// Full pipeline: ensure sidecar venv + faster-whisper, run driver with progress,
    /// store the .srt on the clip's AiMeta. Returns the srt path, or null.
    /// </summary>
    public static async Task<string?> TranscribeAsync(string ffmpeg, string source,
        IProgress<double> progress, IProgress<string>? log, CancellationToken ct)
    {
        // A null interpreter means the sidecar is unavailable; like every failure path here, this
        // returns null after logging.
        var python = await PythonSidecar.EnsureVenvAsync(log, ct).ConfigureAwait(false);
        if (python is null)
        {
            log?.Report("Transcription needs the Python sidecar (see AI Lab → setup).");
            return null;
        }

        log?.Report("Checking faster-whisper (one-time install)…");
        // The venv layout differs by platform: Scripts\pip.exe where the separator is a backslash,
        // bin/pip otherwise.
        var pip = Path.DirectorySeparatorChar == '\\' ? Path.Combine(PythonSidecar.VenvDir, "Scripts", "pip.exe") : Path.Combine(PythonSidecar.VenvDir, "bin", "pip");
        // `pip show` exits 0 if installed; install if not.
        if (!await PythonSidecar.RunCaptureAsync(pip, "show faster-whisper", PythonSidecar.DataDir, null,
                TimeSpan.FromMinutes(2), ct).ConfigureAwait(false))
        {
            log?.Report("Installing faster-whisper (~50 MB, one-time)…");
            if (!await PythonSidecar.RunCaptureAsync(pip, "install " + BuildPipArgs(), PythonSidecar.DataDir,
                    log, TimeSpan.FromMinutes(20), ct).ConfigureAwait(false))
                return null;
        }

        try
        {
            Directory.CreateDirectory(DriverDir);
            // An existing driver file is reused as it is; the script is written only when the file
            // is absent.
            if (!File.Exists(DriverPath)) await File.WriteAllTextAsync(DriverPath, DriverSource, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { log?.Report("Couldn't write the transcription driver: " + ex.Message); return null; }

        // A GUID makes the temp WAV name unique per call, and the finally block deletes it on
        // every exit path, ignoring delete errors.
        var wav = Path.Combine(Path.GetTempPath(), "os_transcribe_" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            log?.Report("Extracting audio…");
            // The ffmpeg arguments drop the video stream (-vn), downmix to one channel, resample
            // to 16000 Hz and overwrite any existing file (-y).
            if (!await PythonSidecar.RunCaptureAsync(ffmpeg,
                    $"-hide_banner -y -i \"{source}\" -vn -ac 1 -ar 16000 -f wav \"{wav}\"",
                    Path.GetTempPath(), log, TimeSpan.FromMinutes(10), ct).ConfigureAwait(false))
                return null;

            var srt = DefaultSrtPath(source);
            var device = await PythonSidecar.TorchCudaOkAsync(python, ct).ConfigureAwait(false) ? "cuda" : "cpu";
            log?.Report($"Transcribing on {device.ToUpperInvariant()} (model downloads once, ~{ModelApproxMb} MB)…");
            progress?.Report(0.15);

            var ok = await PythonSidecar.RunCaptureAsync(python, BuildDriverArgs(DriverPath, wav, srt, device),
                PythonSidecar.DataDir, log, TimeSpan.FromMinutes(60), ct).ConfigureAwait(false);
            progress?.Report(0.95);
            // Success needs both a successful run and the .srt actually existing; otherwise null
            // is returned.
            if (!ok || !File.Exists(srt)) { log?.Report("Transcription failed — see log."); return null; }

            // Only the transcript path is recorded; the whole store is then saved.
            var meta = AiMetaStore.Get(source);
            meta.TranscriptSrt = srt;
            AiMetaStore.Save();
            log?.Report("Transcript saved: " + srt);
            return srt;
        }
        finally { try { File.Delete(wav); } catch { } }
    }
}
