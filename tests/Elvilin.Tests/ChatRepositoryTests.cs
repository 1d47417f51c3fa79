/*
 * Checks ChatRepository's storage of messages and conversation summaries, each test opening a
 * repository on its own temporary directory for one user id. Message builds a direct text message
 * where the conversation id is the peer: alice's own message goes to that peer, anyone else's goes
 * to alice. Tests write through the upsert and update methods, then read back through
 * LoadConversationsAsync and LoadMessagesAsync, so they check the stored rows rather than only
 * return values.
 */
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Storage;

namespace Elvilin.Tests;

public class ChatRepositoryTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts from an empty
    /// directory.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("chat-repo-").FullName;

    private static ChatMessage Message(string id, string from, string text, long seconds, string conversation = "bob") =>
        new(id, conversation, from, from == "alice" ? conversation : "alice", DateTimeOffset.FromUnixTimeSeconds(seconds), ChatMessageKind.Text, text);

    [Fact]
    public async Task UpsertStoresAMessageOnceAndKeepsTheNewestPreview()
    {
        var store = new ChatRepository(_data, "alice");
        Assert.True(await store.UpsertMessageAsync(Message("m2", "bob", "newer", 20), incrementUnread: true));
        // The same id again returns false and must not bump the unread count a second time.
        Assert.False(await store.UpsertMessageAsync(Message("m2", "bob", "newer", 20), incrementUnread: true));
        // An older message is stored but does not replace the preview; unread ends at 2 because m1
        // was added without incrementing.
        Assert.True(await store.UpsertMessageAsync(Message("m1", "bob", "older", 10), incrementUnread: false));
        Assert.True(await store.UpsertMessageAsync(Message("m3", "bob", "newest", 30), incrementUnread: true));
        var conversation = Assert.Single(await store.LoadConversationsAsync());
        Assert.Equal((2, "newest", 30L), (conversation.UnreadCount, conversation.LastMessagePreview, conversation.LastMessageAt!.Value.ToUnixTimeSeconds()));
        // The lookup matches "BOB" to bob, and a limit of 2 keeps the newest two, oldest first.
        Assert.Equal(["newer", "newest"], (await store.LoadMessagesAsync("BOB", 2)).Select(m => m.Text));
        // A repository for another user on the same directory sees none of alice's conversations.
        Assert.Empty(await new ChatRepository(_data, "bob").LoadConversationsAsync());
    }

    [Fact]
    public async Task AnOwnMessageFromTheServerTakesOverItsPendingRow()
    {
        var store = new ChatRepository(_data, "alice");
        await store.UpsertMessageAsync(Message("pending-1", "alice", "hi", 5) with { SendState = ChatSendState.Pending }, false);
        // The server copy of alice's pending "hi" (sender "Alice", any case) replaces the pending
        // row, so nothing new is stored and false is returned.
        Assert.False(await store.UpsertMessageAsync(Message("msg-1", "Alice", "hi", 6), false));
        var taken = Assert.Single(await store.LoadMessagesAsync("bob", 10));
        Assert.Equal(("msg-1", ChatSendState.Sent, 6L), (taken.LocalId, taken.SendState, taken.SentAt.ToUnixTimeSeconds()));
        // Same text from bob is a different message, and alice's next "hi" is new because no
        // pending row remains, giving three rows.
        Assert.True(await store.UpsertMessageAsync(Message("msg-2", "bob", "hi", 7), false));
        Assert.True(await store.UpsertMessageAsync(Message("msg-3", "alice", "hi", 8), false));
        Assert.Equal(3, (await store.LoadMessagesAsync("bob", 10)).Count);
    }

    [Fact]
    public async Task ConversationListsKeepUnreadAndPreviewAndCanBeRemoved()
    {
        var user = "alice";
        // The user id comes from a delegate read on each call, so changing user later switches
        // which conversations are visible.
        var store = new ChatRepository(_data, () => user);
        await store.UpsertMessageAsync(Message("m1", "bob", "hello", 1), true);
        // Upserting the list sets display names but keeps bob's unread count and preview that came
        // from his message.
        await store.UpsertConversationsAsync([new ChatConversation("bob", "Bob", 0, "", null), new ChatConversation("grp-a", "Team", 0, "", null, ChatConversationType.Group)]);
        Assert.Equal([("bob", "Bob", 1, "hello"), ("grp-a", "Team", 0, "")], (await store.LoadConversationsAsync()).Select(c => (c.PeerId, c.DisplayName, c.UnreadCount, c.LastMessagePreview)));
        await store.RemoveConversationAsync("grp-a");
        Assert.Equal("bob", Assert.Single(await store.LoadConversationsAsync()).PeerId);
        user = "carol";
        Assert.Empty(await store.LoadConversationsAsync());
    }

    [Fact]
    public async Task MarkReadAndTheLoginUnreadMapSetTheCounts()
    {
        var store = new ChatRepository(_data, "alice");
        await store.UpsertMessageAsync(Message("m1", "bob", "one", 1), true);
        await store.UpsertMessageAsync(Message("m2", "carol", "two", 2, "carol"), true);
        // Marking "BOB" read zeroes bob; carol, with the later message, is listed first.
        await store.MarkReadAsync("BOB");
        Assert.Equal([("carol", 1), ("bob", 0)], (await store.LoadConversationsAsync()).Select(c => (c.PeerId, c.UnreadCount)));
        // The login map overwrites counts: carol, absent from it, drops to 0, and dave gets a new
        // conversation with 2.
        await store.ApplyUnreadCountsAsync(new Dictionary<string, int> { ["bob"] = 4, ["dave"] = 2 });
        Assert.Equal([("carol", 0), ("bob", 4), ("dave", 2)], (await store.LoadConversationsAsync()).Select(c => (c.PeerId, c.UnreadCount)));
    }

    [Fact]
    public async Task SendStateAndMediaCacheAreUpdatedInPlace()
    {
        var store = new ChatRepository(_data, "alice");
        var media = new ChatMedia("image", "http://h/a.png", "", "", "", 3);
        await store.UpsertMessageAsync(Message("m1", "alice", "[图片]", 1) with { Kind = ChatMessageKind.Image, Media = media }, false);
        await store.UpdateSendStateAsync("m1", ChatSendState.Failed);
        // Both updates address the row by local id and leave the other media fields as they were.
        await store.UpdateMediaCacheAsync("m1", "/cache/a.png", "/cache/t.png");
        var stored = Assert.Single(await store.LoadMessagesAsync("bob", 5));
        Assert.Equal(ChatSendState.Failed, stored.SendState);
        Assert.Equal(media with { LocalPath = "/cache/a.png", LocalThumbPath = "/cache/t.png" }, stored.Media);
    }
}
