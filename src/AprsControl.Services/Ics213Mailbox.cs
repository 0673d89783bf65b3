/*
 * Inbound mailbox files arrive through the hub's FileReceived event; each pack is unzipped, its
 * photos and documents are written under packs/<id>/, and an unread "in" row is inserted before
 * Received and UnreadChanged fire. RecordOutbound adds the matching "out" rows.
 * TacticalPackService reads the same table. Outbox holds the bundles that Ics213Pack queues and
 * drains. Each instance subscribes to both hub events in its constructor.
 */
using System.Text;
using AprsControl.Core.Docs;
using AprsControl.Core.Emergency;
using AprsControl.Data.Repositories;

namespace AprsControl.Services;

/// <summary>Read access to the tactical_packs mailbox (ICS-213 and radiogram packs).</summary>
public sealed class TacticalPackService
{
    private readonly TacticalPackRepository _repo;

    public TacticalPackService(StationHub hub) => _repo = new TacticalPackRepository(hub.Db);

    public TacticalPackRow? Get(string packId) => _repo.Get(packId);

    /// <summary>"in" or "out", newest first.</summary>
    public IEnumerable<TacticalPackRow> ListMailbox(string folder) => _repo.ListMailbox(folder);
}

public sealed record Ics213Notice(string PackId, string? Subject, string FromCall);

/// <summary>
/// ICS-213 mailbox: stores packs and forms received by <see cref="FileTransferService"/> as unread
/// "in" rows, records sent ones, and holds the outbound queue of <see cref="Ics213Pack"/>.
/// </summary>
public sealed class Ics213Mailbox
{
    private readonly StationHub _hub;
    private readonly TacticalPackRepository _repo;
    /// <summary>
    /// Ics213Pack locks on this list itself for every add, removal and snapshot, so any new access
    /// must take the same lock.
    /// </summary>
    internal readonly List<Ics213Pack.QueuedBundle> Outbox = new();

    public Ics213Mailbox(StationHub hub)
    {
        _hub = hub;
        _repo = new TacticalPackRepository(hub.Db);
        hub.Files.FileReceived += OnFileReceived;
        // Packs queued while no link was up go out once one is.
        hub.EgressChanged += () => _ = Ics213Pack.FlushIdleAsync(hub);
    }

    public event Action<Ics213Notice>? Received;
    public event Action? UnreadChanged;

    public int UnreadCount => _repo.CountUnread();

    public void MarkRead(string packId)
    {
        _repo.MarkRead(packId);
        UnreadChanged?.Invoke();
    }

    public void RecordOutbound(string packId, string kind, string csv, IReadOnlyList<string> photoNames, string peer) =>
        _repo.Insert(new TacticalPackRow(packId, kind, csv, photoNames, "out", peer, DateTime.UtcNow, 0));

    private void OnFileReceived(string fromCall, TacticalFile file)
    {
        // Files of other kinds are ignored and nothing is stored for them.
        if (!TacticalBundle.IsMailboxKind(file.Kind)) return;
        try
        {
            // The transfer's file id becomes the pack id and also names the packs/<id>/ folder for
            // stored files.
            var packId = file.FileId;
            var names = new List<string>();
            string csv;
            if (TacticalBundle.IsPackKind(file.Kind))
            {
                var pack = TacticalBundle.Unpack(file.Content);
                csv = pack.Csv;
                foreach (var p in pack.Photos) names.Add(Ics213Pack.StorePackFile(_hub, packId, p.FileName, p.Jpeg));
                foreach (var d in pack.Documents) names.Add(Ics213Pack.StorePackFile(_hub, packId, d.FileName, d.Content));
            }
            else
            {
                // Non-pack mailbox kinds carry the form CSV directly as UTF-8 bytes, so no files
                // are stored and names stays empty.
                csv = Encoding.UTF8.GetString(file.Content);
            }

            _repo.Insert(new TacticalPackRow(packId, file.Kind, csv, names, "in", fromCall, DateTime.UtcNow, 1));
            // The CSV is parsed again only to get the subject; a blank subject is reported as
            // null.
            var subject = Ics213Form.ImportMailboxCsv(csv).Subject;
            Received?.Invoke(new Ics213Notice(packId, string.IsNullOrWhiteSpace(subject) ? null : subject, fromCall));
            UnreadChanged?.Invoke();
        }
        catch (Exception ex)
        {
            // Any failure is only logged: a bad bundle, a file write, the insert or the CSV parse.
            // Files already written stay on disk. If the parse fails after the insert, the row
            // stays but neither event fires.
            _hub.Log($"ICS-213 pack {file.FileId} from {fromCall} rejected: {ex.Message}");
        }
    }
}
