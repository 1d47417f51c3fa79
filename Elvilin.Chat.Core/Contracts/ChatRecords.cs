namespace Elvilin.Chat.Core.Contracts;

/// <summary>
/// Omitting ConversationType yields Direct; equality compares every field.
/// </summary>
public sealed record ChatConversation(
    string PeerId,
    string DisplayName,
    int UnreadCount,
    string LastMessagePreview,
    DateTimeOffset? LastMessageAt,
    ChatConversationType ConversationType = ChatConversationType.Direct);

public sealed record ChatMedia(
    string MediaType,
    string RemoteUrl,
    string ThumbUrl,
    string LocalPath,
    string LocalThumbPath,
    long SizeBytes = 0);

/// <summary>
/// Media compares by value, ChatMedia being a record; omitted trailing arguments default to no
/// media, Sent, empty strings and Direct.
/// </summary>
public sealed record ChatMessage(
    string LocalId,
    string ConversationId,
    string From,
    string To,
    DateTimeOffset SentAt,
    ChatMessageKind Kind,
    string Text,
    ChatMedia? Media = null,
    ChatSendState SendState = ChatSendState.Sent,
    string Level = "",
    string RawJson = "",
    ChatConversationType ConversationType = ChatConversationType.Direct);
