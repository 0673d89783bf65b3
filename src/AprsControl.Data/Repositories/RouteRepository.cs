/*
 * Stores one learned route per station in the routes table, keyed by the trimmed, upper-cased
 * callsign. Upsert replaces the whole route and stamps it with the current UTC time, and Get reads
 * it back with the same callsign normalization.
 */
using System.Globalization;

namespace AprsControl.Data.Repositories;

/// <summary>A learned route to a station, row of routes.</summary>
public sealed record RouteRow(string Callsign, string Path, int Hops, string Source, DateTime UpdatedUtc);

public sealed class RouteRepository
{
    private readonly AppDatabase _db;
    public RouteRepository(AppDatabase db) => _db = db;

    /// <summary>Stores the latest route to a station (callsign upper-cased), stamped now.</summary>
    public void Upsert(string callsign, string path, int hops, string source)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The conflict branch overwrites every column, so only the most recently stored route for
        // a callsign remains.
        cmd.CommandText = """
            INSERT INTO routes(callsign, path, hops, source, updated_utc) VALUES($c, $p, $h, $s, $u)
            ON CONFLICT(callsign) DO UPDATE SET
                path = excluded.path, hops = excluded.hops, source = excluded.source, updated_utc = excluded.updated_utc
            """;
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        // Null path and source are stored as empty strings.
        cmd.Parameters.AddWithValue("$p", path ?? "");
        cmd.Parameters.AddWithValue("$h", hops);
        cmd.Parameters.AddWithValue("$s", source ?? "");
        // The stamp is the time of storing, not a time supplied by the caller.
        cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public RouteRow? Get(string callsign)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT callsign, path, hops, source, updated_utc FROM routes WHERE callsign = $c";
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // A NULL source reads as empty text, and RoundtripKind returns UpdatedUtc as a UTC
        // DateTime.
        return new RouteRow(r.GetString(0), r.GetString(1), r.GetInt32(2), r.IsDBNull(3) ? "" : r.GetString(3),
            DateTime.Parse(r.GetString(4), null, DateTimeStyles.RoundtripKind));
    }
}
