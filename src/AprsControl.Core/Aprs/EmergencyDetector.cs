/*
 * Raises SOS alerts from received APRS packets and builds outgoing SOS objects. TryDetect drops
 * packets with a blank source and packets from the own station. It then asks TryClassify whether
 * the info field is an emergency, and finally checks a per-station timestamp map under a lock, so
 * each station alerts at most once per window. TryClassify tries the object, message and position
 * forms in that order. The symbol and comment-prefix rules live in EmergencyDistress, so objects
 * made by BuildSosObject are recognised by the same rules when received.
 */
namespace AprsControl.Core.Aprs;

/// <summary>
/// Detects incoming APRS emergency / SOS traffic (position comment, SOS Icom symbol, or message text).
/// Alerts at most once per station per <see cref="DedupeWindow"/>.
/// </summary>
public sealed class EmergencyDetector
{
    /// <summary>
    /// The test is a strict less-than. With a first alert at minute 0, packets at minute 4 are
    /// suppressed and one at exactly minute 5 alerts again.
    /// </summary>
    public static readonly TimeSpan DedupeWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Maps the trimmed, upper-cased source callsign to the time of its last raised alert; this
    /// class never removes entries.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastAlertUtc = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public bool TryDetect(
        string sourceCallsign,
        string destinationCall,
        string info,
        string ownCallsign,
        DateTime nowUtc,
        out EmergencyAlert alert)
    {
        alert = null;

        if (string.IsNullOrWhiteSpace(sourceCallsign))
            return false;

        if (OwnStationIdentity.IsOwn(ownCallsign, sourceCallsign))
            return false;

        // Classification runs before the dedupe check, so ordinary traffic never touches the
        // timestamp map.
        if (!TryClassify(info, destinationCall, out double? lat, out double? lon, out string text))
            return false;

        var key = sourceCallsign.Trim().ToUpperInvariant();
        // The check and the update happen under one lock, so two concurrent packets from the same
        // station cannot both alert.
        lock (_lock)
        {
            if (_lastAlertUtc.TryGetValue(key, out var last) && nowUtc - last < DedupeWindow)
                return false;
            // Only raised alerts refresh the timestamp, so suppressed repeats do not extend the
            // window. A nowUtc earlier than the stored time gives a negative gap and is
            // suppressed.
            _lastAlertUtc[key] = nowUtc;
        }

        alert = new EmergencyAlert(key, lat, lon, text, nowUtc);
        return true;
    }

    public static bool TryClassify(
        string info,
        string destinationCall,
        out double? lat,
        out double? lon,
        out string text)
    {
        lat = null;
        lon = null;
        text = "";

        if (string.IsNullOrEmpty(info))
            return false;

        // Messenger presence payloads are rejected before any other parse, so they are never
        // classified as emergencies.
        if (EmsgPresence.IsEmsgInfo(info))
            return false;

        // If the object or message parse fails, control falls through to the position parser below
        // instead of returning false.
        if (info[0] == ';' && AprsObject.TryParse(info, out var obj))
        {
            // Killed objects are ignored, so withdrawing an SOS object raises no new alert.
            if (!obj.IsLive)
                return false;
            var emergSym = EmergencyDistress.IsEmergencySymbol(obj.SymbolTable, obj.SymbolCode);
            var emergComment = StartsWithEmergency(obj.Comment);
            if (!emergSym && !emergComment)
                return false;
            lat = obj.Latitude;
            lon = obj.Longitude;
            text = obj.Comment;
            return true;
        }

        if (info[0] == ':' && AprsMessage.TryParse(info, out var msg))
        {
            // Messages carry no coordinates, so lat and lon stay null. Unlike comments, the word
            // may appear anywhere in the text, in any case.
            if (msg.IsAck || msg.IsReject || string.IsNullOrWhiteSpace(msg.Text))
                return false;
            if (!ContainsEmergencyWord(msg.Text))
                return false;
            text = msg.Text.Trim();
            return true;
        }

        if (AprsPosition.TryParse(info, destinationCall, out var pos))
        {
            var micEmerg = pos.MicEMessage == MicEMessageType.Emergency;
            var commentEmerg = StartsWithEmergency(pos.Comment);
            if (!micEmerg && !commentEmerg)
                return false;
            lat = pos.Latitude;
            lon = pos.Longitude;
            // A Mic-E emergency with a blank comment gets fixed text; otherwise the trimmed
            // comment is returned.
            text = string.IsNullOrWhiteSpace(pos.Comment)
                ? (micEmerg ? "Mic-E EMERGENCY" : "")
                : pos.Comment.Trim();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Leading whitespace is skipped and case is ignored, so " emergency: fire" counts but "fire
    /// EMERGENCY" does not.
    /// </summary>
    private static bool StartsWithEmergency(string comment)
        => !string.IsNullOrEmpty(comment)
           && comment.TrimStart().StartsWith(EmergencyDistress.CommentPrefix, StringComparison.OrdinalIgnoreCase);

    private static bool ContainsEmergencyWord(string text)
        => text.Contains(EmergencyDistress.CommentPrefix, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Helpers for SOS / distress transmit and receive.</summary>
public static class EmergencyDistress
{
    /// <summary>APRS Icom alt primary symbol for SOS (\!).</summary>
    public const char EmergencySymbolTable = '\\';

    /// <summary>APRS Icom alt primary symbol for SOS (\!).</summary>
    public const char EmergencySymbolCode = '!';

    public const string CommentPrefix = "EMERGENCY";

    private const string NameSuffix = " SOS";

    /// <summary>Build an object name of at most 9 chars: CALL + SOS, or CALL alone when too long.</summary>
    public static string BuildObjectName(string callsign)
    {
        var call = (callsign ?? "").Trim().ToUpperInvariant();
        if (call.Length == 0) call = "NOCALL";
        // Empty input becomes NOCALL, and NOCALL plus the suffix is ten characters, so the name
        // stays NOCALL. A five-character call such as ABC12 yields "ABC12 SOS".
        if (call.Length > 9) call = call[..9];
        var name = call + NameSuffix;
        return name.Length <= 9 ? name : call;
    }

    /// <summary>Compose EMERGENCY [text] for an SOS object comment.</summary>
    public static string BuildComment(string operatorText)
    {
        var extra = (operatorText ?? "").Trim();
        // The comment always starts with the prefix, which is what StartsWithEmergency looks for
        // when such an object is received.
        return extra.Length == 0
            ? CommentPrefix
            : CommentPrefix + " " + extra;
    }

    /// <summary>
    /// Name, symbol and comment come from the helpers above, so the object passes TryClassify's
    /// object tests. Pass live as false to send the killed form, which the detector ignores.
    /// </summary>
    public static AprsObject BuildSosObject(string callsign, double lat, double lon, string operatorText, DateTime nowUtc, bool live = true)
        => new()
        {
            Name = BuildObjectName(callsign),
            IsLive = live,
            TimestampUtc = nowUtc,
            Latitude = lat,
            Longitude = lon,
            SymbolTable = EmergencySymbolTable,
            SymbolCode = EmergencySymbolCode,
            Comment = BuildComment(operatorText),
        };

    public static bool IsEmergencySymbol(char table, char code)
        => table == EmergencySymbolTable && code == EmergencySymbolCode;
}
