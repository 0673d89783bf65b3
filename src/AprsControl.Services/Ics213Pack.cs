using AprsControl.Core.Ax25;
using AprsControl.Core.Docs;
using AprsControl.Core.Emergency;

namespace AprsControl.Services;

public sealed record Ics213Outbound(bool Queued, IReadOnlyList<string> QueuedFileNames, string TxOwner, string PeerCall);

public sealed record Ics213FlushResult(bool Ok, bool QueuedWhileIdle, bool UsedTransferLane, string Detail);

/// <summary>
/// Outbound ICS-213 packs: a form (plus at most one document) is zipped with TacticalBundle,
/// queued per sender and peer, then flushed as one FILE transfer.
/// </summary>
public static class Ics213Pack
{
    internal sealed record QueuedBundle(string TxOwner, string PeerCall, string PackId, string FileKind,
        string FileName, byte[] Bundle, OutboundTransportKind Transport, string Label);

    /// <summary>Pack id is the form code; the bundle holds the form CSV alone.</summary>
    public static (string PackId, byte[] Bundle) BuildBundle(Ics213Form form)
    {
        var packId = form.EnsureCode();
        return (packId, TacticalBundle.Pack(form.Kind, form.ExportCsv(), Array.Empty<byte[]>()));
    }

    /// <summary>
    /// Queues the pack for <paramref name="peer"/>; a document is added to the bundle and stored
    /// under the inbox for the sent mailbox. Throws when the pack exceeds the 1200-baud budget.
    /// </summary>
    public static Task<Ics213Outbound> QueueOutboundAsync<TDialog>(StationHub hub, string peer, string csv,
        string kind, TacticalBundleAttachment? icsDocument, IerDocument? ierDocument,
        OutboundTransportKind transportKind, string packId, string? chatMessageId, byte[] preBuiltBundle,
        Func<string, TDialog>? dialogApp)
    {
        var peerCall = peer.Trim().ToUpperInvariant();
        if (!Ax25Address.TryParse(peerCall, out _) || string.IsNullOrWhiteSpace(packId))
            return Task.FromResult(new Ics213Outbound(false, Array.Empty<string>(), hub.MyCall, peerCall));

        var bundle = icsDocument is null
            ? preBuiltBundle
            : TacticalBundle.Pack(kind, csv, Array.Empty<byte[]>(), icsDocument);
        var fileKind = TacticalBundle.FileKindFor(kind);
        var fileName = kind + ".zip";
        TacticalFileCodec.EnsureFits1200(bundle, fileKind, fileName, packId);

        var names = new List<string>();
        if (icsDocument is not null)
            names.Add(StorePackFile(hub, packId, icsDocument.FileName, icsDocument.Content));
        var label = $"{Ics213CsvBuilder.RouteLabelFor(kind)} {packId}";
        if (!string.IsNullOrWhiteSpace(ierDocument?.Form.Subject))
            label += $" «{ierDocument.Form.Subject}»";
        lock (hub.Ics213.Outbox)
            hub.Ics213.Outbox.Add(new QueuedBundle(hub.MyCall, peerCall, packId, fileKind, fileName, bundle,
                transportKind, label));
        return Task.FromResult(new Ics213Outbound(true, names, hub.MyCall, peerCall));
    }

    /// <summary>
    /// Sends every pack queued from <paramref name="txOwner"/> to <paramref name="peerCall"/>.
    /// With no radio and no APRS-IS link the packs stay queued (QueuedWhileIdle) and go out when
    /// a link comes up.
    /// </summary>
    public static async Task<Ics213FlushResult> FlushBundleAsync<TState>(StationHub hub, string txOwner,
        string peerCall, Action<TState, SendStatusKind, string> progress, TState state)
    {
        if (!hub.RadioConnected && !hub.AprsIsConnected)
        {
            const string idle = "No radio or APRS-IS link: the pack stays queued and goes out when a link is up.";
            progress(state, SendStatusKind.Transport, idle);
            return new Ics213FlushResult(true, true, false, idle);
        }

        var sent = new List<string>();
        var usedLane = false;
        while (true)
        {
            QueuedBundle? item;
            lock (hub.Ics213.Outbox)
            {
                item = hub.Ics213.Outbox.FirstOrDefault(q =>
                    q.TxOwner.Equals(txOwner, StringComparison.OrdinalIgnoreCase)
                    && q.PeerCall.Equals(peerCall, StringComparison.OrdinalIgnoreCase));
                if (item is not null) hub.Ics213.Outbox.Remove(item);
            }
            if (item is null) break;

            // Local-RF kinds go direct on the radio; the others follow the peer's file route.
            IReadOnlyList<string>? rfPath = item.Transport == OutboundTransportKind.RouteAwareRf
                ? null
                : Array.Empty<string>();
            var internet = hub.Files.UsesInternetLane(item.PeerCall, rfPath);
            progress(state, SendStatusKind.Transport,
                $"{item.Label} → {item.PeerCall} via {(internet ? "APRS-IS" : "RF")}");
            try
            {
                await hub.Files.SendAsync(item.PeerCall, item.Bundle, item.FileKind, item.FileName,
                    CancellationToken.None, item.PackId, rfPath, 0);
            }
            catch (Exception ex)
            {
                progress(state, SendStatusKind.Result, "[fail] " + ex.Message);
                return new Ics213FlushResult(false, false, usedLane, ex.Message);
            }
            usedLane |= internet;
            sent.Add(item.PackId);
            progress(state, SendStatusKind.Result, $"[ok] {item.Label} delivered to {item.PeerCall}");
        }

        return new Ics213FlushResult(true, false, usedLane,
            sent.Count == 0 ? "Nothing queued." : string.Join(", ", sent));
    }

    /// <summary>Flushes every queued pack once a link is up; lines go to the hub log.</summary>
    internal static async Task FlushIdleAsync(StationHub hub)
    {
        if (!hub.RadioConnected && !hub.AprsIsConnected) return;
        List<(string Owner, string Peer)> pairs;
        lock (hub.Ics213.Outbox)
            pairs = hub.Ics213.Outbox.Select(q => (q.TxOwner, q.PeerCall)).Distinct().ToList();
        foreach (var (owner, peer) in pairs)
            await FlushBundleAsync(hub, owner, peer, (h, _, line) => h.Log(line), hub);
    }

    /// <summary>Writes a pack file under InboxDir/packs/&lt;packId&gt;/ and returns its relative '/' path.</summary>
    internal static string StorePackFile(StationHub hub, string packId, string fileName, byte[] content)
    {
        var rel = Path.Combine("packs", packId, Path.GetFileName(fileName));
        var full = Path.Combine(hub.Files.InboxDir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content);
        return rel.Replace('\\', '/');
    }
}
