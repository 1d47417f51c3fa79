using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elvilin.Chat.Core.Contracts;

namespace Elvilin.Chat.Core.Protocol;

/// <summary>
/// One inbound frame; Json is a clone of the root, so it outlives the parsed document.
/// </summary>
public sealed record ChatProtocolEnvelope(string Command, JsonElement Json);

/// <summary>
/// Builds and reads the chat server's frames: JSON objects named by "cmd", replies carrying "code"
/// (0 = success) and "msg", times as Unix seconds in "ts". Messages travel as objects with from, to
/// (or groupId), text, ts, type, and url and thumb for media.
/// </summary>
public sealed class ChatProtocolCodec(IChatHostContext host, ChatCrypto crypto)
{
    // Server clock minus local clock, learnt at login, so receipts are stamped in server time.
    private long _serverOffsetSeconds;

    public ChatProtocolEnvelope? Decode(string text)
    {
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("cmd", out var cmd) && cmd.ValueKind == JsonValueKind.String
            ? new ChatProtocolEnvelope(cmd.GetString()!, root.Clone())
            : null;
    }

    public static string Serialize(Dictionary<string, object?> frame) => JsonSerializer.Serialize(frame);

    /// <summary>
    /// Voice calls are signalled on the same socket but are not this client's to handle.
    /// </summary>
    public static bool IsVoiceCallCommand(string command) =>
        command.StartsWith("voiceCall", StringComparison.OrdinalIgnoreCase);

    public string BuildLogin()
    {
        var userId = host.CurrentUserId.Trim();
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Serialize(new()
        {
            ["cmd"] = "login", ["userId"] = userId, ["name"] = host.DisplayName, ["deviceId"] = host.DeviceId,
            ["bundleId"] = host.BundleId, ["termType"] = host.TermType, ["softVersion"] = host.SoftVersion,
            ["codeVersion"] = host.CodeVersion, ["ts"] = ts,
            ["sign"] = crypto.SignLogin(host.PasswordOrDeviceToken, userId, host.DeviceId, ts)
        });
    }

    public static string BuildPing() => Serialize(new() { ["cmd"] = "ping" });
    public static string BuildGetFriendList() => Serialize(new() { ["cmd"] = "getFriendList" });
    public static string BuildAddFriend(string friendId) => Serialize(new() { ["cmd"] = "addFriend", ["friendId"] = friendId });
    public static string BuildDeleteFriend(string friendId) => Serialize(new() { ["cmd"] = "deleteFriend", ["friendId"] = friendId });
    public static string BuildGetGroupList() => Serialize(new() { ["cmd"] = "getGroupList" });
    public static string BuildJoinGroup(string groupId) => Serialize(new() { ["cmd"] = "joinGroup", ["groupId"] = groupId });

    /// <summary>
    /// A null before is sent as 0, which asks for the latest page.
    /// </summary>
    public string BuildGetChatHistory(string peerId, DateTimeOffset? before, int limit) =>
        Serialize(new() { ["cmd"] = "getChatHistory", ["to"] = peerId, ["before"] = before?.ToUnixTimeSeconds() ?? 0, ["limit"] = limit });

    public string BuildGetGroupHistory(string groupId, DateTimeOffset? before, int limit) =>
        Serialize(new() { ["cmd"] = "getGroupHistory", ["groupId"] = groupId, ["before"] = before?.ToUnixTimeSeconds() ?? 0, ["limit"] = limit });

    public string BuildSendChat(string peerId, string text, string appType) =>
        Serialize(new() { ["cmd"] = "sendChat", ["to"] = peerId, ["text"] = text, ["type"] = "text", ["appType"] = appType });

    public static string BuildSendGroupMsg(string groupId, string text, string level) =>
        Serialize(new() { ["cmd"] = "sendGroupMsg", ["groupId"] = groupId, ["text"] = text, ["type"] = "text", ["level"] = level });

    public string BuildReadChat(string peerId, DateTimeOffset? readTime) =>
        Serialize(new() { ["cmd"] = "readChat", ["to"] = peerId, ["ts"] = readTime?.ToUnixTimeSeconds() ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _serverOffsetSeconds });

    public void ApplyLoginResponse(JsonElement json)
    {
        if (json.TryGetProperty("ts", out var ts) && ts.ValueKind == JsonValueKind.Number && ts.TryGetInt64(out var serverTime))
            _serverOffsetSeconds = serverTime - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// A missing or non-integer code counts as -1, so only an explicit 0 is success.
    /// </summary>
    public int DecodeCode(JsonElement json) =>
        json.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number && code.TryGetInt32(out var value) ? value : -1;

    public string DecodeSessionId(JsonElement json) => GetString(json, "sessionId");

    public IReadOnlyDictionary<string, int> DecodeUnreadMap(JsonElement json)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (json.TryGetProperty("unread", out var unread) && unread.ValueKind == JsonValueKind.Object)
            foreach (var entry in unread.EnumerateObject())
                if (entry.Value.ValueKind == JsonValueKind.Number && entry.Value.TryGetInt32(out var count)) map[entry.Name] = count;
        return map;
    }

    public ChatMessage? DecodeNewChat(JsonElement json, string userId) => ReadMessage(json, userId, null);

    public IReadOnlyList<ChatMessage> DecodeHistory(JsonElement json, string userId) =>
        List(json).Select(item => ReadMessage(item, userId, null)).OfType<ChatMessage>().ToList();

    public ChatMessage? DecodeGroupMessage(JsonElement json) => ReadMessage(json, "", "");

    /// <summary>
    /// Items without their own groupId belong to the page's group.
    /// </summary>
    public IReadOnlyList<ChatMessage> DecodeGroupHistory(JsonElement json) =>
        List(json).Select(item => ReadMessage(item, "", GetString(json, "groupId"))).OfType<ChatMessage>().ToList();

    public IReadOnlyList<ChatConversation> DecodeFriendList(JsonElement json) => ReadConversations(json, ChatConversationType.Direct);
    public IReadOnlyList<ChatConversation> DecodeGroupList(JsonElement json) => ReadConversations(json, ChatConversationType.Group);

    /// <summary>
    /// Ids are compared ignoring case elsewhere, so they are hashed upper-cased; the same message
    /// sent, echoed or paged in history always gets the same id.
    /// </summary>
    public static string StableLocalId(string peerId, string userId, long unixSeconds, string text, string mediaUrl) =>
        "msg-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0',
            peerId.Trim().ToUpperInvariant(), userId.Trim().ToUpperInvariant(), unixSeconds, text, mediaUrl))))[..32].ToLowerInvariant();

    /// <summary>
    /// A null groupId reads a direct message, whose conversation is the other party; otherwise the
    /// conversation is the group, with groupId as the fallback for an item that names none.
    /// </summary>
    private static ChatMessage? ReadMessage(JsonElement item, string userId, string? groupId)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        var from = GetString(item, "from");
        var to = groupId is null ? GetString(item, "to") : GetString(item, "groupId", groupId);
        if (from.Length == 0 || to.Length == 0) return null;
        var conversation = groupId is not null || from.Equals(userId, StringComparison.OrdinalIgnoreCase) ? to : from;
        var ts = item.TryGetProperty("ts", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var seconds) ? seconds : 0;
        var text = GetString(item, "text");
        var type = GetString(item, "type", "text");
        var url = GetString(item, "url");
        var level = GetString(item, "level");
        var kind = type.ToLowerInvariant() switch
        {
            "image" or "photo" => ChatMessageKind.Image,
            "audio" or "voice" => ChatMessageKind.Audio,
            "video" => ChatMessageKind.Video,
            // A levelled text is a notice from the group, shown as a system message.
            "text" => level.Length > 0 ? ChatMessageKind.System : ChatMessageKind.Text,
            "system" => ChatMessageKind.System,
            _ => ChatMessageKind.Unsupported
        };
        var media = url.Length > 0 ? new ChatMedia(type, url, GetString(item, "thumb"), "", "") : null;
        return new ChatMessage(StableLocalId(conversation, from, ts, text, url), conversation, from, to,
            DateTimeOffset.FromUnixTimeSeconds(ts), kind, text, media, ChatSendState.Sent, level, item.GetRawText(),
            groupId is null ? ChatConversationType.Direct : ChatConversationType.Group);
    }

    private static IReadOnlyList<ChatConversation> ReadConversations(JsonElement json, ChatConversationType type) =>
        List(json).Where(item => item.ValueKind == JsonValueKind.Object && GetString(item, "id").Length > 0)
            .Select(item => new ChatConversation(GetString(item, "id"), GetString(item, "name", GetString(item, "id")), 0, "", null, type))
            .ToList();

    private static IEnumerable<JsonElement> List(JsonElement json) =>
        json.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : [];

    private static string GetString(JsonElement json, string name, string fallback = "") =>
        json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
}
