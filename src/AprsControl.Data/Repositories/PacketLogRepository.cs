/*
 * Appends raw TNC2-format packets with direction, UTC time and optional port to the packet_log
 * table, and lists recent entries. Each call opens its own connection.
 */
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

public sealed class PacketLogRepository
{
    private readonly AppDatabase _db;
    public PacketLogRepository(AppDatabase db) => _db = db;

    public void Add(string direction, string tnc2, string? port)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO packet_log(utc, direction, tnc2, port) VALUES($u, $d, $t, $p)";
        cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$d", direction);
        cmd.Parameters.AddWithValue("$t", tnc2);
        // A null port is stored as SQL NULL. List does not read the port back.
        cmd.Parameters.AddWithValue("$p", (object?)port ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<(DateTime UtcTime, string Direction, string Tnc2)> List(int limit = 500)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Newest entries come first by insert id, capped at limit rows (500 by default).
        cmd.CommandText = "SELECT utc, direction, tnc2 FROM packet_log ORDER BY id DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", limit);
        var rows = new List<(DateTime, string, string)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add((DateTime.Parse(r.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind),
                      r.GetString(1),
                      r.GetString(2)));
        return rows;
    }
}
