/*
 * Wraps one WebSocket chat session and a per-user local store behind a single client that the UI
 * drives through methods and events. ConnectAsync opens the socket, starts a receive loop and a
 * 30-second heartbeat, and sends a login frame. The server's login response then triggers friend,
 * group and history requests. Inbound frames are decoded, written to the ChatRepository of the
 * connection's user and announced through events. Outgoing text is stored as Pending, sent, then
 * marked Sent or Failed. The host's current user can change at any moment, so most steps capture
 * the user id first and re-check it before they write, send or raise an event; all sends go
 * through one semaphore.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Media;
using Elvilin.Chat.Core.Protocol;
using Elvilin.Chat.Core.Storage;

namespace Elvilin.Chat.Core.Services;

/// <summary>
/// Chat orchestrator. UI passes a host, renders events, and
/// never talks to the protocol or database classes directly.
/// </summary>
public sealed class ChatClient : IChatClient, IAsyncDisposable
{
    /// <summary>
    /// Read on every use rather than copied, so CurrentUserId and the other pass-through properties
    /// below always show the host's present values.
    /// </summary>
    private readonly IChatHostContext _host;
    private readonly ChatCrypto _crypto;
    private readonly ChatProtocolCodec _codec;
    /// <summary>
    /// Given a callback for the host's current user instead of a fixed id; the UI-facing load
    /// methods use it, while inbound frames go through _connectionRepository.
    /// </summary>
    private readonly ChatRepository _repository;
    /// <summary>
    /// Bound to the user id that ConnectAsync logged in with. It is null while disconnected, and
    /// that makes HandleInboundAsync drop every frame.
    /// </summary>
    private ChatRepository _connectionRepository;
    private readonly ChatMediaService _media;
    /// <summary>
    /// Lets one SendAsync run at a time. ClientWebSocket allows only one outstanding send, and the
    /// heartbeat, the inbound handler and the public methods all send through SendRawAsync.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Serializes ConnectAsync and DisconnectAsync so their field updates never interleave.
    /// DisconnectCoreAsync runs while this gate is held and so does not take it itself.
    /// </summary>
    private readonly SemaphoreSlim _connectionGate = new(1, 1);

    /// <summary>
    /// Replaced as a set by each ConnectAsync and cleared together by DisconnectCoreAsync.
    /// </summary>
    private ClientWebSocket _ws;
    private CancellationTokenSource _runCts;
    private Task _receiveTask, _heartbeatTask;
    /// <summary>
    /// Trimmed id the current socket logged in as, or empty when there is no connection; every
    /// comparison against it ignores case.
    /// </summary>
    private string _connectionUserId = "";

    public event EventHandler<ChatConnectionStatus> StatusChanged;
    public event EventHandler<ChatMessage> MessageReceived;
    public event EventHandler<IReadOnlyDictionary<string, int>> UnreadChanged;
    public event EventHandler ConversationsChanged;
    public event EventHandler<string> HistoryChanged;
    public event EventHandler<ChatMessage> MessageStateChanged;
    /// <summary>
    /// Changed only through SetStatus.
    /// </summary>
    public ChatConnectionStatus Status { get; private set; }
    public bool AllowAttachments => _host.AllowAttachments;
    public string ChatPlaceholder => _host.ChatPlaceholder;
    public string ChatHint => _host.ChatHint;
    public string CurrentUserId => _host.CurrentUserId;
    /// <summary>
    /// Builds the crypto, codec, user-following repository and media service; no network work
    /// happens until ConnectAsync. A null image processor is replaced by BasicChatImageProcessor,
    /// while http and the thumbnailer are passed on as given.
    /// </summary>
    public ChatClient(IChatHostContext host, IChatImageProcessor imageProcessor = null, HttpClient http = null, IChatVideoThumbnailer videoThumbnailer = null)
    {
        _host = host;
        _crypto = new ChatCrypto();
        _codec = new ChatProtocolCodec(host, _crypto);
        _repository = new ChatRepository(host.DataDirectory, () => host.CurrentUserId);
        _media = new ChatMediaService(host, imageProcessor ?? new BasicChatImageProcessor(), http, videoThumbnailer);
    }

    /// <summary>
    /// Returns once the login frame is written, not when the server accepts it. LoggedIn is set
    /// later by the receive loop on loginResp, which is what EnsureLoggedInAsync waits for.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await _connectionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A blank user id such as "  " trims to "" and is refused before any socket work.
            var requestedUserId = _host.CurrentUserId.Trim();
            if (requestedUserId.Length == 0)
                throw new InvalidOperationException("Chat login requires a current user.");
            // Connected also counts as live: a second call for the same user before loginResp
            // arrives keeps the socket. A different user id gets a full disconnect first.
            if (Status is ChatConnectionStatus.Connected or ChatConnectionStatus.LoggedIn or ChatConnectionStatus.Connecting)
            {
                if (string.Equals(_connectionUserId, requestedUserId, StringComparison.OrdinalIgnoreCase)) return;
                await DisconnectCoreAsync(ct).ConfigureAwait(false);
            }
            else if (_ws is not null || _runCts is not null)
                await DisconnectCoreAsync(ct).ConfigureAwait(false);
            // The user and repository are set before the socket opens, so any frame received from
            // now on is stored for this user.
            _connectionUserId = requestedUserId;
            _connectionRepository = new ChatRepository(_host.DataDirectory, requestedUserId);
            // Clears the media session id left from a previous login; loginResp supplies the new
            // one.
            _media.SetSessionId("");
            SetStatus(ChatConnectionStatus.Connecting);
            // Linked to the caller's token, so cancelling that token even after ConnectAsync has
            // returned stops both loops.
            _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _ws = new ClientWebSocket();
            // Any failure from here on, including the identity check below, triggers a disconnect
            // with CancellationToken.None, so the cleanup cannot itself be cancelled; the
            // exception is then rethrown.
            try
            {
                await _ws.ConnectAsync(_host.WebSocketUrl, ct).ConfigureAwait(false);
                SetStatus(ChatConnectionStatus.Connected);
                // The loops start before the login frame goes out, so the loginResp reply cannot
                // arrive with no reader.
                _receiveTask = ReceiveLoopAsync(_runCts.Token);
                _heartbeatTask = HeartbeatLoopAsync(_runCts.Token);
                // The host may have switched users while the socket was connecting; in that case
                // the connection is abandoned rather than logged in as the old user.
                if (!IdentityMatches(requestedUserId)) throw new OperationCanceledException("聊天账号已切换");
                // A null expectedUserId skips the identity check in SendRawAsync, since the check
                // was made just above.
                await SendRawAsync(_codec.BuildLogin(), ct, expectedUserId: null).ConfigureAwait(false);
            }
            catch { await DisconnectCoreAsync(CancellationToken.None).ConfigureAwait(false); throw; }
        }
        finally { _connectionGate.Release(); }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await _connectionGate.WaitAsync(ct).ConfigureAwait(false);
        try { await DisconnectCoreAsync(ct).ConfigureAwait(false); }
        finally { _connectionGate.Release(); }
    }

    /// <summary>
    /// Callers must hold _connectionGate. The logout frame and the close handshake together get at
    /// most 2 seconds. Socket errors, cancellation and invalid-state errors during them are
    /// swallowed, so the teardown below always runs.
    /// </summary>
    private async Task DisconnectCoreAsync(CancellationToken ct)
    {
        // Local copy, so the state test and CloseAsync use the same socket object.
        var ws = _ws;
        if (ws?.State == WebSocketState.Open)
        {
            try
            {
                using var closeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                closeTimeout.CancelAfter(TimeSpan.FromSeconds(2));
                // Sent without expectedUserId, so the logout goes out even when the host user has
                // already changed.
                await SendRawAsync(ChatProtocolCodec.Serialize(new Dictionary<string, object?>{["cmd"]="logout"}), closeTimeout.Token).ConfigureAwait(false);
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "logout", closeTimeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or InvalidOperationException) { }
        }
        // The loops are cancelled only now: cancelling a pending receive aborts the socket, which
        // would keep the logout and close above from going out.
        _runCts?.Cancel();
        // The loops are awaited after the socket is disposed, and the exceptions a cancelled or
        // disposed socket raises are ignored. The heartbeat also ignores
        // InvalidOperationException, which SendRawAsync throws once the socket is no longer open.
        _ws?.Dispose(); _ws = null;
        if (_receiveTask is not null) try { await _receiveTask.ConfigureAwait(false); } catch (OperationCanceledException) { } catch (WebSocketException) { } catch (ObjectDisposedException) { }
        if (_heartbeatTask is not null) try { await _heartbeatTask.ConfigureAwait(false); } catch (OperationCanceledException) { } catch (WebSocketException) { } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        _runCts?.Dispose(); _runCts = null;
        _receiveTask = null; _heartbeatTask = null;
        // With _connectionRepository null, any frame still being handled returns early instead of
        // writing to the old user's store.
        _connectionUserId = ""; _connectionRepository = null;
        _media.SetSessionId("");
        // Raises StatusChanged only if the status was not already Disconnected.
        SetStatus(ChatConnectionStatus.Disconnected);
    }

    /// <summary>
    /// Both read local storage through the repository that follows the host user, so they work
    /// without a connection.
    /// </summary>
    public Task<IReadOnlyList<ChatConversation>> LoadConversationsAsync(CancellationToken ct = default) => _repository.LoadConversationsAsync(ct);
    public Task<IReadOnlyList<ChatMessage>> LoadLocalHistoryAsync(string peerId, int limit = 80, CancellationToken ct = default) => _repository.LoadMessagesAsync(peerId, limit, ct);
    /// <summary>
    /// The reply arrives later as a friendList frame and is stored by HandleInboundAsync; no user
    /// id is passed, so this send is not tied to a particular account.
    /// </summary>
    public async Task RequestFriendListAsync(CancellationToken ct = default)
    {
        await EnsureLoggedInAsync(ct).ConfigureAwait(false);
        await SendRawAsync(ChatProtocolCodec.BuildGetFriendList(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank id is ignored. The user id is captured before any await. The send is checked against
    /// that id, and the conversation row is written to that user's store even if the host switches
    /// afterwards; the event fires only if that user is still current.
    /// </summary>
    public async Task AddFriendAsync(string peerId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(peerId)) return;
        peerId = peerId.Trim();
        var userId = _host.CurrentUserId;
        await EnsureLoggedInAsync(ct).ConfigureAwait(false);
        await SendRawAsync(ChatProtocolCodec.BuildAddFriend(peerId), ct, userId).ConfigureAwait(false);
        await new ChatRepository(_host.DataDirectory, userId).UpsertConversationAsync(
            new ChatConversation(peerId, peerId, 0, "", null, ChatConversationType.Direct), ct).ConfigureAwait(false);
        if (IdentityMatches(userId)) ConversationsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Same pattern as AddFriendAsync: the delete frame is sent first, then the conversation is
    /// removed locally.
    /// </summary>
    public async Task DeleteFriendAsync(string peerId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(peerId)) return;
        peerId = peerId.Trim();
        var userId = _host.CurrentUserId;
        await EnsureLoggedInAsync(ct).ConfigureAwait(false);
        await SendRawAsync(ChatProtocolCodec.BuildDeleteFriend(peerId), ct, userId).ConfigureAwait(false);
        await new ChatRepository(_host.DataDirectory, userId).RemoveConversationAsync(peerId, ct).ConfigureAwait(false);
        if (IdentityMatches(userId)) ConversationsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RequestGroupListAsync(CancellationToken ct = default)
    {
        await EnsureLoggedInAsync(ct).ConfigureAwait(false);
        await SendRawAsync(ChatProtocolCodec.BuildGetGroupList(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The server's joinGroupResp with code 0 makes HandleInboundAsync request a fresh group list.
    /// </summary>
    public async Task JoinGroupAsync(string groupId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(groupId)) return;
        groupId = groupId.Trim();
        var userId = _host.CurrentUserId;
        await EnsureLoggedInAsync(ct).ConfigureAwait(false);
        await SendRawAsync(ChatProtocolCodec.BuildJoinGroup(groupId), ct, userId).ConfigureAwait(false);
        await new ChatRepository(_host.DataDirectory, userId).UpsertConversationAsync(
            new ChatConversation(groupId, groupId, 0, "", null, ChatConversationType.Group), ct).ConfigureAwait(false);
        if (IdentityMatches(userId)) ConversationsChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// These send at once without a login step, so with no open socket SendRawAsync throws
    /// InvalidOperationException; replies arrive as chatHistory or groupHistory.
    /// </summary>
    public Task RequestHistoryAsync(string peerId, DateTimeOffset? before = null, int limit = 50, CancellationToken ct = default) => SendRawAsync(_codec.BuildGetChatHistory(peerId, before, limit), ct);
    public Task RequestGroupHistoryAsync(string groupId, DateTimeOffset? before = null, int limit = 50, CancellationToken ct = default) => SendRawAsync(_codec.BuildGetGroupHistory(groupId, before, limit), ct);

    /// <summary>
    /// The message is stored and shown as Pending before any network work, so it appears even while
    /// offline. Login is then ensured, the frame is sent and the state becomes Sent. A blank peer
    /// or blank text returns without doing anything.
    /// </summary>
    public async Task SendTextAsync(string peerId, string text, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(peerId) || string.IsNullOrWhiteSpace(text)) return;
        var userId = _host.CurrentUserId;
        var repository = new ChatRepository(_host.DataDirectory, userId);
        var sentAt = DateTimeOffset.UtcNow;
        // Format "N" gives 32 hex digits with no hyphens, so the id is "pending-" followed by 32
        // characters.
        var localId = "pending-" + Guid.NewGuid().ToString("N");
        var message = new ChatMessage(localId, peerId, userId, peerId, sentAt, ChatMessageKind.Text, text,
            SendState: ChatSendState.Pending);
        await repository.UpsertMessageAsync(message, incrementUnread: false, ct).ConfigureAwait(false);
        // Raised for the user's own outgoing message, so the UI renders it straight away in its
        // Pending state.
        if (IdentityMatches(userId)) MessageReceived?.Invoke(this, message);
        try
        {
            await EnsureLoggedInAsync(ct).ConfigureAwait(false);
            // EnsureLoggedInAsync may have reconnected, so the captured user is checked again
            // before the frame is built.
            if (!IdentityMatches(userId)) throw new OperationCanceledException("聊天账号已切换");
            await SendRawAsync(_codec.BuildSendChat(peerId, text, _host.ChatAppType), ct, userId).ConfigureAwait(false);
            // Sent here means the frame was written to the socket; no server acknowledgement is
            // awaited.
            await repository.UpdateSendStateAsync(localId, ChatSendState.Sent, ct).ConfigureAwait(false);
            if (IdentityMatches(userId)) MessageStateChanged?.Invoke(this, message with { SendState = ChatSendState.Sent });
        }
        catch
        {
            // Any failure, cancellation included, leaves the stored message Failed before the
            // exception is passed on; the write ignores the caller's token, which may be the very
            // cancellation being handled.
            await repository.UpdateSendStateAsync(localId, ChatSendState.Failed, CancellationToken.None).ConfigureAwait(false);
            if (IdentityMatches(userId)) MessageStateChanged?.Invoke(this, message with { SendState = ChatSendState.Failed });
            throw;
        }
    }

    /// <summary>
    /// A non-blank level makes the stored message System instead of Text and is passed on to the
    /// group frame. Unlike SendTextAsync, success also raises ConversationsChanged.
    /// </summary>
    public async Task SendGroupTextAsync(string groupId, string text, string level = "", CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(text)) return;
        var userId = _host.CurrentUserId;
        var repository = new ChatRepository(_host.DataDirectory, userId);
        var sentAt = DateTimeOffset.UtcNow;
        var localId = "pending-" + Guid.NewGuid().ToString("N");
        var message = new ChatMessage(localId, groupId, userId, groupId, sentAt,
            string.IsNullOrWhiteSpace(level) ? ChatMessageKind.Text : ChatMessageKind.System, text,
            SendState: ChatSendState.Pending, Level: level, ConversationType: ChatConversationType.Group);
        await repository.UpsertMessageAsync(message, incrementUnread: false, ct).ConfigureAwait(false);
        if (IdentityMatches(userId)) MessageReceived?.Invoke(this, message);
        try
        {
            await EnsureLoggedInAsync(ct).ConfigureAwait(false);
            if (!IdentityMatches(userId)) throw new OperationCanceledException("聊天账号已切换");
            await SendRawAsync(ChatProtocolCodec.BuildSendGroupMsg(groupId, text, level), ct, userId).ConfigureAwait(false);
            await repository.UpdateSendStateAsync(localId, ChatSendState.Sent, ct).ConfigureAwait(false);
            if (IdentityMatches(userId))
            {
                MessageStateChanged?.Invoke(this, message with { SendState = ChatSendState.Sent });
                ConversationsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch
        {
            await repository.UpdateSendStateAsync(localId, ChatSendState.Failed, CancellationToken.None).ConfigureAwait(false);
            if (IdentityMatches(userId)) MessageStateChanged?.Invoke(this, message with { SendState = ChatSendState.Failed });
            throw;
        }
    }


    /// <summary>
    /// Only a Failed Text or System message sent by the current user may be retried; anything else
    /// throws. The stored LocalId is reused, so the same row moves Pending, then Sent or back to
    /// Failed, and no new message is created.
    /// </summary>
    public async Task RetryTextAsync(ChatMessage message, CancellationToken ct = default)
    {
        if (message.Kind is not (ChatMessageKind.Text or ChatMessageKind.System)
            || !message.From.Equals(_host.CurrentUserId, StringComparison.OrdinalIgnoreCase)
            || message.SendState != ChatSendState.Failed)
            throw new InvalidOperationException("只能重试当前账号发送失败的文字消息");
        var userId = _host.CurrentUserId;
        var repository = new ChatRepository(_host.DataDirectory, userId);
        var pending = message with { SendState = ChatSendState.Pending };
        // The state flips to Pending before the try block, so a failure at this write is not
        // caught by the catch below.
        await repository.UpdateSendStateAsync(message.LocalId, ChatSendState.Pending, ct).ConfigureAwait(false);
        if (IdentityMatches(userId)) MessageStateChanged?.Invoke(this, pending);
        try
        {
            await EnsureLoggedInAsync(ct).ConfigureAwait(false);
            if (!IdentityMatches(userId)) throw new OperationCanceledException("聊天账号已切换");
            // ConversationType picks the frame. Direct messages go out without Level, and group
            // messages carry it.
            string payload = message.ConversationType == ChatConversationType.Group
                ? ChatProtocolCodec.BuildSendGroupMsg(message.ConversationId, message.Text, message.Level)
                : _codec.BuildSendChat(message.ConversationId, message.Text, _host.ChatAppType);
            await SendRawAsync(payload, ct, userId).ConfigureAwait(false);
            await repository.UpdateSendStateAsync(message.LocalId, ChatSendState.Sent, ct).ConfigureAwait(false);
            if (IdentityMatches(userId)) MessageStateChanged?.Invoke(this, message with { SendState = ChatSendState.Sent });
        }
        catch
        {
            await repository.UpdateSendStateAsync(message.LocalId, ChatSendState.Failed, CancellationToken.None).ConfigureAwait(false);
            // The original message is passed on failure; the precondition above guarantees its
            // state is already Failed.
            if (IdentityMatches(userId)) MessageStateChanged?.Invoke(this, message);
            throw;
        }
    }

    /// <summary>
    /// The attachment setting is checked only when isSupport is true. The upload goes through the
    /// media service, and this method neither sends a chat frame nor waits for login.
    /// </summary>
    public async Task SendImageAsync(string peerId, string imagePath, bool isSupport = false, CancellationToken ct = default)
    {
        if (isSupport && !AllowAttachments) throw new InvalidOperationException("当前配置不允许发送附件");
        var userId = _host.CurrentUserId;
        var upload = await _media.UploadImageAsync(peerId, imagePath, ct: ct, ownerUserId: userId).ConfigureAwait(false);
        // A user switch during the upload throws here, after the upload succeeded, and nothing is
        // stored.
        if (!IdentityMatches(userId)) throw new OperationCanceledException("聊天账号已切换");
        if (!upload.Success) throw new InvalidOperationException(upload.ErrorMessage);
        var media = new ChatMedia(upload.MediaType, upload.MediaUrl, upload.ThumbUrl, upload.LocalPath, upload.LocalThumbPath);
        // The id comes from peer, user, upload time in Unix seconds, text and media URL. Unlike
        // the random pending ids of text messages, the same inputs always produce the same id.
        var message = new ChatMessage(ChatProtocolCodec.StableLocalId(peerId, userId, upload.SentAt.ToUnixTimeSeconds(), upload.MessageText, upload.MediaUrl),
            peerId, userId, peerId, upload.SentAt, ChatMessageKind.Image, upload.MessageText, media);
        await new ChatRepository(_host.DataDirectory, userId).UpsertMessageAsync(message, false, ct).ConfigureAwait(false);
        if (IdentityMatches(userId)) MessageReceived?.Invoke(this, message);
    }

    public async Task SendVideoAsync(string peerId, string videoPath, bool isSupport = false, CancellationToken ct = default)
    {
        if (isSupport && !AllowAttachments) throw new InvalidOperationException("当前配置不允许发送附件");
        var userId = _host.CurrentUserId;
        var upload = await _media.UploadVideoAsync(peerId, videoPath, ct, userId).ConfigureAwait(false);
        if (!IdentityMatches(userId)) throw new OperationCanceledException("聊天账号已切换");
        if (!upload.Success) throw new InvalidOperationException(upload.ErrorMessage);
        // Same flow as SendImageAsync, but the media type is fixed to "video" instead of taken
        // from the upload result.
        var media = new ChatMedia("video", upload.MediaUrl, upload.ThumbUrl, upload.LocalPath, upload.LocalThumbPath);
        var message = new ChatMessage(ChatProtocolCodec.StableLocalId(peerId, userId, upload.SentAt.ToUnixTimeSeconds(), upload.MessageText, upload.MediaUrl),
            peerId, userId, peerId, upload.SentAt, ChatMessageKind.Video, upload.MessageText, media);
        await new ChatRepository(_host.DataDirectory, userId).UpsertMessageAsync(message, false, ct).ConfigureAwait(false);
        if (IdentityMatches(userId)) MessageReceived?.Invoke(this, message);
    }

    /// <summary>
    /// Returns the message unchanged when it has no media, is not Image, Audio or Video, or its
    /// local file already exists. Otherwise it downloads, records the local paths under LocalId and
    /// returns an updated copy.
    /// </summary>
    public async Task<ChatMessage> EnsureMediaCachedAsync(ChatMessage message, CancellationToken ct = default)
    {
        if (message.Media is null || message.Kind is not (ChatMessageKind.Image or ChatMessageKind.Audio or ChatMessageKind.Video)) return message;
        if (!string.IsNullOrWhiteSpace(message.Media.LocalPath) && System.IO.File.Exists(message.Media.LocalPath)) return message;
        var userId = _host.CurrentUserId;
        var cached = await _media.EnsureCachedAsync(message.Media, userId, ct).ConfigureAwait(false);
        if (!IdentityMatches(userId)) throw new OperationCanceledException("聊天账号已切换");
        await new ChatRepository(_host.DataDirectory, userId)
            .UpdateMediaCacheAsync(message.LocalId, cached.LocalPath, cached.LocalThumbPath, ct).ConfigureAwait(false);
        return message with { Media = cached };
    }

    /// <summary>
    /// Images only. Unlike EnsureMediaCachedAsync, it checks no local file first and writes nothing
    /// to the repository; only the returned copy carries the new paths.
    /// </summary>
    public async Task<ChatMessage> EnsureThumbnailCachedAsync(ChatMessage message, CancellationToken ct = default)
    {
        if (message.Media is null || message.Kind != ChatMessageKind.Image) return message;
        var userId = _host.CurrentUserId;
        var cached = await _media.EnsureThumbnailCachedAsync(message.Media, userId, ct).ConfigureAwait(false);
        if (!IdentityMatches(userId)) throw new OperationCanceledException("聊天账号已切换");
        return message with { Media = cached };
    }

    /// <summary>
    /// The read frame is sent first with no login step, so a closed socket throws before the local
    /// unread count is cleared.
    /// </summary>
    public async Task MarkReadAsync(string peerId, DateTimeOffset? readTime = null, CancellationToken ct = default)
    {
        var userId = _host.CurrentUserId;
        await SendRawAsync(_codec.BuildReadChat(peerId, readTime), ct, userId).ConfigureAwait(false);
        await new ChatRepository(_host.DataDirectory, userId).MarkReadAsync(peerId, ct).ConfigureAwait(false);
        if (IdentityMatches(userId)) ConversationsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Disconnects under the gate, then disposes both semaphores; after that the client cannot
    /// connect again.
    /// </summary>
    public async ValueTask DisposeAsync()
    { await DisconnectAsync().ConfigureAwait(false); _sendGate.Dispose(); _connectionGate.Dispose(); _runCts?.Dispose(); }

    /// <summary>
    /// Gathers each WebSocket message into a MemoryStream across frames. With the 64 KiB buffer, a
    /// 150 KiB message takes three receives of 64, 64 and 22 KiB. The loop re-reads _ws on each
    /// pass and stops once it is null, replaced or no longer open.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        while (!ct.IsCancellationRequested && _ws is { State: WebSocketState.Open } ws)
        {
            try
            {
                using var ms = new System.IO.MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    // A WebSocketException in this loop sets Disconnected but leaves _ws and
                    // _runCts in place. The next ConnectAsync sees both and disconnects them
                    // before opening a new socket.
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    // The server's close frame ends the loop without answering the close
                    // handshake.
                    if (result.MessageType == WebSocketMessageType.Close) { SetStatus(ChatConnectionStatus.Disconnected); return; }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // The whole message is decoded as UTF-8 only after EndOfMessage, so a multibyte
                // character split across frames is decoded correctly.
                var text = Encoding.UTF8.GetString(ms.ToArray());
                await HandleInboundSafeAsync(text, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (WebSocketException) { SetStatus(ChatConnectionStatus.Disconnected); break; }
            catch (ObjectDisposedException) when (ct.IsCancellationRequested) { break; }
            catch (JsonException) { /* Ignore malformed protocol frames without dropping the live connection. */ }
        }
    }

    /// <summary>
    /// Snapshots the connection user and repository first, and drops the frame if there is no
    /// repository or the host user differs. After each await, ConnectionStillOwnedBy gates the
    /// events, so a switch during handling stores data but raises nothing. Voice-call commands and
    /// unrecognised commands are ignored.
    /// </summary>
    private async Task HandleInboundAsync(string text, CancellationToken ct)
    {
        var connectionUserId = _connectionUserId;
        var repository = _connectionRepository;
        if (repository is null || !string.Equals(connectionUserId, _host.CurrentUserId, StringComparison.OrdinalIgnoreCase)) return;
        var env = _codec.Decode(text);
        if (env is null) return;
        if (ChatProtocolCodec.IsVoiceCallCommand(env.Command)) return;
        switch (env.Command)
        {
            case "loginResp":
                _codec.ApplyLoginResponse(env.Json);
                // The session id is handed to the media service whatever the response code is.
                _media.SetSessionId(_codec.DecodeSessionId(env.Json));
                if (_codec.DecodeCode(env.Json) == 0)
                {
                    SetStatus(ChatConnectionStatus.LoggedIn);
                    // On success the server's unread map is stored and announced, then friend and
                    // group lists are requested.
                    var unread = _codec.DecodeUnreadMap(env.Json);
                    await repository.ApplyUnreadCountsAsync(unread, ct).ConfigureAwait(false);
                    if (!ConnectionStillOwnedBy(connectionUserId, ct)) return;
                    UnreadChanged?.Invoke(this, unread);
                    ConversationsChanged?.Invoke(this, EventArgs.Empty);
                    await SendRawAsync(ChatProtocolCodec.BuildGetFriendList(), ct).ConfigureAwait(false);
                    await SendRawAsync(ChatProtocolCodec.BuildGetGroupList(), ct).ConfigureAwait(false);
                    var localConversations = await repository.LoadConversationsAsync(ct).ConfigureAwait(false);
                    // Ids from the unread map come first, then those of the first 100 stored
                    // conversations. Blanks are dropped and duplicates removed ignoring case, so
                    // "U1" and "u1" yield one request.
                    var historyIds = unread.Keys.Concat(localConversations.Take(100).Select(c => c.PeerId)).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase);
                    foreach (var historyId in historyIds)
                    {
                        // Ids starting with "grp" or "group" in any case, such as "Group42", get a
                        // group-history request, while "u42" gets chat history; each asks for 50
                        // messages.
                        var request = historyId.StartsWith("grp", StringComparison.OrdinalIgnoreCase)
                            || historyId.StartsWith("group", StringComparison.OrdinalIgnoreCase)
                                ? _codec.BuildGetGroupHistory(historyId, null, 50)
                                : _codec.BuildGetChatHistory(historyId, null, 50);
                        await SendRawAsync(request, ct).ConfigureAwait(false);
                    }
                }
                else SetStatus(ChatConnectionStatus.LoginFailed);
                break;
            case "newChat":
            case "chat":
            {
                var message = _codec.DecodeNewChat(env.Json, connectionUserId);
                if (message is null) break;
                // The unread count rises only for messages whose sender is not the connection
                // user.
                var isNew = await repository.UpsertMessageAsync(message, incrementUnread: message.From != connectionUserId, ct).ConfigureAwait(false);
                // Events fire only when UpsertMessageAsync returns true and the connection still
                // belongs to the same user.
                if (!isNew || !ConnectionStillOwnedBy(connectionUserId, ct)) break;
                MessageReceived?.Invoke(this, message);
                ConversationsChanged?.Invoke(this, EventArgs.Empty);
                break;
            }
            case "chatHistory":
            {
                var messages = _codec.DecodeHistory(env.Json, connectionUserId);
                // History is stored without touching unread counts.
                foreach (var message in messages) await repository.UpsertMessageAsync(message, false, ct).ConfigureAwait(false);
                if (!ConnectionStillOwnedBy(connectionUserId, ct)) return;
                // HistoryChanged fires once for each distinct conversation. An empty reply falls
                // back to the frame's "to" value, so the UI still learns the request finished.
                foreach (var conversation in messages.Select(m => m.ConversationId).Distinct()) HistoryChanged?.Invoke(this, conversation);
                if (messages.Count == 0 && env.Json.TryGetProperty("to", out var peer) && peer.ValueKind == JsonValueKind.String) HistoryChanged?.Invoke(this, peer.GetString() ?? "");
                ConversationsChanged?.Invoke(this, EventArgs.Empty);
                break;
            }
            case "friendList":
            {
                var list = _codec.DecodeFriendList(env.Json);
                // Reports the JSON kind of the "list" property, or "Missing", together with the
                // response code and the decoded count.
                _host.ReportListDiagnostic($"friend-list-response shape={ListShape(env.Json)} code={_codec.DecodeCode(env.Json)}", list.Count);
                await repository.UpsertConversationsAsync(list, ct).ConfigureAwait(false);
                if (!ConnectionStillOwnedBy(connectionUserId, ct)) return;
                ConversationsChanged?.Invoke(this, EventArgs.Empty);
                break;
            }
            case "groupList":
            {
                var list = _codec.DecodeGroupList(env.Json);
                _host.ReportListDiagnostic($"group-list-response shape={ListShape(env.Json)} code={_codec.DecodeCode(env.Json)}", list.Count);
                await repository.UpsertConversationsAsync(list, ct).ConfigureAwait(false);
                if (!ConnectionStillOwnedBy(connectionUserId, ct)) return;
                ConversationsChanged?.Invoke(this, EventArgs.Empty);
                break;
            }
            case "joinGroupResp":
                // A successful join is followed by a new group-list request; a failed join changes
                // nothing.
                if (_codec.DecodeCode(env.Json) == 0) await SendRawAsync(ChatProtocolCodec.BuildGetGroupList(), ct).ConfigureAwait(false);
                break;
            case "groupMsg":
            {
                var message = _codec.DecodeGroupMessage(env.Json);
                if (message is null) break;
                // Only messages from others raise MessageReceived. The user's own group messages
                // raise only ConversationsChanged, because SendGroupTextAsync already announced
                // the local pending copy.
                bool incoming = message.From != connectionUserId;
                var isNew = await repository.UpsertMessageAsync(message, incrementUnread: incoming, ct).ConfigureAwait(false);
                if (!isNew || !ConnectionStillOwnedBy(connectionUserId, ct)) break;
                if (incoming) MessageReceived?.Invoke(this, message);
                ConversationsChanged?.Invoke(this, EventArgs.Empty);
                break;
            }
            case "groupHistory":
            {
                var messages = _codec.DecodeGroupHistory(env.Json);
                foreach (var message in messages) await repository.UpsertMessageAsync(message, false, ct).ConfigureAwait(false);
                if (!ConnectionStillOwnedBy(connectionUserId, ct)) return;
                foreach (var conversation in messages.Select(m => m.ConversationId).Distinct()) HistoryChanged?.Invoke(this, conversation);
                // Same as chatHistory, with the frame's "groupId" as the fallback when the reply
                // is empty.
                if (messages.Count == 0 && env.Json.TryGetProperty("groupId", out var groupId) && groupId.ValueKind == JsonValueKind.String) HistoryChanged?.Invoke(this, groupId.GetString() ?? "");
                ConversationsChanged?.Invoke(this, EventArgs.Empty);
                break;
            }
        }
    }
    /// <summary>
    /// For example {"list":[...]} gives "Array", and a frame with no list gives "Missing".
    /// </summary>
    private static string ListShape(JsonElement root) => root.TryGetProperty("list", out var list) ? list.ValueKind.ToString() : "Missing";
    /// <summary>
    /// True only while the run token is live and both the socket's user and the host's user still
    /// equal the id captured when handling began.
    /// </summary>
    private bool ConnectionStillOwnedBy(string userId, CancellationToken ct) =>
        !ct.IsCancellationRequested
        && string.Equals(_connectionUserId, userId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(_host.CurrentUserId, userId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares only against the host's current user; SendRawAsync also checks the connection user
    /// separately.
    /// </summary>
    private bool IdentityMatches(string userId) => string.Equals(_host.CurrentUserId, userId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only cancellation of the run token propagates, which ends the receive loop. Any other
    /// failure in one frame is swallowed, so the connection stays up.
    /// </summary>
    private async Task HandleInboundSafeAsync(string text, CancellationToken ct)
    {
        try { await HandleInboundAsync(text, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { /* Keep receive loop alive. */ }
    }

    /// <summary>
    /// Ticks every 30 seconds, so the first ping goes out 30 seconds after connecting, and pings
    /// are sent only while LoggedIn. Cancellation or any send error ends the loop;
    /// DisconnectCoreAsync awaits it and ignores those errors.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            if (Status == ChatConnectionStatus.LoggedIn) await SendRawAsync(ChatProtocolCodec.BuildPing(), ct, expectedUserId: null).ConfigureAwait(false);
    }

    private async Task SendRawAsync(string text, CancellationToken ct, string expectedUserId = null)
    {
        // Checked before waiting on the gate, so a closed socket fails fast without queueing.
        if (_ws is not { State: WebSocketState.Open } ws) throw new InvalidOperationException("chat websocket is not connected");
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // With an expected user, three checks run after the gate is taken: the host user, the
            // connection user and the socket seen at entry must all still match. This catches a
            // reconnect that happened while the send was queued.
            if (expectedUserId is not null && (!IdentityMatches(expectedUserId)
                || !string.Equals(_connectionUserId, expectedUserId, StringComparison.OrdinalIgnoreCase)
                || !ReferenceEquals(_ws, ws))) throw new OperationCanceledException("聊天账号或连接已切换");
            var payload = Encoding.UTF8.GetBytes(text);
            // Each payload goes out as one complete UTF-8 text message.
            await ws.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally { _sendGate.Release(); }
    }

    private async Task EnsureLoggedInAsync(CancellationToken ct)
    {
        // Already logged in as the current user means no connect call and no wait; a login left
        // from an account the host has switched away from goes through ConnectAsync, which
        // reconnects as the current user.
        if (Status == ChatConnectionStatus.LoggedIn && IdentityMatches(_connectionUserId)) return;
        // After ConnectAsync the status is usually Connected, and loginResp sets LoggedIn later
        // from the receive loop.
        await ConnectAsync(ct).ConfigureAwait(false);
        if (Status == ChatConnectionStatus.LoggedIn) return;
        // The wait ends on Disconnected, LoggedIn or LoginFailed, after 3 seconds, or on caller
        // cancellation. Timeout and cancellation also just complete the wait, so both reach the
        // status check below.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        // Continuations run asynchronously, so the receive loop that raises StatusChanged does not
        // run this method's remaining code inline.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object _, ChatConnectionStatus status) { if (status is ChatConnectionStatus.Disconnected or ChatConnectionStatus.LoggedIn or ChatConnectionStatus.LoginFailed) tcs.TrySetResult(); }
        // The handler is attached before the current status is checked, so a change in between
        // cannot be missed.
        StatusChanged += Handler;
        try
        {
            if (Status is ChatConnectionStatus.Disconnected or ChatConnectionStatus.LoggedIn or ChatConnectionStatus.LoginFailed) tcs.TrySetResult();
            using var registration = linked.Token.Register(() => tcs.TrySetResult());
            await tcs.Task.ConfigureAwait(false);
            // Anything other than LoggedIn here, including a timeout while still Connected, is
            // reported as InvalidOperationException.
            if (Status != ChatConnectionStatus.LoggedIn) throw new InvalidOperationException("chat websocket is not logged in");
        }
        finally { StatusChanged -= Handler; }
    }
    /// <summary>
    /// Not locked; StatusChanged runs on whichever thread makes the change, often the receive loop.
    /// </summary>
    private void SetStatus(ChatConnectionStatus status)
    {
        if (Status == status) return;
        Status = status; StatusChanged?.Invoke(this, status);
    }
}
