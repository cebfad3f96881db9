/*
 * Exercises video conversion against real ffmpeg and ffprobe binaries. A class fixture builds the
 * input files once in a temporary directory. Each test then probes those files, builds ffmpeg
 * arguments, converts them, or injects spherical XMP, and checks the result with ffprobe.
 * ConvertInputs.Run is the single way the tests start tools: each tool runs in the fixture
 * directory, and a nonzero exit fails the test with the tool's stderr. Tests that write files
 * point OutputDir at the fixture directory or a folder inside it, and Dispose removes that
 * directory unless KEEP is set.
 */
using System.Diagnostics;
using DordaRia.Sections;

namespace DordaRia.Tests;

/// <summary>Inputs made once with Debian's ffmpeg: a GoPro-style .360, a plain MP4, a photo and a text file.</summary>
public sealed class ConvertInputs : IDisposable
{
    public const string Ffmpeg = "/usr/bin/ffmpeg";
    /// <summary>
    /// Eight hex digits of a fresh Guid keep overlapping or leftover runs from sharing a directory.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "convert-tests-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// These paths are computed from Dir on each access; the files exist only after the
    /// constructor's ffmpeg runs succeed.
    /// </summary>
    public string Gopro => Path.Combine(Dir, "GS010001.360");
    public string Plain => Path.Combine(Dir, "plain.mp4");
    public string Photo => Path.Combine(Dir, "photo.jpg");

    public ConvertInputs()
    {
        Directory.CreateDirectory(Dir);
        // Feeds the data track with 2000 bytes whose values wrap every 256, because each index is
        // cast to byte. The -map order below puts the two videos at indices 0 and 1, audio at 2
        // and this data at 3, which the probe and argument tests expect.
        File.WriteAllBytes(Path.Combine(Dir, "gpmd.bin"), Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray());
        // Two 408x128 three-panel EAC strips (face 128, seam 24), audio, and a gpmd data track.
        Run(Ffmpeg, "-f lavfi -i testsrc2=s=408x128:r=30:d=1 -f lavfi -i mandelbrot=s=408x128:r=30 -f lavfi -i sine=d=1 " +
            "-f data -i gpmd.bin -map 0:v -map 1:v -map 2:a -map 3:d -t 1 -c:v libx264 -preset ultrafast -pix_fmt yuv420p " +
            "-c:a aac -c:d copy -tag:d gpmd -f mov GS010001.360");
        // A single-video 2:1 clip with audio; -shortest ends it with the one-second sine.
        Run(Ffmpeg, "-f lavfi -i testsrc2=s=256x128:r=25:d=1 -f lavfi -i sine=d=1 -c:v libx264 -preset ultrafast -pix_fmt yuv420p -shortest plain.mp4");
        Run(Ffmpeg, "-f lavfi -i testsrc2=s=64x48 -frames:v 1 photo.jpg");
        // A text file with a video extension, for probes and injection that must judge content
        // rather than the name.
        File.WriteAllText(Path.Combine(Dir, "notes.mp4"), "not a video");
    }

    /// <summary>
    /// Starts exe in Dir with both pipes redirected, waits, asserts exit code 0, and returns stdout
    /// followed by stderr. Only ffmpeg gets the quiet, overwrite prefix, so reruns over existing
    /// files succeed.
    /// </summary>
    public string Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, (exe == Ffmpeg ? "-hide_banner -loglevel error -y " : "") + args)
        { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read to the end, so a child that fills
        // the stderr pipe cannot stall while the test waits on stdout.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // The stderr text becomes the assertion message, so a failing call shows the tool's error.
        Assert.True(p.ExitCode == 0, err.Result);
        return output + err.Result;
    }

    /// <summary>
    /// Setting KEEP leaves the generated files for inspection; deletion failures are swallowed so
    /// disposal cannot fail the run.
    /// </summary>
    public void Dispose() { if (Environment.GetEnvironmentVariable("KEEP") == null) try { Directory.Delete(Dir, true); } catch { } }
}

/// <summary>
/// IClassFixture makes xUnit build one ConvertInputs for every test in this class and pass it to
/// the constructor.
/// </summary>
public class ConvertTests(ConvertInputs io) : IClassFixture<ConvertInputs>
{
    /// <summary>
    /// Shared options: 3840x1920 CPU output with the fastest preset, so the encodes in these tests
    /// stay short.
    /// </summary>
    static ConvertOptions Opts(string outDir, VideoCodec codec = VideoCodec.H264) => new()
    {
        OutWidth = 3840, OutHeight = 1920, Codec = codec, Encoder = EncoderMode.Cpu, Preset = "ultrafast",
        OutputDir = outDir, FfmpegPath = ConvertInputs.Ffmpeg,
    };

    /// <summary>
    /// The exe is not Ffmpeg, so Run adds no prefix; the key=value dump is searched as plain text.
    /// </summary>
    string Probe(string file) => io.Run("/usr/bin/ffprobe", "-v error -show_streams -show_format " + file);

    [Fact]
    public async Task ProbeReadsGoproLayout()
    {
        var p = await Converter.ProbeAsync(ConvertInputs.Ffmpeg, io.Gopro, CancellationToken.None);
        // Two video streams, one audio stream, the strip size and 30 fps, all from the fixture's
        // .360 file.
        Assert.Equal((2, 1, 408, 128, 30.0), (p.VideoStreams, p.AudioStreams, p.Width, p.Height, p.Fps));
        Assert.Equal(InputFormat.Eac360, p.DetectedFormat);
        Assert.Equal(3, p.GpmdStreamIndex);
        Assert.InRange(p.Duration.TotalSeconds, 0.9, 1.1);
        Assert.True(p.Bitrate > 100_000);
        var plain = await Converter.ProbeAsync(ConvertInputs.Ffmpeg, io.Plain, CancellationToken.None);
        // -1 marks the absence of a gpmd stream in the single-video MP4.
        Assert.Equal((InputFormat.EquirectPassthrough, -1), (plain.DetectedFormat, plain.GpmdStreamIndex));
    }

    [Fact]
    public async Task MediaProbeWorksOnVideoAndPhotoAndRefusesText()
    {
        var v = await MediaProbe.ProbeAsync(ConvertInputs.Ffmpeg, io.Gopro, CancellationToken.None);
        Assert.True(v.HasGps && v.HasAudio && v.VideoCodec == "h264" && v.Bitrate > 0);
        var photo = await MediaProbe.ProbeAsync(ConvertInputs.Ffmpeg, io.Photo, CancellationToken.None);
        Assert.Equal((64, 48, false, false), (photo.Width, photo.Height, photo.HasAudio, photo.HasGps));
        // The text file named .mp4 must be rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            MediaProbe.ProbeAsync(ConvertInputs.Ffmpeg, Path.Combine(io.Dir, "notes.mp4"), CancellationToken.None));
    }

    [Fact]
    public async Task ArgumentsPerInputKind()
    {
        var gopro = await Converter.ProbeAsync(ConvertInputs.Ffmpeg, io.Gopro, CancellationToken.None);
        // The fifth argument false keeps the CPU encoder; used reports the input format the
        // arguments were built for.
        string a = Converter.BuildArguments("in.360", "out.mp4", gopro, Opts("o"), false, out var used);
        Assert.Equal(InputFormat.Eac360, used);
        // The second video stream is rotated before the strips are joined and mapped from EAC to
        // equirectangular.
        Assert.Contains("[0:v:1]transpose=2", a);
        Assert.Contains("v360=eac:e:interp=cubic,scale=3840:1920:flags=lanczos,format=yuv420p,setsar=1[v]", a);
        // The gpmd track at stream 3 is copied through unchanged.
        Assert.Contains("-map 0:3 -c:d copy", a);
        Assert.Contains("-c:v libx264 -preset ultrafast", a);

        var plain = await Converter.ProbeAsync(ConvertInputs.Ffmpeg, io.Plain, CancellationToken.None);
        var h265 = Opts("o", VideoCodec.H265);
        string b = Converter.BuildArguments("in.mp4", "out.mp4", plain, h265, false, out used);
        Assert.Equal(InputFormat.EquirectPassthrough, used);
        Assert.Contains("-vf \"scale=3840:1920:flags=lanczos,format=yuv420p\" -map 0:v:0", b);
        // H265 on the CPU expects libx265 with CRF 17 and the hvc1 tag.
        Assert.Contains("-c:v libx265 -preset ultrafast -crf 17 -tag:v hvc1", b);
        Assert.DoesNotContain("-c:d", b);

        h265.Format = InputFormat.Eac360;   // forced EAC on a one-stream file reads it with v360 directly
        Assert.Contains("v360=eac:e:interp=cubic,scale", Converter.BuildArguments("a", "b", plain, h265, true, out _));
        // With the fifth argument true, the same options produce hevc_nvenc with constant quality
        // 17 instead of CRF.
        Assert.Contains("-c:v hevc_nvenc -preset p5 -cq 17", Converter.BuildArguments("a", "b", plain, h265, true, out _));
    }

    [Fact]
    public async Task ConvertsGoproAndPlainToTagged4K()
    {
        string outDir = Path.Combine(io.Dir, "out");
        var opt = Opts(outDir);
        foreach (var input in new[] { io.Gopro, io.Plain })
        {
            var probe = await Converter.ProbeAsync(ConvertInputs.Ffmpeg, input, CancellationToken.None);
            // BuildOutputPath picks the file name; the assertion below expects <input
            // name>_4K_360.mp4.
            string output = Converter.BuildOutputPath(opt, input);
            var fractions = new List<double>();
            var logs = new List<string>();
            await Converter.ConvertAsync(input, output, probe, opt, new InlineProgress<ConversionProgress>(p => fractions.Add(p.Fraction)),
                new InlineProgress<string>(logs.Add), CancellationToken.None);
            Assert.Equal(Path.GetFileNameWithoutExtension(input) + "_4K_360.mp4", Path.GetFileName(output));
            // At least one report must fall strictly between 0 and 1, so progress arrives during
            // the encode and not only at its ends.
            Assert.Contains(fractions, f => f is > 0 and < 1);
            Assert.Contains("Encoder: CPU (libx264)", logs);
            string info = Probe(output);
            Assert.Contains("width=3840", info);
            Assert.Contains("height=1920", info);
            Assert.Contains("sample_aspect_ratio=1:1", info);
            // Spherical side data with equirectangular projection shows the output carries 360
            // metadata that ffprobe reads.
            Assert.Contains("side_data_type=Spherical Mapping", info);
            Assert.Contains("projection=equirectangular", info);
            Assert.Contains("codec_type=audio", info);
            // Only the .360 input has a gpmd track to carry over.
            Assert.Equal(input == io.Gopro, info.Contains("codec_tag_string=gpmd"));
        }
    }

    [Fact]
    public void OutputNamesNeverOverwrite()
    {
        var opt = Opts(Path.Combine(io.Dir, "names"));
        // A width of 7680 labels the name 8K instead of 4K.
        opt.OutWidth = 7680;
        string first = Converter.BuildOutputPath(opt, "/x/GS010002.360");
        Assert.EndsWith("GS010002_8K_360.mp4", first);
        // An empty file at the first name is enough to move the next call to " (2)"; the input's
        // own directory plays no part, since names land in OutputDir.
        File.WriteAllText(first, "");
        Assert.EndsWith("GS010002_8K_360 (2).mp4", Converter.BuildOutputPath(opt, "/x/GS010002.360"));
        File.WriteAllText(Path.Combine(opt.OutputDir, "GS010002_8K_360 (2).mp4"), "");
        Assert.EndsWith("GS010002_8K_360 (3).mp4", Converter.BuildOutputPath(opt, "/x/GS010002.360"));
    }

    [Fact]
    public async Task NvencFallsBackToCpu()
    {
        var logs = new List<string>();
        var opt = Opts(io.Dir);
        (opt.Encoder, opt.OutWidth, opt.OutHeight) = (EncoderMode.Auto, 1024, 512);   // a size no other test probes (results are cached)
        // Auto mode probes h264_nvenc, logs the failure and falls back to CPU, returning false.
        Assert.False(await Converter.ResolveUseNvencAsync(ConvertInputs.Ffmpeg, opt, new InlineProgress<string>(logs.Add), CancellationToken.None));
        Assert.Contains(logs, l => l.StartsWith("NVENC probe failed (h264_nvenc)"));
        Assert.Contains("NVENC not available — using the CPU encoder.", logs);
        opt.Encoder = EncoderMode.Nvenc;
        // Forcing Nvenc still returns false when the probe fails, and a null progress sink is
        // accepted.
        Assert.False(await Converter.ResolveUseNvencAsync(ConvertInputs.Ffmpeg, opt, null, CancellationToken.None));
    }

    [Fact]
    public void XmpInjectDetectAndFfprobe()
    {
        // A faststart copy (moov before mdat) and a plain one (moov after mdat): both must still decode.
        foreach (var flags in new[] { "-movflags +faststart", "" })
        {
            // flags.Length gives the two copies distinct names: xmp20.mp4 and xmp0.mp4.
            string f = Path.Combine(io.Dir, $"xmp{flags.Length}.mp4");
            io.Run(ConvertInputs.Ffmpeg, $"-i plain.mp4 -c copy {flags} {f}");
            Assert.False(SphericalMetadata.HasSphericalXmp(f));
            SphericalMetadata.InjectXmp(f);
            long size = new FileInfo(f).Length;
            SphericalMetadata.InjectXmp(f);                      // a second time changes nothing
            // A second injection must leave the file size unchanged.
            Assert.Equal(size, new FileInfo(f).Length);
            // A separate detector must also find the injected XMP.
            Assert.True(SphericalFallback.HasSphericalXmp(f));
            Assert.Contains("projection=equirectangular", Probe(f));
            // The stream hashes before and after injection must match, so injection leaves the
            // media data intact.
            string md5 = io.Run(ConvertInputs.Ffmpeg, $"-i plain.mp4 -map 0 -f streamhash -");
            Assert.Equal(md5, io.Run(ConvertInputs.Ffmpeg, $"-i {f} -map 0 -f streamhash -"));
        }
        Assert.False(SphericalMetadata.HasSphericalXmp(io.Photo));
        // Non-video content and a file with no video stream are both refused.
        Assert.Throws<InvalidOperationException>(() => SphericalMetadata.InjectXmp(Path.Combine(io.Dir, "notes.mp4")));
        string audioOnly = Path.Combine(io.Dir, "audio.m4a");
        io.Run(ConvertInputs.Ffmpeg, "-i plain.mp4 -vn -c copy audio.m4a");
        Assert.Throws<InvalidOperationException>(() => SphericalMetadata.InjectXmp(audioOnly));
    }
}

/// <summary>IProgress that reports on the calling thread (Progress&lt;T&gt; posts to the thread pool).</summary>
sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// lock(this) serialises reports that arrive from different threads, because the List&lt;T&gt;
    /// sinks they fill are not thread-safe.
    /// </summary>
    public void Report(T value) { lock (this) report(value); }
}
