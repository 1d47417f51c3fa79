/*
 * Keeps the current user's conversations and messages in a SQLite file, chat.db. Every public
 * method opens its own connection through OpenAsync and disposes it when the call ends, so no
 * connection or cached row is kept between calls; the only state held is the data folder and the
 * user provider. Writes that touch several rows share one transaction. Times are stored as Unix
 * milliseconds. UpsertMessageAsync is the central path: it skips a known local id, lets a server
 * copy of an own message take over its pending row, or else inserts the message and updates the
 * conversation's preview, last time and unread count.
 */
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Media;
using Microsoft.Data.Sqlite;

namespace Elvilin.Chat.Core.Storage;

/// <summary>
/// One SQLite database per user, in the per-user folder that also holds the media cache, so one
/// account's conversations never mix with another's.
/// </summary>
public sealed class ChatRepository
{
    /// <summary>
    /// peer_id and conversation_id compare ignoring case, so ids differing only in case name one
    /// conversation, while local_id is case-sensitive. The index serves LoadMessagesAsync's filter
    /// and order. Every statement is IF NOT EXISTS, so OpenAsync can run the whole script on each
    /// open without touching existing tables.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS conversations (
            peer_id TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
            display_name TEXT NOT NULL,
            unread INTEGER NOT NULL DEFAULT 0,
            preview TEXT NOT NULL DEFAULT '',
            last_at INTEGER,
            type INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS messages (
            local_id TEXT NOT NULL PRIMARY KEY,
            conversation_id TEXT NOT NULL COLLATE NOCASE,
            from_id TEXT NOT NULL,
            to_id TEXT NOT NULL,
            sent_at INTEGER NOT NULL,
            kind INTEGER NOT NULL,
            text TEXT NOT NULL,
            media_type TEXT,
            remote_url TEXT,
            thumb_url TEXT,
            local_path TEXT,
            local_thumb_path TEXT,
            size_bytes INTEGER,
            send_state INTEGER NOT NULL,
            level TEXT NOT NULL,
            raw_json TEXT NOT NULL,
            conversation_type INTEGER NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_messages_conversation ON messages (conversation_id, sent_at);
        """;

    /// <summary>
    /// The order is positional: LoadMessagesAsync reads columns by index 0 to 16 and the INSERT's
    /// VALUES list follows the same order, so adding or moving a column means changing all three.
    /// </summary>
    private const string MessageColumns = "local_id, conversation_id, from_id, to_id, sent_at, kind, text, media_type, remote_url, " +
        "thumb_url, local_path, local_thumb_path, size_bytes, send_state, level, raw_json, conversation_type";

    private readonly string _dataDirectory;
    /// <summary>
    /// Called anew by every operation, never cached.
    /// </summary>
    private readonly Func<string> _currentUser;

    /// <summary>
    /// The user is read on every call, so the store follows the host's current account.
    /// </summary>
    public ChatRepository(string dataDirectory, Func<string> currentUser)
    {
        _dataDirectory = dataDirectory;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Binds the store to one fixed account.
    /// </summary>
    public ChatRepository(string dataDirectory, string userId) : this(dataDirectory, () => userId)
    {
    }

    public async Task<IReadOnlyList<ChatConversation>> LoadConversationsAsync(CancellationToken ct = default)
    {
        await using var db = await OpenAsync(_currentUser(), ct).ConfigureAwait(false);
        // Conversations with no message yet have a null last_at, counted as 0, so they come after
        // all dated ones; peer_id then breaks ties.
        await using var command = Command(db, "SELECT peer_id, display_name, unread, preview, last_at, type FROM conversations ORDER BY COALESCE(last_at, 0) DESC, peer_id");
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<ChatConversation>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            list.Add(new ChatConversation(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(4)), (ChatConversationType)reader.GetInt32(5)));
        return list;
    }

    /// <summary>
    /// The newest limit messages, returned oldest first as a chat view shows them.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> LoadMessagesAsync(string peerId, int limit, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(_currentUser(), ct).ConfigureAwait(false);
        // rowid breaks ties in sent_at, which are common because times from whole Unix seconds
        // become multiples of 1000 ms. LIMIT keeps the newest rows; with limit 2 and messages at
        // 1000, 2000 and 3000 the query yields 3000, 2000, and the Reverse below turns that into
        // 2000, 3000.
        await using var command = Command(db, $"SELECT {MessageColumns} FROM messages WHERE conversation_id = $peer ORDER BY sent_at DESC, rowid DESC LIMIT $limit",
            ("$peer", peerId), ("$limit", limit));
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<ChatMessage>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // A row has media only when media_type is not null, which the insert writes only for a
            // message that carried Media.
            var media = reader.IsDBNull(7) ? null : new ChatMedia(reader.GetString(7), reader.GetString(8), reader.GetString(9),
                reader.GetString(10), reader.GetString(11), reader.GetInt64(12));
            list.Add(new ChatMessage(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(4)), (ChatMessageKind)reader.GetInt32(5), reader.GetString(6),
                media, (ChatSendState)reader.GetInt32(13), reader.GetString(14), reader.GetString(15), (ChatConversationType)reader.GetInt32(16)));
        }
        list.Reverse();
        return list;
    }

    /// <summary>
    /// A single conversation goes through the same transactional path as a list.
    /// </summary>
    public Task UpsertConversationAsync(ChatConversation conversation, CancellationToken ct = default) =>
        UpsertConversationsAsync([conversation], ct);

    /// <summary>
    /// Names and type come from the server's lists; unread counts and previews are the store's own
    /// and are kept.
    /// </summary>
    public async Task UpsertConversationsAsync(IEnumerable<ChatConversation> conversations, CancellationToken ct = default)
    {
        // New rows get the column defaults: unread 0, empty preview, null last_at. On conflict
        // only display_name and type are replaced.
        await using var db = await OpenAsync(_currentUser(), ct).ConfigureAwait(false);
        await using var transaction = db.BeginTransaction();
        foreach (var conversation in conversations)
            await ExecuteAsync(db, ct, """
                INSERT INTO conversations (peer_id, display_name, type) VALUES ($id, $name, $type)
                ON CONFLICT (peer_id) DO UPDATE SET display_name = excluded.display_name, type = excluded.type
                """, ("$id", conversation.PeerId), ("$name", conversation.DisplayName), ("$type", (int)conversation.ConversationType)).ConfigureAwait(false);
        // Until this commit none of the list is written, so a failure part way stores none of it.
        await transaction.CommitAsync(ct).ConfigureAwait(false);
    }

    public async Task RemoveConversationAsync(string peerId, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(_currentUser(), ct).ConfigureAwait(false);
        // Only the conversation row goes; its messages stay, and a later UpsertMessageAsync for
        // that peer recreates the row with the peer id as its name.
        await ExecuteAsync(db, ct, "DELETE FROM conversations WHERE peer_id = $id", ("$id", peerId)).ConfigureAwait(false);
    }

    /// <summary>
    /// True only when the message was not held before. An own message coming back from the server
    /// takes over the pending row it was sent from, so the conversation keeps one copy of it.
    /// </summary>
    public async Task<bool> UpsertMessageAsync(ChatMessage message, bool incrementUnread, CancellationToken ct = default)
    {
        // Trimmed once, so the same id both picks the database and decides whether the message is
        // the user's own.
        var userId = _currentUser().Trim();
        await using var db = await OpenAsync(userId, ct).ConfigureAwait(false);
        await using var transaction = db.BeginTransaction();
        // Milliseconds, matching what LoadMessagesAsync reads back.
        var sentAt = message.SentAt.ToUnixTimeMilliseconds();
        // The exact local_id check makes repeats (an echo, a history page, a resend) return false
        // with nothing written; disposing the uncommitted transaction changes nothing.
        await using (var exists = Command(db, "SELECT COUNT(*) FROM messages WHERE local_id = $id", ("$id", message.LocalId)))
            if (Convert.ToInt64(await exists.ExecuteScalarAsync(ct).ConfigureAwait(false)) > 0) return false;
        // Only a non-pending message from the current user can take over a row: the oldest pending
        // row in the same conversation with identical text gets the new id, time, Sent state and
        // raw JSON, while its media columns and the conversation row stay as they were. Sending
        // "hi" twice leaves two pending rows, and the first echo takes the older one. When no row
        // matches, UPDATE affects 0 rows and the message is inserted below.
        if (message.From.Equals(userId, StringComparison.OrdinalIgnoreCase) && !message.LocalId.StartsWith("pending-", StringComparison.Ordinal)
            && await ExecuteAsync(db, ct, """
                UPDATE messages SET local_id = $id, sent_at = $sentAt, send_state = $sent, raw_json = $raw
                WHERE local_id = (SELECT local_id FROM messages WHERE conversation_id = $conversation AND text = $text
                    AND local_id LIKE 'pending-%' ORDER BY sent_at LIMIT 1)
                """, ("$id", message.LocalId), ("$sentAt", sentAt), ("$sent", (int)ChatSendState.Sent), ("$raw", message.RawJson),
                ("$conversation", message.ConversationId), ("$text", message.Text)).ConfigureAwait(false) > 0)
        {
            // Returns false because the message was already shown from its pending row.
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            return false;
        }
        var media = message.Media;
        // Without media all media columns are stored as NULL. The conversation upsert after it
        // creates a missing row named after the conversation id with unread 1 or 0, or adds to the
        // existing count; a message at exactly last_at still replaces the preview, and
        // display_name is never changed there.
        await ExecuteAsync(db, ct, $"""
            INSERT INTO messages ({MessageColumns}) VALUES ($id, $conversation, $from, $to, $sentAt, $kind, $text, $mediaType,
                $remoteUrl, $thumbUrl, $localPath, $localThumbPath, $size, $state, $level, $raw, $type)
            """, ("$id", message.LocalId), ("$conversation", message.ConversationId), ("$from", message.From), ("$to", message.To),
            ("$sentAt", sentAt), ("$kind", (int)message.Kind), ("$text", message.Text), ("$mediaType", media?.MediaType),
            ("$remoteUrl", media?.RemoteUrl), ("$thumbUrl", media?.ThumbUrl), ("$localPath", media?.LocalPath),
            ("$localThumbPath", media?.LocalThumbPath), ("$size", media?.SizeBytes), ("$state", (int)message.SendState),
            ("$level", message.Level), ("$raw", message.RawJson), ("$type", (int)message.ConversationType)).ConfigureAwait(false);
        // An older message, such as one from a history page, leaves the newer preview in place.
        await ExecuteAsync(db, ct, """
            INSERT INTO conversations (peer_id, display_name, unread, preview, last_at, type)
            VALUES ($conversation, $conversation, $unread, $preview, $sentAt, $type)
            ON CONFLICT (peer_id) DO UPDATE SET unread = unread + excluded.unread,
                preview = CASE WHEN excluded.last_at >= COALESCE(last_at, 0) THEN excluded.preview ELSE preview END,
                last_at = MAX(COALESCE(last_at, 0), excluded.last_at)
            """, ("$conversation", message.ConversationId), ("$unread", incrementUnread ? 1 : 0), ("$preview", message.Text),
            ("$sentAt", sentAt), ("$type", (int)message.ConversationType)).ConfigureAwait(false);
        // The message row and its conversation update commit together. This is the only path that
        // returns true.
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        return true;
    }

    public async Task UpdateSendStateAsync(string localId, ChatSendState state, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(_currentUser(), ct).ConfigureAwait(false);
        // A missing id matches no row and is not an error; after an echo has taken over a pending
        // row, the pending id no longer exists.
        await ExecuteAsync(db, ct, "UPDATE messages SET send_state = $state WHERE local_id = $id", ("$state", (int)state), ("$id", localId)).ConfigureAwait(false);
    }

    public async Task UpdateMediaCacheAsync(string localId, string localPath, string localThumbPath, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(_currentUser(), ct).ConfigureAwait(false);
        // Records where the media was cached; like the send state, an unknown id changes nothing.
        await ExecuteAsync(db, ct, "UPDATE messages SET local_path = $path, local_thumb_path = $thumb WHERE local_id = $id",
            ("$path", localPath), ("$thumb", localThumbPath), ("$id", localId)).ConfigureAwait(false);
    }

    public async Task MarkReadAsync(string peerId, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(_currentUser(), ct).ConfigureAwait(false);
        // Clears only the local count; a peer without a row is left as it is.
        await ExecuteAsync(db, ct, "UPDATE conversations SET unread = 0 WHERE peer_id = $id", ("$id", peerId)).ConfigureAwait(false);
    }

    /// <summary>
    /// The server's map is the whole unread state at login, so a peer it leaves out has none.
    /// </summary>
    public async Task ApplyUnreadCountsAsync(IReadOnlyDictionary<string, int> unread, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(_currentUser(), ct).ConfigureAwait(false);
        await using var transaction = db.BeginTransaction();
        // Zeroing first is what turns peers missing from the map into 0; the transaction keeps the
        // zeroed interim state from being committed on its own. With stored {a:3, b:2} and a map
        // {b:5, c:1}, the result is a 0, b 5, and a new row c with 1.
        await ExecuteAsync(db, ct, "UPDATE conversations SET unread = 0").ConfigureAwait(false);
        foreach (var (peerId, count) in unread)
            await ExecuteAsync(db, ct, """
                INSERT INTO conversations (peer_id, display_name, unread) VALUES ($id, $id, $count)
                ON CONFLICT (peer_id) DO UPDATE SET unread = excluded.unread
                """, ("$id", peerId), ("$count", count)).ConfigureAwait(false);
        await transaction.CommitAsync(ct).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenAsync(string userId, CancellationToken ct)
    {
        // The folder and database depend on the user id passed in, so different accounts open
        // different files.
        var directory = ChatMediaService.ResolveUserDirectory(_dataDirectory, userId);
        Directory.CreateDirectory(directory);
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "chat.db") }.ToString());
        await db.OpenAsync(ct).ConfigureAwait(false);
        // Runs on every open, so a fresh folder gets its tables before the first query.
        await ExecuteAsync(db, ct, Schema).ConfigureAwait(false);
        return db;
    }

    private static SqliteCommand Command(SqliteConnection db, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        // A null value is bound as DBNull.Value, so it is stored as SQL NULL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private static async Task<int> ExecuteAsync(SqliteConnection db, CancellationToken ct, string sql, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(db, sql, parameters);
        // The affected row count is what UpsertMessageAsync checks to learn whether a pending row
        // was taken over.
        return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
