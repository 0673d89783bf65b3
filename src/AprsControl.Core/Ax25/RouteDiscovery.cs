namespace AprsControl.Core.Ax25;

/// <summary>
/// Helpers for discovering, learning, and formatting AX.25 digipeater paths. Pure and
/// I/O-free so they are easy to unit-test (APRS/AX.25 callsign-routing behavior).
/// </summary>
public static class RouteDiscovery
{
    /// <summary>
    /// Well-known generic path aliases that are NOT real station callsigns. They are
    /// stripped when learning a reply route because they match nobody on air.
    /// </summary>
    private static readonly string[] GenericAliases =
    {
        "WIDE", "TRACE", "RELAY", "GATE", "IGATE", "TEMP", "ECHO", "APRS",
        "TCPIP", "TCPXX", "NOGATE", "RFONLY"
    };

    public const int MaxDigipeaters = 8;
    public const int DefaultMaxAgeMinutes = 120;

    /// <summary>True if the token is a generic/unusable path alias rather than a station.</summary>
    public static bool IsGenericAlias(string callSsid)
    {
        if (string.IsNullOrWhiteSpace(callSsid))
        {
            // Blank tokens are treated as aliases so they are never learned as stations.
            return true;
        }

        // Only the part before the SSID dash is compared; the comparison is ordinal because it is
        // uppercased first.
        var baseName = callSsid.Split('-')[0].ToUpperInvariant();
        foreach (var g in GenericAliases)
        {
            if (baseName == g)
            {
                return true;
            }

            // "WIDE1", "WIDE2", "WIDE2-2"...
            if (baseName.Length > g.Length
                && baseName.StartsWith(g, StringComparison.Ordinal)
                && baseName[g.Length..].All(char.IsDigit))
            {
                // A base name is an alias only when digits alone follow it: "WIDE2" matches, but
                // "WIDEX" or "TRACEY1" do not.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Discover a transmitter's station path from a received frame.
    /// The path is the frame's named digipeaters that have actually repeated, closest to us first,
    /// limited to <paramref name="maxHops"/>. Unheard digis and generic aliases are not included.
    /// </summary>
    public static DiscoveredRoute Discover(Ax25Frame frame, int maxHops = MaxDigipeaters)
    {
        if (maxHops < 0 || maxHops > MaxDigipeaters)
        {
            throw new ArgumentOutOfRangeException(nameof(maxHops), $"AX.25 allows 0-{MaxDigipeaters} digipeaters.");
        }

        var repeatedCount = 0;
        var hops = new List<string>();
        foreach (var digi in frame.Digipeaters)
        {
            // Unrepeated digis are only requested hops, not stations the frame actually passed
            // through.
            if (!digi.HasBeenRepeated)
            {
                continue;
            }

            repeatedCount++;
            var callSsid = digi.ToCallSsid();
            if (!IsGenericAlias(callSsid))
            {
                hops.Add(callSsid);
            }
        }

        // Closest repeater first; beyond the hop budget the farthest ones are dropped.
        hops.Reverse();
        // After reversing, the farthest repeaters sit at the end and are the ones cut when the
        // path exceeds maxHops.
        if (hops.Count > maxHops)
        {
            hops = hops.GetRange(0, maxHops);
        }

        // Direct means no digi repeated at all; a frame relayed only through aliases is neither
        // direct nor named.
        var heardDirect = repeatedCount == 0;
        // Counts repeated digis that were dropped as aliases or cut by the hop limit.
        var unresolved = repeatedCount > hops.Count; // usually a repeated generic WIDE alias, whose real callsign the path doesn't reveal
        return new DiscoveredRoute(hops, heardDirect, unresolved);
    }

    public static string PathToString(IEnumerable<string> hops) => string.Join(",", hops);

    /// <summary>True when the route memory was last confirmed too long ago.</summary>
    public static bool IsExpired(DateTime updatedUtc, TimeSpan maxAge) =>
        DateTime.UtcNow - updatedUtc >= maxAge;
}

public sealed record DiscoveredRoute(
    IReadOnlyList<string> Hops,
    bool HeardDirect,
    bool HasUnresolvedDigis)
{
    /// <summary>True when we actually heard the station, not a blind guess.</summary>
    public bool IsConfident => Hops.Count > 0 || HeardDirect;
}
