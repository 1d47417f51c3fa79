/*
 * Records an upload's outcome with its remote and local media paths, and pairs a title with a link
 * for external actions.
 */
namespace Elvilin.Chat.Core.Contracts;

public sealed record ChatUploadResult(
    bool Success,
    string ErrorMessage,
    string MediaType,
    string MediaUrl,
    string ThumbUrl,
    string MessageText,
    DateTimeOffset SentAt,
    string LocalPath,
    string LocalThumbPath);

public sealed record ChatExternalAction(
    string Title,
    Uri Url);
