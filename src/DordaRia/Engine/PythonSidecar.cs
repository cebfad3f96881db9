using System.Diagnostics;
using DordaRia.Sections;

namespace DordaRia.Engine;

/// <summary>The app's private Python environment for the AI helpers, and the process runner they share.</summary>
public static class PythonSidecar
{
    public static string DataDir => Path.Combine(ToolPaths.AppDataDir, "ai");
    public static string VenvDir => Path.Combine(DataDir, "venv");

    /// <summary>The venv's python, made first with the machine's Python 3 (<c>-m venv</c>) when it is missing;
    /// null, with a plain message to <paramref name="log"/>, when that can't be done.</summary>
    public static async Task<string?> EnsureVenvAsync(IProgress<string>? log, CancellationToken ct)
    {
        bool win = Path.DirectorySeparatorChar == '\\';
        var python = Path.Combine(VenvDir, win ? "Scripts" : "bin", win ? "python.exe" : "python");
        if (File.Exists(python)) return python;
        log?.Report("Setting up the Python sidecar (one-time)…");
        Directory.CreateDirectory(DataDir);
        if (await RunCaptureAsync(win ? "python" : "python3", $"-m venv \"{VenvDir}\"", DataDir, log,
                TimeSpan.FromMinutes(5), ct).ConfigureAwait(false) && File.Exists(python))
            return python;
        log?.Report("Couldn't set up the Python sidecar in " + VenvDir +
                    ": it needs Python 3.10+ with venv (on Debian: python3 and python3-venv).");
        return null;
    }

    /// <summary>True when PyTorch in the venv sees a CUDA GPU.</summary>
    public static Task<bool> TorchCudaOkAsync(string python, CancellationToken ct) =>
        RunCaptureAsync(python, "-c \"import sys, torch; sys.exit(0 if torch.cuda.is_available() else 1)\"",
            DataDir, null, TimeSpan.FromMinutes(1), ct);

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
