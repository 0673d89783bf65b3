/*
 * Keeps one row per heard station in heard_stations, keyed by the trimmed, upper-cased callsign.
 * Upsert merges each new packet into the stored row. ListRecent and Get read rows back through
 * Read, which follows the column order of SelectSql. Each call opens and disposes its own
 * connection from AppDatabase.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

/// <summary>A heard station, row of heard_stations.</summary>
public sealed record HeardStationRow(
    string Callsign,
    double? Lat,
    double? Lon,
    string? SymbolTable,
    string? SymbolCode,
    string Comment,
    DateTime LastHeardUtc,
    string? LastPacket,
    string? Source,
    string? Path,
    bool HeardDirect);

public sealed class HeardStationRepository
{
    private readonly AppDatabase _db;
    public HeardStationRepository(AppDatabase db) => _db = db;

    private const string SelectSql =
        "SELECT callsign, lat, lon, symbol_table, symbol_code, comment, last_heard_utc, last_packet, source, path, heard_direct FROM heard_stations";

    /// <summary>
    /// Inserts or refreshes a station (callsign upper-cased). A packet without position, symbol or
    /// comment keeps the ones stored before.
    /// </summary>
    public void Upsert(HeardStationRow row)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // COALESCE keeps the stored position and symbol when the packet's value is NULL, so a
        // stored lat of 48.1 stays 48.1 after a packet without a position. The comment is kept
        // when the new one is empty. Time, packet, source, path and heard_direct are always
        // replaced, even with NULL.
        cmd.CommandText = """
            INSERT INTO heard_stations(callsign, lat, lon, symbol_table, symbol_code, comment, last_heard_utc, last_packet, source, path, heard_direct)
            VALUES($c, $lat, $lon, $st, $sc, $cm, $utc, $pkt, $src, $path, $direct)
            ON CONFLICT(callsign) DO UPDATE SET
                lat = COALESCE(excluded.lat, heard_stations.lat),
                lon = COALESCE(excluded.lon, heard_stations.lon),
                symbol_table = COALESCE(excluded.symbol_table, heard_stations.symbol_table),
                symbol_code = COALESCE(excluded.symbol_code, heard_stations.symbol_code),
                comment = CASE WHEN length(excluded.comment) > 0 THEN excluded.comment ELSE heard_stations.comment END,
                last_heard_utc = excluded.last_heard_utc,
                last_packet = excluded.last_packet,
                source = excluded.source,
                path = excluded.path,
                heard_direct = excluded.heard_direct
            """;
        // Get applies the same trim and upper-casing, so " ab1cd" and "AB1CD" address the same
        // row.
        cmd.Parameters.AddWithValue("$c", row.Callsign.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$lat", (object?)row.Lat ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lon", (object?)row.Lon ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$st", (object?)row.SymbolTable ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sc", (object?)row.SymbolCode ?? DBNull.Value);
        // A null comment is stored as empty text, which the CASE above reads as keep the old
        // comment.
        cmd.Parameters.AddWithValue("$cm", row.Comment ?? "");
        // Fixed-width UTC "o" text keeps ListRecent's text sort in time order.
        cmd.Parameters.AddWithValue("$utc", row.LastHeardUtc.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$pkt", (object?)row.LastPacket ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$src", (object?)row.Source ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$path", (object?)row.Path ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$direct", row.HeardDirect ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Most recently heard first.</summary>
    public IReadOnlyList<HeardStationRow> ListRecent(int limit)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The limit is bound as a parameter; in SQLite a negative LIMIT returns every row.
        cmd.CommandText = SelectSql + " ORDER BY last_heard_utc DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", limit);
        var rows = new List<HeardStationRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(Read(r));
        return rows;
    }

    public HeardStationRow? Get(string callsign)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = SelectSql + " WHERE callsign = $c";
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    /// <summary>
    /// Read relies on SelectSql's column order. A NULL heard_direct reads false and a NULL comment
    /// reads as empty text.
    /// </summary>
    private static HeardStationRow Read(SqliteDataReader r) => new(
        r.GetString(0),
        r.IsDBNull(1) ? null : r.GetDouble(1),
        r.IsDBNull(2) ? null : r.GetDouble(2),
        r.IsDBNull(3) ? null : r.GetString(3),
        r.IsDBNull(4) ? null : r.GetString(4),
        r.IsDBNull(5) ? "" : r.GetString(5),
        DateTime.Parse(r.GetString(6), null, DateTimeStyles.RoundtripKind),
        r.IsDBNull(7) ? null : r.GetString(7),
        r.IsDBNull(8) ? null : r.GetString(8),
        r.IsDBNull(9) ? null : r.GetString(9),
        !r.IsDBNull(10) && r.GetInt64(10) != 0);
}
