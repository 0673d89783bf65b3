/*
 * Stores chat conversations in SQLite. chat_threads holds one summary row per thread key and
 * chat_messages holds the messages, linked by thread_key. Every method opens its own connection
 * from AppDatabase and disposes it on return; only AddMessage and Archive wrap their statements in
 * a transaction. Statuses are stored as enum names and times as round-trip "o" UTC text, which
 * ParseStatus and ParseUtc turn back into values.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

/// <summary>Delivery state of a chat message; Queued is also the answer for an unknown msgId.</summary>
public enum ChatDeliveryStatus
{
    Queued,
    Sent,
    SentNoAck,
    Acked,
    Failed,
    Rejected,
}

/// <summary>A conversation, row of chat_threads.</summary>
public sealed record ChatThreadRow(
    string Key,
    string DisplayName,
    bool IsChannel,
    DateTime LastUtc,
    string Preview,
    int UnreadCount,
    bool Archived);

/// <summary>One message of a conversation, row of chat_messages; Direction is "in" or "out".</summary>
public sealed record ChatMessageRow(
    long Id,
    string ThreadKey,
    string Direction,
    string Body,
    string? MsgId,
    ChatDeliveryStatus Status,
    DateTime CreatedUtc);

/// <summary>Chat threads and their messages (chat_threads / chat_messages).</summary>
public sealed class ChatRepository
{
    private readonly AppDatabase _db;
    public ChatRepository(AppDatabase db) => _db = db;

    /// <summary>
    /// ReadThread reads these columns by position, so the order here and there must match.
    /// </summary>
    private const string ThreadSelectSql =
        "SELECT thread_key, display_name, is_channel, last_utc, last_preview, unread_count, archived FROM chat_threads";

    /// <summary>
    /// Creates or refreshes a thread with its latest time and preview; new activity brings an
    /// archived thread back, and <paramref name="countUnread"/> adds one unread message.
    /// </summary>
    public void UpsertThread(string key, string displayName, bool isChannel, DateTime lastUtc, string preview, bool countUnread)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // On conflict the unread count adds up, since excluded.unread_count is the 0 or 1 passed
        // in: a stored count of 2 becomes 5 after three calls with countUnread true. Every upsert
        // also clears archived.
        cmd.CommandText = """
            INSERT INTO chat_threads(thread_key, display_name, is_channel, last_utc, last_preview, unread_count, archived)
            VALUES($k, $n, $ch, $u, $p, $unread, 0)
            ON CONFLICT(thread_key) DO UPDATE SET
                display_name = excluded.display_name,
                is_channel = excluded.is_channel,
                last_utc = excluded.last_utc,
                last_preview = excluded.last_preview,
                unread_count = chat_threads.unread_count + excluded.unread_count,
                archived = 0
            """;
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$n", displayName);
        cmd.Parameters.AddWithValue("$ch", isChannel ? 1 : 0);
        // ToUniversalTime treats a DateTime of Unspecified kind as local. The fixed-width "o" form
        // of UTC makes text order match time order, which ListThreads sorts on.
        cmd.Parameters.AddWithValue("$u", lastUtc.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$p", preview ?? "");
        cmd.Parameters.AddWithValue("$unread", countUnread ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores a message and returns its id, or null when an inbound copy with the same msgId and
    /// body is already stored. A missing thread is created with the key as its name.
    /// </summary>
    public long? AddMessage(string threadKey, string direction, string body, string? msgId, ChatDeliveryStatus status, DateTime createdUtc)
    {
        using var conn = _db.OpenConnection();
        // If the transaction is never committed, neither insert is kept, so a message is not
        // stored without its thread row.
        using var tx = conn.BeginTransaction();
        var utc = createdUtc.ToUniversalTime().ToString("o");
        using (var thread = conn.CreateCommand())
        {
            thread.Transaction = tx;
            // An existing thread is left untouched. A new thread takes the key as its display name
            // and an empty preview, and the columns not listed take their table defaults.
            thread.CommandText = "INSERT OR IGNORE INTO chat_threads(thread_key, display_name, last_utc, last_preview) VALUES($k, $k, $u, '')";
            thread.Parameters.AddWithValue("$k", threadKey);
            thread.Parameters.AddWithValue("$u", utc);
            thread.ExecuteNonQuery();
        }
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // OR IGNORE turns a hit on the inbound unique index into "no row".
        cmd.CommandText = """
            INSERT OR IGNORE INTO chat_messages(thread_key, direction, body, msg_id, status, created_utc)
            VALUES($k, $d, $b, $m, $s, $u);
            SELECT CASE WHEN changes() = 0 THEN NULL ELSE last_insert_rowid() END;
            """;
        cmd.Parameters.AddWithValue("$k", threadKey);
        cmd.Parameters.AddWithValue("$d", direction);
        cmd.Parameters.AddWithValue("$b", body);
        cmd.Parameters.AddWithValue("$m", (object?)msgId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$s", status.ToString());
        cmd.Parameters.AddWithValue("$u", utc);
        var id = cmd.ExecuteScalar();
        tx.Commit();
        // SQLite integers come back as long; a NULL result is not a long, so it becomes null.
        return id is long l ? l : null;
    }

    /// <summary>Sets the status of our outgoing message(s) with this msgId in the thread.</summary>
    public void SetStatus(string threadKey, string msgId, ChatDeliveryStatus status)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Inbound rows are never touched. An unmatched msgId updates no rows and raises no error.
        cmd.CommandText = "UPDATE chat_messages SET status = $s WHERE thread_key = $k AND msg_id = $m AND direction = 'out'";
        cmd.Parameters.AddWithValue("$s", status.ToString());
        cmd.Parameters.AddWithValue("$k", threadKey);
        cmd.Parameters.AddWithValue("$m", msgId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Status of the latest outgoing message with this msgId, null when there is none.</summary>
    public ChatDeliveryStatus? GetStatus(string threadKey, string msgId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // When a msgId was stored more than once, the highest id, which is the latest stored,
        // decides.
        cmd.CommandText = "SELECT status FROM chat_messages WHERE thread_key = $k AND msg_id = $m AND direction = 'out' ORDER BY id DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$k", threadKey);
        cmd.Parameters.AddWithValue("$m", msgId);
        // No matching row gives a null scalar, which is not a string, so the result is null.
        return cmd.ExecuteScalar() is string s ? ParseStatus(s) : null;
    }

    /// <summary>All threads, archived ones included, newest activity first.</summary>
    public IReadOnlyList<ChatThreadRow> ListThreads()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = ThreadSelectSql + " ORDER BY last_utc DESC";
        var rows = new List<ChatThreadRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(ReadThread(r));
        return rows;
    }

    public ChatThreadRow? GetThread(string key)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = ThreadSelectSql + " WHERE thread_key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadThread(r) : null;
    }

    /// <summary>Messages of a thread in the order they were stored.</summary>
    public IReadOnlyList<ChatMessageRow> ListMessages(string threadKey)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Ordering by id follows insertion order, not created_utc.
        cmd.CommandText = "SELECT id, thread_key, direction, body, msg_id, status, created_utc FROM chat_messages WHERE thread_key = $k ORDER BY id";
        cmd.Parameters.AddWithValue("$k", threadKey);
        var rows = new List<ChatMessageRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new ChatMessageRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), ParseStatus(r.GetString(5)), ParseUtc(r.GetString(6))));
        return rows;
    }

    public void MarkRead(string key) => Execute("UPDATE chat_threads SET unread_count = 0 WHERE thread_key = $k", key);

    public int GetUnread(string key)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT unread_count FROM chat_threads WHERE thread_key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        // A missing thread yields null, read as 0, so an unknown key and a fully read thread look
        // the same.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>Unread messages over the threads that are not archived.</summary>
    public int GetTotalUnread()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // COALESCE turns the NULL sum over zero rows into 0.
        cmd.CommandText = "SELECT COALESCE(SUM(unread_count), 0) FROM chat_threads WHERE archived = 0";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Both statements use the same $k binding; messages are removed before their thread row.
    /// </summary>
    public void DeleteThread(string key) =>
        Execute("DELETE FROM chat_messages WHERE thread_key = $k; DELETE FROM chat_threads WHERE thread_key = $k;", key);

    public void DeleteAll() => Execute("DELETE FROM chat_messages; DELETE FROM chat_threads;", null);

    public void Archive(IEnumerable<string> keys)
    {
        using var conn = _db.OpenConnection();
        using var tx = conn.BeginTransaction();
        // Each key gets its own UPDATE inside the one transaction, and all of them commit
        // together. Unknown keys match no row, and an empty sequence commits an empty transaction.
        foreach (var key in keys)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE chat_threads SET archived = 1 WHERE thread_key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    private void Execute(string sql, string? key)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // With a null key no parameter is bound, so the SQL passed must not reference $k, as in
        // DeleteAll.
        if (key is not null) cmd.Parameters.AddWithValue("$k", key);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Integer flags read true for any non-zero value, and a NULL preview reads as an empty string.
    /// </summary>
    private static ChatThreadRow ReadThread(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetInt64(2) != 0, ParseUtc(r.GetString(3)),
        r.IsDBNull(4) ? "" : r.GetString(4), r.GetInt32(5), r.GetInt64(6) != 0);

    /// <summary>
    /// Matching ignores case, so "acked" parses to Acked; any unknown text falls back to Queued.
    /// </summary>
    private static ChatDeliveryStatus ParseStatus(string s) =>
        Enum.TryParse<ChatDeliveryStatus>(s, ignoreCase: true, out var st) ? st : ChatDeliveryStatus.Queued;

    /// <summary>
    /// RoundtripKind keeps the kind written in the text, so a stored "…Z" time returns with
    /// DateTimeKind.Utc.
    /// </summary>
    private static DateTime ParseUtc(string s) => DateTime.Parse(s, null, DateTimeStyles.RoundtripKind);
}
