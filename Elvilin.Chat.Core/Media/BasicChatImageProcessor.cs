using System.Security.Cryptography;

namespace Elvilin.Chat.Core.Media;

/// <summary>
/// The default image processor: no re-encoding and no thumbnail. It checks the file and copies it
/// into the cache, so a sent image keeps a local copy.
/// </summary>
public sealed class BasicChatImageProcessor : IChatImageProcessor
{
    // ChatMediaService refuses to download a larger image, so none is sent.
    private const long MaxImageBytes = 10L * 1024 * 1024;

    public async Task<ChatPreparedImage> PrepareImageAsync(string imagePath, string cacheDirectory, CancellationToken ct = default)
    {
        var file = new FileInfo(imagePath);
        if (!file.Exists) throw new FileNotFoundException("图片不存在", imagePath);
        if (file.Length > MaxImageBytes) throw new InvalidDataException("图片超过 10 MB");
        var bytes = await File.ReadAllBytesAsync(imagePath, ct).ConfigureAwait(false);
        // The format is judged by its signature, not by the file name.
        var (mimeType, extension) = DetectFormat(bytes) ?? throw new InvalidDataException("当前仅支持 JPEG/PNG/GIF/WEBP/BMP 图片");
        Directory.CreateDirectory(cacheDirectory);
        var localPath = Path.Combine(cacheDirectory, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() + extension);
        await File.WriteAllBytesAsync(localPath, bytes, ct).ConfigureAwait(false);
        return new ChatPreparedImage(bytes, [], file.Name, mimeType, localPath, "");
    }

    private static (string MimeType, string Extension)? DetectFormat(ReadOnlySpan<byte> header) =>
        header.StartsWith((ReadOnlySpan<byte>)[0xff, 0xd8, 0xff]) ? ("image/jpeg", ".jpg")
        : header.StartsWith((ReadOnlySpan<byte>)[137, 80, 78, 71, 13, 10, 26, 10]) ? ("image/png", ".png")
        : header.StartsWith("GIF"u8) ? ("image/gif", ".gif")
        : header.Length >= 12 && header.StartsWith("RIFF"u8) && header[8..12].SequenceEqual("WEBP"u8) ? ("image/webp", ".webp")
        : header.StartsWith("BM"u8) ? ("image/bmp", ".bmp")
        : null;
}
