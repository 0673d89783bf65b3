/*
 * Encodes and recognises the presence beacons exchanged between messenger peers, and picks which
 * peers get directed copies of chats. Presence travels as a pipe-separated info field starting
 * with the magic prefix, or inside a message body. Encode and TryParse agree on the field layout:
 * status, coordinates to four decimals, and a name with pipes removed. GetStatus and the peer
 * checks also read an older comment marker. DirectedCopyTargets and ResolveChatPeer normalise
 * callsigns with MultipartSplitter.NormalizeThreadKey, so they match the nine-character thread
 * keys.
 */
using System.Globalization;

namespace AprsControl.Core.Aprs;

/// <summary>
/// APRS Messenger presence (<see cref="DestCall"/>). Not standard APRS — peers in the group only.
/// </summary>
public static class EmsgPresence
{
    public const string DestCall = "APEMSG";

    /// <summary>v1 presence magic prefix.</summary>
    public const string Magic = "{EM|v1|";

    public const string StatusOnline = "ONLINE";
    public const string StatusBusy = "BUSY";
    public const string StatusOffline = "OFFLINE";

    /// <summary>GUI status / comment marker for heard peers (older comment-based format).</summary>
    public const string MarkerPrefix = "EMSG|";

    public const string HeardMarker = "EMSG|ONLINE";
    public const string BeaconCommentMarker = "APRS Messenger";

    public static string EncodeOnline(double lat, double lon, string stationName = null)
        => Encode(StatusOnline, lat, lon, stationName);

    public static string HeardComment(string status, string name)
    {
        // Example: status "busy" and name "Base|Camp" give "EMSG|BUSY|Base Camp".
        var s = MarkerPrefix + NormalizeStatus(status);
        if (!string.IsNullOrWhiteSpace(name))
            s += "|" + Sanitize(name, 16);
        return s;
    }

    /// <summary>Normalize to ONLINE / BUSY / OFFLINE; unknown defaults to ONLINE.</summary>
    public static string NormalizeStatus(string status)
        => (status ?? "").Trim().ToUpperInvariant() switch
        {
            StatusBusy => StatusBusy,
            StatusOffline => StatusOffline,
            _ => StatusOnline,
        };

    /// <summary>
    /// Encode presence info.
    /// <c>{EM|v1|ONLINE|LAT|LON[|name]}</c>
    /// </summary>
    public static string Encode(string status, double lat, double lon, string stationName = null)
    {
        // Sanitize turns pipes into spaces and cuts the name to 16 characters, so a name can never
        // add fields. A blank name omits the sixth field.
        var safeName = string.IsNullOrWhiteSpace(stationName)
            ? ""
            : "|" + Sanitize(stationName, 16);
        // Example: Encode("x", 12.5, -3.25) gives "{EM|v1|ONLINE|12.5000|-3.2500"; the unknown
        // status normalises to ONLINE.
        return FormattableString.Invariant($"{Magic}{NormalizeStatus(status)}|{Inv(lat)}|{Inv(lon)}{safeName}");
    }

    /// <summary>Status from a <see cref="Magic"/> packet or an <see cref="MarkerPrefix"/> marker; defaults to ONLINE.</summary>
    public static string GetStatus(string commentOrInfo)
    {
        if (string.IsNullOrEmpty(commentOrInfo))
            return StatusOnline;

        // A magic-prefixed packet that fails to parse falls through to the marker search below.
        if (IsEmsgInfo(commentOrInfo) && TryParse(commentOrInfo, out var packet))
            return packet.Status;

        var i = commentOrInfo.IndexOf(MarkerPrefix, StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            // Only the segment between the marker and the next pipe is used; an empty segment
            // falls back to ONLINE.
            var rest = commentOrInfo[(i + MarkerPrefix.Length)..];
            var parts = rest.Split('|');
            if (parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]))
                return NormalizeStatus(parts[0]);
        }

        return StatusOnline;
    }

    public static bool IsEmsgInfo(string info)
        => !string.IsNullOrEmpty(info) && info.StartsWith("{EM|", StringComparison.Ordinal);

    public static bool IsEmsgDestination(string destCall)
        => !string.IsNullOrEmpty(destCall)
           && destCall.StartsWith(DestCall, StringComparison.OrdinalIgnoreCase);

    public static bool IsEmsgPeerMarker(string commentOrPacket)
        => !string.IsNullOrEmpty(commentOrPacket)
           && (commentOrPacket.Contains(MarkerPrefix, StringComparison.OrdinalIgnoreCase)
               || commentOrPacket.Contains(Magic, StringComparison.Ordinal));

    /// <summary>
    /// Also true for beacons whose comment merely contains the plain-text marker, in any case.
    /// </summary>
    public static bool IsMessengerPeer(string commentOrPacket)
    {
        if (IsEmsgPeerMarker(commentOrPacket))
            return true;
        return !string.IsNullOrEmpty(commentOrPacket)
               && commentOrPacket.Contains(BeaconCommentMarker, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryParse(string info, out EmsgPresencePacket packet)
    {
        packet = null;
        if (!IsEmsgInfo(info))
            return false;

        // parts[0] is "{EM", followed by version, status, latitude and longitude. A sixth part,
        // when present, is taken as the raw name, and anything after it is ignored.
        var parts = info.Split('|');
        if (parts.Length < 5)
            return false;
        if (!parts[1].Equals("v1", StringComparison.OrdinalIgnoreCase))
            return false;

        // Invariant culture matches the fixed format written by Inv.
        if (!double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat))
            return false;
        if (!double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
            return false;

        packet = new EmsgPresencePacket
        {
            Status = NormalizeStatus(parts[2]),
            Latitude = lat,
            Longitude = lon,
            Name = parts.Length > 5 ? parts[5] : null,
        };
        return true;
    }

    /// <summary>Parse presence from APRS-IS info (<c>{EM|…}</c>) or direct message body.</summary>
    public static bool TryParsePayload(string infoOrMessage, out EmsgPresencePacket packet)
    {
        packet = null;
        if (string.IsNullOrEmpty(infoOrMessage))
            return false;

        if (TryParse(infoOrMessage, out packet))
            return true;

        // Message form: the message text itself is parsed as a presence packet.
        if (AprsMessage.TryParse(infoOrMessage, out var msg))
            return TryParse(msg.Text, out packet);

        return false;
    }

    public static bool IsInfrastructureAddressee(string dest)
    {
        var d = OwnStationIdentity.BaseCallsign(dest);
        return d.Equals("ANSRVR", StringComparison.OrdinalIgnoreCase)
               || d.Equals("WXBOT", StringComparison.OrdinalIgnoreCase)
               || d.Equals("APRSPRO", StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Accepts an address only if it is non-empty and not ownCall, not a group-chat or bulletin
    /// destination, valid as an AX.25 address, and not one of the service addressees.
    /// </summary>
    public static bool IsDirectCopyAddressee(string dest, string ownCall)
    {
        var d = MultipartSplitter.NormalizeThreadKey(dest);
        if (d.Length == 0 || d.Equals(ownCall, StringComparison.OrdinalIgnoreCase))
            return false;
        if (UnprotoGroup.IsUnprotoChatDestination(d) || MultipartSplitter.IsBulletinAddressee(d))
            return false;
        if (!Ax25.Ax25Address.TryParse(d, out _))
            return false;
        return !IsInfrastructureAddressee(d);
    }

    public static IReadOnlyList<string> DirectedCopyTargets(
        string ownCall,
        IEnumerable<string> threadKeys,
        IEnumerable<string> messengerPeers)
    {
        // Peers are normalised the same way as thread keys, so lower-case or over-long entries
        // still match.
        var peers = new HashSet<string>(
            (messengerPeers ?? Array.Empty<string>()).Select(MultipartSplitter.NormalizeThreadKey),
            StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in threadKeys ?? Array.Empty<string>())
        {
            var key = MultipartSplitter.NormalizeThreadKey(raw);
            // seen dedupes by normalised key, so "abc" and "ABC " count once, and the first
            // occurrence fixes the output order.
            if (key.Length == 0 || !seen.Add(key))
                continue;
            if (!IsDirectCopyAddressee(key, ownCall))
                continue;
            if (!peers.Contains(key))
                continue;
            result.Add(key);
        }
        return result;
    }

    /// <summary>Exact peer key, or the BASE-5 sibling when that one is a known peer.</summary>
    public static string ResolveChatPeer(string requested, IEnumerable<string> messengerPeers)
    {
        // Example: a request for ABC12-7, when only ABC12-5 is a known peer, returns ABC12-5 if
        // BaseCallsign yields ABC12. With neither present, the normalised request is returned.
        var want = MultipartSplitter.NormalizeThreadKey(requested);
        var peers = new HashSet<string>(
            (messengerPeers ?? Array.Empty<string>()).Select(MultipartSplitter.NormalizeThreadKey),
            StringComparer.OrdinalIgnoreCase);
        if (peers.Contains(want))
            return want;

        var root = OwnStationIdentity.BaseCallsign(want);
        if (root.Length > 0)
        {
            var ssid5 = root + "-5";
            if (peers.Contains(ssid5))
                return ssid5;
        }

        return want;
    }

    /// <summary>
    /// Four decimals in invariant culture keep a point as the separator whatever the machine's
    /// locale.
    /// </summary>
    private static string Inv(double v)
        => v.ToString("0.0000", CultureInfo.InvariantCulture);

    private static string Sanitize(string s, int max)
    {
        s = s.Replace('|', ' ').Trim();
        return s.Length <= max ? s : s[..max];
    }
}

/// <summary>Parsed <c>{EM|v1|…}</c> peer presence.</summary>
public sealed class EmsgPresencePacket
{
    /// <summary>
    /// Defaults to ONLINE; TryParse always stores a normalised value.
    /// </summary>
    public string Status { get; init; } = EmsgPresence.StatusOnline;
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public string Name { get; init; }

    public bool IsOnline => Status.Equals(EmsgPresence.StatusOnline, StringComparison.OrdinalIgnoreCase);
    public bool IsBusy => Status.Equals(EmsgPresence.StatusBusy, StringComparison.OrdinalIgnoreCase);
    public bool IsOffline => Status.Equals(EmsgPresence.StatusOffline, StringComparison.OrdinalIgnoreCase);
}
