/*
 * Declares the contracts between a chat host and its client. The host supplies the signed-in
 * identity, device and version details, the WebSocket endpoint and a data directory, plus UI
 * defaults it may override. The client exposes connection status, events for incoming messages,
 * unread counts, conversation, history and send-state changes, and async calls for friends,
 * groups, history, sending, media caching and read marks. An external action provider maps a peer
 * id to a list of titled links.
 */
using System.Net.WebSockets;

namespace Elvilin.Chat.Core.Contracts;

public interface IChatHostContext
{
    string CurrentUserId { get; }
    string DisplayName { get; }
    string PasswordOrDeviceToken { get; }
    string DeviceId { get; }
    string BundleId { get; }
    string TermType { get; }
    string SoftVersion { get; }
    int CodeVersion { get; }
    Uri WebSocketUrl { get; }
    string DataDirectory { get; }

    /// <summary>
    /// These are default interface members: a host that leaves them out gets attachments enabled,
    /// an empty app type and hint, and the built-in placeholder text.
    /// </summary>
    bool AllowAttachments => true;
    string ChatAppType => "";
    string ChatPlaceholder => "输入消息";
    string ChatHint => "";

    /// <summary>
    /// The default body does nothing, so a host that doesn't override it silently drops list
    /// diagnostics.
    /// </summary>
    void ReportListDiagnostic(string eventName, int count)
    {
    }
}

public interface IChatExternalActionProvider
{
    IReadOnlyList<ChatExternalAction> GetActions(string peerId);
}

public interface IChatClient : IAsyncDisposable
{
    string CurrentUserId { get; }
    ChatConnectionStatus Status { get; }
    bool AllowAttachments { get; }
    string ChatPlaceholder { get; }
    string ChatHint { get; }

    event EventHandler<ChatConnectionStatus>? StatusChanged;
    event EventHandler<ChatMessage>? MessageReceived;
    /// <summary>
    /// Handlers receive a string-keyed count map rather than one total.
    /// </summary>
    event EventHandler<IReadOnlyDictionary<string, int>>? UnreadChanged;
    event EventHandler? ConversationsChanged;
    event EventHandler<string>? HistoryChanged;
    event EventHandler<ChatMessage>? MessageStateChanged;

    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ChatConversation>> LoadConversationsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ChatMessage>> LoadLocalHistoryAsync(string peerId, int limit = 80, CancellationToken ct = default);

    Task RequestFriendListAsync(CancellationToken ct = default);
    Task AddFriendAsync(string peerId, CancellationToken ct = default);
    Task DeleteFriendAsync(string peerId, CancellationToken ct = default);
    Task RequestGroupListAsync(CancellationToken ct = default);
    Task JoinGroupAsync(string groupId, CancellationToken ct = default);
    /// <summary>
    /// Unlike LoadLocalHistoryAsync, the Request methods return a plain Task, so the caller gets no
    /// history list back from the call itself.
    /// </summary>
    Task RequestHistoryAsync(string peerId, DateTimeOffset? before = null, int limit = 50, CancellationToken ct = default);
    Task RequestGroupHistoryAsync(string groupId, DateTimeOffset? before = null, int limit = 50, CancellationToken ct = default);

    Task SendTextAsync(string peerId, string text, CancellationToken ct = default);
    Task SendGroupTextAsync(string groupId, string text, string level = "", CancellationToken ct = default);
    Task RetryTextAsync(ChatMessage message, CancellationToken ct = default);
    Task SendImageAsync(string peerId, string imagePath, bool isSupport = false, CancellationToken ct = default);
    Task SendVideoAsync(string peerId, string videoPath, bool isSupport = false, CancellationToken ct = default);
    /// <summary>
    /// Both return a ChatMessage, so callers should keep the returned instance rather than the one
    /// they passed in.
    /// </summary>
    Task<ChatMessage> EnsureMediaCachedAsync(ChatMessage message, CancellationToken ct = default);
    Task<ChatMessage> EnsureThumbnailCachedAsync(ChatMessage message, CancellationToken ct = default);
    Task MarkReadAsync(string peerId, DateTimeOffset? readTime = null, CancellationToken ct = default);
}
