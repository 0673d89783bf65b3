/*
 * Resolves a callsign to a Region: a country box, a continent box and an optional APRS-IS prefix
 * filter. Build runs once through the static field initializer. It creates one Region per country
 * with WithinPrefixes and stores it under each listed prefix via UsePrefixes, in a
 * case-insensitive dictionary. TryResolve then tries the callsign's first four, three, two and one
 * characters, so the most specific stored prefix wins. GeoBox turns a box into an "a/N/W/S/E"
 * filter string and tests whether a point lies inside, including boxes that wrap across the
 * antimeridian.
 */
using System.Globalization;

namespace AprsControl.Core.Aprs;

/// <summary>
/// Maps amateur callsign prefixes to a country box and a continent box, usable as APRS-IS
/// area filters, plus a prefix filter for the matching prefixes.
/// </summary>
public static class CallsignRegions
{
    /// <summary>
    /// Continent boxes are given as North, West, South, East in degrees. ToAreaFilter prints them
    /// with up to three decimals in invariant culture, so this one becomes "a/72/-170/7/-50". Each
    /// continent box is shared by every Region on that continent.
    /// </summary>
    static readonly GeoBox NorthAmerica = new(72, -170, 7, -50);
    static readonly GeoBox SouthAmerica = new(13, -82, -56, -34);
    static readonly GeoBox Europe = new(72, -25, 34, 45);
    static readonly GeoBox Africa = new(38, -20, -35, 52);
    static readonly GeoBox Asia = new(72, 25, -10, 150);
    static readonly GeoBox Oceania = new(0, 110, -50, 180);

    /// <summary>
    /// Filled once when the type is first used; nothing here adds or removes entries afterwards, so
    /// lookups only read it.
    /// </summary>
    static readonly Dictionary<string, Region> ByPrefix = Build();

    /// <summary>Looks up the region for a callsign by its longest known prefix (up to 4 characters).</summary>
    public static bool TryResolve(string callsign, out Region region)
    {
        // Prefix matching runs on the value OwnStationIdentity.BaseCallsign returns, not on the
        // raw argument.
        var baseCall = OwnStationIdentity.BaseCallsign(callsign);
        // Starting at the longest candidate makes specific keys beat shorter ones: for "KP4XYZ",
        // "KP4X" misses and "KP4" hits before "K" is ever tried. Math.Min keeps Substring inside
        // short callsigns, and an empty base call skips the loop entirely.
        for (int len = Math.Min(baseCall.Length, 4); len >= 1; len--)
        {
            if (ByPrefix.TryGetValue(baseCall.Substring(0, len), out region))
                return true;
        }
        // The out value must be assigned; on failure it is a zeroed Region with a null
        // PrefixFilter, so callers need the boolean result rather than the region.
        region = default;
        return false;
    }

    static Dictionary<string, Region> Build()
    {
        // OrdinalIgnoreCase lets a lower-case call such as "dl1abc" match the "DL" key without
        // upper-casing it first.
        var map = new Dictionary<string, Region>(StringComparer.OrdinalIgnoreCase);

        // South America
        UsePrefixes(WithinPrefixes(new GeoBox(12.5, -79, -4.2, -66.8), SouthAmerica, new[] { "HK", "HJ" }), new[] { "HK", "HJ" }, ref map);
        // Each line pairs a country box with its continent box. The array inside WithinPrefixes
        // only builds the prefix filter, while the second array lists the dictionary keys.
        UsePrefixes(WithinPrefixes(new GeoBox(12.2, -73.4, 0.6, -59.8), SouthAmerica, new[] { "YV", "4M" }), new[] { "YV", "4M" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(1.5, -81.1, -5, -75.2), SouthAmerica, new[] { "HC" }), new[] { "HC" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(0, -81.4, -18.4, -68.7), SouthAmerica, new[] { "OA" }), new[] { "OA" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(-9.7, -69.6, -22.9, -57.5), SouthAmerica, new[] { "CP" }), new[] { "CP" }, ref map);
        // Here the filter is just "p/CE", although four keys, including "3G" and "XR", resolve to
        // this Region.
        UsePrefixes(WithinPrefixes(new GeoBox(-17.5, -75.6, -56, -66.4), SouthAmerica, new[] { "CE" }), new[] { "CE", "3G", "XQ", "XR" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(-21.8, -73.6, -55.1, -53.6), SouthAmerica, new[] { "LU" }), new[] { "LU", "LW", "AY", "AZ", "L2", "L3", "L4", "L5", "L6", "L7", "L8", "L9" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(-30.1, -58.5, -35, -53.1), SouthAmerica, new[] { "CX" }), new[] { "CX" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(-19.3, -62.6, -27.6, -54.3), SouthAmerica, new[] { "ZP" }), new[] { "ZP" }, ref map);
        // Eleven keys share this Region, each at most two characters, so a longer call such as
        // "PY2ABC" misses "PY2A" and "PY2" and resolves here on "PY".
        UsePrefixes(WithinPrefixes(new GeoBox(5.3, -74, -33.8, -34.7), SouthAmerica, new[] { "PY" }), new[] { "PY", "PP", "PQ", "PR", "PS", "PT", "PU", "PV", "PW", "PX", "ZZ" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(8.6, -61.4, 1.2, -56.5), SouthAmerica, new[] { "8R" }), new[] { "8R" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(6, -58.1, 1.8, -54), SouthAmerica, new[] { "PZ" }), new[] { "PZ" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(5.8, -54.6, 2.1, -51.6), SouthAmerica, new[] { "FY" }), new[] { "FY" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(9.6, -83, 7.2, -77.2), SouthAmerica, new[] { "HP" }), new[] { "HP" }, ref map);

        // North and Central America, Caribbean
        UsePrefixes(WithinPrefixes(new GeoBox(49.4, -125, 24.5, -66.9), NorthAmerica, new[] { "K", "W", "N" }), new[] { "K", "W", "N", "AA", "AB", "AC", "AD", "AE", "AF", "AG", "AH", "AI", "AJ", "AK", "AL" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(70, -141, 41.7, -52.6), NorthAmerica, new[] { "VE" }), new[] { "VE", "VA", "VO", "VY" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(32.7, -117.1, 14.5, -86.7), NorthAmerica, new[] { "XE" }), new[] { "XE", "XF", "4A", "6D" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(23.3, -85, 19.8, -74.1), NorthAmerica, new[] { "CM" }), new[] { "CM", "CO", "CL", "T4" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(19.9, -72, 17.5, -68.3), NorthAmerica, new[] { "HI" }), new[] { "HI" }, ref map);
        // These three-character keys sit beside the single-letter "K", "W" and "N" keys.
        // Longest-prefix lookup sends calls starting "KP4", "WP4" or "NP4" here rather than to the
        // larger box.
        UsePrefixes(WithinPrefixes(new GeoBox(18.5, -67.3, 17.9, -65.6), NorthAmerica, new[] { "KP4" }), new[] { "KP4", "WP4", "NP4" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(17.8, -92.3, 13.7, -88.2), NorthAmerica, new[] { "TG" }), new[] { "TG", "TD" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(14.4, -90.1, 13.2, -87.7), NorthAmerica, new[] { "YS" }), new[] { "YS", "HU" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(16.5, -89.4, 13, -83.1), NorthAmerica, new[] { "HR" }), new[] { "HR", "HQ" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(15, -87.7, 10.7, -83.1), NorthAmerica, new[] { "YN" }), new[] { "YN", "H6", "H7", "HT" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(11.2, -86, 8, -82.6), NorthAmerica, new[] { "TI" }), new[] { "TI", "TE" }, ref map);

        // Europe
        UsePrefixes(WithinPrefixes(new GeoBox(59.4, -8.2, 49.9, 1.8), Europe, new[] { "G" }), new[] { "G", "M", "2E" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(55.4, -10.5, 51.4, -5.4), Europe, new[] { "EI" }), new[] { "EI" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(51.1, 2.5, 49.5, 6.4), Europe, new[] { "ON" }), new[] { "ON" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(53.7, 3.4, 50.8, 7.2), Europe, new[] { "PA" }), new[] { "PA", "PD", "PE", "PI" }, ref map);
        // The filter is "p/DL", but all seventeen keys from "DA" to "DQ" map to this Region.
        UsePrefixes(WithinPrefixes(new GeoBox(55.1, 8, 47.3, 15), Europe, new[] { "DL" }), new[] { "DA", "DB", "DC", "DD", "DE", "DF", "DG", "DH", "DI", "DJ", "DK", "DL", "DM", "DN", "DO", "DP", "DQ" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(51.1, -5.1, 42.3, 8.2), Europe, new[] { "F" }), new[] { "F" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(47.1, 5.96, 45.8, 10.5), Europe, new[] { "HB9" }), new[] { "HB9", "HB3" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(47.1, 9.5, 36.6, 18.5), Europe, new[] { "I" }), new[] { "I" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(43.8, -9.3, 36, 3.3), Europe, new[] { "EA" }), new[] { "EA", "EB", "EC", "ED", "EE", "EF", "EG", "EH" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(42.2, -9.5, 36.96, -6.2), Europe, new[] { "CT" }), new[] { "CT", "CS" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(70.1, 4.6, 57.9, 31.3), Europe, new[] { "LA" }), new[] { "LA", "LB", "LC", "LN" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(69.1, 10.6, 55.3, 24.2), Europe, new[] { "SM" }), new[] { "SA", "SB", "SC", "SD", "SE", "SF", "SG", "SH", "SI", "SJ", "SK", "SL", "SM" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(70.1, 19.5, 59.5, 31.6), Europe, new[] { "OH" }), new[] { "OH", "OF", "OG", "OI" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(57.8, 8.1, 54.6, 15.2), Europe, new[] { "OZ" }), new[] { "OZ", "OU", "OV", "5P" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(54.9, 14.1, 49, 24.2), Europe, new[] { "SP" }), new[] { "HF", "SN", "SO", "SP", "SQ", "3Z" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(51.1, 12.1, 48.6, 18.9), Europe, new[] { "OK" }), new[] { "OK", "OL" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(48.6, 16.1, 45.7, 22.9), Europe, new[] { "HA" }), new[] { "HA", "HG" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(49, 9.5, 46.4, 17.2), Europe, new[] { "OE" }), new[] { "OE" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(46.9, 13.4, 45.4, 16.6), Europe, new[] { "S5" }), new[] { "S5" }, ref map);
        // This box shares its north edge and west longitude with the previous one, so boxes
        // overlap. Resolution depends only on the callsign prefix, never on coordinates.
        UsePrefixes(WithinPrefixes(new GeoBox(46.9, 13.4, 42.4, 19.4), Europe, new[] { "9A" }), new[] { "9A" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(46.2, 18.8, 42.2, 23), Europe, new[] { "YU" }), new[] { "YU", "YT", "YZ" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(48.3, 20.3, 43.6, 29.7), Europe, new[] { "YO" }), new[] { "YO", "YP", "YQ", "YR" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(52.4, 22.1, 44.4, 40.2), Europe, new[] { "UR" }), new[] { "UR", "US", "UT", "UU", "UV", "UW", "UX", "UY", "UZ" }, ref map);
        // "R" and "U" are single-character keys. A call like "UA3ABC" misses "UA3A", "UA3" and
        // "UA" and lands here on "U", while "UR" to "UZ" from the previous line still win for
        // their own two letters. The country box reaches east to 180, well beyond the Europe
        // continent box it is paired with.
        UsePrefixes(WithinPrefixes(new GeoBox(82, 19.6, 41.2, 180), Europe, new[] { "UA" }), new[] { "R", "U" }, ref map);

        // Africa
        UsePrefixes(WithinPrefixes(new GeoBox(37.3, -17.3, 27.6, -13), Africa, new[] { "EA8" }), new[] { "EA8" }, ref map);
        // A call like "EA8ABC" resolves to the Africa entry above through its three-character key,
        // whereas "EA1ABC" falls back to the two-character "EA" key in Europe.
        UsePrefixes(WithinPrefixes(new GeoBox(35.9, -13.2, 27.7, -1), Africa, new[] { "CN" }), new[] { "CN" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(37.1, -8.7, 19, 12), Africa, new[] { "7X" }), new[] { "7X" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(37.3, 7.5, 30.2, 11.6), Africa, new[] { "3V" }), new[] { "3V", "TS" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(31.7, 24.7, 22, 36.9), Africa, new[] { "SU" }), new[] { "SU" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(-22.1, 16.5, -35, 32.9), Africa, new[] { "ZS" }), new[] { "ZS", "ZR", "ZU" }, ref map);

        // Asia
        UsePrefixes(WithinPrefixes(new GeoBox(42.1, 26, 35.8, 44.8), Asia, new[] { "TA" }), new[] { "TA", "TB", "TC" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(33.4, 34.3, 29.5, 35.9), Asia, new[] { "4X" }), new[] { "4X", "4Z" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(39.8, 44, 25.1, 63.3), Asia, new[] { "EP" }), new[] { "EP", "EQ" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(37.3, 60.5, 23.6, 75), Asia, new[] { "AP" }), new[] { "AP" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(35.5, 68.1, 6.7, 97.4), Asia, new[] { "VU" }), new[] { "VU" }, ref map);
        // "B" catches any call beginning with B that has no longer key; "BV" through "BQ" below
        // take precedence for those two-letter starts.
        UsePrefixes(WithinPrefixes(new GeoBox(53.6, 73.5, 18.2, 134.8), Asia, new[] { "BY" }), new[] { "B", "XS" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(45.5, 122.9, 24.2, 145.8), Asia, new[] { "JA" }), new[] { "JA", "JE", "JF", "JG", "JH", "JI", "JJ", "JK", "JL", "JM", "JN", "JO", "JP", "JQ", "JR", "JS" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(38.6, 124.6, 33.1, 131.9), Asia, new[] { "HL" }), new[] { "HL", "DS", "DT" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(25.3, 120, 21.9, 122), Asia, new[] { "BV" }), new[] { "BV", "BM", "BN", "BO", "BP", "BQ" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(21, 97.3, 5.6, 105.6), Asia, new[] { "HS" }), new[] { "HS", "E2" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(7.4, 99.6, -11, 141), Asia, new[] { "YB" }), new[] { "YB", "YC", "YD", "YE", "YF", "YG", "YH" }, ref map);

        // Oceania
        UsePrefixes(WithinPrefixes(new GeoBox(-10.1, 113.2, -43.6, 153.6), Oceania, new[] { "VK" }), new[] { "VK", "AX" }, ref map);
        UsePrefixes(WithinPrefixes(new GeoBox(-34.4, 166.4, -47.3, 178.6), Oceania, new[] { "ZL" }), new[] { "ZL", "ZM" }, ref map);

        // If two entries list the same key, the later UsePrefixes call replaces the earlier
        // Region, since it assigns through the indexer.
        return map;
    }

    /// <summary>
    /// Entries are written through the dictionary reference; the method never replaces map itself,
    /// and an empty prefix array leaves it unchanged.
    /// </summary>
    static void UsePrefixes(Region region, string[] prefixes, ref Dictionary<string, Region> map)
    {
        foreach (var prefix in prefixes)
            map[prefix] = region;
    }

    /// <summary>
    /// Joins the prefixes into one filter, so { "HK", "HJ" } yields "p/HK/HJ"; an empty array gives
    /// a null PrefixFilter instead of a bare "p/".
    /// </summary>
    internal static Region WithinPrefixes(GeoBox box, GeoBox continent, string[] prefixes)
        => new(box, continent, prefixes.Length == 0 ? null : "p/" + string.Join("/", prefixes));

    /// <summary>Latitude/longitude box; West may exceed East when the box crosses the antimeridian.</summary>
    public readonly record struct GeoBox(double North, double West, double South, double East)
    {
        /// <summary>APRS-IS area filter, "a/N/W/S/E".</summary>
        public string ToAreaFilter()
            => string.Create(CultureInfo.InvariantCulture, $"a/{North:0.###}/{West:0.###}/{South:0.###}/{East:0.###}");

        /// <summary>
        /// Both latitude edges and both longitude edges are inclusive.
        /// </summary>
        public bool Contains(double lat, double lon)
        {
            if (lat > North || lat < South)
                return false;
            // With West not above East the longitude test is a plain range: lon 50 is inside West
            // 45 to East 60.
            if (West <= East)
                return lon >= West && lon <= East;
            // When West exceeds East the box wraps the antimeridian: with West 170 and East -170,
            // lon 175 and lon -175 are inside, but lon 0 is not.
            return lon >= West || lon <= East;
        }
    }

    /// <summary>Country box, continent box and APRS-IS prefix filter for a callsign prefix.</summary>
    public readonly record struct Region(GeoBox Country, GeoBox Continent, string? PrefixFilter);
}
