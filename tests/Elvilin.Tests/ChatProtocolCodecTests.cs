/*
 * Tests ChatProtocolCodec against hand-written JSON frames through one shared codec whose host
 * user is alice. Outgoing frames built by the codec are read back through Decode via Frame, so
 * each test checks the fields a peer would see. The login-response test calls ApplyLoginResponse
 * before building a read receipt, because that receipt's default timestamp is expected near the
 * response's ts of 1000 rather than the local clock.
 */
using System.Text.Json;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Protocol;

namespace Elvilin.Tests;

public class ChatProtocolCodecTests
{
    /// <summary>
    /// TestHost derives everything from the user id, so the login test can expect display name
    /// ALICE, device id device-alice and secret alice-secret.
    /// </summary>
    private readonly ChatProtocolCodec _codec = new(new TestHost("alice", new Uri("ws://127.0.0.1:1/ws"), ""), new ChatCrypto());

    /// <summary>
    /// The null-forgiving access throws if Decode rejects the text, so tests that expect rejection
    /// call Decode directly instead.
    /// </summary>
    private JsonElement Frame(string json) => _codec.Decode(json)!.Json;

    [Fact]
    public void LoginCarriesIdentityAndASignatureInsteadOfTheSecret()
    {
        var login = Frame(_codec.BuildLogin());
        Assert.Equal(("alice", "ALICE", "device-alice", 1), (login.GetProperty("userId").GetString(), login.GetProperty("name").GetString(),
            login.GetProperty("deviceId").GetString(), login.GetProperty("codeVersion").GetInt32()));
        // The signature is recomputed from the frame's own ts, so the check holds whatever second
        // the login was built in.
        Assert.Equal(new ChatCrypto().SignLogin("alice-secret", "alice", "device-alice", login.GetProperty("ts").GetInt64()),
            login.GetProperty("sign").GetString());
        // Only the signature travels: the raw frame text must not contain the secret anywhere.
        Assert.DoesNotContain("alice-secret", login.GetRawText());
    }

    [Fact]
    public void DecodeNeedsAStringCommandAndKeepsTheRootAfterTheParse()
    {
        // Decode yields null when cmd is missing, when cmd is a number rather than a string, and
        // when the root is an array.
        Assert.Null(_codec.Decode("""{"code":0}"""));
        Assert.Null(_codec.Decode("""{"cmd":5}"""));
        Assert.Null(_codec.Decode("[]"));
        var envelope = _codec.Decode("""{"cmd":"newChat","from":"bob"}""")!;
        Assert.Equal(("newChat", "bob"), (envelope.Command, envelope.Json.GetProperty("from").GetString()));
        Assert.True(ChatProtocolCodec.IsVoiceCallCommand("voiceCallInvite"));
        Assert.False(ChatProtocolCodec.IsVoiceCallCommand("newChat"));
    }

    [Fact]
    public void LoginResponseGivesCodeSessionUnreadAndServerClock()
    {
        var response = Frame("""{"cmd":"loginResp","code":0,"sessionId":"s1","ts":1000,"unread":{"bob":2,"grp-a":"x"}}""");
        _codec.ApplyLoginResponse(response);
        Assert.Equal((0, "s1"), (_codec.DecodeCode(response), _codec.DecodeSessionId(response)));
        // Unread entries with non-numeric counts are dropped: grp-a's "x" is left out and only
        // bob's 2 remains.
        Assert.Equal(new Dictionary<string, int> { ["bob"] = 2 }, _codec.DecodeUnreadMap(response));
        // A code sent as the string "0" is not read as a number and decodes to -1.
        Assert.Equal(-1, _codec.DecodeCode(Frame("""{"cmd":"loginResp","code":"0"}""")));
        var receipt = Frame(_codec.BuildReadChat("bob", null));
        // With no time given, the receipt uses the server clock recorded from ts 1000; the range
        // allows for a little elapsed time.
        Assert.InRange(receipt.GetProperty("ts").GetInt64(), 999, 1002);
        Assert.Equal(5, Frame(_codec.BuildReadChat("bob", DateTimeOffset.FromUnixTimeSeconds(5))).GetProperty("ts").GetInt64());
    }

    [Fact]
    public void DirectMessagesBelongToTheOtherPartyAndMapTheirMedia()
    {
        // alice is the recipient, so the conversation is the sender bob; type voice maps to Audio,
        // and a received message is already Sent.
        var incoming = _codec.DecodeNewChat(Frame("""{"cmd":"newChat","from":"bob","to":"alice","text":"[语音]","ts":7,"type":"voice","url":"http://h/a.m4a"}"""), "alice")!;
        Assert.Equal(("bob", ChatMessageKind.Audio, ChatSendState.Sent), (incoming.ConversationId, incoming.Kind, incoming.SendState));
        Assert.Equal(new ChatMedia("voice", "http://h/a.m4a", "", "", ""), incoming.Media);
        // The local id is derived from conversation bob, sender bob, ts 7, the text and the media
        // url.
        Assert.Equal(ChatProtocolCodec.StableLocalId("bob", "bob", 7, "[语音]", "http://h/a.m4a"), incoming.LocalId);
        Assert.Contains("\"cmd\":\"newChat\"", incoming.RawJson);
        // ALICE matches alice despite case, so her message still belongs to bob; the file entry
        // becomes Unsupported and the entry with no sender yields no message, leaving three.
        var history = _codec.DecodeHistory(Frame("""
            {"cmd":"chatHistory","to":"bob","list":[{"from":"ALICE","to":"bob","text":"hi","ts":8},
             {"from":"bob","to":"alice","type":"photo","url":"u"},{"from":"bob","to":"alice","type":"file"},{"to":"alice"}]}
            """), "alice");
        Assert.Equal(["bob", "bob", "bob"], history.Select(m => m.ConversationId));
        Assert.Equal([ChatMessageKind.Text, ChatMessageKind.Image, ChatMessageKind.Unsupported], history.Select(m => m.Kind));
        Assert.Null(history[0].Media);
    }

    [Fact]
    public void GroupMessagesBelongToTheGroupAndALevelMakesThemSystem()
    {
        // No type is given, but the level alone makes the message System.
        var notice = _codec.DecodeGroupMessage(Frame("""{"cmd":"groupMsg","groupId":"grp-a","from":"bob","text":"down","ts":3,"level":"warn"}"""))!;
        Assert.Equal(("grp-a", ChatMessageKind.System, "warn", ChatConversationType.Group), (notice.ConversationId, notice.Kind, notice.Level, notice.ConversationType));
        // An entry without a groupId takes the page's grp-a; one with its own groupId keeps grp-b.
        var page = _codec.DecodeGroupHistory(Frame("""{"cmd":"groupHistory","groupId":"grp-a","list":[{"from":"bob","text":"a"},{"groupId":"grp-b","from":"bob","text":"b","type":"system"}]}"""));
        Assert.Equal([("grp-a", ChatMessageKind.Text), ("grp-b", ChatMessageKind.System)], page.Select(m => (m.ConversationId, m.Kind)));
    }

    [Fact]
    public void ListsBecomeConversationsOfTheirType()
    {
        // A friend with no name falls back to its id (carol), and an entry with no id is dropped.
        var friends = _codec.DecodeFriendList(Frame("""{"cmd":"friendList","list":[{"id":"bob","name":"Bob"},{"id":"carol"},{"name":"nobody"}]}"""));
        Assert.Equal([new ChatConversation("bob", "Bob", 0, "", null), new ChatConversation("carol", "carol", 0, "", null)], friends);
        Assert.Equal(ChatConversationType.Group, Assert.Single(_codec.DecodeGroupList(Frame("""{"cmd":"groupList","list":[{"id":"grp-a"}]}"""))).ConversationType);
        // A list that is an object instead of an array decodes to no groups.
        Assert.Empty(_codec.DecodeGroupList(Frame("""{"cmd":"groupList","list":{}}""")));
    }

    [Fact]
    public void StableLocalIdIgnoresIdCaseButNotContent()
    {
        var id = ChatProtocolCodec.StableLocalId("bob", "alice", 1, "hi", "");
        // Ids are compared after trimming and ignoring case, so " BOB" and "Alice" give the same
        // id.
        Assert.Equal(id, ChatProtocolCodec.StableLocalId(" BOB", "Alice", 1, "hi", ""));
        Assert.NotEqual(id, ChatProtocolCodec.StableLocalId("bob", "alice", 2, "hi", ""));
        // Text stays case-sensitive: "Hi" and "hi" give different ids.
        Assert.NotEqual(id, ChatProtocolCodec.StableLocalId("bob", "alice", 1, "Hi", ""));
        Assert.NotEqual(id, ChatProtocolCodec.StableLocalId("bob", "alice", 1, "hi", "u"));
    }
}
