/*
 * Stores the APRS broadcast groups the station has joined in the SQLite groups table and reads
 * them back. Each call opens and disposes its own connection from AppDatabase, so no state is held
 * between calls. Names are uppercased on every write and lookup, so Join, Leave and IsJoined match
 * regardless of the caller's casing.
 */
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

public sealed class GroupRepository
{
    private readonly AppDatabase _db;
    public GroupRepository(AppDatabase db) => _db = db;

    /// <summary>Join a named APRS broadcast group.</summary>
    public void Join(string name, string? displayName = null)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // If a row for the name already exists, the insert does nothing, so joining twice keeps
        // the first display name and join time.
        cmd.CommandText = """
            INSERT INTO groups(name, display_name, joined_utc) VALUES($n, $d, $u)
            ON CONFLICT(name) DO NOTHING
            """;
        // Uppercasing here and in Leave and IsJoined means "wide" and "WIDE" are the same group.
        cmd.Parameters.AddWithValue("$n", name.ToUpperInvariant());
        // A null or blank display name falls back to the uppercased name. A supplied display name
        // is stored with the casing it was given.
        cmd.Parameters.AddWithValue("$d", string.IsNullOrWhiteSpace(displayName) ? name.ToUpperInvariant() : displayName);
        // The "o" round-trip format is parsed back in List with RoundtripKind. Its fixed-width UTC
        // text sorts chronologically, so the text ORDER BY returns the newest join first.
        cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public void Leave(string name)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM groups WHERE name = $n";
        cmd.Parameters.AddWithValue("$n", name.ToUpperInvariant());
        cmd.ExecuteNonQuery();
    }

    public bool IsJoined(string name)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM groups WHERE name = $n";
        cmd.Parameters.AddWithValue("$n", name.ToUpperInvariant());
        // ExecuteScalar yields null when no row matches, which maps to false.
        return cmd.ExecuteScalar() is not null;
    }

    public IReadOnlyList<GroupRow> List()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name, display_name, joined_utc FROM groups ORDER BY joined_utc DESC";
        var rows = new List<GroupRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new GroupRow(r.GetString(0), r.GetString(1), DateTime.Parse(r.GetString(2), null,
                System.Globalization.DateTimeStyles.RoundtripKind)));
        return rows;
    }
}

public sealed record GroupRow(string Name, string DisplayName, DateTime JoinedUtc);
