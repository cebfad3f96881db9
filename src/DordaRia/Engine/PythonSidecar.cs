using System.Diagnostics;
using DordaRia.Sections;

namespace DordaRia.Engine;

/// <summary>The app's private Python environment for the AI helpers, and the process runner they share.</summary>
public static class PythonSidecar
{
    public static string DataDir => Path.Combine(ToolPaths.AppDataDir, "ai");
    public static string VenvDir => Path.Combine(DataDir, "venv");

    /// <summary>Runs <paramref name="exe"/> to the end, every stdout and stderr line to <paramref name="log"/>.
    /// True on exit code 0; false on another code, a start failure or the timeout.</summary>
    public static async Task<bool> RunCaptureAsync(string exe, string args, string workDir, IProgress<string>? log,
        TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            WorkingDirectory = workDir, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var proc = new Process { StartInfo = psi };
        try { proc.Start(); }
        catch (Exception ex) { log?.Report("Couldn't start " + Path.GetFileName(exe) + ": " + ex.Message); return false; }

        async Task Pump(StreamReader reader)
        {
            string? line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null) log?.Report(line);
        }
        var pumps = Task.WhenAll(Pump(proc.StandardOutput), Pump(proc.StandardError));
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try { await proc.WaitForExitAsync(limit.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            ct.ThrowIfCancellationRequested();
            log?.Report(Path.GetFileName(exe) + " timed out after " + timeout);
            return false;
        }
        await pumps.ConfigureAwait(false);
        return proc.ExitCode == 0;
    }
}
