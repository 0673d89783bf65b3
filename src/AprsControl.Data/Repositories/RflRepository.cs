/*
 * Stores RFL registry records and the events they belong to in the SQLite tables rfl_registry and
 * rfl_events, opening a new AppDatabase connection for each call. Writes first pass fields through
 * RflCodec helpers. They then run an INSERT ... ON CONFLICT upsert and re-read the row, so callers
 * get what the database holds. Upsert creates a stub event for any event id that has no row yet.
 * The constructor and ListEvents both make sure the default event exists. FindPossibleMatches
 * searches one event's records by normalized name within an age window.
 */
using System.Globalization;
using AprsControl.Core.Rfl;
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

/// <summary>
/// Persists RFL registry rows keyed by record-id plus incident events.
/// </summary>
public sealed class RflRepository
{
    private readonly AppDatabase _db;

    /// <summary>
    /// Column order here is the ordinal order Read relies on, so adding or moving a column means
    /// updating Read's indexes too.
    /// </summary>
    private const string SelectSql =
        "SELECT record_id, event_id, callsign_owner, status, full_name, age, gender, location_name, timestamp, is_local\n" +
        "FROM rfl_registry";

    /// <summary>
    /// Column order matches the ordinals used by ReadEvent.
    /// </summary>
    private const string EventSelectSql =
        "SELECT event_id, name, event_date, place, created_utc\n" +
        "FROM rfl_events";

    public RflRepository(AppDatabase db)
    {
        _db = db;
        // Runs at construction so the default event row exists before any record is written or
        // events are listed.
        EnsureDefaultEvent();
    }

    /// <summary>
    /// Uses overwriteEmptyOnly so an existing default event keeps any name, date or place already
    /// set, and only empty columns are filled; for example, a blank stored name becomes GENERAL.
    /// </summary>
    public void EnsureDefaultEvent() =>
        UpsertEvent(new RflEvent
        {
            EventId = RflCodec.DefaultEventId,
            Name = "GENERAL",
            EventDate = "",
            Place = "",
            CreatedUtc = DateTime.UtcNow,
        }, overwriteEmptyOnly: true);

    public RflEvent UpsertEvent(RflEvent ev, bool overwriteEmptyOnly = false)
    {
        ArgumentNullException.ThrowIfNull(ev);
        ev.EventId = RflCodec.NormalizeEventId(ev.EventId);
        ev.Name = RflCodec.SanitizeField(ev.Name);
        // An empty name after sanitizing falls back to GENERAL for the default event, or to the
        // event id itself for any other event.
        if (ev.Name.Length == 0)
        {
            ev.Name = ev.EventId.Equals(RflCodec.DefaultEventId, StringComparison.OrdinalIgnoreCase)
                ? "GENERAL"
                : ev.EventId;
        }

        ev.EventDate = RflCodec.NormalizeEventDate(ev.EventDate);
        ev.Place = RflCodec.SanitizeField(ev.Place);
        // default(DateTime) means the caller never set a creation time, so the current UTC time is
        // used.
        if (ev.CreatedUtc == default) ev.CreatedUtc = DateTime.UtcNow;

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // In both modes created_utc is left out of the update list, so on a conflict the first
        // insertion time is kept. With overwriteEmptyOnly, each of name, event_date and place is
        // replaced only when its stored value has length 0.
        cmd.CommandText = overwriteEmptyOnly
            ? "INSERT INTO rfl_events(event_id, name, event_date, place, created_utc)\n" +
              "VALUES($id, $name, $date, $place, $ts)\n" +
              "ON CONFLICT(event_id) DO UPDATE SET\n" +
              "    name = CASE WHEN length(rfl_events.name) = 0 THEN excluded.name ELSE rfl_events.name END,\n" +
              "    event_date = CASE WHEN length(rfl_events.event_date) = 0 THEN excluded.event_date ELSE rfl_events.event_date END,\n" +
              "    place = CASE WHEN length(rfl_events.place) = 0 THEN excluded.place ELSE rfl_events.place END"
            : "INSERT INTO rfl_events(event_id, name, event_date, place, created_utc)\n" +
              "VALUES($id, $name, $date, $place, $ts)\n" +
              "ON CONFLICT(event_id) DO UPDATE SET\n" +
              "    name = excluded.name,\n" +
              "    event_date = excluded.event_date,\n" +
              "    place = excluded.place";
        cmd.Parameters.AddWithValue("$id", ev.EventId);
        cmd.Parameters.AddWithValue("$name", ev.Name);
        cmd.Parameters.AddWithValue("$date", ev.EventDate);
        cmd.Parameters.AddWithValue("$place", ev.Place);
        // Stored as round-trip "o" text in UTC. ReadEvent parses it back with RoundtripKind, and
        // ListEvents orders on this text.
        cmd.Parameters.AddWithValue("$ts", ev.CreatedUtc.ToUniversalTime().ToString("o"));
        cmd.ExecuteNonQuery();
        // Returns the stored row, which can differ from ev when overwriteEmptyOnly kept existing
        // values; ev is returned only if the read finds nothing.
        return GetEvent(ev.EventId) ?? ev;
    }

    public RflEvent? GetEvent(string eventId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = EventSelectSql + "\nWHERE event_id = $id";
        // The id goes through the same normalization as on write, so lookups hit the stored key.
        cmd.Parameters.AddWithValue("$id", RflCodec.NormalizeEventId(eventId));
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadEvent(reader) : null;
    }

    public IReadOnlyList<RflEvent> ListEvents()
    {
        // Recreates the default event if its row is missing, before the query runs.
        EnsureDefaultEvent();
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The default event sorts first, then the newest by created_utc, with event_id breaking
        // ties.
        cmd.CommandText = EventSelectSql +
                          "\nORDER BY CASE WHEN event_id = $dflt THEN 0 ELSE 1 END, created_utc DESC, event_id";
        cmd.Parameters.AddWithValue("$dflt", RflCodec.DefaultEventId);
        var list = new List<RflEvent>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(ReadEvent(reader));
        }

        return list;
    }

    public (RflRegistry Row, bool IsNew) Upsert(RflRegistry row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A blank record id is replaced by RflCodec.NewRecordId, so such a call inserts a new row.
        if (string.IsNullOrWhiteSpace(row.RecordId)) row.RecordId = RflCodec.NewRecordId();
        row.RecordId = RflCodec.NormalizeId(row.RecordId);
        row.EventId = RflCodec.NormalizeEventId(row.EventId);
        row.FullName = RflCodec.SanitizeField(row.FullName);
        row.LocationName = RflCodec.SanitizeField(row.LocationName);
        row.Gender = RflCodec.NormalizeGender(row.Gender);
        // Any status that IsFound does not accept is stored as SEEK.
        row.Status = RflCodec.IsFound(row.Status) ? "FOUND" : "SEEK";
        if (row.Timestamp == default) row.Timestamp = DateTime.UtcNow;

        // name_norm is derived from the sanitized full name and stored with the row, and
        // FindPossibleMatches compares against it.
        var norm = RflCodec.NormalizeName(row.FullName);
        var owner = RflCodec.SanitizeCall(row.CallsignOwner);
        // Creates the event row before the record is written, so the record's event_id has a
        // matching event.
        EnsureEventStub(row.EventId);
        // Checked before the write, so IsNew reports whether this call inserted the row. The check
        // and the insert run on separate connections.
        var existed = Get(row.RecordId) is not null;

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // is_local is sticky: once a stored row has 1, it stays 1 even when an update sends 0. All
        // other columns take the incoming values.
        cmd.CommandText =
            "INSERT INTO rfl_registry(\n" +
            "    record_id, event_id, callsign_owner, status, full_name, name_norm, age, gender,\n" +
            "    location_name, timestamp, is_local)\n" +
            "VALUES($id, $evid, $owner, $st, $name, $norm, $age, $g, $loc, $ts, $local)\n" +
            "ON CONFLICT(record_id) DO UPDATE SET\n" +
            "    event_id = excluded.event_id,\n" +
            "    callsign_owner = excluded.callsign_owner,\n" +
            "    status = excluded.status,\n" +
            "    full_name = excluded.full_name,\n" +
            "    name_norm = excluded.name_norm,\n" +
            "    age = excluded.age,\n" +
            "    gender = excluded.gender,\n" +
            "    location_name = excluded.location_name,\n" +
            "    timestamp = excluded.timestamp,\n" +
            "    is_local = CASE WHEN rfl_registry.is_local = 1 THEN 1 ELSE excluded.is_local END";
        cmd.Parameters.AddWithValue("$id", row.RecordId);
        cmd.Parameters.AddWithValue("$evid", row.EventId);
        cmd.Parameters.AddWithValue("$owner", owner);
        cmd.Parameters.AddWithValue("$st", row.Status);
        cmd.Parameters.AddWithValue("$name", row.FullName);
        cmd.Parameters.AddWithValue("$norm", norm);
        // A null age is written as SQL NULL. Read maps it back to null, and FindPossibleMatches
        // treats it as matching any age.
        cmd.Parameters.AddWithValue("$age", (object?)row.Age ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$g", row.Gender);
        cmd.Parameters.AddWithValue("$loc", row.LocationName);
        cmd.Parameters.AddWithValue("$ts", row.Timestamp.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$local", row.IsLocal ? 1 : 0);
        cmd.ExecuteNonQuery();
        // Returns the row as re-read from the database, so a preserved is_local shows up in the
        // result.
        return (Get(row.RecordId) ?? row, !existed);
    }

    public RflRegistry? Get(string recordId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = SelectSql + "\nWHERE record_id = $id";
        cmd.Parameters.AddWithValue("$id", RflCodec.NormalizeId(recordId));
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>
    /// Null selects records from every event.
    /// </summary>
    public IReadOnlyList<RflRegistry> List() => ListByEvent(null);

    public IReadOnlyList<RflRegistry> ListByEvent(string? eventId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // A null or blank event id lists records from all events, newest first; otherwise only
        // that event's records are listed.
        if (string.IsNullOrWhiteSpace(eventId))
        {
            cmd.CommandText = SelectSql + "\nORDER BY timestamp DESC, record_id";
        }
        else
        {
            cmd.CommandText = SelectSql + "\nWHERE event_id = $e ORDER BY timestamp DESC, record_id";
            cmd.Parameters.AddWithValue("$e", RflCodec.NormalizeEventId(eventId));
        }

        var list = new List<RflRegistry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(Read(reader));
        }

        return list;
    }

    /// <summary>
    /// Matches exact normalized name or substring containment inside the <paramref name="eventId"/>
    /// partition, allowing an age difference of at most one year when both ages are known.
    /// </summary>
    public IReadOnlyList<RflRegistry> FindPossibleMatches(string? name, int? age, string? eventId = null)
    {
        // An empty normalized name returns no matches, because instr with an empty needle matches
        // every row.
        var norm = RflCodec.NormalizeName(name);
        if (norm.Length == 0) return Array.Empty<RflRegistry>();
        // A null eventId also passes through NormalizeEventId, so the search stays within a single
        // event_id value.
        var partition = RflCodec.NormalizeEventId(eventId);
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Names match when they are equal or either contains the other; for example, the
        // normalized names ANNA and JOANNA match in either direction. Ages match when either is
        // unknown or they differ by at most 1, so age 30 accepts 29 to 31. Rows with an empty
        // name_norm are excluded, since instr($n, '') would match them all.
        cmd.CommandText = SelectSql + "\nWHERE event_id = $e\n" +
                          " AND length(name_norm) > 0\n" +
                          " AND (\n" +
                          "        name_norm = $n\n" +
                          "     OR instr(name_norm, $n) > 0\n" +
                          "     OR instr($n, name_norm) > 0\n" +
                          " )\n" +
                          " AND (\n" +
                          "        $age IS NULL\n" +
                          "     OR age IS NULL\n" +
                          "     OR (age BETWEEN $age - 1 AND $age + 1)\n" +
                          " )\n" +
                          " ORDER BY timestamp DESC";
        cmd.Parameters.AddWithValue("$e", partition);
        cmd.Parameters.AddWithValue("$n", norm);
        cmd.Parameters.AddWithValue("$age", (object?)age ?? DBNull.Value);
        var list = new List<RflRegistry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(Read(reader));
        }

        return list;
    }

    public int Count()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM rfl_registry";
        // ExecuteScalar returns the COUNT as a 64-bit value, which is converted to int.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Creates an event row only when none exists for the normalized id. The stub carries only a
    /// name and a creation time.
    /// </summary>
    private void EnsureEventStub(string eventId)
    {
        var normalized = RflCodec.NormalizeEventId(eventId);
        if (GetEvent(normalized) is not null) return;
        UpsertEvent(new RflEvent
        {
            EventId = normalized,
            Name = normalized.Equals(RflCodec.DefaultEventId, StringComparison.OrdinalIgnoreCase)
                ? "GENERAL"
                : normalized,
            CreatedUtc = DateTime.UtcNow,
        }, overwriteEmptyOnly: true);
    }

    /// <summary>
    /// Ordinals follow SelectSql. A NULL event_id reads as the default event, and timestamps parse
    /// with RoundtripKind so the UTC kind written by the "o" format is kept.
    /// </summary>
    private static RflRegistry Read(SqliteDataReader r) => new()
    {
        RecordId = r.GetString(0),
        EventId = r.IsDBNull(1) ? RflCodec.DefaultEventId : r.GetString(1),
        CallsignOwner = r.GetString(2),
        Status = r.GetString(3),
        FullName = r.GetString(4),
        Age = r.IsDBNull(5) ? null : r.GetInt32(5),
        Gender = r.GetString(6),
        LocationName = r.GetString(7),
        Timestamp = DateTime.Parse(r.GetString(8), null, DateTimeStyles.RoundtripKind),
        IsLocal = r.GetInt32(9) != 0,
    };

    private static RflEvent ReadEvent(SqliteDataReader r) => new()
    {
        EventId = r.GetString(0),
        Name = r.GetString(1),
        EventDate = r.GetString(2),
        Place = r.GetString(3),
        CreatedUtc = DateTime.Parse(r.GetString(4), null, DateTimeStyles.RoundtripKind),
    };
}
