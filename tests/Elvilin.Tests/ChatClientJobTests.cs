using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Services;
using static Elvilin.Tests.ChatWorld;

namespace Elvilin.Tests;

public class ChatClientJobTests
{
    [Fact]
    public async Task ConnectLogsInAppliesUnreadAndRequestsListsAndHistory()
    {
        await using var world = await StartAsync("alice", "bob");
        var bob = await world.LoginAsync("bob");
        await bob.SendTextAsync("alice", "are you there");
        var alice = world.Client(world.Host("alice"));
        var statuses = new List<ChatConnectionStatus>();
        IReadOnlyDictionary<string, int>? unread = null;
        alice.StatusChanged += (_, status) => statuses.Add(status);
        alice.UnreadChanged += (_, map) => unread = map;
        await alice.ConnectAsync();
        await Eventually(async () => (await alice.LoadLocalHistoryAsync("bob")).Any(m => m.Text == "are you there"));
        Assert.Equal([ChatConnectionStatus.Connecting, ChatConnectionStatus.Connected, ChatConnectionStatus.LoggedIn], statuses);
        Assert.Equal(1, unread!["bob"]);
        Assert.Equal(1, world.Seen("alice getFriendList"));
        Assert.Equal(1, world.Seen("alice getGroupList"));
        Assert.Equal(1, (await alice.LoadConversationsAsync()).Single(c => c.PeerId == "bob").UnreadCount);
    }

    [Fact]
    public async Task WrongPasswordGivesLoginFailed()
    {
        await using var world = await StartAsync("alice");
        var host = world.Host("alice");
        host.PasswordOrDeviceToken = "wrong";
        var alice = world.Client(host);
        await alice.ConnectAsync();
        await Eventually(() => alice.Status == ChatConnectionStatus.LoginFailed);
    }

    [Fact]
    public async Task DisconnectSendsLogoutAndClosesTheSocket()
    {
        await using var world = await StartAsync("alice");
        var alice = await world.LoginAsync("alice");
        await alice.DisconnectAsync();
        Assert.Equal(ChatConnectionStatus.Disconnected, alice.Status);
        await Eventually(() => world.Seen("alice logout") == 1);
        var disposed = new ChatClient(world.Host("alice"));
        await disposed.ConnectAsync();
        await Eventually(() => disposed.Status == ChatConnectionStatus.LoggedIn);
        await disposed.DisposeAsync();
        Assert.Equal(ChatConnectionStatus.Disconnected, disposed.Status);
        await Eventually(() => world.Seen("alice logout") == 2);
    }
}
