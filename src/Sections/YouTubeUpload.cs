/*
 * Stores OAuth client settings as indented JSON in the local app data folder, authorizes against
 * Google with them and a file-backed token cache, and uploads videos and thumbnails through the
 * YouTube API. Load returns empty credentials on any read or parse failure, and AuthorizeAsync
 * rejects incomplete credentials before any network step. UploadVideoAsync builds the Video body
 * with BuildVideoRequest, sends the file in resumable chunks while reporting fractional progress,
 * and returns the new video ID, which is the kind of ID SetThumbnailAsync takes. Upload failures
 * other than cancellation reach callers as InvalidOperationException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using Google.Apis.YouTube.v3;

namespace DordaRia.Sections;

/// <summary>YouTube Data API config holder (client id + secret from OAuth client JSON).</summary>
public sealed class OAuthCredentials
{
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    /// <summary>
    /// A whitespace-only value counts as missing, so a half-filled settings file still makes
    /// AuthorizeAsync throw.
    /// </summary>
    public bool IsComplete    => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
}

/// <summary>
/// Google "installed app" OAuth. Credentials live in %LocalAppData%\DordaRia\youtube-oauth.json;
/// the cached refresh token lives in %LocalAppData%\DordaRia\youtube-token\.
/// Install flow opens a browser the first time and listens on a loopback port for the redirect, so
/// the user never needs to paste anything. Tokens refresh automatically after that.
/// </summary>
public static class YouTubeAuth
{
    /// <summary>
    /// These paths are recomputed on every access; only Save creates the folder, and Load never
    /// creates it.
    /// </summary>
    public static string AppDataDir  => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordaRia");
    public static string CredentialsPath => Path.Combine(AppDataDir, "youtube-oauth.json");
    public static string TokenStorePath  => Path.Combine(AppDataDir, "youtube-token");

    public static readonly string[] Scopes = { YouTubeService.Scope.YoutubeUpload, YouTubeService.Scope.Youtube };
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Creates the folder first because WriteAllText does not create missing directories, then
    /// overwrites any previous settings file.
    /// </summary>
    public static void Save(OAuthCredentials creds)
    {
        ArgumentNullException.ThrowIfNull(creds);
        Directory.CreateDirectory(AppDataDir);
        File.WriteAllText(CredentialsPath, JsonSerializer.Serialize(creds, JsonOptions));
    }

    /// <summary>
    /// A missing file, a JSON null literal and any exception, such as an unreadable or malformed
    /// file, all yield empty credentials, so callers check IsComplete rather than catching
    /// exceptions.
    /// </summary>
    public static OAuthCredentials Load()
    {
        try
        {
            if (!File.Exists(CredentialsPath)) return new OAuthCredentials();
            return JsonSerializer.Deserialize<OAuthCredentials>(File.ReadAllText(CredentialsPath))
                   ?? new OAuthCredentials();
        }
        catch { return new OAuthCredentials(); }
    }

    public static async Task<UserCredential> AuthorizeAsync(OAuthCredentials creds, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(creds);
        if (!creds.IsComplete) throw new InvalidOperationException("YouTube client ID / secret are not set.");
        var secrets = new ClientSecrets { ClientId = creds.ClientId, ClientSecret = creds.ClientSecret };
        // The "DordaRia" user key names the token entry in the FileDataStore, and fullPath: true
        // uses TokenStorePath as an absolute folder instead of one relative to the application
        // data folder.
        return await Google.Apis.Auth.OAuth2.GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets, Scopes, "DordaRia", ct, new FileDataStore(TokenStorePath, fullPath: true));
    }
}

public sealed class VideoMetadata
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string[] Tags { get; set; } = Array.Empty<string>();
    public string PrivacyStatus { get; set; } = "unlisted"; // "public" | "unlisted" | "private"
}

/// <summary>Small helpers around the YouTube Videos.insert + Thumbnails.set resumable uploads.</summary>
public static class YouTubeUpload
{
    public static Google.Apis.YouTube.v3.Data.Video BuildVideoRequest(VideoMetadata meta)
    {
        ArgumentNullException.ThrowIfNull(meta);
        return new Google.Apis.YouTube.v3.Data.Video
        {
            Snippet = new Google.Apis.YouTube.v3.Data.VideoSnippet
            {
                Title      = meta.Title,
                Description = meta.Description,
                Tags       = meta.Tags is { Length: > 0 } ? new List<string>(meta.Tags) : null,
                CategoryId = "28", // Science & Technology
            },
            Status = new Google.Apis.YouTube.v3.Data.VideoStatus { PrivacyStatus = meta.PrivacyStatus },
        };
    }

    /// <summary>
    /// Uploads a video file as a resumable upload. <see cref="IProgress{T}"/> fires with 0..1 as
    /// bytes are sent. Returns the new YouTube video ID.
    /// </summary>
    public static async Task<string> UploadVideoAsync(
        YouTubeService svc,
        string filePath,
        VideoMetadata meta,
        IProgress<double> progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(svc);
        ArgumentNullException.ThrowIfNull(meta);
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("Video file not found.", filePath);
        if (string.IsNullOrWhiteSpace(meta.Title))
            throw new InvalidOperationException("Give the video a title first.");

        var body = BuildVideoRequest(meta);
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The "snippet,status" part list matches the Snippet and Status that BuildVideoRequest
        // fills.
        var insert = svc.Videos.Insert(body, "snippet,status", fs, "video/mp4");
        // 8 * 1024 * 1024 is 8,388,608 bytes per request.
        insert.ChunkSize = 8 * 1024 * 1024; // 8 MB chunks
        Exception? uploadError = null;
        // While uploading it reports BytesSent divided by file length, for example 16,777,216 of
        // 33,554,432 bytes gives 0.5, clamped to the 0..1 range; on a failed status it keeps the
        // exception so the message built after UploadAsync returns can use it.
        insert.ProgressChanged += p =>
        {
            if (p.Status == UploadStatus.Uploading && fs.Length > 0)
                progress?.Report(Math.Clamp((double)p.BytesSent / fs.Length, 0, 1));
            else if (p.Status == UploadStatus.Starting)
                progress?.Report(0);
            else if (p.Status == UploadStatus.Failed) uploadError = p.Exception;
        };
        Google.Apis.Upload.IUploadProgress result;
        try
        {
            result = await insert.UploadAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Upload failed: {ex.Message} Check your internet connection and try again.", ex);
        }

        // UploadAsync can finish with a failed status without throwing; the message prefers the
        // exception kept by the handler, then the result's, then a fixed fallback.
        if (result.Status == UploadStatus.Failed)
        {
            var msg = uploadError?.Message ?? result.Exception?.Message ?? "unknown error";
            throw new InvalidOperationException($"Upload failed: {msg} Check your internet connection and try again.", uploadError ?? result.Exception);
        }
        // An upload that finishes without returning a video ID is treated as a failure.
        var videoId = insert.ResponseBody?.Id;
        if (string.IsNullOrEmpty(videoId))
            throw new InvalidOperationException("Upload finished but YouTube didn't return a video ID. Try again.");

        // The final report of 1 marks completion even when the last chunk's report stayed below 1.
        progress?.Report(1);
        return videoId;
    }

    public static async Task SetThumbnailAsync(YouTubeService svc, string videoId, string jpgPath, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(svc);
        if (string.IsNullOrWhiteSpace(videoId)) throw new ArgumentException("Missing video ID.", nameof(videoId));
        if (string.IsNullOrWhiteSpace(jpgPath) || !File.Exists(jpgPath)) throw new FileNotFoundException("Thumbnail image not found.", jpgPath);

        // FileShare.Read lets other readers keep the image open during the upload.
        using var fs = new FileStream(jpgPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var set = svc.Thumbnails.Set(videoId, fs, "image/jpeg");
        try
        {
            var result = await set.UploadAsync(ct).ConfigureAwait(false);
            if (result.Status == UploadStatus.Failed)
            {
                var err = result.Exception?.Message ?? "unknown error";
                throw new InvalidOperationException($"Thumbnail upload failed: {err} You can set it later on YouTube Studio.", result.Exception);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Thumbnail upload failed: {ex.Message} You can set it later on YouTube Studio.", ex);
        }
    }
}
