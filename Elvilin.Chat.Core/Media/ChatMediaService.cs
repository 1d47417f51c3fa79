/*
 * Moves chat media between local disk and the chat server's HTTP endpoint, which is derived from
 * the host's WebSocket URL. Uploads post a multipart form carrying the current session token and
 * turn the JSON reply into a ChatUploadResult. Downloads go through DownloadAsync, which keeps
 * URLs on the chat server, writes into a per-user cache keyed by a hash, and checks size and
 * leading bytes before a file is kept. SetSessionId must supply a non-blank token before uploads
 * can succeed; downloads still run without one but send no token header.
 */
using System.Buffers;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Elvilin.Chat.Core.Contracts;

namespace Elvilin.Chat.Core.Media;

public sealed class ChatMediaService
{
    /// <summary>
    /// Download cap for images, 10 × 1024 × 1024 = 10,485,760 bytes; DownloadAsync also applies it
    /// to any type that is not audio or video.
    /// </summary>
    private const long MaxImageBytes = 10L * 1024 * 1024;
    /// <summary>
    /// Download cap for audio, 33,554,432 bytes.
    /// </summary>
    private const long MaxAudioBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Shared cap of 15,728,640 bytes, used both for video uploads and for video downloads.
    /// </summary>
    private const long MaxVideoBytes = 15L * 1024 * 1024;
    private readonly IChatHostContext _host;
    private readonly IChatImageProcessor _imageProcessor;
    /// <summary>
    /// Optional; when absent, video uploads are sent without a thumb part.
    /// </summary>
    private readonly IChatVideoThumbnailer? _videoThumbnailer;
    private readonly HttpClient _http;
    /// <summary>
    /// An empty value makes both upload methods fail before any I/O, and makes downloads omit the
    /// X-Token header.
    /// </summary>
    private string _sessionId = "";

    public ChatMediaService(
        IChatHostContext host,
        IChatImageProcessor imageProcessor,
        HttpClient? http = null,
        IChatVideoThumbnailer? videoThumbnailer = null)
    {
        _host = host;
        _imageProcessor = imageProcessor;
        _videoThumbnailer = videoThumbnailer;
        // The default client does not follow redirects, so a 3xx reply reaches the status checks
        // below instead of being followed to another host. It also allows 120 seconds per request.
        _http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(120) };
    }

    /// <summary>
    /// A null argument is stored as empty, which the upload methods treat as logged out.
    /// </summary>
    public void SetSessionId(string? sessionId) => _sessionId = sessionId ?? "";

    public async Task<ChatUploadResult> UploadImageAsync(
        string peerId,
        string imagePath,
        IProgress<double>? progress = null,
        CancellationToken ct = default,
        string? ownerUserId = null)
    {
        // The token is read once, so a concurrent SetSessionId call cannot change it partway
        // through this upload.
        var sessionId = _sessionId;
        if (string.IsNullOrWhiteSpace(sessionId)) return Failure("未登录或缺少聊天上传会话");

        var cacheDir = ResolveUserMediaCacheDirectory(ownerUserId);
        // The processor produces the bytes, MIME type and file name sent to the server, plus the
        // local copies returned in the result.
        var prepared = await _imageProcessor.PrepareImageAsync(imagePath, cacheDir, ct)
            .ConfigureAwait(false);
        var url = BuildHttpBaseUrl(_host.WebSocketUrl) + "/upload";
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(peerId), "to");
        form.Add(new StringContent("image"), "type");
        using var imageContent = new ByteArrayContent(prepared.ImageBytes);
        imageContent.Headers.ContentType = new MediaTypeHeaderValue(prepared.MimeType);
        form.Add(imageContent, "file", prepared.FileName);
        // The thumb part is added only when the processor produced a non-empty thumbnail. It is
        // disposed together with the form.
        if (prepared.ThumbBytes is { Length: > 0 })
        {
            var thumbContent = new ByteArrayContent(prepared.ThumbBytes);
            thumbContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            form.Add(thumbContent, "thumb", "thumb.jpg");
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        request.Headers.TryAddWithoutValidation("X-Token", sessionId);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // Rejected before the body is read. With the default handler, redirects arrive here as
        // plain responses.
        if ((int)response.StatusCode is >= 300 and < 400) return Failure("聊天媒体上传不允许重定向");
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return Failure($"HTTP {(int)response.StatusCode}: {text}");
        }

        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // The code must be a JSON number that fits in Int32. If it is missing, a string, or too
        // large, it becomes -1 and the upload is reported as failed.
        var code = root.TryGetProperty("code", out var codeElement) && codeElement.ValueKind == JsonValueKind.Number && codeElement.TryGetInt32(out var parsedCode)
            ? parsedCode
            : -1;
        // The server's msg is used when present. A msg that is present but not a string makes
        // GetString throw rather than fall back.
        if (code != 0) return Failure(root.TryGetProperty("msg", out var msg) ? msg.GetString() ?? "上传失败" : "上传失败");

        var mediaType = "image";
        var mediaUrl = GetString(root, "url");
        var mediaThumb = GetString(root, "thumb");
        // Top-level url and thumb serve as defaults, and a nested media object overrides each
        // field it carries as a string.
        if (root.TryGetProperty("media", out var media) && media.ValueKind == JsonValueKind.Object)
        {
            mediaType = GetString(media, "type", mediaType);
            mediaUrl = GetString(media, "url", mediaUrl);
            mediaThumb = GetString(media, "thumb", mediaThumb);
        }
        // Progress is reported only once, as complete, after the server accepts the upload.
        progress?.Report(1);
        return new ChatUploadResult(
            true,
            "",
            mediaType,
            mediaUrl,
            mediaThumb,
            GetString(root, "msg", "[图片]"),
            DateTimeOffset.FromUnixTimeSeconds(GetInt64(root, "ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds())),
            prepared.LocalPath,
            prepared.LocalThumbPath);
    }

    public async Task<ChatMedia> EnsureCachedAsync(
        ChatMedia media,
        string? ownerUserId = null,
        CancellationToken ct = default)
    {
        // Both checks throw instead of returning a value, so callers must be ready for exceptions,
        // unlike the upload methods.
        if (string.IsNullOrWhiteSpace(media.RemoteUrl))
            throw new InvalidOperationException("聊天媒体地址为空");
        var normalizedType = NormalizeMediaType(media.MediaType);
        if (normalizedType is not ("image" or "audio" or "video"))
            throw new InvalidOperationException("不支持的聊天媒体类型");
        var cacheDir = ResolveUserMediaCacheDirectory(ownerUserId);
        // The token and URL are captured once, so the main download and the thumbnail download use
        // the same values.
        var sessionId = _sessionId;
        var wsUrl = _host.WebSocketUrl;
        Directory.CreateDirectory(cacheDir);
        var local = await DownloadAsync(media.RemoteUrl, normalizedType, cacheDir, sessionId, wsUrl, ct)
            .ConfigureAwait(false);
        var localThumb = media.LocalThumbPath;
        // Only images get a separate thumbnail download. For other types the existing
        // LocalThumbPath is kept as it was.
        if (normalizedType == "image" && !string.IsNullOrWhiteSpace(media.ThumbUrl))
        {
            try
            {
                // A missing or expired thumbnail does not fail the cached media.
                localThumb = await DownloadAsync(
                    media.ThumbUrl, "image", cacheDir, sessionId, wsUrl, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException) { localThumb = ""; }
            catch (InvalidDataException) { localThumb = ""; }
        }
        // The size is taken from the cached file on disk, not from the media record or the
        // response headers.
        var size = new FileInfo(local).Length;
        return media with
        {
            MediaType = normalizedType,
            LocalPath = local,
            LocalThumbPath = localThumb,
            SizeBytes = size
        };
    }

    public async Task<ChatMedia> EnsureThumbnailCachedAsync(
        ChatMedia media,
        string? ownerUserId = null,
        CancellationToken ct = default)
    {
        // Returns the record unchanged when it is not an image, has no thumbnail URL, or already
        // points to a thumbnail file that exists. Only in the remaining case does it download.
        if (NormalizeMediaType(media.MediaType) != "image" || string.IsNullOrWhiteSpace(media.ThumbUrl))
            return media;
        if (!string.IsNullOrWhiteSpace(media.LocalThumbPath) && File.Exists(media.LocalThumbPath))
            return media;
        var cacheDir = ResolveUserMediaCacheDirectory(ownerUserId);
        Directory.CreateDirectory(cacheDir);
        // Unlike EnsureCachedAsync, a failure here is not caught and propagates to the caller.
        var local = await DownloadAsync(
            media.ThumbUrl, "image", cacheDir, _sessionId, _host.WebSocketUrl, ct)
            .ConfigureAwait(false);
        return media with { LocalThumbPath = local };
    }

    public async Task<ChatUploadResult> UploadVideoAsync(
        string peerId, string videoPath, CancellationToken ct = default, string? ownerUserId = null)
    {
        var sessionId = _sessionId;
        if (string.IsNullOrWhiteSpace(sessionId)) return VideoFailure("未登录或缺少聊天上传会话");
        var file = new FileInfo(videoPath);
        // An empty file is rejected along with missing files and files larger than MaxVideoBytes.
        if (!file.Exists || file.Length == 0 || file.Length > MaxVideoBytes) return VideoFailure("视频不存在或超过 15 MB");
        if (!new[] { ".mp4", ".mov", ".m4v" }.Contains(file.Extension, StringComparer.OrdinalIgnoreCase))
            return VideoFailure("当前仅支持 MP4/MOV/M4V 视频");

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(peerId), "to");
        form.Add(new StringContent("video"), "type");
        // The whole file is read into memory; the size check above caps this at 15,728,640 bytes.
        using var content = new ByteArrayContent(await File.ReadAllBytesAsync(videoPath, ct).ConfigureAwait(false));
        // The content type and file name are fixed no matter which of the three allowed extensions
        // the file has.
        content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
        form.Add(content, "file", "video.mp4");
        ChatVideoThumbnail? thumbnail = null;
        if (_videoThumbnailer is not null)
        {
            thumbnail = await _videoThumbnailer.GenerateAsync(
                videoPath, ResolveUserMediaCacheDirectory(ownerUserId), ct).ConfigureAwait(false);
            // A thumbnailer that returns null just leaves out the thumb part; the upload still
            // goes ahead.
            if (thumbnail is not null)
            {
                var thumbContent = new ByteArrayContent(thumbnail.Bytes);
                thumbContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                form.Add(thumbContent, "thumb", "thumb.jpg");
            }
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, BuildHttpBaseUrl(_host.WebSocketUrl) + "/upload")
        { Content = form };
        request.Headers.TryAddWithoutValidation("X-Token", sessionId);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if ((int)response.StatusCode is >= 300 and < 400)
            return VideoFailure("聊天媒体上传不允许重定向");
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return VideoFailure($"HTTP {(int)response.StatusCode}: {text}");
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // Unlike the image path, the code is read as Int64, so any numeric value other than 0,
        // including a missing code (-1), is a failure.
        if (GetInt64(root, "code", -1) != 0) return VideoFailure(GetString(root, "msg", "上传失败"));
        // Falls back to the root object, so url and thumb are read from media first and then from
        // the top level.
        var media = root.TryGetProperty("media", out var value) && value.ValueKind == JsonValueKind.Object ? value : root;
        return new ChatUploadResult(
            true, "", "video", GetString(media, "url", GetString(root, "url", "")),
            GetString(media, "thumb", GetString(root, "thumb", "")), GetString(root, "msg", "[视频]"),
            DateTimeOffset.FromUnixTimeSeconds(GetInt64(root, "ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds())),
            videoPath, thumbnail?.LocalPath ?? "");
    }

    public static Uri ResolveMediaUri(Uri wsUrl, string remoteUrl)
    {
        if (string.IsNullOrWhiteSpace(remoteUrl)) throw new InvalidDataException("聊天媒体地址为空");
        // The trailing slash makes relative paths resolve under the server root. For example,
        // files/a.jpg and /files/a.jpg both end up directly under the base.
        var baseUri = new Uri(BuildHttpBaseUrl(wsUrl) + "/", UriKind.Absolute);
        if (!Uri.TryCreate(baseUri, remoteUrl.Trim(), out var uri) || !uri.IsAbsoluteUri)
            throw new InvalidDataException("聊天媒体地址无效");
        // Absolute URLs must match the base exactly on scheme, host (ignoring case) and port, and
        // may carry no user info. Anything else is rejected before any request is sent.
        if (uri.Scheme != baseUri.Scheme || !uri.Host.Equals(baseUri.Host, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != baseUri.Port || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException("聊天媒体地址不属于当前聊天服务");
        return uri;
    }

    public static string BuildHttpBaseUrl(Uri wsUrl)
    {
        // wss maps to https and any other scheme maps to http. The host and port are kept, and the
        // path, query and fragment are dropped. For example, a wss URL with path /ws and a query
        // becomes an https origin on the same host and port.
        var builder = new UriBuilder(wsUrl)
        {
            Scheme = wsUrl.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase) ? "https" : "http",
            Path = "",
            Query = "",
            Fragment = ""
        };
        // The trailing slash is trimmed so callers can append paths like /upload directly.
        return builder.Uri.ToString().TrimEnd('/');
    }

    private async Task<string> DownloadAsync(
        string remoteUrl, string mediaType, string cacheDir, string sessionId, Uri wsUrl, CancellationToken ct)
    {
        var uri = ResolveMediaUri(wsUrl, remoteUrl);
        var extension = SafeExtension(uri, mediaType);
        // The type is part of the key, so the same URL cached as image and as audio gets two
        // separate files. Lowercase SHA-256 hex gives a 64-character name.
        var keyText = mediaType + "\n" + uri.AbsoluteUri;
        var key = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(keyText))).ToLowerInvariant();
        var target = Path.Combine(cacheDir, key + extension);
        // A cached file is reused only if it is non-empty and its leading bytes pass validation. A
        // file that fails validation is deleted and downloaded again.
        if (File.Exists(target) && new FileInfo(target).Length > 0)
        {
            try
            {
                // There is no stored response type for a cached file, so only the byte signature
                // is checked.
                await ValidateMediaFileAsync(target, mediaType, null, ct).ConfigureAwait(false);
                return target;
            }
            catch (InvalidDataException)
            {
                File.Delete(target);
            }
        }
        // Each attempt writes to its own uniquely named temporary file. Concurrent downloads of
        // the same key therefore never share a partial file.
        var temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (!string.IsNullOrWhiteSpace(sessionId))
                request.Headers.TryAddWithoutValidation("X-Token", sessionId);
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if ((int)response.StatusCode is >= 300 and < 400)
                throw new InvalidDataException("聊天媒体下载不允许重定向");
            // Non-2xx statuses throw HttpRequestException, which EnsureCachedAsync tolerates only
            // for thumbnails.
            response.EnsureSuccessStatusCode();
            var limit = mediaType == "audio" ? MaxAudioBytes : mediaType == "video" ? MaxVideoBytes : MaxImageBytes;
            // A declared length over the limit is rejected before the body is read. The running
            // count below still guards against bodies that are unlabelled or mislabelled.
            if (response.Content.Headers.ContentLength is { } declaredLength && declaredLength > limit)
                throw new InvalidDataException("聊天媒体文件超过大小限制");
            long total = 0;
            await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536];
                while (true)
                {
                    var count = await input.ReadAsync(buffer, ct).ConfigureAwait(false);
                    if (count == 0) break;
                    total += count;
                    // The check runs before each write, so at most limit bytes ever reach the
                    // temporary file.
                    if (total > limit) throw new InvalidDataException("聊天媒体文件超过大小限制");
                    await output.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                }
                await output.FlushAsync(ct).ConfigureAwait(false);
            }
            // Checked after the streams close, so an empty body leaves only the temporary file for
            // the finally block to delete.
            if (total == 0) throw new InvalidDataException("聊天媒体文件为空");
            await ValidateMediaFileAsync(
                temporary, mediaType, response.Content.Headers.ContentType?.MediaType, ct).ConfigureAwait(false);
            // Without overwrite, a target created by a concurrent download makes Move throw
            // IOException, which the handler below turns into reusing that file.
            File.Move(temporary, target, overwrite: false);
            return target;
        }
        catch (IOException) when (File.Exists(target))
        {
            await ValidateMediaFileAsync(target, mediaType, null, ct).ConfigureAwait(false);
            return target;
        }
        finally
        {
            // Cleanup failures are ignored, so they never hide the result or the original
            // exception.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { }
        }
    }

    private static async Task ValidateMediaFileAsync(
        string path, string mediaType, string? responseType, CancellationToken ct)
    {
        // The response type check is skipped when there is none. Generic octet-stream types are
        // accepted for every media type.
        if (!string.IsNullOrWhiteSpace(responseType))
        {
            var responseOctetStream = responseType == "application/octet-stream" ||
                                      responseType == "binary/octet-stream";
            var responseMediaMatches = mediaType == "image"
                ? responseType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                : mediaType == "audio"
                    ? responseType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
                    : mediaType == "video" && responseType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
            if (!responseOctetStream && !responseMediaMatches)
                throw new InvalidDataException("聊天媒体响应类型不匹配");
        }
        // At most 32 leading bytes are read. Each signature first checks that enough bytes came
        // back, so a 2-byte file can only match the two-byte checks.
        var header = new byte[32];
        await using var stream = File.OpenRead(path);
        var count = await stream.ReadAsync(header, ct).ConfigureAwait(false);
        var valid = mediaType switch
        {
            "image" => count >= 3 && header[0] == 0xff && header[1] == 0xd8 && header[2] == 0xff
                || count >= 8 && header.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
                || count >= 6 && System.Text.Encoding.ASCII.GetString(header, 0, 3) == "GIF"
                || count >= 12 && System.Text.Encoding.ASCII.GetString(header, 0, 4) == "RIFF" && System.Text.Encoding.ASCII.GetString(header, 8, 4) == "WEBP"
                || count >= 2 && System.Text.Encoding.ASCII.GetString(header, 0, 2) == "BM",
            "audio" => count >= 3 && System.Text.Encoding.ASCII.GetString(header, 0, 3) == "ID3"
                || count >= 2 && header[0] == 0xff && (header[1] & 0xe0) == 0xe0
                || count >= 12 && System.Text.Encoding.ASCII.GetString(header, 4, 4) == "ftyp"
                || count >= 12 && System.Text.Encoding.ASCII.GetString(header, 0, 4) == "RIFF" && System.Text.Encoding.ASCII.GetString(header, 8, 4) == "WAVE"
                || count >= 4 && System.Text.Encoding.ASCII.GetString(header, 0, 4) == "OggS"
                || count >= 4 && header.AsSpan(0, 4).SequenceEqual(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }),
            "video" => count >= 12 && System.Text.Encoding.ASCII.GetString(header, 4, 4) == "ftyp",
            _ => false
        };
        if (!valid) throw new InvalidDataException("聊天媒体文件格式无效");
    }

    /// <summary>
    /// Falls back to the host's current user when no owner is given, so callers can cache media on
    /// behalf of another account.
    /// </summary>
    private string ResolveUserMediaCacheDirectory(string? ownerUserId = null) =>
        Path.Combine(ResolveUserDirectory(_host.DataDirectory, ownerUserId ?? _host.CurrentUserId), "media_cache");

    /// <summary>
    /// The per-user folder, shared with the user's ChatRepository database.
    /// </summary>
    internal static string ResolveUserDirectory(string dataDirectory, string userId)
    {
        // Trimming and upper-casing make IDs that differ only in surrounding spaces or in case
        // share one folder. A blank ID maps to a fixed placeholder.
        var owner = userId.Trim();
        if (owner.Length == 0) owner = "__anonymous__";
        var digest = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(owner.ToUpperInvariant()))).ToLowerInvariant();
        // Only the first 16 hex characters (64 bits of the hash) name the folder.
        return Path.Combine(dataDirectory, "chat", "users", digest[..16]);
    }

    /// <summary>
    /// Maps known aliases onto image, audio or video. Anything else becomes empty, which
    /// EnsureCachedAsync rejects and EnsureThumbnailCachedAsync treats as not an image.
    /// </summary>
    private static string NormalizeMediaType(string value) =>
        value.Trim().ToLowerInvariant() switch
        {
            "image" or "photo" => "image",
            "audio" or "voice" or "voice_message" or "voicemessage" => "audio",
            "video" => "video",
            _ => ""
        };

    private static string SafeExtension(Uri uri, string mediaType)
    {
        // The extension comes from the URL path and is kept only if it is allowed for the type.
        // For example, an image URL ending in .php is cached as .jpg. The content is still checked
        // separately by signature.
        var extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        var allowed = mediaType == "video"
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".m4v" }
            : mediaType == "audio"
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".m4a", ".mp3", ".aac", ".wav", ".ogg", ".opus", ".webm" }
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp" };
        return allowed.Contains(extension) ? extension : mediaType == "video" ? ".mp4" : mediaType == "audio" ? ".m4a" : ".jpg";
    }

    /// <summary>
    /// Falls back when the property is missing or is not a JSON string. That includes JSON null and
    /// numbers.
    /// </summary>
    private static string GetString(JsonElement root, string name, string fallback = "") =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Falls back when the property is missing, is not a number, or does not fit in a 64-bit
    /// integer.
    /// </summary>
    private static long GetInt64(JsonElement root, string name, long fallback) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var parsed)
            ? parsed
            : fallback;

    /// <summary>
    /// Builds an unsuccessful result that carries only the message and the current time; every
    /// other text field is empty.
    /// </summary>
    internal static ChatUploadResult Failure(string message) =>
        new(false, message, "", "", "", "", DateTimeOffset.UtcNow, "", "");

    /// <summary>
    /// Produces the same shape of unsuccessful result, for the video upload path.
    /// </summary>
    internal static ChatUploadResult VideoFailure(string message) =>
        new(false, message, "", "", "", "", DateTimeOffset.UtcNow, "", "");
}
