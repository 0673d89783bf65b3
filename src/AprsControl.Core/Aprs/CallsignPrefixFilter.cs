namespace AprsControl.Core.Aprs;

/// <summary>
/// Callsign prefixes authorized for Internet -> local message relay. Matching is
/// deliberately by prefix, not by a specific callsign: one entry can authorize a
/// geographic or organizational group. The canonical form stored in settings uses
/// the familiar APRS wildcard style, e.g. AB1*,KX5*.
/// </summary>
public static class CallsignPrefixFilter
{
    /// <summary>
    /// The stored value is the Format output, e.g. "AB1*,KX5*", which TryParse reads back.
    /// </summary>
    public const string SettingKey = "message_relay.allow_prefixes";
    /// <summary>The local-RF retransmit budget for authorized IS->RF mail.</summary>
    public const string HopsSettingKey = "message_relay.is_to_rf_hops";

    public static bool TryParse(
        string? raw,
        out IReadOnlyList<string> prefixes,
        out string error)
    {
        // Outputs are set before any return, so even a failed parse leaves an empty list and a
        // defined error.
        prefixes = [];
        error = "";
        // Blank input is a successful parse with no prefixes, and Matches then authorizes nobody.
        if (string.IsNullOrWhiteSpace(raw)) return true;

        var output = new List<string>();
        foreach (var valueRaw in raw.Split(
                     [',', ';', ' ', '\t', '\r', '\n'],
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var value = valueRaw.ToUpperInvariant();
            // Only one trailing '*' is removed; "AB1**" keeps a '*' and is then rejected as not
            // alphanumeric.
            if (value.EndsWith('*')) value = value[..^1];
            // The length bound matches the six-character callsign field, checked after the '*' is
            // dropped.
            if (value.Length is < 1 or > 6
                || !value.All(char.IsLetterOrDigit) || IsUnsafeAlias(value))
            {
                // The entry is reported as the user typed it, before upper-casing, so the message
                // shows their own text.
                error = valueRaw;
                return false;
            }
            // Duplicates are dropped after normalization, so "ab1, AB1*" yields a single "AB1" in
            // first-seen order.
            if (!output.Exists(p => p.Equals(value, StringComparison.Ordinal)))
                output.Add(value);
        }
        prefixes = output;
        return true;
    }

    /// <summary>
    /// Generic path aliases, Internet path tokens, broadcast addressees and
    /// three-character Q-constructs are never accepted as relay prefixes.
    /// </summary>
    private static bool IsUnsafeAlias(string token)
        => token is "WIDE" or "ECHO" or "TEMP" or "GATE" or "TRACE" or "RELAY"
            or "TCPIP" or "TCPXX" or "IGATE" or "NOGATE" or "RFONLY"
            or "QST" or "ALL" || token.Length == 3 && token[0] == 'Q';

    /// <summary>Formats authorized prefixes in canonical APRS wildcard syntax.</summary>
    public static string Format(IEnumerable<string> prefixes)
        => string.Join(",", prefixes
            .Select(p => p.Trim().ToUpperInvariant().TrimEnd('*'))
            .Where(p => p.Length > 0)
            .Select(p => p + "*"));

    /// <summary>
    /// Builds an APRS group filter ("g/PFX1*/PFX2*") from the configured
    /// prefixes; empty when there are none.
    /// </summary>
    public static string ToAddresseeFilter(IEnumerable<string>? prefixes)
    {
        if (prefixes is null) return "";
        // Input is normalized the same way as Format, so "ab1, AB1*" becomes one "AB1*" entry.
        var normalized = prefixes
            .Select(p => p.Trim().ToUpperInvariant().TrimEnd('*'))
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Select(p => p + "*")
            .ToList();
        return normalized.Count == 0 ? "" : "g/" + string.Join("/", normalized);
    }

    /// <summary>True when callsign (after stripping its SSID) begins with one of prefixes.</summary>
    public static bool Matches(string callsign, IReadOnlyList<string> prefixes)
    {
        // An empty list matches nothing, so relay stays closed by default.
        if (prefixes.Count == 0) return false;
        var baseCall = OwnStationIdentity.BaseCallsign(callsign);
        // Matching is case-insensitive against the base call, so "ab1xyz-9" matches prefix "AB1".
        return baseCall.Length > 0 && prefixes.Any(p =>
            baseCall.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }
}
