// A console host for ChatClient: connects, asks for the friend list, sends a text to a peer, prints
// what arrives for a few seconds, then the local history with that peer.
// Usage: ChatExample <ws url> <user> <password> <data folder> <peer> <text>
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Services;

if (args.Length < 6)
{
    Console.WriteLine("usage: ChatExample <ws url> <user> <password> <data folder> <peer> <text>");
    return 1;
}
var (peer, text) = (args[4], args[5]);
await using var client = new ChatClient(new ConsoleHost(new Uri(args[0]), args[1], args[2], args[3]));
client.StatusChanged += (_, status) => Console.WriteLine($"status: {status}");
client.MessageReceived += (_, message) => Console.WriteLine($"message: {message.From} -> {message.To}: {message.Text} ({message.SendState})");
client.ConversationsChanged += (_, _) => Console.WriteLine("conversations changed");
await client.ConnectAsync();
await client.RequestFriendListAsync();
await client.SendTextAsync(peer, text);
await Task.Delay(TimeSpan.FromSeconds(3));
foreach (var message in await client.LoadLocalHistoryAsync(peer))
    Console.WriteLine($"history: {message.SentAt:HH:mm:ss} {message.From}: {message.Text} ({message.SendState})");
await client.DisconnectAsync();
return 0;

sealed class ConsoleHost(Uri webSocketUrl, string userId, string password, string dataDirectory) : IChatHostContext
{
    public string CurrentUserId => userId;
    public string DisplayName => userId;
    public string PasswordOrDeviceToken => password;
    public string DeviceId => Environment.MachineName;
    public string BundleId => "elvilin.chat.example";
    public string TermType => "console";
    public string SoftVersion => "1.0";
    public int CodeVersion => 1;
    public Uri WebSocketUrl => webSocketUrl;
    public string DataDirectory => dataDirectory;
}
