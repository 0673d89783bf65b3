using System.Text;
using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Core.Docs;
using AprsControl.Core.Util;

namespace AprsControl.Services;

/// <summary>
/// Sends and receives files over APRS messages: FILE chunks (TacticalFileCodec) go stop-and-wait,
/// each acked before the next; inbound FILE and DOC chunks are assembled per sender and saved in
/// <see cref="InboxDir"/>.
/// </summary>
public sealed class FileTransferService
{
    private const int DefaultAttempts = 4;
    private readonly StationHub _hub;
    private readonly Dictionary<string, Inbound> _open = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _done = new(StringComparer.OrdinalIgnoreCase);

    public FileTransferService(StationHub hub)
    {
        _hub = hub;
        // Resolved once: the app-data folder is fixed for the life of the hub.
        InboxDir = AppDataPaths.Combine("inbox");
        Directory.CreateDirectory(InboxDir);
        hub.MessageReceived += OnMessage;
    }

    public string InboxDir { get; }

    public event Action<string, TacticalFile>? FileReceived;
    public event Action<string>? Status;
    public event Action<string>? TransferFailed;

    /// <summary>An inbound transfer with no new chunk for this long is dropped and reported.</summary>
    internal TimeSpan TransferTimeout { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Sends one file to <paramref name="peer"/> and returns the name the receiver stores it under
    /// ("fileId-name"). An explicit <paramref name="rfPath"/> keeps the file on RF with that path;
    /// otherwise the peer's file route is used, or APRS-IS for a peer heard there.
    /// </summary>
    public async Task<string> SendAsync(string peer, byte[] content, string kind, string fileName,
        CancellationToken ct = default, string? fileId = null, IReadOnlyList<string>? rfPath = null,
        int maxAttempts = 0)
    {
        peer = peer.Trim().ToUpperInvariant();
        var id = string.IsNullOrWhiteSpace(fileId)
            ? DocumentTable.GenerateDocId()
            : fileId.Trim().ToUpperInvariant().Replace('|', '_');
        var chunks = TacticalFileCodec.Encode(content, kind, fileName, id);
        var name = SafeName(fileName);
        var internet = UsesInternetLane(peer, rfPath);
        var path = internet ? null : rfPath ?? FileRoute(peer);
        for (var i = 0; i < chunks.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            Status?.Invoke($"FILE {name} → {peer} ({i + 1}/{chunks.Count})");
            var result = await _hub.SendMessageAsync(peer, TacticalFileCodec.EncodeBody(chunks[i]),
                MsgIdFactory.Next(), path, !internet, internet,
                maxAttempts > 0 ? maxAttempts : DefaultAttempts, _hub.MessageRetryInterval, null, ct);
            if (result != MessageSendResult.Acked)
            {
                var detail = $"FILE {name} → {peer} stopped: {result} at part {i + 1}/{chunks.Count}";
                Status?.Invoke(detail);
                TransferFailed?.Invoke(detail);
                throw new InvalidOperationException(detail);
            }
            if (i < chunks.Count - 1)
                await Task.Delay(internet ? TacticalFileCodec.PaceIsMilliseconds : TacticalFileCodec.PaceMilliseconds, ct);
        }
        Status?.Invoke($"FILE {name} delivered to {peer}");
        return $"{id}-{name}";
    }

    /// <summary>True when a file to this peer goes over APRS-IS rather than RF.</summary>
    internal bool UsesInternetLane(string peer, IReadOnlyList<string>? rfPath) =>
        rfPath is null && _hub.AprsIsConnected
        && (!_hub.RadioConnected || _hub.Chat.PeerHeardOnInternet(peer));

    private IReadOnlyList<string> FileRoute(string peer)
    {
        string route;
        try
        {
            route = IcsRfPath.SafeFilePath(_hub.Chat.GetFileRouteSelection(peer).EffectivePath);
        }
        catch (ArgumentException)
        {
            route = "";
        }
        return route.Length == 0 ? Array.Empty<string>() : route.Split(',');
    }

    private void OnMessage(InboundMessage m)
    {
        if (!m.Addressee.Trim().Equals(_hub.MyCall, StringComparison.OrdinalIgnoreCase)) return;
        var isDoc = false;
        if (!TacticalFileCodec.TryParse(m.Text, out var chunk))
        {
            if (!DocCodec.TryParse(m.Text, out chunk)) return;
            isDoc = true;
        }

        var from = m.From.Trim().ToUpperInvariant();
        var key = $"{from}|{(isDoc ? "DOC" : "FILE")}|{chunk.DocId}";
        Inbound t;
        long stamp;
        lock (_open)
        {
            // A part repeated after the transfer ended (its ack was lost) is not a new transfer;
            // a new one always starts with META.
            if (chunk.Kind == "META") _done.Remove(key);
            else if (_done.Contains(key)) return;
            if (!_open.TryGetValue(key, out t!))
                _open[key] = t = new Inbound(from, chunk.DocId);
            stamp = ++t.Stamp;
        }

        TacticalFile? file;
        try
        {
            lock (t)
            {
                file = isDoc ? FromTable(t.Docs.Accept(chunk)) : t.Files.Accept(chunk);
            }
        }
        catch (Exception ex)
        {
            Drop(key, t);
            Fail($"FILE error {chunk.DocId} from {from}: {ex.Message}");
            return;
        }

        if (chunk.Kind == "DATA")
            Status?.Invoke($"FILE {chunk.DocId} ← {from} ({chunk.Seq}/{chunk.Total})");
        if (file is null)
        {
            _ = ExpireAsync(key, t, stamp);
            return;
        }

        Drop(key, t);
        // The id names the inbox file and the mailbox folder, so only letters and digits are kept.
        var fileId = new string(file.FileId.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray());
        var saved = Path.Combine(InboxDir, $"{fileId}-{SafeName(file.FileName)}");
        File.WriteAllBytes(saved, file.Content);
        file = file with { FileId = fileId, SavedPath = saved };
        Status?.Invoke($"FILE {file.FileName} received from {from}");
        _hub.Log($"FILE {file.Kind} {file.FileName} ({file.Content.Length} B) received from {from}");
        FileReceived?.Invoke(from, file);
    }

    private static TacticalFile? FromTable(DocumentTable? table) =>
        table is null
            ? null
            : new TacticalFile(table.DocId, "doc", SafeName(table.Title) + ".csv", Encoding.UTF8.GetBytes(table.ToCsv()));

    private async Task ExpireAsync(string key, Inbound t, long stamp)
    {
        await Task.Delay(TransferTimeout).ConfigureAwait(false);
        lock (_open)
        {
            if (!_open.TryGetValue(key, out var current) || current != t || t.Stamp != stamp) return;
            _open.Remove(key);
            _done.Add(key);
        }
        Fail($"FILE {t.Id} from {t.From} stopped: incomplete after {TransferTimeout.TotalSeconds:0} s");
    }

    private void Drop(string key, Inbound t)
    {
        lock (_open)
        {
            if (_open.TryGetValue(key, out var current) && current == t) _open.Remove(key);
            _done.Add(key);
        }
    }

    private void Fail(string detail)
    {
        _hub.Log(detail);
        Status?.Invoke(detail);
        TransferFailed?.Invoke(detail);
    }

    /// <summary>Same file-name rule as the FILE META line.</summary>
    private static string SafeName(string fileName)
    {
        var name = Path.GetFileName(fileName).Replace('|', '_');
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        if (name.Length == 0) name = "file.bin";
        return name.Length > 24 ? name[..24] : name;
    }

    private sealed class Inbound(string from, string id)
    {
        public string From { get; } = from;
        public string Id { get; } = id;
        public long Stamp;
        public TacticalFileAssembler Files { get; } = new();
        public DocAssembler Docs { get; } = new();
    }
}
