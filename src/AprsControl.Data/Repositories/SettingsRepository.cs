/*
 * Reads and writes string key/value pairs in a SQLite settings table, opening a new connection per
 * call. Typed helpers convert booleans and doubles to and from the stored text.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

public sealed class SettingsRepository
{
    private readonly AppDatabase _db;

    public SettingsRepository(AppDatabase db)
    {
        _db = db;
    }

    public string? Get(string key)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        // ExecuteScalar gives null when the key has no row, and the as cast also yields null for a
        // non-text value, so both look like a missing setting.
        return cmd.ExecuteScalar() as string;
    }

    public string Get(string key, string defaultValue) => Get(key) ?? defaultValue;

    public void Set(string key, string value)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // An existing key has its value replaced, so writing a duplicate key overwrites rather
        // than fails.
        cmd.CommandText = "INSERT INTO settings(key, value) VALUES($k, $v)\n" +
                          "ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    public bool GetBool(string key, bool defaultValue = false)
    {
        var s = Get(key);
        if (s is null) return defaultValue;
        // Only the listed spellings count as true; for example, "TRUE" or "0" returns false. A
        // missing key returns defaultValue.
        return s == "1" || s == "true" || s == "True" || s == "yes";
    }

    public void SetBool(string key, bool value) => Set(key, value ? "1" : "0");

    public void Delete(string key)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM settings WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.ExecuteNonQuery();
    }

    public double GetDouble(string key, double defaultValue)
    {
        // Parses with the invariant culture to match SetDouble. A missing key (null) or
        // unparseable text returns defaultValue.
        if (!double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return defaultValue;
        return v;
    }

    public void SetDouble(string key, double value) =>
        Set(key, value.ToString(CultureInfo.InvariantCulture));

    public IReadOnlyDictionary<string, string> ListAll()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT key, value FROM settings ORDER BY key";
        using var reader = cmd.ExecuteReader();
        // A NULL value is reported as an empty string. Keys compare ordinally, so keys differing
        // in case are separate entries.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            var k = reader.GetString(0);
            dict[k] = reader.IsDBNull(1) ? "" : reader.GetString(1);
        }
        return dict;
    }
}
