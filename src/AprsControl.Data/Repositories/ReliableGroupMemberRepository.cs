/*
 * Stores group membership as (group, callsign) pairs, and each call trims and uppercases both
 * values, so lookups ignore case and outer spaces. Each method opens and disposes its own
 * connection through _db.
 */
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

/// <summary>
/// Named recipient lists for group sends, stored by group name and member callsign.
/// </summary>
public sealed class ReliableGroupMemberRepository
{
    private readonly AppDatabase _db;
    public ReliableGroupMemberRepository(AppDatabase db) => _db = db;

    public void Add(string groupName, string callsign)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // DO NOTHING turns a repeat add into a no-op that keeps the first added_utc, so the member
        // keeps its place in ListMembers.
        cmd.CommandText = """
            INSERT INTO reliable_group_members(group_name, callsign, added_utc)
            VALUES($g, $c, $u)
            ON CONFLICT(group_name, callsign) DO NOTHING
            """;
        cmd.Parameters.AddWithValue("$g", groupName.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        // UtcNow formatted with "o" has a fixed width and ends in Z, so sorting this text sorts by
        // time.
        cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removing a callsign that is not in the group deletes nothing and raises no error.
    /// </summary>
    public void Remove(string groupName, string callsign)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM reliable_group_members WHERE group_name = $g AND callsign = $c";
        cmd.Parameters.AddWithValue("$g", groupName.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$c", callsign.Trim().ToUpperInvariant());
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<string> ListMembers(string groupName)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Members come back in the order they joined. Rows with equal timestamps have no set order
        // between them.
        cmd.CommandText = "SELECT callsign FROM reliable_group_members WHERE group_name = $g ORDER BY added_utc";
        cmd.Parameters.AddWithValue("$g", groupName.Trim().ToUpperInvariant());
        var rows = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(r.GetString(0));
        return rows;
    }

    public int CountMembers(string groupName)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM reliable_group_members WHERE group_name = $g";
        cmd.Parameters.AddWithValue("$g", groupName.Trim().ToUpperInvariant());
        // COUNT(*) always returns one row, 0 for an unknown group, and Convert narrows SQLite's
        // 64-bit result to int.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
}
