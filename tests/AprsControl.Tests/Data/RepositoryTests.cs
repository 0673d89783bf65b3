/*
 * Exercises the SQLite-backed repositories against a real database file: heard-station merging,
 * chat threads with duplicate suppression and unread counts, tactical-pack mailbox folders, RFL
 * name matching and events, and what is kept or rewritten when the database is opened again. xUnit
 * builds a new class instance for each test, so each test gets a fresh AppDatabase in its own temp
 * folder, and Dispose deletes that folder. Repositories are built over the shared AppDatabase and
 * read each other's writes through it.
 */
using AprsControl.Core.Rfl;
using AprsControl.Data;
using AprsControl.Data.Repositories;

namespace AprsControl.Tests.Data;

/// <summary>Each test gets its own SQLite file in a temp folder.</summary>
public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// A unique temp subdirectory per instance keeps tests from sharing a database file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("aprsctl-data-").FullName;
    private readonly AppDatabase _db;

    public RepositoryTests() => _db = new AppDatabase(Path.Combine(_dir, "test.db"));

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // recursive delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Heard_station_keeps_its_position_when_a_later_packet_has_none()
    {
        var repo = new HeardStationRepository(_db);
        var t = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // Upsert merges on the callsign with case ignored. The later row's null position and
        // symbol and its empty comment keep the earlier values, while LastPacket, Source,
        // HeardDirect and LastHeardUtc take the newer ones.
        repo.Upsert(new HeardStationRow("k1ab-7", -33.4, -70.6, "/", ">", "EMSG|ONLINE", t, "pkt1", "RF", "WIDE1", true));
        repo.Upsert(new HeardStationRow("K1AB-7", null, null, null, null, "", t.AddMinutes(1), "pkt2", "IS", null, false));
        repo.Upsert(new HeardStationRow("N0CALL", 1, 2, "/", "-", "", t.AddMinutes(-5), null, "RF", null, true));
        var k = repo.Get("k1ab-7")!;
        Assert.Equal((-33.4, -70.6, ">", "EMSG|ONLINE", "pkt2", "IS", false),
            (k.Lat!.Value, k.Lon!.Value, k.SymbolCode, k.Comment, k.LastPacket, k.Source, k.HeardDirect));
        Assert.Equal(t.AddMinutes(1), k.LastHeardUtc);
        // ListRecent returns the stored upper-case callsigns, newest first by last heard, and its
        // argument caps the row count.
        Assert.Equal(new[] { "K1AB-7", "N0CALL" }, repo.ListRecent(10).Select(r => r.Callsign));
        Assert.Single(repo.ListRecent(1));
        Assert.Null(repo.Get("NOBODY"));
    }

    [Fact]
    public void Chat_stores_threads_messages_status_and_unread()
    {
        var repo = new ChatRepository(_db);
        var t = DateTime.UtcNow;
        repo.UpsertThread("K1AB", "K1AB", false, t, "hi", countUnread: true);
        // AddMessage returns the new row id. When the same body and message id were already
        // stored, it returns null instead, as the replay 30 s later shows.
        Assert.NotNull(repo.AddMessage("K1AB", "in", "hi", "7", ChatDeliveryStatus.Acked, t));
        Assert.Null(repo.AddMessage("K1AB", "in", "hi", "7", ChatDeliveryStatus.Acked, t.AddSeconds(30))); // replayed copy
        var outId = repo.AddMessage("K1AB", "out", "hello", "7", ChatDeliveryStatus.Queued, t.AddSeconds(1));
        // Status is read back by thread and message id, and an unknown id gives null rather than a
        // default status.
        repo.SetStatus("K1AB", "7", ChatDeliveryStatus.Acked);
        Assert.Equal(ChatDeliveryStatus.Acked, repo.GetStatus("K1AB", "7"));
        Assert.Null(repo.GetStatus("K1AB", "99"));
        // Messages list oldest first, so the incoming row comes before the outgoing one a second
        // later, and the returned id matches the row.
        var msgs = repo.ListMessages("K1AB");
        Assert.Equal(new[] { "in", "out" }, msgs.Select(m => m.Direction));
        Assert.Equal(outId, msgs[1].Id);

        // Adding a message under an unknown key creates its thread. Unread rises only through
        // UpsertThread with countUnread, so the two upserts give CQ a count of 2, and K1AB's
        // single unread makes the total 3.
        repo.AddMessage("CQ", "in", "K1AB: hello all", null, ChatDeliveryStatus.Sent, t); // creates the thread
        repo.UpsertThread("CQ", "CQ", true, t.AddSeconds(2), "K1AB: hello all", countUnread: true);
        repo.UpsertThread("CQ", "CQ", true, t.AddSeconds(3), "again", countUnread: true);
        Assert.Equal(2, repo.GetUnread("CQ"));
        Assert.Equal(3, repo.GetTotalUnread());
        // Threads list by most recent activity, so CQ, last touched at t plus 3 s, comes before
        // K1AB.
        Assert.Equal(new[] { "CQ", "K1AB" }, repo.ListThreads().Select(x => x.Key));
        Assert.True(repo.GetThread("CQ")!.IsChannel);

        // Archived threads leave the total unread count, which drops from 3 to 1.
        repo.Archive(new[] { "CQ" });
        Assert.True(repo.GetThread("CQ")!.Archived);
        Assert.Equal(1, repo.GetTotalUnread());
        repo.MarkRead("K1AB");
        Assert.Equal(0, repo.GetTotalUnread());
        // Deleting a thread also removes its messages, and DeleteAll empties the thread list.
        repo.DeleteThread("K1AB");
        Assert.Null(repo.GetThread("K1AB"));
        Assert.Empty(repo.ListMessages("K1AB"));
        repo.DeleteAll();
        Assert.Empty(repo.ListThreads());
    }

    [Fact]
    public void Tactical_packs_fill_the_mailbox_folders()
    {
        var repo = new TacticalPackRepository(_db);
        var t = DateTime.UtcNow;
        // Photo names are stored as a list and come back in order. The direction picks the mailbox
        // folder, which lists newest first, and CountUnread counts the two rows inserted with 1 in
        // their last field.
        repo.Insert(new TacticalPackRow("P1", "ics213", "key,value", new[] { "a.jpg", "b.jpg" }, "in", "K1AB", t, 1));
        repo.Insert(new TacticalPackRow("P2", "ics213", "key,value", [], "in", "K1AB", t.AddMinutes(1), 1));
        repo.Insert(new TacticalPackRow("P3", "ier203", "x", [], "out", "K1AB", t, 0));
        Assert.Equal(new[] { "P2", "P1" }, repo.ListMailbox("in").Select(p => p.PackId));
        Assert.Equal(new[] { "a.jpg", "b.jpg" }, repo.Get("P1")!.PhotoNames);
        Assert.Equal(2, repo.CountUnread());
        repo.MarkRead("P1");
        Assert.Equal(1, repo.CountUnread());
        Assert.Equal("ier203", Assert.Single(repo.ListMailbox("out")).Kind);
        Assert.Null(repo.Get("nope"));
    }

    [Fact]
    public void Rfl_matches_by_normalised_name_and_age_within_one_year_in_the_event()
    {
        var repo = new RflRepository(_db);
        // Matching ignores case and accents, accepts a name fragment, treats a null age as any age
        // and allows one year either side, so 31 matches but 35 does not. Without an event id,
        // only the record in the default DFLT event matches; with quake1, only the QUAKE1 record
        // does.
        repo.Upsert(new RflRegistry { FullName = "María López", Age = 30, Status = "SEEK", CallsignOwner = "n0call", IsLocal = true });
        repo.Upsert(new RflRegistry { FullName = "Maria Lopez", Age = 31, EventId = "QUAKE1", Status = "FOUND" });
        Assert.Single(repo.FindPossibleMatches("MARIA LOPEZ", 31));
        Assert.Single(repo.FindPossibleMatches("maria", null));
        Assert.Empty(repo.FindPossibleMatches("Maria Lopez", 35));
        Assert.Single(repo.FindPossibleMatches("Maria Lopez", 31, "quake1"));
        // The record stored without an EventId is listed under DFLT, and UpsertEvent rewrites a
        // day/month/year date into year-month-day form.
        Assert.Equal(new[] { "DFLT", "QUAKE1" }, repo.ListEvents().Select(e => e.EventId));
        Assert.Equal("2026-03-09", repo.UpsertEvent(new RflEvent { EventId = "x", Name = "Flood", EventDate = "09/03/2026" }).EventDate);
    }

    [Fact]
    public void Reopening_keeps_data_merges_cqcqcq_into_cq_and_drops_protocol_rows()
    {
        // Data is written through one AppDatabase and read through a second one opened on the same
        // path. The reopen moves the CQCQCQ thread into CQ and drops the bare ack row, while the
        // route and the ordinary message survive.
        new RouteRepository(_db).Upsert("K1AB", "WIDE1-1", 1, "heard");
        var chat = new ChatRepository(_db);
        chat.AddMessage("CQCQCQ", "in", "K1AB: hello", null, ChatDeliveryStatus.Sent, DateTime.UtcNow);
        chat.AddMessage("K1AB", "in", "hi", "1", ChatDeliveryStatus.Sent, DateTime.UtcNow);
        chat.AddMessage("K1AB", "in", "ack12", null, ChatDeliveryStatus.Sent, DateTime.UtcNow);
        var again = new AppDatabase(_db.DatabasePath);
        Assert.Equal("WIDE1-1", new RouteRepository(again).Get("K1AB")!.Path);
        chat = new ChatRepository(again);
        Assert.Null(chat.GetThread("CQCQCQ"));
        Assert.Equal("K1AB: hello", Assert.Single(chat.ListMessages("CQ")).Body);
        Assert.Equal("hi", Assert.Single(chat.ListMessages("K1AB")).Body);
    }
}
