// Stands in for the YouTube Data API client (Google.Apis.YouTube.v3 with Google.Apis' resumable media upload), which
// NuGet does not serve here and whose servers can't be reached: the members YouTubeUpload.cs calls. An upload sends
// the file in ChunkSize pieces, with progress, into the folder DORDARIA_YOUTUBE_DIR names (default: the app-data
// folder's "youtube"), as <id>.mp4 with its metadata in <id>.json; a thumbnail is stored beside it as <id>.jpg.
// DORDARIA_YOUTUBE_KBPS, when set, limits the sending speed like a real connection.
using System.Security.Cryptography;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.YouTube.v3.Data;

namespace Google.Apis.Services
{
    public abstract class BaseClientService
    {
        public sealed class Initializer
        {
            public UserCredential? HttpClientInitializer { get; set; }
            public string ApplicationName { get; set; } = "";
        }
    }
}

namespace Google.Apis.Upload
{
    public enum UploadStatus { Starting, Uploading, Completed, Failed }

    public interface IUploadProgress
    {
        UploadStatus Status { get; }
        long BytesSent { get; }
        Exception? Exception { get; }
    }

    internal sealed record UploadProgress(UploadStatus Status, long BytesSent, Exception? Exception = null) : IUploadProgress;
}

namespace Google.Apis.YouTube.v3.Data
{
    public sealed class Video
    {
        public string? Id { get; set; }
        public VideoSnippet? Snippet { get; set; }
        public VideoStatus? Status { get; set; }
    }

    public sealed class VideoSnippet
    {
        public string? Title { get; set; }
        public string? Description { get; set; }
        public IList<string>? Tags { get; set; }
        public string? CategoryId { get; set; }
    }

    public sealed class VideoStatus
    {
        public string? PrivacyStatus { get; set; }
    }
}

namespace Google.Apis.YouTube.v3
{
    public sealed class YouTubeService : BaseClientService
    {
        public static class Scope
        {
            public const string Youtube = "https://www.googleapis.com/auth/youtube";
            public const string YoutubeUpload = "https://www.googleapis.com/auth/youtube.upload";
        }

        internal readonly UserCredential? Credential;

        public YouTubeService(Initializer initializer)
        {
            Credential = initializer.HttpClientInitializer;
            Videos = new VideosResource(this);
            Thumbnails = new ThumbnailsResource(this);
        }

        public VideosResource Videos { get; }
        public ThumbnailsResource Thumbnails { get; }

        internal static string Folder
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("DORDARIA_YOUTUBE_DIR");
                if (string.IsNullOrWhiteSpace(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordaRia", "youtube");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        internal void RequireSignIn()
        {
            if (string.IsNullOrEmpty(Credential?.Token.AccessToken))
                throw new UnauthorizedAccessException("Login Required.");
        }

        /// <summary>Copies <paramref name="src"/> to <paramref name="dest"/> chunk by chunk, reporting bytes sent after each.</summary>
        internal static async Task SendAsync(Stream src, string dest, int chunkSize, Action<long> sent, CancellationToken ct)
        {
            int.TryParse(Environment.GetEnvironmentVariable("DORDARIA_YOUTUBE_KBPS"), out int kbps);
            var part = dest + ".part";
            try
            {
                using (var dst = File.Create(part))
                {
                    var buf = new byte[Math.Max(chunkSize, 1)];
                    long total = 0;
                    while (true)
                    {
                        int n = 0, r;
                        while (n < buf.Length && (r = await src.ReadAsync(buf, n, buf.Length - n, ct).ConfigureAwait(false)) > 0) n += r;
                        if (n == 0) break;
                        await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                        if (kbps > 0) await Task.Delay((int)(n * 1000L / (kbps * 1024L)), ct).ConfigureAwait(false);
                        sent(total += n);
                        if (n < buf.Length) break;
                    }
                }
                File.Delete(dest);
                File.Move(part, dest);
            }
            finally { File.Delete(part); }
        }
    }

    public sealed class VideosResource
    {
        readonly YouTubeService _service;
        internal VideosResource(YouTubeService service) => _service = service;

        /// <summary>
        /// The part and contentType arguments are ignored here; the library sends both to the
        /// service with the upload.
        /// </summary>
        public InsertMediaUpload Insert(Video body, string part, Stream stream, string contentType) =>
            new(_service, body, stream);

        public sealed class InsertMediaUpload
        {
            readonly YouTubeService _service;
            readonly Video _body;
            readonly Stream _stream;

            internal InsertMediaUpload(YouTubeService service, Video body, Stream stream)
            {
                _service = service; _body = body; _stream = stream;
            }

            public int ChunkSize { get; set; } = 10 * 1024 * 1024;
            public Video? ResponseBody { get; private set; }
            public event Action<IUploadProgress>? ProgressChanged;

            public async Task<IUploadProgress> UploadAsync(CancellationToken cancellationToken)
            {
                IUploadProgress Report(IUploadProgress p) { ProgressChanged?.Invoke(p); return p; }
                Report(new UploadProgress(UploadStatus.Starting, 0));
                long bytes = 0;
                try
                {
                    _service.RequireSignIn();
                    string id = NewVideoId(), dir = YouTubeService.Folder;
                    await YouTubeService.SendAsync(_stream, Path.Combine(dir, id + ".mp4"), ChunkSize,
                        n => Report(new UploadProgress(UploadStatus.Uploading, bytes = n)), cancellationToken).ConfigureAwait(false);
                    var video = new Video { Id = id, Snippet = _body.Snippet, Status = _body.Status };
                    File.WriteAllText(Path.Combine(dir, id + ".json"), JsonSerializer.Serialize(video));
                    ResponseBody = video;
                    return Report(new UploadProgress(UploadStatus.Completed, bytes));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { return Report(new UploadProgress(UploadStatus.Failed, bytes, ex)); }
            }

            static string NewVideoId()
            {
                var bytes = new byte[8];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                return Convert.ToBase64String(bytes).Substring(0, 11).Replace('+', '-').Replace('/', '_');
            }
        }
    }

    public sealed class ThumbnailsResource
    {
        readonly YouTubeService _service;
        internal ThumbnailsResource(YouTubeService service) => _service = service;

        /// <summary>
        /// contentType is ignored here, unlike the library, which sends it as the upload's media
        /// type.
        /// </summary>
        public SetMediaUpload Set(string videoId, Stream stream, string contentType) => new(_service, videoId, stream);

        public sealed class SetMediaUpload
        {
            readonly YouTubeService _service;
            readonly string _videoId;
            readonly Stream _stream;

            internal SetMediaUpload(YouTubeService service, string videoId, Stream stream)
            {
                _service = service; _videoId = videoId; _stream = stream;
            }

            public async Task<IUploadProgress> UploadAsync(CancellationToken cancellationToken)
            {
                long bytes = 0;
                try
                {
                    _service.RequireSignIn();
                    string dir = YouTubeService.Folder;
                    if (!File.Exists(Path.Combine(dir, _videoId + ".json")))
                        throw new FileNotFoundException($"Video not found: {_videoId}.");
                    await YouTubeService.SendAsync(_stream, Path.Combine(dir, _videoId + ".jpg"), 1024 * 1024,
                        n => bytes = n, cancellationToken).ConfigureAwait(false);
                    return new UploadProgress(UploadStatus.Completed, bytes);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { return new UploadProgress(UploadStatus.Failed, bytes, ex); }
            }
        }
    }
}
