/*
 * Abstracts media work behind two interfaces: preparing an image and generating a video thumbnail,
 * each given a cache directory.
 */
namespace Elvilin.Chat.Core.Media;

public interface IChatImageProcessor
{
    Task<ChatPreparedImage> PrepareImageAsync(string imagePath, string cacheDirectory, CancellationToken ct = default);
}

public interface IChatVideoThumbnailer
{
    Task<ChatVideoThumbnail> GenerateAsync(string videoPath, string cacheDirectory, CancellationToken ct = default);
}
