/*
 * Exercises media in ChatClient: image and video sends, refusals by configuration, extension and
 * size, and downloading received media and thumbnails into bob's cache with checks on size,
 * content and source URL. UploadAsync plays another HTTP client: it logs in on a raw WebSocket to
 * get a session token, then posts a multipart form. That lets media kinds ChatClient never sends,
 * and content it would refuse, reach bob. A separate class checks that a heartbeat ping goes out
 * after thirty seconds logged in.
 */
using System.Net.WebSockets;
using System.Text;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Media;
using Elvilin.Chat.Core.Protocol;
using static Elvilin.Tests.ChatWorld;

namespace Elvilin.Tests;

public class ChatMediaJobTests
{
    /// <summary>
    /// Fixed byte contents written to temporary files as the image and video payloads.
    /// </summary>
    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 1, 2, 3];
    private static readonly byte[] Mp4 = [0, 0, 0, 24, .. "ftypmp42"u8, 0, 0, 0, 0, .. "mp42isom"u8];

    private static string WriteTemp(string extension, byte[] bytes)
    {
        // Each file gets its own temporary folder and is named "file" plus the extension, so only
        // the extension differs between cases.
        var path = Path.Combine(Directory.CreateTempSubdirectory("chat-media-").FullName, "file" + extension);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task SendImageUploadsItAndThePeerReceivesAnImage()
    {
        await using var world = await StartAsync("alice", "bob");
        var alice = await world.LoginAsync("alice");
        var bob = await world.LoginAsync("bob");
        await alice.SendImageAsync("bob", WriteTemp(".png", Png));
        await Eventually(async () => (await bob.LoadLocalHistoryAsync("alice")).Count == 1);
        var received = (await bob.LoadLocalHistoryAsync("alice")).Single();
        Assert.Equal((ChatMessageKind.Image, "[图片]"), (received.Kind, received.Text));
        // The remote URL must sit under the HTTP base built from the WebSocket URL, followed by
        // /media/.
        Assert.StartsWith(ChatMediaService.BuildHttpBaseUrl(world.WebSocketUrl) + "/media/", received.Media!.RemoteUrl);
        Assert.Equal(ChatMessageKind.Image, Assert.Single(await alice.LoadLocalHistoryAsync("bob")).Kind);

        var host = world.Host("alice");
        // With attachments turned off, the same image sent as support is refused with this
        // message.
        host.AllowAttachments = false;
        var support = world.Client(host);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => support.SendImageAsync("bob", WriteTemp(".png", Png), isSupport: true));
        Assert.Equal("当前配置不允许发送附件", refused.Message);
    }

    [Fact]
    public async Task SendVideoUploadsAnMp4AndRefusesWrongEmptyOrLargeFiles()
    {
        await using var world = await StartAsync("alice", "bob");
        var alice = await world.LoginAsync("alice");
        var bob = await world.LoginAsync("bob");
        await alice.SendVideoAsync("bob", WriteTemp(".mp4", Mp4));
        await Eventually(async () => (await bob.LoadLocalHistoryAsync("alice")).Any(m => m.Kind == ChatMessageKind.Video && m.Text == "[视频]"));
        var large = WriteTemp(".mp4", Mp4);
        // The file is grown to one byte over 15 MB.
        using (var stream = File.OpenWrite(large)) stream.SetLength(15L * 1024 * 1024 + 1);
        // The .avi file has the same content as an accepted one, so it is refused by extension
        // alone; empty and oversized files share one message.
        foreach (var (path, message) in new[] { (WriteTemp(".avi", Mp4), "当前仅支持 MP4/MOV/M4V 视频"), (WriteTemp(".mp4", []), "视频不存在或超过 15 MB"), (large, "视频不存在或超过 15 MB") })
            Assert.Equal(message, (await Assert.ThrowsAsync<InvalidOperationException>(() => alice.SendVideoAsync("bob", path))).Message);
    }

    [Fact]
    public async Task MediaAndThumbnailsAreDownloadedCheckedAndStored()
    {
        await using var world = await StartAsync("alice", "bob", "carol");
        // This client's processor gives alice's image a thumbnail, which the thumbnail check below
        // relies on.
        var alice = world.Client(world.Host("alice"), new ThumbnailingImageProcessor());
        await alice.ConnectAsync();
        await Eventually(() => alice.Status == ChatConnectionStatus.LoggedIn);
        var bob = await world.LoginAsync("bob");
        await alice.SendImageAsync("bob", WriteTemp(".png", Png));
        // A .mov file is accepted as video.
        await alice.SendVideoAsync("bob", WriteTemp(".mov", Mp4));
        // Carol uploads directly: a voice note, then text content labelled image/png.
        await UploadAsync(world, "carol", "bob", "voice", "ID3 voice note"u8.ToArray(), "audio/mpeg");
        await UploadAsync(world, "carol", "bob", "image", "not an image"u8.ToArray(), "image/png");
        // Two conversations are expected, one with alice and one with carol.
        await Eventually(async () => (await bob.LoadConversationsAsync()).Count == 2 && (await bob.LoadLocalHistoryAsync("alice")).Count == 2);
        // Only carol's first message, the voice note, is cached here; the forged image is kept for
        // the refusal below.
        foreach (var message in (await bob.LoadLocalHistoryAsync("alice")).Concat((await bob.LoadLocalHistoryAsync("carol")).Take(1)))
        {
            var cached = await bob.EnsureMediaCachedAsync(message);
            // The recorded SizeBytes must match the bytes on disk.
            Assert.Equal(File.ReadAllBytes(cached.Media!.LocalPath).Length, cached.Media.SizeBytes);
        }
        Assert.All(await bob.LoadLocalHistoryAsync("alice"), m => Assert.True(File.Exists(m.Media!.LocalPath)));
        // The upload types "voice" and "image" arrive as Audio and Image kinds, in upload order.
        Assert.Equal([ChatMessageKind.Audio, ChatMessageKind.Image], (await bob.LoadLocalHistoryAsync("carol")).Select(m => m.Kind));

        var image = (await bob.LoadLocalHistoryAsync("alice")).Single(m => m.Kind == ChatMessageKind.Image);
        // The thumbnail equals the whole image because alice's processor sent the image as its own
        // thumbnail.
        Assert.Equal(Png, File.ReadAllBytes((await bob.EnsureThumbnailCachedAsync(image)).Media!.LocalThumbPath));
        var forged = (await bob.LoadLocalHistoryAsync("carol")).Last();
        // Content that does not match its image type is refused on download.
        Assert.Equal("聊天媒体文件格式无效", (await Assert.ThrowsAsync<InvalidDataException>(() => bob.EnsureMediaCachedAsync(forged))).Message);
        // Clearing LocalPath forces a download, and a URL outside the server's media base is
        // refused.
        var elsewhere = image with { Media = image.Media! with { RemoteUrl = "http://media.example.invalid/a.png", LocalPath = "" } };
        await Assert.ThrowsAsync<InvalidDataException>(() => bob.EnsureMediaCachedAsync(elsewhere));
    }

    /// <summary>
    /// Uploads a file as the server's HTTP clients do, for media kinds ChatClient itself never sends.
    /// </summary>
    private static async Task UploadAsync(ChatWorld world, string from, string to, string type, byte[] bytes, string contentType)
    {
        // The codec uses the sender's host settings to build the login frame and decode the reply.
        var codec = new ChatProtocolCodec(world.Host(from), new ChatCrypto());
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(world.WebSocketUrl, default);
        await socket.SendAsync(Encoding.UTF8.GetBytes(codec.BuildLogin()), WebSocketMessageType.Text, true, default);
        var buffer = new byte[4096];
        // The first received frame is expected to hold the login reply, and its session id becomes
        // the X-Token header.
        var reply = await socket.ReceiveAsync(buffer, default);
        var session = codec.DecodeSessionId(codec.Decode(Encoding.UTF8.GetString(buffer, 0, reply.Count))!.Json);
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new(contentType);
        // The form fields are to, type and the file itself.
        using var form = new MultipartFormDataContent { { new StringContent(to), "to" }, { new StringContent(type), "type" }, { file, "file", "upload.bin" } };
        using var request = new HttpRequestMessage(HttpMethod.Post, ChatMediaService.BuildHttpBaseUrl(world.WebSocketUrl) + "/upload") { Content = form };
        request.Headers.Add("X-Token", session);
        using var http = new HttpClient();
        (await http.SendAsync(request)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A host's own processor that sends the image itself as its thumbnail.
    /// </summary>
    private sealed class ThumbnailingImageProcessor : IChatImageProcessor
    {
        public async Task<ChatPreparedImage> PrepareImageAsync(string imagePath, string cacheDirectory, CancellationToken ct = default)
        {
            var image = await new BasicChatImageProcessor().PrepareImageAsync(imagePath, cacheDirectory, ct);
            // The prepared image's bytes are reused as its thumbnail.
            return image with { ThumbBytes = image.ImageBytes };
        }
    }
}

public class ChatHeartbeatJobTests
{
    [Fact]
    public async Task APingGoesOutEveryThirtySecondsWhileLoggedIn()
    {
        await using var world = await StartAsync("alice");
        await world.LoginAsync("alice");
        // Wait the full thirty seconds, then poll until exactly one ping has been counted.
        await Task.Delay(TimeSpan.FromSeconds(30));
        await Eventually(() => world.Seen("alice ping") == 1);
    }
}
