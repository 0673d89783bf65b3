/*
 * Checks NMEA 0183 text lines and decodes them into NmeaSentence values, handling only the RMC and
 * GGA sentence types. TryParse requires a leading '$' and compares the two hex digits after the
 * last '*' with an XOR of every character between them. It then splits that body on commas and
 * dispatches on the suffix of the first field. The RMC and GGA readers share the coordinate, time
 * and number helpers, and they leave any field they cannot read as null instead of rejecting the
 * sentence. WithChecksum builds a complete sentence from a body using the same checksum.
 */
using System;
using System.Globalization;

namespace AprsControl.Core.Aprs;

/// <summary>
/// Result of one parsed sentence; which properties are filled depends on Kind, since RMC supplies
/// speed and course while GGA supplies altitude, satellites and fix quality.
/// </summary>
public sealed class NmeaSentence
{
    public required NmeaSentenceKind Kind { get; init; }
    public required bool HasFix { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? SpeedKmh { get; init; }
    public double? CourseDeg { get; init; }
    public double? AltitudeMeters { get; init; }
    public int? Satellites { get; init; }
    public int? FixQuality { get; init; }
    public DateTimeOffset? UtcTimestamp { get; init; }
}

public static class NmeaParser
{
    /// <summary>
    /// One international nautical mile is exactly 1852 m, so knots times 1.852 gives km/h.
    /// </summary>
    public const double KnotsToKmh = 1.852;

    /// <summary>
    /// Returns false, with sentence null, for blank, malformed, wrongly checksummed or unsupported
    /// lines; any exception thrown while parsing is also turned into false.
    /// </summary>
    public static bool TryParse(string line, out NmeaSentence? sentence)
    {
        sentence = null;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        try
        {
            string trimmed = line.Trim();
            // Eight characters is the shortest accepted line: '$', at least a short body, '*' and
            // two hex digits.
            if (trimmed.Length < 8 || trimmed[0] != '$')
            {
                return false;
            }

            // LastIndexOf is used so a '*' inside the body cannot be mistaken for the checksum
            // marker.
            int star = trimmed.LastIndexOf('*');
            // star < 2 rejects a body shorter than one character after '$'; star + 3 > Length
            // rejects fewer than two characters after '*', while extra trailing characters are
            // ignored.
            if (star < 2 || star + 3 > trimmed.Length)
            {
                return false;
            }

            if (!byte.TryParse(trimmed.AsSpan(star + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte expected))
            {
                return false;
            }

            // The checksum covers only the characters between '$' and '*'; for a body of "AB",
            // 0x41 XOR 0x42 gives 0x03.
            byte actual = Checksum(trimmed.AsSpan(1, star - 1));
            if (actual != expected)
            {
                return false;
            }

            // Empty fields are kept by Split, so field positions stay fixed even when values are
            // missing.
            string[] parts = trimmed[1..star].Split(',');
            if (parts.Length < 2)
            {
                return false;
            }

            string type = parts[0];
            // Matching on the suffix accepts any two-letter talker prefix, such as GP or GN.
            if (type.EndsWith("RMC", StringComparison.OrdinalIgnoreCase))
            {
                return TryParseRmc(parts, out sentence);
            }

            if (type.EndsWith("GGA", StringComparison.OrdinalIgnoreCase))
            {
                return TryParseGga(parts, out sentence);
            }

            return false;
        }
        catch
        {
            // Reset here because a helper may already have assigned sentence before an exception
            // was thrown.
            sentence = null;
            return false;
        }
    }

    /// <summary>
    /// XOR of the low byte of each character; an empty span yields 0.
    /// </summary>
    public static byte Checksum(ReadOnlySpan<char> body)
    {
        byte sum = 0;
        foreach (char c in body)
        {
            sum ^= (byte)c;
        }

        return sum;
    }

    public static string FormatChecksum(ReadOnlySpan<char> body)
    {
        return Checksum(body).ToString("X2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Caller passes the body without '$' or '*'; the hex digits are uppercase, so "AB" becomes
    /// "$AB*03".
    /// </summary>
    public static string WithChecksum(string bodyWithoutDollarOrStar)
    {
        return "$" + bodyWithoutDollarOrStar + "*" + FormatChecksum(bodyWithoutDollarOrStar);
    }

    /// <summary>
    /// Returns true even without an active fix; HasFix needs status "A" plus readable latitude and
    /// longitude.
    /// </summary>
    private static bool TryParseRmc(string[] parts, out NmeaSentence? sentence)
    {
        sentence = null;
        // Seven fields guarantee indexes 1 to 6 exist for time, status and the four coordinate
        // fields.
        if (parts.Length < 7)
        {
            return false;
        }

        // $GPRMC,time,status,lat,N,lon,E,...,speed_kn,course,date,...
        bool active = parts[2].Equals("A", StringComparison.OrdinalIgnoreCase);
        double? lat = null;
        double? lon = null;
        if (TryParseLatLon(parts, 3, out double lat0, out double lon0))
        {
            lat = lat0;
            lon = lon0;
        }

        double? speedKmh = null;
        // Speed arrives in knots; for example 10 kn becomes 18.52 km/h.
        if (parts.Length > 7 && TryParseInvariant(parts[7], out double knots))
        {
            speedKmh = knots * KnotsToKmh;
        }

        double? course = null;
        if (parts.Length > 8 && TryParseInvariant(parts[8], out double c))
        {
            course = c;
        }

        DateTimeOffset? utc = null;
        // A missing date field becomes an empty string, which makes TryParseUtc fail and leaves
        // the timestamp null.
        string date = parts.Length > 9 ? parts[9] : "";
        if (TryParseUtc(parts[1], date, out DateTimeOffset t))
        {
            utc = t;
        }

        sentence = new NmeaSentence
        {
            Kind = NmeaSentenceKind.Rmc,
            HasFix = active && lat.HasValue && lon.HasValue,
            Latitude = lat,
            Longitude = lon,
            SpeedKmh = speedKmh,
            CourseDeg = course,
            UtcTimestamp = utc
        };
        return true;
    }

    /// <summary>
    /// Fix quality 0, or an unreadable quality field, means no fix even when coordinates are
    /// present.
    /// </summary>
    private static bool TryParseGga(string[] parts, out NmeaSentence? sentence)
    {
        sentence = null;
        if (parts.Length < 7)
        {
            return false;
        }

        // $GPGGA,time,lat,N,lon,E,quality,numSV,hdop,alt,M,...
        int fix = 0;
        if (parts.Length > 6 &&
            int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int q))
        {
            fix = q;
        }

        double? lat = null;
        double? lon = null;
        if (TryParseLatLon(parts, 2, out double lat0, out double lon0))
        {
            lat = lat0;
            lon = lon0;
        }

        int? sats = null;
        if (parts.Length > 7 && int.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out int sv))
        {
            sats = sv;
        }

        double? alt = null;
        if (parts.Length > 9 && TryParseInvariant(parts[9], out double a))
        {
            alt = a;
        }

        DateTimeOffset? utc = null;
        if (TryParseUtc(parts[1], "", out DateTimeOffset t))
        {
            utc = t;
        }

        // FixQuality is always set, falling back to 0 when field 6 is not an integer.
        sentence = new NmeaSentence
        {
            Kind = NmeaSentenceKind.Gga,
            HasFix = fix > 0 && lat.HasValue && lon.HasValue,
            Latitude = lat,
            Longitude = lon,
            AltitudeMeters = alt,
            Satellites = sats,
            FixQuality = fix,
            UtcTimestamp = utc
        };
        return true;
    }

    /// <summary>
    /// Expects latitude, N/S, longitude and E/W in four consecutive fields starting at latIndex.
    /// </summary>
    private static bool TryParseLatLon(string[] parts, int latIndex, out double lat, out double lon)
    {
        lat = 0;
        lon = 0;
        // Length must reach latIndex + 4 so that index latIndex + 3, the E/W field, exists.
        if (parts.Length < latIndex + 4)
        {
            return false;
        }

        if (!TryDm(parts[latIndex], out double latMag) || !TryDm(parts[latIndex + 2], out double lonMag))
        {
            return false;
        }

        // Magnitudes outside 0–90 latitude or 0–180 longitude reject both values together.
        if (latMag < 0 || latMag > 90 || lonMag < 0 || lonMag > 180)
        {
            return false;
        }

        string ns = parts[latIndex + 1];
        string ew = parts[latIndex + 3];
        // Only a hemisphere starting with S or W negates the value; an empty or any other letter
        // leaves it positive.
        lat = ns.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? -latMag : latMag;
        lon = ew.StartsWith("W", StringComparison.OrdinalIgnoreCase) ? -lonMag : lonMag;
        return true;
    }

    /// <summary>NMEA ddmm.mmmm → decimal degrees (magnitude part only).</summary>
    private static bool TryDm(string raw, out double degrees)
    {
        degrees = 0;
        if (string.IsNullOrWhiteSpace(raw) || !TryParseInvariant(raw, out double v))
        {
            return false;
        }

        // The sign is dropped because direction comes from the separate hemisphere field.
        double abs = Math.Abs(v);
        // Degrees are the digits above the last two integer digits: 4807.038 gives 48 degrees and
        // 7.038 minutes, so 48 + 7.038/60 ≈ 48.1173.
        double deg = Math.Floor(abs / 100.0);
        double minutes = abs - deg * 100.0;
        // A minutes part of 60 or more is not a valid ddmm value and fails the parse.
        if (minutes >= 60)
        {
            return false;
        }

        degrees = deg + minutes / 60.0;
        return true;
    }

    /// <summary>
    /// Time is hhmmss with optional fractional seconds and the date is ddmmyy; both are needed, and
    /// without a six-character date the method returns false.
    /// </summary>
    private static bool TryParseUtc(string timeRaw, string dateDdmmyy, out DateTimeOffset utc)
    {
        utc = default;
        if (string.IsNullOrWhiteSpace(timeRaw) || timeRaw.Length < 6)
        {
            return false;
        }

        if (!TryParseInvariant(timeRaw, out double hms))
        {
            return false;
        }

        // For 123519.5 this gives hh 12, mm 35 and ss 19.5.
        int hh = (int)Math.Floor(hms / 10000.0);
        int mm = (int)Math.Floor(hms / 100.0) % 100;
        double ss = hms % 100.0;
        if (hh is < 0 or > 23 || mm is < 0 or > 59 || ss is < 0 or >= 60)
        {
            return false;
        }

        int sec = (int)ss;
        // The fractional second becomes ticks, so 19.5 s yields sec 19 plus 5,000,000 ticks.
        long ticks = (long)Math.Round((ss - sec) * TimeSpan.TicksPerSecond);

        DateTime date;
        if (dateDdmmyy.Length >= 6 &&
            int.TryParse(dateDdmmyy.AsSpan(0, 2), out int d) &&
            int.TryParse(dateDdmmyy.AsSpan(2, 2), out int m) &&
            int.TryParse(dateDdmmyy.AsSpan(4, 2), out int y))
        {
            // Two-digit years 80–99 map to 1980–1999 and 00–79 map to 2000–2079, so 94 becomes
            // 1994 and 23 becomes 2023.
            int year = y >= 80 ? 1900 + y : 2000 + y;
            try
            {
                // An impossible day or month, such as 310224, makes the constructor throw and the
                // parse fail.
                date = new DateTime(year, m, d, 0, 0, 0, DateTimeKind.Utc);
            }
            catch
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        try
        {
            // Built at whole seconds with a zero offset, then the fractional ticks are added on
            // top.
            utc = new DateTimeOffset(date.Year, date.Month, date.Day, hh, mm, sec, TimeSpan.Zero)
                .AddTicks(ticks);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal point whatever the system locale; Float also
    /// permits a sign, surrounding whitespace and an exponent.
    /// </summary>
    private static bool TryParseInvariant(string raw, out double value)
    {
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
