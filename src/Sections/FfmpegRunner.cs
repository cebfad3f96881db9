/*
 * Starts an external ffmpeg executable with redirected pipes, turns its machine-readable progress
 * lines into a 0..1 fraction and keeps the last stderr lines for error messages. RunAsync reads
 * stdout and stderr on two background tasks while it awaits process exit. Cancellation kills the
 * whole process tree, deletes any partial output file and rethrows as cancellation.
 * RunCaptureAsync instead returns the complete stderr text and throws with that text on a nonzero
 * exit.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DordaRia.Sections;

/// <summary>
/// Runs the bundled FFmpeg binary and pumps its <c>-progress</c> output into
/// IProgress/cancellation.
/// </summary>
public static class FfmpegRunner
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Captures the integer after either out_time_us= or out_time_ms=; both are divided by the same
    /// microsecond total below.
    /// </summary>
    static readonly Regex ProgressRe = new(@"out_time_(?:us|ms)=(\d+)", RegexOptions.Compiled);

    /// <summary>Run ffmpeg to completion. <paramref name="prog"/> reports 0..1,
    /// <paramref name="log"/> reports the exit code when ffmpeg fails.</summary>
    public static async Task RunAsync(string ffmpeg, string args, double totalSec,
        IProgress<double> prog, IProgress<string> log, CancellationToken ct, string? expectedOutput = null)
    {
        // Creates the output's folder up front; any failure here is ignored and left for ffmpeg to
        // report.
        if (!string.IsNullOrEmpty(expectedOutput))
        {
            try { var d = Path.GetDirectoryName(expectedOutput); if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d); }
            catch { }
        }

        var psi = new ProcessStartInfo(ffmpeg, args)
        {
            RedirectStandardOutput = true,   // -progress goes to stdout (pipe:1)
            RedirectStandardError  = true,   // human-readable diagnostics
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The one-second floor keeps the divisor positive: totalSec 0 gives 1,000,000, and
        // totalSec 60 with out_time_us=30000000 reports 0.5.
        double totalUs = Math.Max(1.0, totalSec) * 1_000_000.0;
        // Shared by the stderr task and the failure path, so every access is under lock(tail).
        var tail = new Queue<string>();
        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        proc.Start();

        var stdoutTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await proc.StandardOutput.ReadLineAsync(ct)) != null)
            {
                var m = ProgressRe.Match(line);
                if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Integer, Inv, out var us))
                    prog.Report(Math.Clamp(us / totalUs, 0.0, 1.0));
                else if (line.StartsWith("progress=end", StringComparison.Ordinal))
                    prog.Report(1.0);
            }
        }, ct);

        // Stderr is drained continuously so its pipe buffer cannot fill and stall ffmpeg; only the
        // newest 25 lines are kept.
        var stderrTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await proc.StandardError.ReadLineAsync(ct)) != null)
            {
                lock (tail)
                {
                    tail.Enqueue(line);
                    while (tail.Count > 25) tail.Dequeue();
                }
            }
        }, ct);

        // The kill registration lives only while waiting; WaitForExitAsync takes no token, so it
        // returns only once the process has really exited.
        using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } }))
            await proc.WaitForExitAsync();      // on cancel the kill above ends it

        // Reader exceptions, such as cancellation of ReadLineAsync, are swallowed; the outcome is
        // decided from the token and exit code next.
        try { await Task.WhenAll(stdoutTask, stderrTask); } catch { }

        // Checked before the exit code so a killed process surfaces as cancellation, not as an
        // engine failure.
        if (ct.IsCancellationRequested)
        {
            if (expectedOutput != null) { try { if (File.Exists(expectedOutput)) File.Delete(expectedOutput); } catch { } }
            throw new OperationCanceledException(ct);
        }

        if (proc.ExitCode != 0)
        {
            if (expectedOutput != null) { try { if (File.Exists(expectedOutput)) File.Delete(expectedOutput); } catch { } }
            string ctxTail;
            lock (tail) ctxTail = string.Join(Environment.NewLine, tail);
            log.Report($"ffmpeg exited {proc.ExitCode}");
            throw new InvalidOperationException($"The video engine failed (exit {proc.ExitCode}).{Environment.NewLine}{ctxTail}");
        }
    }

    /// <summary>Run ffmpeg and capture its stderr.</summary>
    public static async Task<string> RunCaptureAsync(string ffmpeg, string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpeg, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var proc = Process.Start(psi)!;
        using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } });
        // No progress parsing here; the whole stderr is the result, and cancelling makes this read
        // throw.
        var stderr = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"The video engine failed (exit {proc.ExitCode}).{Environment.NewLine}{stderr}");
        return stderr;
    }
}
