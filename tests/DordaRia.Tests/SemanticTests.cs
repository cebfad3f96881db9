/*
 * Tests for smart search, zero-shot tagging and transcription, run against a real Python sidecar
 * process launched from the repository's stubs folder. SemanticEnv is a shared xUnit collection
 * fixture. It points XDG_DATA_HOME at a fresh temp folder, puts the stubs on PYTHONPATH and builds
 * the model folder once, then restores both variables when the collection ends. Because
 * environment variables are process-wide, the collection turns off parallel runs. Some tests
 * redirect the data folder, corrupt the model or swap the driver script, and each puts things back
 * in a finally block so later tests still find a working sidecar.
 */
using System.Diagnostics;
using DordaRia.Engine;
using DordaRia.Sections;

namespace DordaRia.Tests;

/// <summary>App data in a temp folder (XDG_DATA_HOME), the Python stand-ins on PYTHONPATH, and a stand-in model
/// folder where the engine looks for the weights.</summary>
public sealed class SemanticEnv : IDisposable
{
    /// <summary>
    /// Captured before the constructor overwrites them, so Dispose can hand the process back its
    /// original environment.
    /// </summary>
    readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string? _oldPath = Environment.GetEnvironmentVariable("PYTHONPATH");
    /// <summary>
    /// A new GUID per fixture keeps each run's index, metadata and model folder apart from earlier
    /// or concurrent runs.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "dordaria-semantic-" + Guid.NewGuid().ToString("N"));
    public readonly string Repo;

    public SemanticEnv()
    {
        // Walks up from the test binaries one parent folder at a time until a folder containing
        // stubs/python is found, and treats that as the repository root.
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "python"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        Repo = dir;
        // Both variables are set before the script below runs, so the child Python process and
        // every later engine call see the temp data folder and the stubs.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(Repo, "stubs", "python"));
        // Goes through Run, so a failing script fails the fixture and, with it, every test in the
        // collection.
        Run("python3", $"\"{Path.Combine(Repo, "stubs", "python", "make_model_folder.py")}\" \"{SemanticSearchEngine.ModelDir}\"");
    }

    /// <summary>
    /// Starts a process and fails the calling test with its stderr text if the exit code is not 0.
    /// </summary>
    public static void Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true })!;
        // Stderr is read to the end before WaitForExit, so a child that writes a lot of errors
        // cannot block on a full pipe while the test waits for it to exit.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, exe + " failed: " + err);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        Environment.SetEnvironmentVariable("PYTHONPATH", _oldPath);
        // Removal errors are swallowed so cleanup never turns a passing run into a failure.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>
/// DisableParallelization stops these tests from running alongside any other collection, since they
/// change process-wide environment variables that other tests read.
/// </summary>
[CollectionDefinition("semantic", DisableParallelization = true)]
public sealed class SemanticCollection : ICollectionFixture<SemanticEnv> { }

[Collection("semantic")]
public class SemanticTests(SemanticEnv env)
{
    /// <summary>
    /// Collects progress messages so tests can assert on exact lines; the lock is there because
    /// reports may arrive from other threads.
    /// </summary>
    sealed class Log : IProgress<string>
    {
        public readonly List<string> Lines = new();
        public void Report(string value) { lock (Lines) Lines.Add(value); }
        public override string ToString() { lock (Lines) return string.Join("\n", Lines); }
    }

    /// <summary>
    /// Builds a descriptor with fixed size, frame rate and time; photos get EndSec 0, videos EndSec
    /// 12, and FilePath repeats the id.
    /// </summary>
    static ShotDescriptor Item(string id, string title, string? caption = null, bool photo = false) => new()
    {
        Id = id, FilePath = id, Title = title, AiCaption = caption, IsPhoto = photo, EndSec = photo ? 0 : 12,
        Width = 3840, Height = 1920, Fps = 30, ModifiedUtc = new DateTime(2025, 7, 4, 0, 0, 0, DateTimeKind.Utc),
    };

    /// <summary>
    /// Fails with the collected log in the message when no running backend comes back, so a startup
    /// problem shows its reason.
    /// </summary>
    static async Task<SemanticBackend> StartAsync(Log log)
    {
        var backend = await SemanticSearchEngine.EnsureReadyAsync(null, log, CancellationToken.None);
        Assert.True(backend is { IsRunning: true }, "backend didn't start:\n" + log);
        return backend!;
    }

    [Fact]
    public async Task SmartSearch_IndexesOnTheSidecar_RanksQueries_AndReusesVectorsByHash()
    {
        var log = new Log();
        var items = new List<ShotDescriptor>
        {
            Item("/m/beach.mp4", "beach_sunset", "waves rolling onto the sand at sunset"),
            Item("/m/dog.jpg", "dog_park", "a dog chasing a ball on the grass", photo: true),
            Item("/m/city.mp4", "night_drive", "neon signs from a car in the city at night"),
        };
        using (var backend = await StartAsync(log))
        {
            var index = await backend.EnsureIndexAsync(items, SemanticSearchEngine.IndexFilePath, null, log, CancellationToken.None);
            // One vector per item, three in all, on the first build.
            Assert.Equal(3, index.Clips.Count);

            // The limit is 100, so only the ranking's own cut-off decides which items appear.
            var ranked = SemanticSearchEngine.Rank(await backend.EmbedQueryAsync("sunset over the sand"), index.AllVectors(), 100);
            Assert.Equal("/m/beach.mp4", ranked[0].Id);
            Assert.InRange(ranked[0].Score, 20, 100);
            // The dog photo has nothing to do with the query and is left out entirely, not just
            // ranked last.
            Assert.DoesNotContain(ranked, r => r.Id == "/m/dog.jpg");
            // An unrelated query returns nothing at all, so Rank drops weak matches.
            Assert.Empty(SemanticSearchEngine.Rank(await backend.EmbedQueryAsync("xylophone quartet"), index.AllVectors(), 100));
        }

        // Saved, reloaded, and only the changed item is embedded again.
        var saved = EmbedIndex.Load(SemanticSearchEngine.IndexFilePath);
        // An upper-case id still finds the vector, which shows lookups ignore case. The hash has
        // to match the descriptor that produced the vector.
        Assert.True(saved.TryGetVector("/M/DOG.JPG", SemanticSearchEngine.DescriptorHash(items[1]), out var dogVec));
        Assert.Equal(256, dogVec.Length);
        items[2].AiCaption = "fireworks over the harbour";
        // After the caption changes, its hash no longer matches the stored one, so the old vector
        // is not offered for reuse.
        Assert.False(saved.TryGetVector("/m/city.mp4", SemanticSearchEngine.DescriptorHash(items[2]), out _));
        items.RemoveAt(0);
        using (var backend = await StartAsync(log))
        {
            var again = await backend.EnsureIndexAsync(items, SemanticSearchEngine.IndexFilePath, null, log, CancellationToken.None);
            // Only the city item, whose caption changed, is embedded again; the dog is reused and
            // the removed beach item is not counted.
            Assert.Contains("Embedding 1 new/changed item(s)…", log.Lines);
            Assert.Equal(2, again.Clips.Count);
            // The reused vector is exactly the saved one, not a new embedding.
            Assert.Equal(dogVec, again.Clips["/m/dog.jpg"].Vector);
        }
        // Items missing from the new list are dropped from the saved index.
        Assert.False(EmbedIndex.Load(SemanticSearchEngine.IndexFilePath).Clips.ContainsKey("/m/beach.mp4"));

        var stale = EmbedIndex.Load(SemanticSearchEngine.IndexFilePath);
        stale.Model = "another/model@0123abcd";   // vectors another model made are not reused
        stale.Save(SemanticSearchEngine.IndexFilePath);
        using (var backend = await StartAsync(log))
        {
            await backend.EnsureIndexAsync(items, SemanticSearchEngine.IndexFilePath, null, log, CancellationToken.None);
            // Because the stored model name differs, both remaining items are embedded again even
            // though their hashes match.
            Assert.Contains("Embedding 2 new/changed item(s)…", log.Lines);
        }
    }

    [Fact]
    public async Task ZeroShotTags_AreStoredInAiMeta()
    {
        var file = Path.Combine(env.Root, "surf.mp4");
        using var backend = await StartAsync(new Log());
        // The file does not need to exist; the tags come from the descriptor, and its caption
        // mentions surfing, the beach and sunset.
        var tags = await ZeroShotTagger.AutoTagAsync(backend, file,
            Item(file, "surf", "surfing big waves at the beach at sunset"), null, CancellationToken.None);
        Assert.Contains("surfing", tags);
        Assert.Contains("beach", tags);
        Assert.DoesNotContain("indoor", tags);
        // The tag must also be written to the metadata store file as a JSON string.
        Assert.Contains("\"surfing\"", File.ReadAllText(AiMetaStore.StorePath));
    }

    [Fact]
    public async Task Transcription_WritesSrtOfTheVoicedStretches_AndStoresIt()
    {
        var video = Path.Combine(env.Root, "talk.mp4");
        Directory.CreateDirectory(env.Root);
        // Makes a 3-second clip whose 440 Hz tone is on only from 0.3 to 1.2 s and from 2.0 to 2.7
        // s, giving two voiced stretches separated by silence.
        SemanticEnv.Run("ffmpeg", "-v error -y -f lavfi -i color=c=black:s=64x36:d=3 -f lavfi -i " +
            "\"aevalsrc=0.5*sin(2*PI*440*t)*(between(t\\,0.3\\,1.2)+between(t\\,2.0\\,2.7)):s=16000:d=3\" " +
            $"-c:v mpeg4 -c:a aac -shortest \"{video}\"");
        var log = new Log();
        var srt = await TranscriptionEngine.TranscribeAsync(ToolPaths.FfmpegPath, video, new Progress<double>(), log, CancellationToken.None);

        // The SRT file is written next to the video, with the same base name and .srt as its
        // extension.
        Assert.True(srt == Path.Combine(env.Root, "talk.srt"), log.ToString());
        var segs = TranscriptionEngine.ParseSrt(File.ReadAllText(srt));
        Assert.Equal(2, segs.Count);
        // Each boundary may be off by up to 0.1 s from the tone's edges: 0.3 s start, 1.2 s end,
        // 2.0 s second start.
        Assert.InRange(segs[0].StartSec, 0.2, 0.4);
        Assert.InRange(segs[0].EndSec, 1.1, 1.3);
        Assert.InRange(segs[1].StartSec, 1.9, 2.1);
        Assert.Contains("sound", segs[1].Text);
        // The transcript path is also stored in the file's AI metadata.
        Assert.Equal(srt, AiMetaStore.Get(video).TranscriptSrt);
    }

    [Fact]
    public async Task NoVenv_TranscriptionAndSmartSearchSayWhy()
    {
        // Points the data folder somewhere else, so the sidecar setup below happens in a folder
        // that has no working environment yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(env.Root, "broken"));
        try
        {
            Directory.CreateDirectory(PythonSidecar.DataDir);
            // A plain file is placed where the venv folder belongs, so the setup cannot create it.
            File.WriteAllText(PythonSidecar.VenvDir, "not a folder");
            var log = new Log();
            // Smart search returns null instead of throwing, and writes the reason to the log.
            Assert.Null(await SemanticSearchEngine.EnsureReadyAsync(null, log, CancellationToken.None));
            Assert.Contains(log.Lines, l => l.StartsWith("Couldn't set up the Python sidecar"));
            Assert.Null(await TranscriptionEngine.TranscribeAsync("ffmpeg", "/nowhere.mp4", new Progress<double>(), log, CancellationToken.None));
            Assert.Contains("Transcription needs the Python sidecar (see AI Lab → setup).", log.Lines);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(env.Root, "data")); }
    }

    [Fact]
    public async Task SidecarFailingAtStart_GivesNoBackend_AndAMissingDriverIsWrittenAgain()
    {
        var model = Path.Combine(SemanticSearchEngine.ModelDir, "model.safetensors");
        var good = File.ReadAllBytes(model);
        // Corrupt weights make the sidecar fail while it loads; the real bytes are put back in
        // finally so other tests can still start it.
        File.WriteAllText(model, "garbage");
        var log = new Log();
        try { Assert.Null(await SemanticSearchEngine.EnsureReadyAsync(null, log, CancellationToken.None)); }
        finally { File.WriteAllBytes(model, good); }
        // The message must name the startup exit and include the process's details.
        Assert.True(log.Lines.Any(l => l.StartsWith("Smart search couldn't start: the sidecar exited during startup.") && l.Contains(" Details: ")), log.ToString());

        // With the driver script deleted, a successful start shows that EnsureReadyAsync writes
        // DriverSource back to disk.
        File.Delete(SemanticSearchEngine.DriverPath);
        using var backend = await StartAsync(new Log());
        Assert.Equal(SemanticSearchEngine.DriverSource, File.ReadAllText(SemanticSearchEngine.DriverPath));
    }

    [Fact]
    public async Task SlowStartupIsWaitedFor_AndADriverErrorReplySurfaces()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SemanticSearchEngine.DriverPath)!);
        // A driver that reports progress 0.5, waits 2.5 seconds before READY, and then answers
        // every request with an error.
        File.WriteAllText(SemanticSearchEngine.DriverPath, "import sys, time\nprint('PROGRESS 0.5', flush=True)\n" +
            "time.sleep(2.5)\nprint('READY', flush=True)\nfor line in sys.stdin:\n" +
            "    print('{\"ok\": false, \"error\": \"model exploded\"}', flush=True)\n");
        try
        {
            var progress = new List<double>();
            // SyncProgress records each value inside Report itself, while Progress<T> may post it
            // for later, so by the time the await returns the list already holds whatever was
            // reported.
            var backend = await SemanticSearchEngine.EnsureReadyAsync(new SyncProgress(progress), new Log(), CancellationToken.None);
            using (backend)
            {
                Assert.True(backend is { IsRunning: true });
                Assert.Contains(0.5, progress);
                // The driver's error reply is turned into an InvalidOperationException whose
                // message includes the driver's error text.
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => backend!.EmbedDocumentsAsync(new[] { "x" }));
                Assert.Contains("model exploded", ex.Message);
            }
        }
        finally { File.Delete(SemanticSearchEngine.DriverPath); }
    }

    sealed class SyncProgress(List<double> seen) : IProgress<double>
    {
        public void Report(double value) { lock (seen) seen.Add(value); }
    }

    [Fact]
    public void ProgressLines_AreParsed()
    {
        Assert.Equal(0.42, SemanticSearchEngine.TryParseProgress("PROGRESS 0.42"));
        // Values above 1 are clamped, so 1.7 gives 1.0.
        Assert.Equal(1.0, SemanticSearchEngine.TryParseProgress("PROGRESS 1.7"));
        Assert.Null(SemanticSearchEngine.TryParseProgress("PROGRESS soon"));
        Assert.Null(SemanticSearchEngine.TryParseProgress("READY"));
        // Only lines that start with PROGRESS count; any other prefix, and any text that is not a
        // number, gives null.
        Assert.Null(SemanticSearchEngine.TryParseProgress("Downloading 0.5"));
    }

    [Fact]
    public void Document_SaysWhatIsKnown_AndItsHashFollowsIt()
    {
        var d = Item("/m/a.mp4", "lake_day", "kayak on a lake");
        d.Fps = 120; d.Context.Add("Holidays"); d.AiSubjects.Add("person");
        var (title, body) = SemanticSearchEngine.BuildDocument(d);
        Assert.Equal("lake_day", title);
        // Each known fact becomes a short phrase: 12 s gives "a 12 second video", a 2:1 frame at
        // 3840x1920 is called a 360 panorama, and 120 fps counts as slow motion.
        Assert.Equal("kayak on a lake. shows person. a 12 second video. 3840x1920 360 panorama. 120 fps slow motion. " +
                     "from July 2025. in Holidays", body);
        Assert.StartsWith("title: lake_day | text: kayak", SemanticSearchEngine.FormatDocument(title, body));
        // An empty title is written as "none".
        Assert.Equal("title: none | text: a photo", SemanticSearchEngine.FormatDocument("", "a photo"));

        var h = SemanticSearchEngine.DescriptorHash(d);
        d.FileSize = 99;
        // FileSize has no effect on the hash, so a change in size alone does not trigger a new
        // embedding.
        Assert.Equal(h, SemanticSearchEngine.DescriptorHash(d));
        d.AiSubjects.Add("dog");
        // Subjects are part of the hash, so adding one makes the item count as changed.
        Assert.NotEqual(h, SemanticSearchEngine.DescriptorHash(d));
    }

    [Fact]
    public void CosineAndRank_ScoreInPercentBestFirst()
    {
        Assert.Equal(1.0, SemanticSearchEngine.Cosine([1, 2, 3], [2, 4, 6]), 6);
        Assert.Equal(0.0, SemanticSearchEngine.Cosine([1, 0], [0, 5]), 6);
        Assert.Equal(-1.0, SemanticSearchEngine.Cosine([1, 0], [-3, 0]), 6);
        // A zero vector gives 0 rather than a division by zero.
        Assert.Equal(0.0, SemanticSearchEngine.Cosine([0, 0], [1, 1]));

        // Against the query [1,0], exact [3,0] scores 100, close [4,1] scores 4/√17 ≈ 97.01, weak
        // [1,4] scores 1/√17 ≈ 24.25, far [1,9] scores 1/√82 ≈ 11.04, and opposite scores −100.
        var ranked = SemanticSearchEngine.Rank([1, 0], new (string, float[])[]
        {
            ("weak", [1, 4]), ("exact", [3, 0]), ("close", [4, 1]), ("opposite", [-1, 0]), ("far", [1, 9]),
        }, 2);
        // The limit of 2 keeps the best two, best first.
        Assert.Equal(new[] { "exact", "close" }, ranked.Select(r => r.Id));
        Assert.Equal(100, ranked[0].Score, 6);
        Assert.Equal(97.01, ranked[1].Score, 2);
        // With room for ten, weak (about 24) stays and far (about 11) is cut, so the cut-off lies
        // between those two scores.
        Assert.Equal(new[] { "exact", "close", "weak" }, SemanticSearchEngine.Rank([1, 0], new (string, float[])[]
            { ("weak", [1, 4]), ("exact", [3, 0]), ("close", [4, 1]), ("far", [1, 9]) }, 10).Select(r => r.Id));
    }

    [Fact]
    public void Srt_ParsesCrlfMultiLineAndSkipsBrokenBlocks()
    {
        var segs = TranscriptionEngine.ParseSrt("1\r\n00:00:01,500 --> 00:00:03,250\r\nhello\r\nthere\r\n\r\n" +
                                                "2\r\nbroken --> stamp\r\nx\r\n\r\n3\r\n01:02:03,500 --> 01:02:04,000\r\nbye\r\n");
        Assert.Equal(2, segs.Count);
        // Text lines within one block are joined with a space, and the CRLF endings are removed.
        Assert.Equal(new TranscriptSegment(1.5, 3.25, "hello there"), segs[0]);
        // 01:02:03,500 is 3600 + 120 + 3 + 0.5 = 3723.5 s. The block with the broken timestamp
        // between the two is skipped.
        Assert.Equal(3723.5, segs[1].StartSec, 6);
        // Writing the segments and parsing them again gives back the same list.
        Assert.Equal(segs, TranscriptionEngine.ParseSrt(TranscriptionEngine.ToSrt(segs)));
    }
}
