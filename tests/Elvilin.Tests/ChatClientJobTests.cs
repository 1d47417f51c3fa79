/*
 * Runs ChatClient end to end against a ChatWorld server: login and status events, per-user local
 * stores, friend and group lists, history paging, text sends and retries, read marks and echo
 * handling. Server replies arrive asynchronously, so most checks poll with Eventually. Counts from
 * world.Seen show which requests reached the server and how often. world.Client gives a client
 * that stays offline until ConnectAsync, which suits tests that watch the login itself or read
 * only the local store, while LoginAsync yields one already logged in. Cancelled sends share a
 * helper that requires the message to end Failed both in the store and as an event.
 */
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
        // The echo comes back once the server has counted the unread message.
        await Eventually(async () => (await bob.LoadLocalHistoryAsync("alice")).Single().LocalId.StartsWith("msg-"));
        // Alice's client is created only after bob's message is counted, so her unread count can
        // only come from the server during login.
        var alice = world.Client(world.Host("alice"));
        var statuses = new List<ChatConnectionStatus>();
        IReadOnlyDictionary<string, int>? unread = null;
        alice.StatusChanged += (_, status) => statuses.Add(status);
        alice.UnreadChanged += (_, map) => unread = map;
        await alice.ConnectAsync();
        await Eventually(async () => (await alice.LoadLocalHistoryAsync("bob")).Any(m => m.Text == "are you there"));
        // Every status step is raised in order, with nothing after LoggedIn.
        Assert.Equal([ChatConnectionStatus.Connecting, ChatConnectionStatus.Connected, ChatConnectionStatus.LoggedIn], statuses);
        // The unread map from the server holds one message from bob.
        Assert.Equal(1, unread!["bob"]);
        // Login asks for the friend list once and the group list once.
        Assert.Equal(1, world.Seen("alice getFriendList"));
        Assert.Equal(1, world.Seen("alice getGroupList"));
        // The same unread count is also written onto the stored conversation.
        Assert.Equal(1, (await alice.LoadConversationsAsync()).Single(c => c.PeerId == "bob").UnreadCount);
    }

    [Fact]
    public async Task WrongPasswordGivesLoginFailed()
    {
        await using var world = await StartAsync("alice");
        var host = world.Host("alice");
        // With a wrong token ConnectAsync does not throw; the failure shows only as the
        // LoginFailed status.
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
        // Status is already Disconnected when DisconnectAsync returns, while the logout reaching
        // the server has to be polled.
        Assert.Equal(ChatConnectionStatus.Disconnected, alice.Status);
        await Eventually(() => world.Seen("alice logout") == 1);
        // A second client on the same host shows that DisposeAsync also sends a logout, which
        // raises the server's count to 2.
        var disposed = new ChatClient(world.Host("alice"));
        await disposed.ConnectAsync();
        await Eventually(() => disposed.Status == ChatConnectionStatus.LoggedIn);
        await disposed.DisposeAsync();
        Assert.Equal(ChatConnectionStatus.Disconnected, disposed.Status);
        await Eventually(() => world.Seen("alice logout") == 2);
    }

    [Fact]
    public async Task LocalConversationsAndHistoryComeFromThePerUserStore()
    {
        await using var world = await StartAsync("alice", "bob");
        var alice = await world.LoginAsync("alice");
        await alice.SendTextAsync("bob", "kept locally");
        // This client never connects, so anything it returns comes from alice's local store.
        var offline = world.Client(world.Host("alice"));
        var conversation = Assert.Single(await offline.LoadConversationsAsync());
        Assert.Equal(("bob", "kept locally"), (conversation.PeerId, conversation.LastMessagePreview));
        Assert.Equal("kept locally", Assert.Single(await offline.LoadLocalHistoryAsync("bob")).Text);
        // The store folder is named by the first 16 hex characters (8 bytes) of the lowercase
        // SHA-256 of the upper-cased id "ALICE".
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("ALICE"u8)).ToLowerInvariant()[..16];
        Assert.True(Directory.Exists(Path.Combine(world.DataDirectory, "chat", "users", digest)));
        // Bob's store is a different folder and holds nothing of alice's conversation.
        Assert.Empty(await world.Client(world.Host("bob")).LoadConversationsAsync());
    }

    [Fact]
    public async Task FriendListStoresTheServersNames()
    {
        await using var world = await StartAsync("alice", "bob");
        await world.LoginAsync("bob");
        var alice = await world.LoginAsync("alice");
        // The friend is first stored locally, and the friend list then replaces its display name
        // with the server's "BOB".
        await alice.AddFriendAsync("bob");
        var changed = 0;
        alice.ConversationsChanged += (_, _) => changed++;
        await alice.RequestFriendListAsync();
        await Eventually(async () => (await alice.LoadConversationsAsync()).Any(c => c.PeerId == "bob" && c.DisplayName == "BOB"));
        // Storing the server's names raises ConversationsChanged at least once.
        Assert.True(changed > 0);
    }

    [Fact]
    public async Task AddAndDeleteFriendChangeLocalAndServerLists()
    {
        await using var world = await StartAsync("alice", "bob");
        var host = world.Host("alice");
        var alice = world.Client(host);
        await alice.ConnectAsync();
        // Wait for the two diagnostics login produces, one of them an empty friend-list response.
        await Eventually(() => host.Diagnostics.Count == 2);
        // A blank id is ignored and sends nothing, which the single addFriend count at the end
        // confirms.
        await alice.AddFriendAsync("  ");
        await alice.AddFriendAsync("bob");
        Assert.Equal("bob", Assert.Single(await alice.LoadConversationsAsync()).PeerId);
        await alice.RequestFriendListAsync();
        // The server's list now holds bob.
        await Eventually(() => host.Diagnostics.Contains("friend-list-response shape=Array code=0 count=1"));
        await alice.DeleteFriendAsync("bob");
        // Deleting removes the conversation locally at once, before any new list arrives.
        Assert.Empty(await alice.LoadConversationsAsync());
        await alice.RequestFriendListAsync();
        // Two empty responses: the one from login and the one after the delete.
        await Eventually(() => host.Diagnostics.Count(d => d.StartsWith("friend-list-response") && d.EndsWith("count=0")) == 2);
        Assert.Equal(1, world.Seen("alice addFriend"));
    }

    [Fact]
    public async Task JoiningAGroupBringsAFreshGroupList()
    {
        await using var world = await StartAsync("alice");
        var alice = await world.LoginAsync("alice");
        await alice.JoinGroupAsync("grp-dev");
        // Joining triggers a group list refresh, so the count goes from 1 at login to 2.
        await Eventually(() => world.Seen("alice getGroupList") == 2);
        Assert.Equal(ChatConversationType.Group, Assert.Single(await alice.LoadConversationsAsync()).ConversationType);
        await alice.RequestGroupListAsync();
        // An explicit request adds a third.
        await Eventually(() => world.Seen("alice getGroupList") == 3);
    }

    [Fact]
    public async Task DirectHistoryPagesAreStoredAndAnEmptyPageStillRaisesHistoryChanged()
    {
        await using var world = await StartAsync("alice", "bob");
        var alice = await world.LoginAsync("alice");
        foreach (var text in new[] { "one", "two", "three" }) await alice.SendTextAsync("bob", text);
        // A separate data directory leaves this client with no local history, so whatever is
        // stored next came from the server's page.
        var fresh = await world.LoginAsync("alice", Directory.CreateTempSubdirectory("chat-tests-").FullName);
        var changed = new System.Collections.Concurrent.ConcurrentQueue<string>();
        fresh.HistoryChanged += (_, peer) => changed.Enqueue(peer);
        await fresh.RequestHistoryAsync("bob", limit: 2);
        await Eventually(() => changed.Contains("bob"));
        var page = await fresh.LoadLocalHistoryAsync("bob");
        // With limit 2, the page holds the newest two of the three messages, oldest first.
        Assert.Equal(["two", "three"], page.Select(m => m.Text));
        // Server rows are stored as alice's own messages in the Sent state.
        Assert.All(page, m => Assert.Equal(("alice", ChatSendState.Sent), (m.From, m.SendState)));
        changed.Clear();
        // This timestamp is one second after the Unix epoch and yields an empty page;
        // HistoryChanged must still fire, and the two stored messages stay.
        await fresh.RequestHistoryAsync("bob", DateTimeOffset.FromUnixTimeSeconds(1));
        await Eventually(() => changed.Contains("bob"));
        Assert.Equal(2, (await fresh.LoadLocalHistoryAsync("bob")).Count);
    }

    [Fact]
    public async Task GroupHistoryPagesAreKeyedByGroup()
    {
        await using var world = await StartAsync("alice", "bob");
        var alice = await world.LoginAsync("alice");
        await alice.JoinGroupAsync("grp-history");
        await alice.SendGroupTextAsync("grp-history", "g1");
        await alice.SendGroupTextAsync("grp-history", "g2");
        var bob = await world.LoginAsync("bob");
        var changed = new System.Collections.Concurrent.ConcurrentQueue<string>();
        bob.HistoryChanged += (_, id) => changed.Enqueue(id);
        await bob.RequestGroupHistoryAsync("grp-history");
        // A group with no history must still raise HistoryChanged for its id.
        await bob.RequestGroupHistoryAsync("grp-empty");
        await Eventually(() => changed.Contains("grp-history") && changed.Contains("grp-empty"));
        var page = await bob.LoadLocalHistoryAsync("grp-history");
        Assert.Equal(["g1", "g2"], page.Select(m => m.Text));
        // Group rows are stored with the Group conversation type under the group's id.
        Assert.All(page, m => Assert.Equal(ChatConversationType.Group, m.ConversationType));
    }

    [Fact]
    public async Task SendTextGoesPendingThenSentAndReachesThePeer()
    {
        await using var world = await StartAsync("alice", "bob", "carol");
        var alice = await world.LoginAsync("alice");
        var bob = await world.LoginAsync("bob");
        var states = new List<ChatSendState>();
        alice.MessageReceived += (_, m) => states.Add(m.SendState);
        alice.MessageStateChanged += (_, m) => states.Add(m.SendState);
        var received = new System.Collections.Concurrent.ConcurrentQueue<ChatMessage>();
        bob.MessageReceived += (_, m) => received.Enqueue(m);
        // A whitespace-only text is dropped; otherwise the states list would hold four entries.
        await alice.SendTextAsync("bob", "  ");
        await alice.SendTextAsync("bob", "hello bob");
        // This is checked straight after the await with no polling, so SendTextAsync returns only
        // once the message is Sent. Pending arrives as MessageReceived and Sent as
        // MessageStateChanged.
        Assert.Equal([ChatSendState.Pending, ChatSendState.Sent], states);
        await Eventually(() => received.Count == 1);
        Assert.Equal(("alice", "hello bob"), (received.Single().ConversationId, received.Single().Text));
        // The delivered text counts as one unread for bob.
        Assert.Equal(1, (await bob.LoadConversationsAsync()).Single().UnreadCount);
        Assert.Equal(ChatSendState.Sent, Assert.Single(await alice.LoadLocalHistoryAsync("bob")).SendState);
        await AssertCancelledSendIsFailedAsync(alice, "bob", ct => alice.SendTextAsync("bob", "cancel me", ct));

        var host = world.Host("carol");
        var switching = world.Client(host);
        await switching.ConnectAsync();
        await Eventually(() => switching.Status == ChatConnectionStatus.LoggedIn);
        (host.CurrentUserId, host.PasswordOrDeviceToken) = ("alice", "alice-secret");
        await switching.SendTextAsync("bob", "after switch");
        await Eventually(() => received.Any(m => m.Text == "after switch"));
    }

    // The caller cancels once the pending message is shown; the message must still end up Failed,
    // in the store and as an event, so it can be retried.
    private static async Task AssertCancelledSendIsFailedAsync(ChatClient client, string conversationId, Func<CancellationToken, Task> send)
    {
        var cts = new CancellationTokenSource();
        var failed = false;
        // Pending may arrive through either event; a first send reports it as MessageReceived, as
        // the send test's state list shows.
        client.MessageReceived += (_, m) => { if (m.Text == "cancel me") cts.Cancel(); };
        client.MessageStateChanged += (_, m) =>
        {
            if (m.Text == "cancel me" && m.SendState == ChatSendState.Pending) cts.Cancel();
            if (m.Text == "cancel me" && m.SendState == ChatSendState.Failed) failed = true;
        };
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => send(cts.Token));
        Assert.True(failed);
        Assert.Equal(ChatSendState.Failed, (await client.LoadLocalHistoryAsync(conversationId)).Single(m => m.Text == "cancel me").SendState);
    }

    [Fact]
    public async Task GroupTextReachesEveryMemberWithItsLevel()
    {
        await using var world = await StartAsync("alice", "bob");
        var alice = await world.LoginAsync("alice");
        var bob = await world.LoginAsync("bob");
        await alice.JoinGroupAsync("grp-team");
        await bob.JoinGroupAsync("grp-team");
        await Eventually(() => world.Seen("bob getGroupList") == 2);
        var received = new System.Collections.Concurrent.ConcurrentQueue<ChatMessage>();
        bob.MessageReceived += (_, m) => received.Enqueue(m);
        await alice.SendGroupTextAsync("grp-team", "hello team");
        await alice.SendGroupTextAsync("grp-team", "server restart", "warn");
        await Eventually(() => received.Count == 2);
        // Passing the level "warn" turns the message into System kind; the default empty level
        // keeps it Text.
        Assert.Equal([(ChatMessageKind.Text, ""), (ChatMessageKind.System, "warn")], received.Select(m => (m.Kind, m.Level)));
        Assert.All(received, m => Assert.Equal("grp-team", m.ConversationId));
        // Wait until server echoes have replaced every pending- local id; the count of 2 then
        // shows the echoes replaced the pending entries rather than adding to them.
        await Eventually(async () => (await alice.LoadLocalHistoryAsync("grp-team")).All(m => !m.LocalId.StartsWith("pending-")));
        Assert.Equal(2, (await alice.LoadLocalHistoryAsync("grp-team")).Count);
        await AssertCancelledSendIsFailedAsync(alice, "grp-team", ct => alice.SendGroupTextAsync("grp-team", "cancel me", ct: ct));
    }

    [Fact]
    public async Task RetryResendsAFailedTextAndRefusesAnythingElse()
    {
        await using var world = await StartAsync("alice", "bob");
        var bob = await world.LoginAsync("bob");
        var host = world.Host("alice");
        host.PasswordOrDeviceToken = "wrong";
        var alice = world.Client(host);
        // Alice never connected and her token is wrong, so the send throws and the message is
        // stored as Failed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => alice.SendTextAsync("bob", "retry me"));
        var failed = Assert.Single(await alice.LoadLocalHistoryAsync("bob"));
        Assert.Equal(ChatSendState.Failed, failed.SendState);
        host.PasswordOrDeviceToken = "alice-secret";
        // No ConnectAsync is called before the retry; with the token fixed, it still has to reach
        // bob.
        await alice.RetryTextAsync(failed);
        await Eventually(async () => (await bob.LoadLocalHistoryAsync("alice")).Any(m => m.Text == "retry me"));
        // Still a single entry, now Sent, so the retry updates the failed message instead of
        // adding another.
        var sent = Assert.Single(await alice.LoadLocalHistoryAsync("bob"));
        Assert.Equal(ChatSendState.Sent, sent.SendState);
        // Retry is refused for a message already sent, for one from another sender, and for any
        // kind other than text.
        await Assert.ThrowsAsync<InvalidOperationException>(() => alice.RetryTextAsync(sent));
        await Assert.ThrowsAsync<InvalidOperationException>(() => alice.RetryTextAsync(failed with { From = "bob" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => alice.RetryTextAsync(failed with { Kind = ChatMessageKind.Image }));
        await AssertCancelledSendIsFailedAsync(alice, "bob", ct => alice.SendTextAsync("bob", "cancel me", ct));
        var cancelled = (await alice.LoadLocalHistoryAsync("bob")).Single(m => m.Text == "cancel me");
        // A cancelled retry also ends Failed, and the plain retry after it must then succeed.
        await AssertCancelledSendIsFailedAsync(alice, "bob", ct => alice.RetryTextAsync(cancelled, ct));
        await alice.RetryTextAsync(cancelled);
    }

    [Fact]
    public async Task MarkReadClearsUnreadHereAndOnTheServer()
    {
        await using var world = await StartAsync("alice", "bob");
        var alice = await world.LoginAsync("alice");
        var bob = await world.LoginAsync("bob");
        await bob.SendTextAsync("alice", "read me");
        await Eventually(async () => (await alice.LoadConversationsAsync()).Any(c => c.PeerId == "bob" && c.UnreadCount == 1));
        await alice.MarkReadAsync("bob");
        // The unread count clears locally as soon as MarkReadAsync returns; the readChat reaching
        // the server is polled.
        Assert.Equal(0, (await alice.LoadConversationsAsync()).Single().UnreadCount);
        await Eventually(() => world.Seen("alice readChat") == 1);
        await alice.DisconnectAsync();
        IReadOnlyDictionary<string, int>? unread = null;
        alice.UnreadChanged += (_, map) => unread = map;
        // After reconnecting, the server's unread map is empty because the read mark was kept
        // there.
        await alice.ConnectAsync();
        await Eventually(() => unread is not null);
        Assert.Empty(unread!);
    }

    [Fact]
    public async Task IncomingMessagesAreRaisedAndOwnEchoesStoredOnce()
    {
        await using var world = await StartAsync("alice", "bob");
        var alice = await world.LoginAsync("alice");
        var bob = await world.LoginAsync("bob");
        var received = 0;
        bob.MessageReceived += (_, _) => received++;
        await alice.SendTextAsync("bob", "echo me");
        // Wait for the echo to swap the local id for the server's msg- id.
        await Eventually(async () => (await alice.LoadLocalHistoryAsync("bob")).Single().LocalId.StartsWith("msg-"));
        var paged = false;
        alice.HistoryChanged += (_, _) => paged = true;
        // The requested page contains the same message again.
        await alice.RequestHistoryAsync("bob");
        await Eventually(() => paged);
        await Eventually(async () => (await bob.LoadLocalHistoryAsync("alice")).Count == 1);
        // Neither the echo nor the history page adds a second copy.
        Assert.Single(await alice.LoadLocalHistoryAsync("bob"));
        // Alice's own message does not count as unread for her.
        Assert.Equal(0, (await alice.LoadConversationsAsync()).Single().UnreadCount);
        // Bob is told of the message once.
        Assert.Equal(1, received);
    }
}
