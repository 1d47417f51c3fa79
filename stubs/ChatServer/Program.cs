// Stand-in for the chat server, which can't be had here. It speaks the protocol that
// Elvilin.Chat.Core's ChatProtocolCodec defines, keeps all state in memory and uploaded files in a
// temporary folder, and prints each command it handles. Accounts come from the setting Accounts,
// user id to password or device token: --Accounts:alice=secret.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Elvilin.Chat.Core.Protocol;

var app = WebApplication.CreateBuilder(args).Build();
var server = new ChatServerState(app.Configuration.GetSection("Accounts").GetChildren()
    .ToDictionary(account => account.Key, account => account.Value ?? "", StringComparer.OrdinalIgnoreCase));
app.UseWebSockets();
app.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    await server.RunAsync(await context.WebSockets.AcceptWebSocketAsync(), context.RequestAborted);
});
app.MapPost("/upload", server.UploadAsync);
app.MapGet("/media/{name}", (string name, HttpContext context) => server.Download(name, context));
app.Run();

sealed class ChatServerState(Dictionary<string, string> accounts)
{
    private sealed class Connection(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendGate { get; } = new(1, 1);
        public string User { get; set; } = "";
        public string Session { get; set; } = "";
    }

    private readonly object _gate = new();
    private readonly ChatCrypto _crypto = new();
    private readonly string _files = Directory.CreateTempSubdirectory("chat-stub-").FullName;
    private readonly Dictionary<string, string> _sessions = [];
    private readonly List<Connection> _connections = [];
    private readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _friends = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _groups = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, int>> _unread = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Dictionary<string, object?>> _chats = [], _groupMessages = [];
    private readonly Dictionary<string, string> _contentTypes = [];

    public async Task RunAsync(WebSocket socket, CancellationToken ct)
    {
        var connection = new Connection(socket);
        lock (_gate) _connections.Add(connection);
        try
        {
            var buffer = new byte[64 * 1024];
            while (socket.State == WebSocketState.Open)
            {
                using var frame = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                        return;
                    }
                    frame.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                using var document = JsonDocument.Parse(frame.ToArray());
                await HandleAsync(connection, document.RootElement, ct);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (_gate) _connections.Remove(connection);
        }
    }

    private async Task HandleAsync(Connection connection, JsonElement frame, CancellationToken ct)
    {
        var cmd = Text(frame, "cmd");
        Console.WriteLine($"{(connection.User.Length > 0 ? connection.User : "-")} {cmd}");
        if (cmd == "login") { await LoginAsync(connection, frame, ct); return; }
        // Everything but login needs a logged-in connection.
        var user = connection.User;
        if (user.Length == 0) return;
        switch (cmd)
        {
            case "logout":
                lock (_gate) _sessions.Remove(connection.Session);
                connection.User = "";
                await connection.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "logout", ct);
                break;
            case "ping":
                await SendAsync(connection, new() { ["cmd"] = "pong" });
                break;
            case "addFriend" or "deleteFriend":
                lock (_gate)
                {
                    var friends = SetOf(_friends, user);
                    if (cmd == "addFriend") friends.Add(Text(frame, "friendId")); else friends.Remove(Text(frame, "friendId"));
                }
                break;
            case "getFriendList":
                List<object> friendList;
                lock (_gate) friendList = SetOf(_friends, user).Select(id => (object)new { id, name = _names.GetValueOrDefault(id, id) }).ToList();
                await SendAsync(connection, new() { ["cmd"] = "friendList", ["code"] = 0, ["list"] = friendList });
                break;
            case "joinGroup":
                lock (_gate) SetOf(_groups, Text(frame, "groupId")).Add(user);
                await SendAsync(connection, new() { ["cmd"] = "joinGroupResp", ["code"] = 0, ["groupId"] = Text(frame, "groupId") });
                break;
            case "getGroupList":
                List<object> groupList;
                lock (_gate) groupList = _groups.Where(group => group.Value.Contains(user)).Select(group => (object)new { id = group.Key, name = group.Key }).ToList();
                await SendAsync(connection, new() { ["cmd"] = "groupList", ["code"] = 0, ["list"] = groupList });
                break;
            case "sendChat":
                await DeliverAsync(user, Text(frame, "to"), Text(frame, "text"), Text(frame, "type", "text"), "", "", Text(frame, "appType"));
                break;
            case "sendGroupMsg":
            {
                var groupId = Text(frame, "groupId");
                var message = Message(user, Text(frame, "text"), Text(frame, "type", "text"), "", "");
                message["groupId"] = groupId;
                message["level"] = Text(frame, "level");
                string[] members;
                lock (_gate)
                {
                    _groupMessages.Add(message);
                    members = [.. SetOf(_groups, groupId)];
                }
                await SendToUsersAsync(members, new(message) { ["cmd"] = "groupMsg" });
                break;
            }
            case "readChat":
                lock (_gate) SetOf(_unread, user).Remove(Text(frame, "to"));
                break;
            case "getChatHistory":
            {
                var peer = Text(frame, "to");
                var page = Page(_chats, frame, message => Between(message, user, peer));
                await SendAsync(connection, new() { ["cmd"] = "chatHistory", ["code"] = 0, ["to"] = peer, ["list"] = page });
                break;
            }
            case "getGroupHistory":
            {
                var groupId = Text(frame, "groupId");
                var page = Page(_groupMessages, frame, message => groupId.Equals((string?)message["groupId"], StringComparison.OrdinalIgnoreCase));
                await SendAsync(connection, new() { ["cmd"] = "groupHistory", ["code"] = 0, ["groupId"] = groupId, ["list"] = page });
                break;
            }
        }
    }

    private async Task LoginAsync(Connection connection, JsonElement frame, CancellationToken ct)
    {
        var userId = Text(frame, "userId");
        var ts = frame.TryGetProperty("ts", out var value) && value.TryGetInt64(out var seconds) ? seconds : 0;
        // The signature is made with the account's secret, which the client never sends.
        if (!accounts.TryGetValue(userId, out var secret) || Text(frame, "sign") != _crypto.SignLogin(secret, userId, Text(frame, "deviceId"), ts))
        {
            await SendAsync(connection, new() { ["cmd"] = "loginResp", ["code"] = 401, ["msg"] = "账号或密码错误" });
            return;
        }
        Dictionary<string, int> unread;
        lock (_gate)
        {
            connection.User = userId;
            connection.Session = Guid.NewGuid().ToString("N");
            _sessions[connection.Session] = userId;
            _names[userId] = Text(frame, "name", userId);
            unread = new(SetOf(_unread, userId));
        }
        await SendAsync(connection, new()
        {
            ["cmd"] = "loginResp", ["code"] = 0, ["msg"] = "", ["sessionId"] = connection.Session,
            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["unread"] = unread
        });
    }

    /// <summary>
    /// Stores a direct message, counts it unread for the peer and sends it to both parties' open
    /// connections, the sender's being its echo.
    /// </summary>
    private async Task<Dictionary<string, object?>> DeliverAsync(string from, string to, string text, string type, string url, string thumb, string appType)
    {
        var message = Message(from, text, type, url, thumb);
        message["to"] = to;
        message["appType"] = appType;
        lock (_gate)
        {
            _chats.Add(message);
            var unread = SetOf(_unread, to);
            unread[from] = unread.GetValueOrDefault(from) + 1;
        }
        await SendToUsersAsync([from, to], new(message) { ["cmd"] = "newChat" });
        return message;
    }

    public async Task<IResult> UploadAsync(HttpRequest request)
    {
        var context = request.HttpContext;
        if (UserOf(context) is not { } user) return Results.Unauthorized();
        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        var to = form["to"].ToString();
        var type = form["type"].ToString();
        Console.WriteLine($"{user} upload {type}");
        if (form.Files["file"] is not { Length: > 0 } file || to.Length == 0)
            return Results.Json(new { code = 400, msg = "缺少文件或接收人" });
        var url = await StoreAsync(context, file);
        var thumb = form.Files["thumb"] is { Length: > 0 } thumbFile ? await StoreAsync(context, thumbFile) : "";
        var text = type switch { "image" or "photo" => "[图片]", "video" => "[视频]", "audio" or "voice" => "[语音]", _ => "[文件]" };
        var message = await DeliverAsync(user, to, text, type, url, thumb, "");
        return Results.Json(new { code = 0, msg = text, url, thumb, ts = message["ts"], media = new { type, url, thumb } });
    }

    public IResult Download(string name, HttpContext context)
    {
        if (UserOf(context) is null) return Results.Unauthorized();
        string? contentType;
        lock (_gate) _contentTypes.TryGetValue(name, out contentType);
        return contentType is null ? Results.NotFound() : Results.File(Path.Combine(_files, name), contentType);
    }

    private async Task<string> StoreAsync(HttpContext context, IFormFile file)
    {
        var extension = Path.GetExtension(file.FileName);
        var name = Guid.NewGuid().ToString("N") + (extension.Skip(1).All(char.IsAsciiLetterOrDigit) ? extension : "");
        await using (var output = File.Create(Path.Combine(_files, name))) await file.CopyToAsync(output, context.RequestAborted);
        lock (_gate) _contentTypes[name] = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType;
        return $"{context.Request.Scheme}://{context.Request.Host}/media/{name}";
    }

    private string? UserOf(HttpContext context)
    {
        lock (_gate) return _sessions.GetValueOrDefault(context.Request.Headers["X-Token"].ToString());
    }

    /// <summary>
    /// The newest limit messages older than before (0 for the latest), oldest first.
    /// </summary>
    private List<Dictionary<string, object?>> Page(List<Dictionary<string, object?>> messages, JsonElement frame, Func<Dictionary<string, object?>, bool> belongs)
    {
        var before = frame.TryGetProperty("before", out var value) && value.TryGetInt64(out var seconds) ? seconds : 0;
        var limit = frame.TryGetProperty("limit", out var count) && count.TryGetInt32(out var size) ? size : 50;
        lock (_gate)
            return messages.Where(message => belongs(message) && (before <= 0 || (long)message["ts"]! < before)).TakeLast(limit).ToList();
    }

    private static bool Between(Dictionary<string, object?> message, string user, string peer) =>
        (Same(message["from"], user) && Same(message["to"], peer)) || (Same(message["from"], peer) && Same(message["to"], user));

    private static bool Same(object? id, string other) => other.Equals((string?)id, StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, object?> Message(string from, string text, string type, string url, string thumb) =>
        new() { ["from"] = from, ["text"] = text, ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["type"] = type, ["url"] = url, ["thumb"] = thumb };

    private static T SetOf<T>(Dictionary<string, T> map, string key) where T : new()
    {
        if (!map.TryGetValue(key, out var value)) map[key] = value = new();
        return value;
    }

    private async Task SendToUsersAsync(IEnumerable<string> users, Dictionary<string, object?> frame)
    {
        Connection[] targets;
        lock (_gate) targets = _connections.Where(connection => users.Any(user => Same(connection.User, user))).ToArray();
        foreach (var target in targets) await SendAsync(target, frame);
    }

    private static async Task SendAsync(Connection connection, Dictionary<string, object?> frame)
    {
        var payload = Encoding.UTF8.GetBytes(ChatProtocolCodec.Serialize(frame));
        await connection.SendGate.WaitAsync();
        try { await connection.Socket.SendAsync(payload, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        finally { connection.SendGate.Release(); }
    }

    private static string Text(JsonElement frame, string name, string fallback = "") =>
        frame.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
}
