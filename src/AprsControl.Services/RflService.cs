using System.Globalization;
using System.Text;
using AprsControl.Core.Aprs;
using AprsControl.Core.Rfl;
using AprsControl.Core.Tnc;
using AprsControl.Data.Repositories;

namespace AprsControl.Services;

public sealed record RflMatchNotice(
    string RemoteRecordId,
    string PeerCall,
    string Name,
    int? Age,
    string LocalStatus,
    string LocalLocation,
    string RemoteStatus,
    string RemoteLocation);

/// <summary>
/// Reunion registry (RFL): local SEEK/FOUND records are stored and broadcast once to APZMSG on
/// every link that is up; heard records are stored, and a SEEK↔FOUND pair in one event raises
/// <see cref="MatchFound"/> and sends the matching local record to the other station.
/// </summary>
public sealed class RflService
{
    public const string Destination = "APZMSG";
    private const string PathKey = "rfl.coverage_path";
    private readonly StationHub _hub;
    private readonly RflRepository _repo;
    private readonly HashSet<string> _notified = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedEventId = RflCodec.DefaultEventId;

    public RflService(StationHub hub)
    {
        _hub = hub;
        _repo = new RflRepository(hub.Db);
        hub.PacketReceived += OnPacket;
        hub.MessageReceived += OnMessage;
    }

    public event Action? RegistryChanged;
    public event Action<string>? Status;
    public event Action<RflMatchNotice>? MatchFound;

    /// <summary>Digipeater path for RFL traffic (normalized by the caller); empty = direct.</summary>
    public string CoveragePath
    {
        get => _hub.Settings.Get(PathKey, "");
        set => _hub.Settings.Set(PathKey, value ?? "");
    }

    public string SelectedEventId
    {
        get => _selectedEventId;
        set => _selectedEventId = RflCodec.NormalizeEventId(value);
    }

    /// <summary>The event id comes from the name, so stations naming an event alike share it.</summary>
    public Task<RflEvent> CreateEventAsync(string name, string date, string place) =>
        Task.FromResult(_repo.UpsertEvent(new RflEvent
        {
            EventId = RflCodec.EventIdFromName(name),
            Name = name,
            EventDate = date,
            Place = place,
        }));

    public Task<IReadOnlyList<RflEvent>> ListEventsAsync() => Task.FromResult(_repo.ListEvents());

    public Task<IReadOnlyList<RflRegistry>> ListByEventAsync(string eventId) =>
        Task.FromResult(_repo.ListByEvent(eventId));

    /// <summary>Stores and broadcasts a new local record; throws when no link took it.</summary>
    public async Task AddLocalAsync(string status, string name, int? age, string gender, string location,
        string? eventId = null)
    {
        var row = new RflRegistry
        {
            RecordId = RflCodec.NewRecordId(),
            EventId = RflCodec.NormalizeEventId(eventId),
            CallsignOwner = _hub.MyCall,
            Status = RflCodec.IsFound(status) ? "FOUND" : "SEEK",
            FullName = name,
            Age = age,
            Gender = gender,
            LocationName = location,
            Timestamp = DateTime.UtcNow,
            IsLocal = true,
        };
        // Stored before the broadcast, so a match notice answering it finds the local row.
        row = _repo.Upsert(row).Row;
        RegistryChanged?.Invoke();
        var sent = await _hub.SendAprsAsync(Destination, Wire(row), RfPath(),
            _hub.RadioConnected, _hub.AprsIsConnected);
        if (!sent)
            throw new InvalidOperationException("RFL record stored but not sent: no radio or APRS-IS link.");
        Status?.Invoke($"RFL {row.Status} {row.FullName} sent");
        foreach (var remote in Matches(row))
            Notify(row, remote, sendBack: true);
    }

    private void OnPacket(InboundPacket p)
    {
        if (!RflCodec.IsRflMessage(p.Info)) return;
        Heard(p.Source, p.Info, directed: false);
    }

    private void OnMessage(InboundMessage m)
    {
        if (!RflCodec.IsRflMessage(m.Text)
            || !m.Addressee.Trim().Equals(_hub.MyCall, StringComparison.OrdinalIgnoreCase)) return;
        Heard(m.From, m.Text, directed: true);
    }

    /// <summary>
    /// A broadcast is matched only when first heard; a record sent directly to this station is a
    /// match notice and always reported once.
    /// </summary>
    private void Heard(string from, string text, bool directed)
    {
        var owner = RflCodec.SanitizeCall(from);
        if (owner.Length == 0 || owner.Equals(_hub.MyCall, StringComparison.OrdinalIgnoreCase)) return;
        if (!RflCodec.TryParse(text, out var parsed) || parsed is null) return;
        parsed.CallsignOwner = owner;
        parsed.IsLocal = false;
        try
        {
            var (row, isNew) = _repo.Upsert(parsed);
            if (row.IsLocal) return;
            Status?.Invoke($"RFL {row.Status} {row.FullName} heard from {owner}");
            RegistryChanged?.Invoke();
            if (!isNew && !directed) return;
            var locals = Matches(row);
            foreach (var local in locals)
                Notify(local, row, sendBack: !directed);
            if (directed && locals.Count == 0 && FirstNotice("|" + row.RecordId))
                MatchFound?.Invoke(new RflMatchNotice(row.RecordId, owner, row.FullName, row.Age, "", "",
                    row.Status, row.LocationName));
        }
        catch (Exception ex)
        {
            _hub.Log($"RFL record from {owner} not stored: {ex.Message}");
        }
    }

    /// <summary>Rows of the other origin (local vs heard) and the other status that may be this person.</summary>
    private List<RflRegistry> Matches(RflRegistry row) =>
        _repo.FindPossibleMatches(row.FullName, row.Age, row.EventId)
            .Where(r => r.IsLocal != row.IsLocal && RflCodec.IsFound(r.Status) != RflCodec.IsFound(row.Status))
            .ToList();

    private void Notify(RflRegistry local, RflRegistry remote, bool sendBack)
    {
        if (!FirstNotice(local.RecordId + "|" + remote.RecordId)) return;
        MatchFound?.Invoke(new RflMatchNotice(remote.RecordId, remote.CallsignOwner, local.FullName, local.Age ?? remote.Age,
            local.Status, local.LocationName, remote.Status, remote.LocationName));
        if (sendBack)
            _ = SendMatchAsync(remote.CallsignOwner, local);
    }

    private bool FirstNotice(string key)
    {
        lock (_notified) return _notified.Add(key);
    }

    private async Task SendMatchAsync(string peer, RflRegistry local)
    {
        try
        {
            var result = await _hub.SendMessageAsync(peer, Wire(local), MsgIdFactory.Next(), RfPath(),
                _hub.RadioConnected, _hub.AprsIsConnected, 3, _hub.MessageRetryInterval);
            Status?.Invoke($"RFL match notice to {peer}: {result}");
        }
        catch (Exception ex)
        {
            _hub.Log($"RFL match notice to {peer} failed: {ex.Message}");
        }
    }

    /// <summary>Frames carry ASCII text, so accents are dropped on the wire ("María" goes as "Maria").</summary>
    private static string Wire(RflRegistry row) =>
        new(RflCodec.Encode(row).Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());

    /// <summary>The coverage path, or direct when the TNC forces a direct RF path (VARA HF).</summary>
    private IReadOnlyList<string> RfPath()
    {
        var path = CoveragePath;
        return VaraModem.ForcesDirectRfPath(_hub.Settings.Get("tnc.type")) || string.IsNullOrWhiteSpace(path)
            ? Array.Empty<string>()
            : path.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }
}
