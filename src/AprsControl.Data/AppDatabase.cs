using Microsoft.Data.Sqlite;
using AprsControl.Core.Util;

namespace AprsControl.Data;

/// <summary>
/// SQLite WAL opener for APRS core metadata and configuration. Feature tables
/// own idempotent migrations.
/// </summary>
public sealed class AppDatabase
{
    /// <summary>
    /// Built once in the constructor. Every connection from OpenConnection uses this string, so all
    /// of them open the same file in read-write-create mode with shared cache.
    /// </summary>
    private readonly string _connectionString;

    public string DatabasePath { get; }

    public AppDatabase(string? databasePath = null)
    {
        // A null argument selects the file name that DefaultPath builds through AppDataPaths.
        DatabasePath = databasePath ?? DefaultPath();
        var dir = Path.GetDirectoryName(DatabasePath);
        // A bare file name has no directory part, so folder creation is skipped.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();
        // Schema work runs inside the constructor, so a constructed instance already refers to a
        // created and migrated database, and any SQLite error during migration is thrown from
        // here.
        Initialize();
    }

    public static string DefaultPath() => AppDataPaths.Combine("aprscontrol.db");

    /// <summary>
    /// The caller owns the returned, already-open connection and must dispose it.
    /// </summary>
    public SqliteConnection OpenConnection()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA busy_timeout=5000; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=ON;";
        cmd.ExecuteNonQuery();
        return c;
    }

    private void Initialize()
    {
        using var connection = OpenConnection();
        using (var journal = connection.CreateCommand())
        {
            journal.CommandText = "PRAGMA journal_mode=WAL;";
            journal.ExecuteNonQuery();
        }
        using var cmd = connection.CreateCommand();
        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched. A column introduced after
        // a table was first created must therefore also go through AddColumnIfMissing below, or
        // files created earlier would lack it.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS settings (
    key TEXT PRIMARY KEY NOT NULL,
    value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS heard_stations (
    callsign TEXT PRIMARY KEY NOT NULL,
    lat REAL,
    lon REAL,
    symbol_table TEXT,
    symbol_code TEXT,
    comment TEXT,
    last_heard_utc TEXT NOT NULL,
    last_packet TEXT,
    source TEXT
);
CREATE TABLE IF NOT EXISTS messages (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    direction TEXT NOT NULL,
    addressee TEXT NOT NULL,
    from_call TEXT NOT NULL,
    body TEXT NOT NULL,
    msg_id TEXT,
    ack INTEGER NOT NULL DEFAULT 0,
    created_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS packet_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    utc TEXT NOT NULL,
    direction TEXT NOT NULL,
    tnc2 TEXT NOT NULL,
    port TEXT
);
-- Clear-chat deletes only chat_messages + chat_threads. No ON DELETE CASCADE
-- from tactical_packs, rfl_events, rfl_registry, list_*, or contacts onto those
-- tables (and chat_messages FK has none either).
CREATE TABLE IF NOT EXISTS chat_threads (
    thread_key TEXT PRIMARY KEY NOT NULL,
    display_name TEXT NOT NULL,
    is_channel INTEGER NOT NULL DEFAULT 0,
    last_utc TEXT NOT NULL,
    last_preview TEXT
);
CREATE TABLE IF NOT EXISTS chat_messages (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    thread_key TEXT NOT NULL,
    direction TEXT NOT NULL,
    body TEXT NOT NULL,
    msg_id TEXT,
    status TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    FOREIGN KEY(thread_key) REFERENCES chat_threads(thread_key)
);
CREATE TABLE IF NOT EXISTS documents (
    doc_id TEXT PRIMARY KEY NOT NULL,
    title TEXT NOT NULL,
    csv TEXT NOT NULL,
    direction TEXT NOT NULL,
    peer TEXT,
    created_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS tactical_packs (
    pack_id TEXT PRIMARY KEY NOT NULL,
    kind TEXT NOT NULL,
    csv TEXT NOT NULL,
    photo_names TEXT NOT NULL DEFAULT '[]',
    direction TEXT NOT NULL,
    peer TEXT,
    created_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS list_groups (
    group_id TEXT PRIMARY KEY NOT NULL,
    title TEXT NOT NULL,
    peer TEXT,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS list_rows (
    group_id TEXT NOT NULL,
    row_id TEXT NOT NULL,
    rev INTEGER NOT NULL DEFAULT 1,
    nombre TEXT NOT NULL DEFAULT '',
    edad TEXT NOT NULL DEFAULT '',
    sexo TEXT NOT NULL DEFAULT '',
    ultima_vista TEXT NOT NULL DEFAULT '',
    lat TEXT NOT NULL DEFAULT '',
    lon TEXT NOT NULL DEFAULT '',
    notas TEXT NOT NULL DEFAULT '',
    estado TEXT NOT NULL DEFAULT 'SEARCHING',
    photo_path TEXT NOT NULL DEFAULT '',
    direction TEXT NOT NULL DEFAULT 'out',
    peer TEXT,
    updated_utc TEXT NOT NULL,
    PRIMARY KEY (group_id, row_id),
    FOREIGN KEY(group_id) REFERENCES list_groups(group_id)
);
CREATE TABLE IF NOT EXISTS routes (
    callsign TEXT PRIMARY KEY NOT NULL,
    path TEXT NOT NULL,
    hops INTEGER NOT NULL DEFAULT 0,
    source TEXT,
    updated_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS groups (
    name TEXT PRIMARY KEY NOT NULL,
    display_name TEXT NOT NULL,
    joined_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS contacts (
    callsign TEXT PRIMARY KEY NOT NULL,
    display_name TEXT,
    added_utc TEXT NOT NULL,
    notes TEXT
);
CREATE TABLE IF NOT EXISTS reliable_group_members (
    group_name TEXT NOT NULL,
    callsign TEXT NOT NULL,
    added_utc TEXT NOT NULL,
    PRIMARY KEY (group_name, callsign)
);
CREATE TABLE IF NOT EXISTS reliable_group_sends (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    group_name TEXT NOT NULL,
    batch_id TEXT NOT NULL,
    member TEXT NOT NULL,
    msg_id TEXT NOT NULL,
    created_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS winlink_messages (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    message_id TEXT NOT NULL UNIQUE,
    folder TEXT NOT NULL,
    status TEXT NOT NULL,
    from_address TEXT NOT NULL,
    to_address TEXT NOT NULL,
    cc_address TEXT NOT NULL DEFAULT '',
    subject TEXT NOT NULL DEFAULT '',
    body TEXT NOT NULL DEFAULT '',
    created_utc TEXT NOT NULL,
    received_utc TEXT,
    last_error TEXT,
    retry_count INTEGER NOT NULL DEFAULT 0,
    attachments_json TEXT NOT NULL DEFAULT '[]'
);
CREATE INDEX IF NOT EXISTS idx_winlink_messages_folder_created
    ON winlink_messages(folder, created_utc DESC);
CREATE TABLE IF NOT EXISTS rfl_events (
    event_id TEXT PRIMARY KEY NOT NULL,
    name TEXT NOT NULL,
    event_date TEXT NOT NULL DEFAULT '',
    place TEXT NOT NULL DEFAULT '',
    created_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS rfl_registry (
    record_id TEXT PRIMARY KEY NOT NULL,
    event_id TEXT NOT NULL DEFAULT 'DFLT',
    callsign_owner TEXT NOT NULL,
    status TEXT NOT NULL,
    full_name TEXT NOT NULL,
    name_norm TEXT NOT NULL,
    age INTEGER,
    gender TEXT NOT NULL DEFAULT 'X',
    location_name TEXT NOT NULL DEFAULT '',
    timestamp TEXT NOT NULL,
    is_local INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_rfl_registry_name_norm
    ON rfl_registry(name_norm);
""";
        cmd.ExecuteNonQuery();
        // These additions must run before CleanupHistoricalChatMetadata and
        // MigrateLegacyCqcqcqToCq, whose SQL reads and writes chat_threads.unread_count and
        // archived.
        AddColumnIfMissing(connection, "heard_stations", "path", "TEXT");
        AddColumnIfMissing(connection, "heard_stations", "heard_direct", "INTEGER");
        AddColumnIfMissing(connection, "chat_threads", "unread_count",
            "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(connection, "chat_threads", "archived",
            "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(connection, "tactical_packs", "unread",
            "INTEGER NOT NULL DEFAULT 0");
        // Day-scoped event records with a stable default migration target.
        using (var cmdDefaultEvent = connection.CreateCommand())
        {
            // INSERT OR IGNORE makes the seed a no-op once the DFLT row exists, so its created_utc
            // keeps the time of the first run.
            cmdDefaultEvent.CommandText = """
CREATE TABLE IF NOT EXISTS rfl_events (
    event_id TEXT PRIMARY KEY NOT NULL,
    name TEXT NOT NULL,
    event_date TEXT NOT NULL DEFAULT '',
    place TEXT NOT NULL DEFAULT '',
    created_utc TEXT NOT NULL
);
INSERT OR IGNORE INTO rfl_events(event_id, name, event_date, place, created_utc)
VALUES('DFLT', 'GENERAL', '', '', $ts);
""";
            cmdDefaultEvent.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
            cmdDefaultEvent.ExecuteNonQuery();
        }
        // On older files this adds the column with default DFLT, so existing registry rows point
        // at the event seeded just above.
        AddColumnIfMissing(connection, "rfl_registry", "event_id",
            "TEXT NOT NULL DEFAULT 'DFLT'");
        // Rows with a missing or blank event_id are moved to the default event
        // before the event index is created.
        using (var cmdEv = connection.CreateCommand())
        {
            // The event index is created only after the column is sure to exist, since indexing a
            // missing column would fail on older files.
            cmdEv.CommandText = """
UPDATE rfl_registry SET event_id = 'DFLT'
WHERE event_id IS NULL OR trim(event_id) = '';
CREATE INDEX IF NOT EXISTS idx_rfl_registry_event ON rfl_registry(event_id);
""";
            cmdEv.ExecuteNonQuery();
        }
        // Editable tables: header (schema_json) per group + template library.
        AddColumnIfMissing(connection, "list_groups", "schema_json", "TEXT");
        AddColumnIfMissing(connection, "list_rows", "familiar", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "list_rows", "telefono", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "list_rows", "extra_json", "TEXT NOT NULL DEFAULT '{}'");
        using (var cmdTpl = connection.CreateCommand())
        {
            cmdTpl.CommandText = """
CREATE TABLE IF NOT EXISTS list_table_templates (
    template_id TEXT PRIMARY KEY NOT NULL,
    title TEXT NOT NULL,
    schema_json TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL
);
""";
            cmdTpl.ExecuteNonQuery();
        }
        // Metadata rows are removed before the rename, so only the remaining messages move into CQ
        // and the merge works from previews that were already refreshed.
        CleanupHistoricalChatMetadata(connection);
        // CQCQCQ was the old thread name. Merge any old rows into the
        // current CQ channel so migration cannot recreate a second thread.
        MigrateLegacyCqcqcqToCq(connection);
        // Inbound replay guard: remove persisted duplicates first. Rows without
        // a msg_id remain outside the unique partial index.
        using (var dedupe = connection.CreateCommand())
        {
            // Among inbound rows sharing thread_key, msg_id and body, only the lowest id survives.
            // For example, rows 10 and 14 in thread T1 with msg_id 7 and the same body leave row
            // 10. This must run before the unique index below, which cannot be created while such
            // duplicates exist.
            dedupe.CommandText = """
DELETE FROM chat_messages
WHERE direction = 'in' AND msg_id IS NOT NULL AND id NOT IN (
    SELECT MIN(id) FROM chat_messages
    WHERE direction = 'in' AND msg_id IS NOT NULL
    GROUP BY thread_key, msg_id, body
)
""";
            dedupe.ExecuteNonQuery();
        }
        using (var chatDedupe = connection.CreateCommand())
        {
            // After this, inserting a second inbound row with the same thread_key, msg_id and body
            // fails with a constraint error. The second index only speeds lookups by thread,
            // direction, body and time and enforces nothing.
            chatDedupe.CommandText = """
CREATE UNIQUE INDEX IF NOT EXISTS idx_chat_messages_inbound_msgid
ON chat_messages(thread_key, msg_id, body)
WHERE direction = 'in' AND msg_id IS NOT NULL;

CREATE INDEX IF NOT EXISTS idx_chat_messages_inbound_fingerprint
ON chat_messages(thread_key, direction, body, created_utc);
""";
            chatDedupe.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Removes chat rows whose body is historical protocol metadata, then
    /// refreshes the affected threads, clearing or dropping threads left empty.
    /// </summary>
    private static void CleanupHistoricalChatMetadata(SqliteConnection connection)
    {
        // Matches are collected first and deleted afterwards, so the reader over chat_messages is
        // closed before any row changes.
        var rows = new List<(long Id, string ThreadKey, bool Inbound)>();
        using (var select = connection.CreateCommand())
        {
            select.CommandText = "SELECT id, thread_key, direction, body FROM chat_messages";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                // ChatIngressClassifier decides which bodies count as metadata. The direction test
                // ignores case, so "IN" also counts as inbound for the unread adjustment.
                if (AprsControl.Core.Aprs.ChatIngressClassifier.IsHistoricalProtocolMetadata(reader.GetString(3)))
                    rows.Add((reader.GetInt64(0), reader.GetString(1),
                        reader.GetString(2).Equals("in", StringComparison.OrdinalIgnoreCase)));
            }
        }
        // When nothing matches, no transaction is opened and nothing is written.
        if (rows.Count == 0) return;
        // All deletes and thread refreshes commit together. An exception before Commit leaves the
        // transaction to roll back when it is disposed.
        using var transaction = connection.BeginTransaction();
        foreach (var row in rows)
        {
            using var delete = connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM chat_messages WHERE id = $id";
            delete.Parameters.AddWithValue("$id", row.Id);
            delete.ExecuteNonQuery();
        }
        // Threads are grouped by their exact key, as the queries below compare with the table's
        // default case-sensitive collation.
        foreach (var group in rows.GroupBy(x => x.ThreadKey))
        {
            // Both stay null when the thread has no messages left after the deletes.
            string? latest = null, latestBody = null;
            using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                // The newest remaining row by id, not by created_utc, supplies the thread's new
                // last_utc and preview.
                select.CommandText = """
SELECT created_utc, body FROM chat_messages
WHERE thread_key = $k ORDER BY id DESC LIMIT 1
""";
                select.Parameters.AddWithValue("$k", group.Key);
                using var reader = select.ExecuteReader();
                if (reader.Read()) { latest = reader.GetString(0); latestBody = reader.GetString(1); }
            }
            if (latest is not null)
            {
                using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = """
UPDATE chat_threads
SET last_utc = $u,
    last_preview = $p,
    unread_count = MAX(0, unread_count - $removedUnread)
WHERE thread_key = $k
""";
                update.Parameters.AddWithValue("$u", latest);
                update.Parameters.AddWithValue("$p", latestBody);
                // Unread drops by the number of removed inbound rows, floored at zero. For
                // example, unread 2 with 3 inbound rows removed gives MAX(0, -1) = 0. Removed
                // outbound rows do not change it.
                update.Parameters.AddWithValue("$removedUnread", group.Count(x => x.Inbound));
                update.Parameters.AddWithValue("$k", group.Key);
                update.ExecuteNonQuery();
            }
            else
            {
                bool known = false;
                using (var knownCmd = connection.CreateCommand())
                {
                    knownCmd.Transaction = transaction;
                    // The contact lookup ignores case, unlike the exact-key grouping of threads.
                    knownCmd.CommandText = "SELECT 1 FROM contacts WHERE callsign = $k COLLATE NOCASE LIMIT 1";
                    knownCmd.Parameters.AddWithValue("$k", group.Key);
                    known = knownCmd.ExecuteScalar() is not null;
                }
                using var delete = connection.CreateCommand();
                delete.Transaction = transaction;
                // A thread whose key matches a contact is kept with an empty preview and zero
                // unread, and its last_utc is left as it was. Any other emptied thread is deleted,
                // which the foreign key allows because its messages are already gone.
                delete.CommandText = known
                    ? "UPDATE chat_threads SET last_preview = '', unread_count = 0 WHERE thread_key = $k"
                    : "DELETE FROM chat_threads WHERE thread_key = $k";
                delete.Parameters.AddWithValue("$k", group.Key);
                delete.ExecuteNonQuery();
            }
        }
        transaction.Commit();
    }

    /// <summary>
    /// One-time idempotent rename of the ham channel from CQCQCQ to CQ. Runs
    /// before the inbound dedupe and the fingerprint index creation so merged
    /// rows are de-duplicated in one pass.
    /// </summary>
    private static void MigrateLegacyCqcqcqToCq(SqliteConnection connection)
    {
        const string current = "CQ";
        const string legacy = "CQCQCQ";
        if (string.Equals(legacy, current, StringComparison.OrdinalIgnoreCase))
            return;

        // One transaction covers the group rename and, when a legacy thread exists, the thread
        // merge and message move.
        using var txn = connection.BeginTransaction();
        using (var groupMerge = connection.CreateCommand())
        {
            groupMerge.Transaction = txn;
            // The copy happens only when CQCQCQ is a joined group and CQ is not, and it keeps the
            // legacy joined_utc. The legacy group row is then deleted either way, so when both
            // existed the CQ row is kept unchanged.
            groupMerge.CommandText = """
INSERT INTO groups(name, display_name, joined_utc)
SELECT $cur, $cur, joined_utc FROM groups WHERE name = $leg
AND NOT EXISTS (SELECT 1 FROM groups WHERE name = $cur);
DELETE FROM groups WHERE name = $leg;
""";
            groupMerge.Parameters.AddWithValue("$cur", current);
            groupMerge.Parameters.AddWithValue("$leg", legacy);
            groupMerge.ExecuteNonQuery();
        }

        bool legacyExists;
        bool currentExists;
        using (var exists = connection.CreateCommand())
        {
            exists.Transaction = txn;
            exists.CommandText =
                "SELECT 1 FROM chat_threads WHERE thread_key = $leg LIMIT 1";
            exists.Parameters.AddWithValue("$leg", legacy);
            legacyExists = exists.ExecuteScalar() is not null;
        }
        // With no legacy thread, the group change alone is committed.
        if (!legacyExists)
        {
            txn.Commit();
            return;
        }

        using (var hasCur = connection.CreateCommand())
        {
            hasCur.Transaction = txn;
            hasCur.CommandText =
                "SELECT 1 FROM chat_threads WHERE thread_key = $cur LIMIT 1";
            hasCur.Parameters.AddWithValue("$cur", current);
            currentExists = hasCur.ExecuteScalar() is not null;
        }

        if (!currentExists)
        {
            using var ins = connection.CreateCommand();
            ins.Transaction = txn;
            // The CQ thread row is created before any message moves, because with foreign keys on,
            // chat_messages cannot reference a thread_key that has no chat_threads row.
            ins.CommandText = """
INSERT INTO chat_threads(
    thread_key, display_name, is_channel, last_utc, last_preview, unread_count, archived)
SELECT $cur, $title, is_channel, last_utc, last_preview, unread_count, archived
FROM chat_threads WHERE thread_key = $leg;
""";
            ins.Parameters.AddWithValue("$cur", current);
            ins.Parameters.AddWithValue("$title", "# " + current);
            ins.Parameters.AddWithValue("$leg", legacy);
            ins.ExecuteNonQuery();
        }
        else
        {
            using var upd = connection.CreateCommand();
            upd.Transaction = txn;
            // Merges into an existing CQ thread. Unread counts add up, so 3 and 2 give 5. last_utc
            // takes the larger text value, and the preview comes from the legacy thread when its
            // last_utc is equal or later. SET expressions see the row's old values, so the CASE
            // compares against the pre-merge last_utc. The merged thread is unarchived.
            upd.CommandText = """
UPDATE chat_threads
SET unread_count = unread_count + COALESCE((
        SELECT unread_count FROM chat_threads WHERE thread_key = $leg), 0),
    last_utc = MAX(last_utc, COALESCE((
        SELECT last_utc FROM chat_threads WHERE thread_key = $leg), last_utc)),
    last_preview = CASE
        WHEN COALESCE((SELECT last_utc FROM chat_threads WHERE thread_key = $leg), '')
             >= last_utc
        THEN COALESCE((SELECT last_preview FROM chat_threads WHERE thread_key = $leg), last_preview)
        ELSE last_preview
    END,
    archived = 0
WHERE thread_key = $cur;
""";
            upd.Parameters.AddWithValue("$cur", current);
            upd.Parameters.AddWithValue("$leg", legacy);
            upd.ExecuteNonQuery();
        }

        using (var move = connection.CreateCommand())
        {
            move.Transaction = txn;
            // Messages are moved before the legacy thread row is deleted; deleting a thread that
            // still has referencing messages would fail under the enforced foreign key.
            move.CommandText = """
UPDATE chat_messages SET thread_key = $cur WHERE thread_key = $leg;
DELETE FROM chat_threads WHERE thread_key = $leg;
""";
            move.Parameters.AddWithValue("$cur", current);
            move.Parameters.AddWithValue("$leg", legacy);
            move.ExecuteNonQuery();
        }
        txn.Commit();
    }

    private static void AddColumnIfMissing(SqliteConnection connection, string table, string column, string type)
    {
        using (var info = connection.CreateCommand()) {
        info.CommandText = $"PRAGMA table_info({table})";
        using var reader = info.ExecuteReader();
        while (reader.Read())
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
        } // disposed before mutating this table below
        using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type}";
        alter.ExecuteNonQuery();
    }
}
