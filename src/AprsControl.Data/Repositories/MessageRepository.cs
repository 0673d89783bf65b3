/*
 * Keeps a history of APRS messages in the SQLite messages table and returns the most recent ones.
 * Add writes one row per message with a UTC timestamp. List reads the rows back into StoredMessage
 * records, converting the stored encodings back to .NET values. Each call uses its own short-lived
 * connection.
 */
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

public sealed class MessageRepository
{
    private readonly AppDatabase _db;
    public MessageRepository(AppDatabase db) => _db = db;

    public void Add(string direction, string addressee, string fromCall, string body, string? msgId, bool ack)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO messages(direction, addressee, from_call, body, msg_id, ack, created_utc)
            VALUES($d, $a, $f, $b, $m, $ack, $utc)
            """;
        cmd.Parameters.AddWithValue("$d", direction);
        cmd.Parameters.AddWithValue("$a", addressee);
        cmd.Parameters.AddWithValue("$f", fromCall);
        cmd.Parameters.AddWithValue("$b", body);
        // A missing message id is written as SQL NULL, and List turns that back into null through
        // IsDBNull.
        cmd.Parameters.AddWithValue("$m", (object?)msgId ?? DBNull.Value);
        // The acknowledgement flag is stored as 1 or 0, and List reads any nonzero value as true.
        cmd.Parameters.AddWithValue("$ack", ack ? 1 : 0);
        cmd.Parameters.AddWithValue("$utc", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<StoredMessage> List(int limit = 200)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Ordering by id descending gives the most recently inserted messages first, capped at
        // limit rows (200 by default).
        cmd.CommandText = "SELECT id, direction, addressee, from_call, body, msg_id, ack, created_utc FROM messages ORDER BY id DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", limit);
        var rows = new List<StoredMessage>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            rows.Add(new StoredMessage(
                r.GetInt64(0),
                r.GetString(1),
                r.GetString(2),
                r.GetString(3),
                r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.GetInt64(6) != 0,
                DateTime.Parse(r.GetString(7), null, System.Globalization.DateTimeStyles.RoundtripKind)));
        }
        return rows;
    }
}
