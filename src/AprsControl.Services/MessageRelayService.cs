/*
 * Inbound packets enter through OnPacketAsync. Every RF packet refreshes the local heard list,
 * then a message frame goes to UploadAsync on the RF side or to GateToRfAsync on the APRS-IS side,
 * according to settings. Duplicate keys, heard times, the pending upload queue, the per-minute
 * send stamps and the counters are all guarded by _lock, which is released before each await.
 * Uploads made while APRS-IS is down wait in a bounded queue that FlushAsync drains oldest first.
 * Every drop passes through DropLocked, which counts it, keeps the last reason and logs it.
 */
using System.Globalization;
using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;

namespace AprsControl.Services;

/// <summary>
/// Message-only relay between RF and APRS-IS (message_relay.*). Only directed messages and their
/// ACK/REJ pass. RF -> IS uploads messages heard on RF. IS -> RF gates a message to a station heard
/// on RF inside the heard window (over message_relay.tx_path), or, when allow_prefixes match, to an
/// unheard station over the is_to_rf_hops New-N path; a destination last heard on APRS-IS, a sender
/// heard on RF, our own traffic, NOGATE/RFONLY paths, duplicates and bursts beyond the rate limit
/// are dropped.
/// </summary>
public sealed class MessageRelayService
{
    /// <summary>
    /// This is a sliding one-minute window: at most 10 gated transmissions in any 60 seconds,
    /// tracked in _isToRfTimes.
    /// </summary>
    private const int MaxIsToRfPerMinute = 10;
    /// <summary>
    /// When 50 uploads are already waiting, the oldest is discarded and counted as a drop to make
    /// room for the new one.
    /// </summary>
    private const int MaxPending = 50;
    /// <summary>
    /// A key seen again within 30 s is a duplicate; keys older than this are purged on each
    /// FirstSeen call.
    /// </summary>
    private static readonly TimeSpan DupeWindow = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PendingMaxAge = TimeSpan.FromMinutes(5);

    private readonly StationHub _hub;
    private readonly object _lock = new();
    private readonly Dictionary<string, DateTime> _recent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This list only feeds GetCounters; the gating decisions use the hub's Heard table instead.
    /// </summary>
    private readonly Dictionary<string, DateTime> _heardRf = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<(string Line, DateTime Utc)> _pending = new();
    private readonly Queue<DateTime> _isToRfTimes = new();
    private long _rfToIs, _isToRf, _queued, _dropped;
    private string _lastDrop = "";

    internal MessageRelayService(StationHub hub) => _hub = hub;

    public MessageRelayCounters GetCounters()
    {
        lock (_lock)
        {
            // Most recently heard stations come first.
            var heard = _heardRf.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
            return new MessageRelayCounters(_rfToIs, _isToRf, _queued, _dropped, _pending.Count, _lastDrop, heard);
        }
    }

    /// <summary>
    /// A feature key counts only when message_relay.enabled is also true, and both default to
    /// false.
    /// </summary>
    private bool Flag(string key) => _hub.Settings.GetBool("message_relay.enabled", false) && _hub.Settings.GetBool(key, false);

    /// <summary>
    /// Unparsable or out-of-range values fall back to 30 minutes. For example, "0" or "240" gives
    /// 30, while "45" gives 45.
    /// </summary>
    private TimeSpan HeardWindow =>
        TimeSpan.FromMinutes(int.TryParse(_hub.Settings.Get("message_relay.recent_rf_minutes"), out var m) && m is >= 1 and <= 180 ? m : 30);

    internal async Task OnPacketAsync(InboundPacket p)
    {
        // This is recorded before any filtering, so every RF packet counts as heard, whether or
        // not it is a message.
        if (!p.ViaInternet)
            lock (_lock) _heardRf[p.Source] = p.ReceivedUtc;
        if (OwnStationIdentity.IsOwn(_hub.MyCall, p.Source) || !AprsMessage.TryParse(p.Info, out var msg) || msg!.IsBulletin
            || EmsgPresence.IsEmsgInfo(msg.Text) || MultipartSplitter.IsBulletinAddressee(msg.Addressee))
            return;
        if (!p.ViaInternet)
        {
            // The "R" prefix keeps RF-side dedupe keys apart from the "I" keys in GateToRfAsync.
            // The uploaded line keeps the heard path and appends qAR and our call, as in
            // SRC>DEST,WIDE1-1,qAR,MYCALL:info.
            if (Flag("message_relay.rf_to_is") && !IsNoGate(p.Path) && FirstSeen("R" + p.Source + p.Info))
                await UploadAsync($"{p.Source}>{p.Destination}{string.Concat(p.Path.Select(h => "," + h))},qAR,{_hub.MyCall}:{p.Info}");
        }
        else if (Flag("message_relay.is_to_rf"))
        {
            await GateToRfAsync(p, msg);
        }
    }

    private async Task GateToRfAsync(InboundPacket p, AprsMessage msg)
    {
        var dest = msg.Addressee;
        // Packets whose path already contains our call, and repeats within the dupe window, are
        // also skipped.
        if (OwnStationIdentity.IsOwn(_hub.MyCall, dest) || IsNoGate(p.Path)
            || p.Path.Any(h => OwnStationIdentity.IsOwn(_hub.MyCall, h)) || !FirstSeen("I" + p.Source + p.Info))
            return;
        var now = DateTime.UtcNow;
        var row = _hub.Heard.Get(dest);
        IReadOnlyList<string> path;
        // Order matters. A destination last heard on APRS-IS is refused before the sender check,
        // and a recently heard RF destination wins over the prefix rule.
        if (row != null && HeardOnInternet(row.Source))
        {
            Drop(dest + " last heard on APRS-IS");
            return;
        }
        var sender = _hub.Heard.Get(p.Source);
        // The sender was heard directly on RF within the window, so RF stations can already reach
        // it and gating would duplicate the traffic.
        if (sender != null && !HeardOnInternet(sender.Source) && now - sender.LastHeardUtc < HeardWindow)
        {
            Drop(p.Source + " is on RF");
            return;
        }
        if (row != null && now - row.LastHeardUtc < HeardWindow)
        {
            path = _hub.Settings.Get("message_relay.tx_path", "WIDE1-1")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        else if (CallsignPrefixFilter.TryParse(_hub.Settings.Get(CallsignPrefixFilter.SettingKey, ""), out var prefixes, out _)
                 && CallsignPrefixFilter.Matches(dest, prefixes))
        {
            // The hop count is read from the hops setting, with 3 passed to Parse as its fallback.
            path = NewNHopPath.ForHopCount(NewNHopPath.Parse(_hub.Settings.Get(CallsignPrefixFilter.HopsSettingKey), 3));
        }
        else
        {
            Drop(dest + " not heard on RF");
            return;
        }
        lock (_lock)
        {
            while (_isToRfTimes.Count > 0 && now - _isToRfTimes.Peek() > TimeSpan.FromMinutes(1)) _isToRfTimes.Dequeue();
            if (_isToRfTimes.Count >= MaxIsToRfPerMinute)
            {
                DropLocked("rate limit");
                return;
            }
            _isToRfTimes.Enqueue(now);
        }
        // Third-party format: }SRC>DEST,TCPIP,MYCALL*:info
        var third = $"}}{p.Source}>{p.Destination},TCPIP,{_hub.MyCall}*:{p.Info}";
        // The frame goes to RF only, with the chosen path; a false result is counted as a drop.
        if (await _hub.SendAprsAsync(AprsToCall.Callsign, third, path, toRf: true, toAprsIs: false))
            lock (_lock) _isToRf++;
        else
            Drop("radio not connected");
    }

    private async Task UploadAsync(string line)
    {
        if (!_hub.AprsIsConnected)
        {
            lock (_lock)
            {
                if (_pending.Count >= MaxPending)
                {
                    _pending.Dequeue();
                    DropLocked("queue full");
                }
                _pending.Enqueue((line, DateTime.UtcNow));
                _queued++;
            }
            return;
        }
        // Older queued lines are sent first so uploads keep their order.
        await FlushAsync();
        if (await _hub.SendIsLineAsync(line))
            lock (_lock) _rfToIs++;
    }

    /// <summary>Sends what was queued while APRS-IS was down; entries older than 5 min are dropped.</summary>
    internal async Task FlushAsync()
    {
        // The connection is rechecked on each pass, so a disconnect mid-flush leaves the rest
        // queued. A line whose send returns false is not requeued.
        while (_hub.AprsIsConnected)
        {
            (string Line, DateTime Utc) item;
            lock (_lock)
            {
                if (!_pending.TryDequeue(out item)) return;
                // Entries older than five minutes are dropped here as stale instead of being sent.
                if (DateTime.UtcNow - item.Utc > PendingMaxAge)
                {
                    DropLocked("stale");
                    continue;
                }
            }
            if (await _hub.SendIsLineAsync(item.Line))
                lock (_lock) _rfToIs++;
        }
    }

    /// <summary>
    /// The Heard table marks stations last heard via APRS-IS with Source "IS"; any other value,
    /// null included, counts as RF.
    /// </summary>
    private static bool HeardOnInternet(string? source) => string.Equals(source, "IS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A trailing '*' used-hop marker is stripped before comparing, so "NOGATE*" also blocks.
    /// </summary>
    private static bool IsNoGate(IReadOnlyList<string> path)
        => path.Any(h => h.TrimEnd('*').ToUpperInvariant() is "NOGATE" or "RFONLY" or "TCPXX");

    private bool FirstSeen(string key)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            foreach (var k in _recent.Where(kv => now - kv.Value > DupeWindow).Select(kv => kv.Key).ToList())
                _recent.Remove(k);
            // TryAdd fails for a key still inside the window and keeps the old timestamp, so
            // repeats within 30 s of the first sighting are refused.
            return _recent.TryAdd(key, now);
        }
    }

    private void Drop(string reason)
    {
        lock (_lock) DropLocked(reason);
    }

    /// <summary>
    /// The caller must already hold _lock.
    /// </summary>
    private void DropLocked(string reason)
    {
        _dropped++;
        _lastDrop = reason;
        _hub.Log(string.Create(CultureInfo.InvariantCulture, $"Relay drop: {reason}"));
    }
}
