/*
 * Keeps contacts in a SQLite table keyed by callsign, and every method trims and uppercases the
 * callsign first, so " k1abc " and "K1ABC" reach the same row. Each call opens its own connection
 * through _db and disposes it, with the command and reader, before returning. Add inserts or
 * merges a contact. The Update methods overwrite one column each. Get and List turn rows into
 * ContactRow through ReadRow, which parses added_utc from the text that Add writes.
 */
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

public sealed record ContactRow(string Callsign, string? DisplayName, DateTime AddedUtc, string? Notes);

/// <summary>
/// Stored contacts with an optional display name and notes.
/// Callsigns are normalised uppercase.
/// </summary>
public sealed class ContactRepository
{
    private readonly AppDatabase _db;
    public ContactRepository(AppDatabase db) => _db = db;

    public void Add(string callsign, string? displayName, string? notes)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // On a callsign clash, COALESCE keeps the stored display name or notes whenever the new
        // value is null, so re-adding K1ABC with null notes leaves its notes as they were.
        // added_utc is not in the update set, so the first add time is kept.
        cmd.CommandText = """
            INSERT INTO contacts(callsign, display_name, added_utc, notes)
            VALUES($c, $d, $u, $n)
            ON CONFLICT(callsign) DO UPDATE SET
                display_name = COALESCE(excluded.display_name, contacts.display_name),
                notes = COALESCE(excluded.notes, contacts.notes)
            """;
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        // A C# null is passed as DBNull.Value so that the column receives SQL NULL.
        cmd.Parameters.AddWithValue("$d", displayName is null ? DBNull.Value : displayName);
        // The round-trip "o" format keeps the Z suffix, which ReadRow relies on to restore a UTC
        // DateTime.
        cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$n", notes is null ? DBNull.Value : notes);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Unlike Add, a null here clears the stored name. An unknown callsign changes no row and
    /// raises no error.
    /// </summary>
    public void UpdateDisplayName(string callsign, string? displayName)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE contacts SET display_name = $d WHERE callsign = $c";
        cmd.Parameters.AddWithValue("$d", displayName is null ? DBNull.Value : displayName);
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A null clears the notes. An unknown callsign changes nothing.
    /// </summary>
    public void UpdateNotes(string callsign, string? notes)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE contacts SET notes = $n WHERE callsign = $c";
        cmd.Parameters.AddWithValue("$n", notes is null ? DBNull.Value : notes);
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deleting a callsign that is not stored is a silent no-op.
    /// </summary>
    public void Delete(string callsign)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM contacts WHERE callsign = $c";
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        cmd.ExecuteNonQuery();
    }

    public bool Exists(string callsign)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM contacts WHERE callsign = $c";
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        // ExecuteScalar yields null when no row matches, so any matching row gives true.
        return cmd.ExecuteScalar() is not null;
    }

    public ContactRow? Get(string callsign)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT callsign, display_name, added_utc, notes FROM contacts WHERE callsign = $c";
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        using var r = cmd.ExecuteReader();
        // The ON CONFLICT(callsign) upsert needs callsign to be unique, so at most one row can
        // match.
        if (!r.Read()) return null;
        return ReadRow(r);
    }

    public IReadOnlyList<ContactRow> List()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // SQLite sorts NULLs first in ascending order, so contacts without a display name come
        // before named ones, and each group is then ordered by callsign.
        cmd.CommandText = "SELECT callsign, display_name, added_utc, notes FROM contacts ORDER BY display_name, callsign";
        var rows = new List<ContactRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(ReadRow(r));
        return rows;
    }

    /// <summary>
    /// The column positions must match the SELECT lists in Get and List.
    /// </summary>
    private static ContactRow ReadRow(SqliteDataReader r) => new(
        Callsign: r.GetString(0),
        DisplayName: r.IsDBNull(1) ? null : r.GetString(1),
        AddedUtc: DateTime.Parse(r.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind),
        Notes: r.IsDBNull(3) ? null : r.GetString(3));
}
