/*
 * Records holding prepared chat images, their thumbnails and paths, and video thumbnails.
 */
namespace Elvilin.Chat.Core.Media;

/// <summary>
/// Record equality compares these byte arrays by reference, not content.
/// </summary>
public sealed record ChatPreparedImage(
    byte[] ImageBytes,
    byte[] ThumbBytes,
    string FileName,
    string MimeType,
    string LocalPath,
    string LocalThumbPath);

public sealed record ChatVideoThumbnail(byte[] Bytes, string LocalPath);
