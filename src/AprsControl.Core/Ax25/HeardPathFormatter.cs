namespace AprsControl.Core.Ax25;

/// <summary>
/// Formats or validates a DISCOVERED route for display. APRS-IS is an Internet origin, not an RF
/// digipeater path, so it must never be treated as one (no RF link to trace).
/// </summary>
public static class HeardPathFormatter
{
    /// <summary>
    /// Shown as the origin label and also accepted as an input path marker, so a stored "APRS-IS"
    /// path reads back as Internet.
    /// </summary>
    public const string InternetPath = "APRS-IS";

    /// <summary>True if the message was heard on APRS-IS (Internet origin, not RF).</summary>
    public static bool IsInternet(string? pathCsv, string? source = null)
        => string.Equals(source, "IS", StringComparison.OrdinalIgnoreCase)
           || string.Equals(pathCsv, InternetPath, StringComparison.OrdinalIgnoreCase)
           || string.Equals(pathCsv, "TCPIP", StringComparison.OrdinalIgnoreCase);

    /// <summary>Only a real RF path may be drawn on the map.</summary>
    public static bool ShouldDrawMapRoute(string? pathCsv, string? source = null)
        => !IsInternet(pathCsv, source);

    /// <summary>RF hops only; returns empty for APRS-IS.</summary>
    public static IReadOnlyList<string> ParseHops(string? pathCsv)
    {
        // Checked before splitting so "APRS-IS" or "TCPIP" never becomes a one-hop RF path.
        if (string.IsNullOrEmpty(pathCsv) || IsInternet(pathCsv))
        {
            return Array.Empty<string>();
        }

        return pathCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>Compact "A → B → C" form for the Information page.</summary>
    public static string FormatFull(string sourceCallsign, string? pathCsv, string? source = null)
    {
        // Internet wins over a null path: a source of "IS" with no path still reads as APRS-IS,
        // not as unlearned.
        if (IsInternet(pathCsv, source))
        {
            return sourceCallsign + " → " + InternetPath;
        }

        // Null means never learned; an empty string means heard direct, and the two must stay
        // distinct.
        if (pathCsv is null)
        {
            return "path not learned yet";
        }

        var hops = ParseHops(pathCsv);
        // Entries made only of commas or spaces also count as direct, since empty entries are
        // removed.
        return hops.Count == 0
            ? sourceCallsign + " → direct (no digipeaters)"
            : sourceCallsign + " → " + string.Join(" → ", hops);
    }

    /// <summary>Hop count for the normal form: digis traversed. Internet = 0 (no RF).</summary>
    public static int HopCount(string? pathCsv) => ParseHops(pathCsv).Count;

    /// <summary>Short inline form, "via A,B" / "direct" / "APRS-IS".</summary>
    public static string FormatShort(string? pathCsv, string? source = null)
    {
        if (IsInternet(pathCsv, source))
        {
            return InternetPath;
        }

        if (pathCsv is null)
        {
            return "path unknown";
        }

        var hops = ParseHops(pathCsv);
        return hops.Count == 0 ? "direct" : "via " + string.Join(",", hops);
    }
}
