/*
 * Stores sent and received form packs in tactical_packs, one row per pack id. Photo names live in
 * a single column as a JSON string array, written by Insert and read back by Read, so both must
 * use the same shape. ListMailbox selects one direction as a folder, newest first. MarkRead and
 * CountUnread work on the unread column.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

/// <summary>A sent or received form pack (ICS-213 / IER), row of tactical_packs; Direction "in" or "out".</summary>
public sealed record TacticalPackRow(
    string PackId,
    string Kind,
    string Csv,
    IReadOnlyList<string> PhotoNames,
    string Direction,
    string? Peer,
    DateTime CreatedUtc,
    int Unread);

public sealed class TacticalPackRepository
{
    private readonly AppDatabase _db;
    public TacticalPackRepository(AppDatabase db) => _db = db;

    private const string SelectSql =
        "SELECT pack_id, kind, csv, photo_names, direction, peer, created_utc, unread FROM tactical_packs";

    /// <summary>Stores a pack; storing a pack id again replaces its content and keeps its creation time.</summary>
    public void Insert(TacticalPackRow row)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // A repeated pack id overwrites every column except created_utc, including unread, so
        // storing a read pack again with Unread 1 makes it unread again.
        cmd.CommandText = """
            INSERT INTO tactical_packs(pack_id, kind, csv, photo_names, direction, peer, created_utc, unread)
            VALUES($id, $k, $csv, $ph, $d, $p, $u, $unread)
            ON CONFLICT(pack_id) DO UPDATE SET
                kind = excluded.kind, csv = excluded.csv, photo_names = excluded.photo_names,
                direction = excluded.direction, peer = excluded.peer, unread = excluded.unread
            """;
        cmd.Parameters.AddWithValue("$id", row.PackId);
        cmd.Parameters.AddWithValue("$k", row.Kind);
        cmd.Parameters.AddWithValue("$csv", row.Csv);
        // A null list is stored as "[]", which Read turns back into an empty array.
        cmd.Parameters.AddWithValue("$ph", JsonSerializer.Serialize(row.PhotoNames ?? Array.Empty<string>()));
        cmd.Parameters.AddWithValue("$d", row.Direction);
        cmd.Parameters.AddWithValue("$p", (object?)row.Peer ?? DBNull.Value);
        // UTC "o" text keeps the created_utc DESC ordering in ListMailbox in time order.
        cmd.Parameters.AddWithValue("$u", row.CreatedUtc.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$unread", row.Unread);
        cmd.ExecuteNonQuery();
    }

    public TacticalPackRow? Get(string packId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = SelectSql + " WHERE pack_id = $id";
        cmd.Parameters.AddWithValue("$id", packId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    /// <summary>Packs of one folder ("in" or "out"), newest first.</summary>
    public IReadOnlyList<TacticalPackRow> ListMailbox(string folder)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // pack_id breaks ties, so packs with equal times always list in the same order.
        cmd.CommandText = SelectSql + " WHERE direction = $d ORDER BY created_utc DESC, pack_id";
        cmd.Parameters.AddWithValue("$d", folder);
        var rows = new List<TacticalPackRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(Read(r));
        return rows;
    }

    public void MarkRead(string packId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE tactical_packs SET unread = 0 WHERE pack_id = $id";
        cmd.Parameters.AddWithValue("$id", packId);
        cmd.ExecuteNonQuery();
    }

    public int CountUnread()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // This counts packs, not a sum: a pack with unread 3 counts once.
        cmd.CommandText = "SELECT COUNT(*) FROM tactical_packs WHERE unread <> 0";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// A JSON "null" deserializes to null and is read as an empty list.
    /// </summary>
    private static TacticalPackRow Read(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2),
        JsonSerializer.Deserialize<string[]>(r.GetString(3)) ?? [],
        r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5),
        DateTime.Parse(r.GetString(6), null, DateTimeStyles.RoundtripKind), r.GetInt32(7));
}
