using AprsControl.Core.Ax25;
using System.Security.Cryptography;
using System.Text;

namespace AprsControl.Core.Aprs;

/// <summary>
/// Defaults: MyCall NOCALL-0, WIDE and TRACE as generic prefixes, at most 3 hops requested, and a
/// 30-second duplicate window.
/// </summary>
public sealed class DigipeaterConfig
{
    public Ax25Address MyCall { get; set; } = new("NOCALL", 0, false, false);
    // Aliases that count as our station, matched either as the full
    // CALL-SSID token (e.g. "WIDE1-1") or as the bare callsign.
    public HashSet<string> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> TracePrefixes { get; } = new(StringComparer.OrdinalIgnoreCase)
        { "WIDE", "TRACE" };
    public int MaxN { get; set; } = 3;
    /// <summary>
    /// When set, only WIDE1-n is served by generic matching; own call and aliases are still
    /// repeated.
    /// </summary>
    public bool FillInOnly { get; set; }
    public TimeSpan DupeWindow { get; set; } = TimeSpan.FromSeconds(30);
}

public sealed class DigipeaterEngine
{
    private readonly DigipeaterConfig _config;
    private readonly Dictionary<string, DateTime> _dupes = new();
    private readonly object _lock = new();

    public DigipeaterEngine(DigipeaterConfig config) => _config = config;

    /// <summary>
    /// Attempt to digipeat an incoming frame. Returns the modified frame to transmit,
    /// or null if the frame should not be repeated.
    /// </summary>
    public Ax25Frame? TryDigipeat(Ax25Frame incoming)
    {
        // Only APRS UI frames are ever repeated.
        if (!incoming.IsUi || incoming.Pid != Ax25Frame.PidNoL3) return null;

        var my = _config.MyCall;

        // Never digipeat our own packets
        if (IsMyStation(incoming.Source, my)) return null;

        // Internet-origin packets must never enter RF. Either marker
        // disqualifies: a third-party ('}') header, or a TCPIP*/TCPXX*/qA?
        // token in the path.
        if (IsInternetOriginated(incoming)) return null;

        // Presence heartbeats are never digipeated.
        if (IsPresenceHeartbeat(incoming)) return null;

        // Old entries are pruned before the lookup, so a frame seen again after DupeWindow is
        // repeated once more.
        lock (_lock) PruneDupes();

        var key = DupeKey(incoming);
        // Emit records the key only if it is still absent, so of two identical frames handled at
        // the same time that both pass this check, only one is repeated.
        lock (_lock)
            if (_dupes.ContainsKey(key)) return null;

        var path = incoming.Digipeaters;
        // A frame with no path requests no digipeating.
        if (path.Count == 0) return null;

        // If any station we know as ourselves has already been crossed, this is loop traffic.
        if (path.Any(d => d.HasBeenRepeated && IsMyStation(d, my))) return null;

        // The first address not yet marked as repeated is the hop being asked for; if every hop is
        // used, nothing is repeated.
        int idx = -1;
        for (int i = 0; i < path.Count; i++)
            if (!path[i].HasBeenRepeated) { idx = i; break; }
        if (idx < 0) return null;

        var next = path[idx];

        if (IsMyStation(next, my))
            return Emit(incoming, idx, substitute: true, decrement: false);

        // Alias (full CALL-SSID or bare callsign) -> substitute in place, no decrement
        if (_config.Aliases.Contains(next.ToCallSsid()) ||
            _config.Aliases.Contains(next.Callsign))
            return Emit(incoming, idx, substitute: true, decrement: false);

        if (TryMatchGeneric(next, out var prefix, out var nReq, out var nLeft))
        {
            if (_config.FillInOnly &&
                !(prefix.Equals("WIDE", StringComparison.OrdinalIgnoreCase) && nReq == 1))
                return null;

            // Generic names outside TracePrefixes, e.g. "RELAY1", are ignored.
            if (!_config.TracePrefixes.Contains(prefix)) return null;
            // SSID 0 means no hops remain, and an nReq above MaxN is refused, so "WIDE7-7" with
            // the default MaxN of 3 is not repeated.
            if (nLeft <= 0 || nReq > _config.MaxN) return null;
            return Emit(incoming, idx, substitute: true, decrement: true, prefix, nReq, nLeft);
        }

        return null;
    }

    /// <summary>
    /// Splits a generic call such as "WIDE2" into prefix "WIDE" and nReq 2, while nLeft comes from
    /// the SSID.
    /// </summary>
    private bool TryMatchGeneric(Ax25Address addr, out string prefix, out int nReq, out int nLeft)
    {
        prefix = ""; nReq = 0; nLeft = addr.Ssid;
        var call = addr.Callsign;

        int i = call.Length - 1;
        while (i >= 0 && char.IsDigit(call[i])) i--;
        // Rejects a call that is all digits or has no trailing digits, e.g. "1234" or "WIDE".
        if (i < 0 || i == call.Length - 1) return false;

        prefix = call[..(i + 1)];
        if (!int.TryParse(call[(i + 1)..], out nReq)) return false;
        if (nReq is < 1 or > 7) return false;

        return true;
    }

    private Ax25Frame Emit(Ax25Frame incoming, int idx, bool substitute, bool decrement,
        string? prefix = null, int nReq = 0, int nLeft = 0)
    {
        // A new frame is built so the incoming one is never changed and can still be hashed for
        // the duplicate key.
        var frame = new Ax25Frame
        {
            Destination = CloneAddr(incoming.Destination),
            Source = CloneAddr(incoming.Source),
            Control = incoming.Control,
            Pid = incoming.Pid,
            Info = (byte[])incoming.Info.Clone(),
        };
        foreach (var d in incoming.Digipeaters) frame.Digipeaters.Add(CloneAddr(d));

        var next = frame.Digipeaters[idx];

        if (decrement && prefix != null)
        {
            int newLeft = nLeft - 1;
            // Hops remain and the path has room below 8, so the hop is split. For example, WIDE2-2
            // becomes MYCALL* followed by WIDE2-1. On the last hop, or when the path is full, only
            // the substitution is made.
            if (newLeft > 0 && frame.Digipeaters.Count < RouteDiscovery.MaxDigipeaters)
            {
                // Split: substitute ourselves, insert new WIDE-N-(N-1)
                var me = new Ax25Address(_config.MyCall.Callsign, _config.MyCall.Ssid,
                    hasBeenRepeated: true, commandResponse: false);
                frame.Digipeaters[idx] = me;
                var newAddr = new Ax25Address($"{prefix}{nReq}", newLeft, hasBeenRepeated: false,
                    commandResponse: false);
                frame.Digipeaters.Insert(idx + 1, newAddr);
            }
            else
            {
                var me = new Ax25Address(_config.MyCall.Callsign, _config.MyCall.Ssid,
                    hasBeenRepeated: true, commandResponse: false);
                frame.Digipeaters[idx] = me;
            }
        }
        else if (substitute)
        {
            var me = new Ax25Address(_config.MyCall.Callsign, _config.MyCall.Ssid,
                hasBeenRepeated: true, commandResponse: false);
            frame.Digipeaters[idx] = me;
        }
        else
        {
            // No current caller reaches this branch, because every Emit call passes substitute as
            // true.
            next.HasBeenRepeated = true;
        }

        // The key is taken from the incoming frame, and it ignores the path, so the same packet
        // coming in by another route counts as a duplicate.
        lock (_lock)
            if (!_dupes.TryAdd(DupeKey(incoming), DateTime.UtcNow)) return null;

        return frame;
    }

    // Internet-origin traffic carries a '}' third-party header and/or a
    // path token TCPIP*, TCPXX* or qA? (q-construct).
    internal static bool IsInternetOriginated(Ax25Frame frame)
    {
        // A '}' third-party header marks traffic relayed from the Internet.
        if (frame.InfoText.StartsWith('}')) return true;

        foreach (var d in frame.Digipeaters)
        {
            // The '*' is removed so a used token like "TCPIP*" is still detected; the text
            // compared includes the SSID.
            var call = d.ToCallSsid().TrimEnd('*').ToUpperInvariant();
            if (call == "TCPIP" || call == "TCPXX" ||
                call.StartsWith("TCPIP", StringComparison.Ordinal) ||
                call.StartsWith("TCPXX", StringComparison.Ordinal) ||
                (call.Length == 3 && call[0] == 'Q' && call[1] == 'A')) // qAR/qAr/qAC/qAS/qAO
                return true;
        }
        return false;
    }

    // A presence frame is recognized by its destination, its info text, or
    // the body of a directed message.
    internal static bool IsPresenceHeartbeat(Ax25Frame frame)
    {
        if (EmsgPresence.IsEmsgDestination(frame.Destination.ToCallSsid())) return true;

        if (EmsgPresence.IsEmsgInfo(frame.InfoText)) return true;

        // Message-style heartbeat: {CALL}>TOCALL::EMSG{STATE}
        // Checks parsed body too in case of format variant.
        return AprsMessage.TryParse(frame.InfoText, out var msg)
               && EmsgPresence.IsEmsgInfo(msg.Text);
    }

    /// <summary>
    /// The SSID must match exactly, so MYCALL-1 is a different station from MYCALL-0.
    /// </summary>
    private static bool IsMyStation(Ax25Address addr, Ax25Address my)
        => addr.Callsign.Equals(my.Callsign, StringComparison.OrdinalIgnoreCase) &&
           addr.Ssid == my.Ssid;

    private static Ax25Address CloneAddr(Ax25Address a)
        => new(a.Callsign, a.Ssid, a.HasBeenRepeated, a.CommandResponse);

    private static string DupeKey(Ax25Frame f)
    {
        // Only source, destination and info go into the key; the path is left out so repeats by
        // other digipeaters still match.
        var raw = f.Source.ToCallSsid() + ">" + f.Destination.ToCallSsid() + ":" + f.InfoText;
        return Convert.ToHexString(SHA1.HashData(Encoding.ASCII.GetBytes(raw)));
    }

    private void PruneDupes()
    {
        var cutoff = DateTime.UtcNow - _config.DupeWindow;
        foreach (var k in _dupes.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
            _dupes.Remove(k);
    }
}
