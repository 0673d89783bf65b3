/*
 * Decodes and encodes APRS position reports. TryParse picks the format from the first info
 * character: Mic-E goes to MicE.TryDecode, while plain and timestamped reports skip their prefix
 * and share TryParseBody. TryParseBody reads either the uncompressed or the compressed layout,
 * using TryDm or TryBase91 for the numbers, and returns the offset where the comment starts.
 * Encode and AprsWeather build their text with FormatLatLon, which is the inverse of the
 * uncompressed branch.
 */
using System.Globalization;

namespace AprsControl.Core.Aprs;

/// <summary>
/// A decoded APRS position report: plain (<c>!</c>/<c>=</c>), timestamped (<c>/</c>/<c>@</c>), each
/// uncompressed or compressed, or Mic-E (decoded by <see cref="MicE"/> with the destination call).
/// </summary>
public sealed class AprsPosition
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public char SymbolTable { get; set; } = '/';
    public char SymbolCode { get; set; } = '-';
    public int Course { get; set; }
    public int SpeedKnots { get; set; }
    public string Comment { get; set; } = "";
    public bool MessagingCapable { get; set; }

    /// <summary>Mic-E message code; <see cref="MicEMessageType.Unknown"/> for other formats.</summary>
    public MicEMessageType MicEMessage { get; set; } = MicEMessageType.Unknown;

    public static bool TryParse(string info, string destinationCall, out AprsPosition position)
    {
        // On any false return the out value is null, so callers must check the result before
        // reading it.
        position = null!;
        if (string.IsNullOrEmpty(info)) return false;
        if (info[0] is '`' or '\'' or '\u001C' or '\u001D')
            return MicE.TryDecode(info, destinationCall, out position);

        int start;
        switch (info[0])
        {
            case '!' or '=': start = 1; break;
            case '/' or '@':
                // 7-character timestamp DDHHMMz, DDHHMM/ or HHMMSSh.
                if (info.Length < 8 || info[7] is not ('z' or '/' or 'h')) return false;
                start = 8;
                break;
            default: return false;
        }

        if (!TryParseBody(info, start, out var lat, out var lon, out var table, out var code,
                out var course, out var speed, out var next))
            return false;
        position = new AprsPosition
        {
            Latitude = lat,
            Longitude = lon,
            SymbolTable = table,
            SymbolCode = code,
            Course = course,
            SpeedKnots = speed,
            Comment = info[next..],
            MessagingCapable = info[0] is '=' or '@',
        };
        return true;
    }

    /// <summary>Plain uncompressed report without timestamp: <c>!</c>, or <c>=</c> when messaging capable.</summary>
    public string Encode() =>
        (MessagingCapable ? "=" : "!") + FormatLatLon(Latitude, Longitude, SymbolTable, SymbolCode) + Comment;

    /// <summary>"DDMM.mmN" + table + "DDDMM.mmE" + code.</summary>
    internal static string FormatLatLon(double lat, double lon, char table, char code)
    {
        // Clamping keeps the hemisphere letter and the fixed degree width valid for out-of-range
        // input.
        lat = Math.Clamp(lat, -90, 90);
        lon = Math.Clamp(lon, -180, 180);
        return Dm(Math.Abs(lat), 2) + (lat < 0 ? 'S' : 'N') + table + Dm(Math.Abs(lon), 3) + (lon < 0 ? 'W' : 'E') + code;

        static string Dm(double v, int degDigits)
        {
            // Rounding to hundredths of a minute before splitting lets 59.999 minutes carry into
            // the degree instead of printing "60.00". Example: 49.5 gives 297000, so deg 49 and
            // min 30.00, which makes "4930.00".
            var hundredths = (long)Math.Round(v * 6000); // minutes × 100
            var deg = hundredths / 6000;
            var min = (hundredths % 6000) / 100.0;
            return deg.ToString(new string('0', degDigits), CultureInfo.InvariantCulture)
                   + min.ToString("00.00", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Reads an uncompressed (starts with a digit or blank) or compressed position at
    /// <paramref name="start"/>, with the course/speed extension; <paramref name="next"/> is where
    /// the comment begins.
    /// </summary>
    internal static bool TryParseBody(string s, int start, out double lat, out double lon, out char table,
        out char code, out int course, out int speed, out int next)
    {
        lat = lon = 0;
        table = code = '\0';
        course = speed = 0;
        next = start;
        if (s.Length <= start) return false;

        if (char.IsAsciiDigit(s[start]) || s[start] == ' ')
        {
            // The uncompressed layout is 19 characters long: 7 latitude, the N/S letter, the
            // table, 8 longitude, the E/W letter and the symbol code.
            if (s.Length < start + 19) return false;
            if (!TryDm(s.AsSpan(start, 7), 2, out lat) || !TryDm(s.AsSpan(start + 9, 8), 3, out lon)) return false;
            var ns = s[start + 7];
            var ew = s[start + 17];
            if (ns is not ('N' or 'S' or 'n' or 's') || ew is not ('E' or 'W' or 'e' or 'w')) return false;
            if (ns is 'S' or 's') lat = -lat;
            if (ew is 'W' or 'w') lon = -lon;
            table = s[start + 8];
            code = s[start + 18];
            next = start + 19;
            // Data extension "ccc/sss": course in degrees, speed in knots.
            if (s.Length >= next + 7 && s[next + 3] == '/'
                && int.TryParse(s.AsSpan(next, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var c)
                && int.TryParse(s.AsSpan(next + 4, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var sp))
            {
                course = c;
                speed = sp;
                next += 7;
            }
        }
        else
        {
            if (s.Length < start + 13) return false;
            table = s[start];
            // Compressed overlays a-j stand for the digits 0-9.
            if (table is >= 'a' and <= 'j') table = (char)('0' + (table - 'a'));
            // The first four base-91 digits encode latitude and the next four encode longitude.
            if (!TryBase91(s.AsSpan(start + 1, 4), out var y) || !TryBase91(s.AsSpan(start + 5, 4), out var x))
                return false;
            // An encoded y of 0 gives 90 and an x of 0 gives -180. Because four digits can exceed
            // the valid span, the final range check rejects anything past it.
            lat = 90 - y / 380926.0;
            lon = -180 + x / 190463.0;
            code = s[start + 9];
            int cs = s[start + 10] - 33, se = s[start + 11] - 33, type = s[start + 12] - 33;
            // Course/speed are present unless the byte is blank, a range ('{') or a GGA altitude.
            if (s[start + 10] != ' ' && cs is >= 0 and <= 89 && (type & 0x18) != 0x10)
            {
                // The course byte counts steps of 4 degrees, so 22 gives 88. Speed is 1.08 to the
                // power of the byte, minus 1; for example, 10 gives about 1.16, which rounds to 1
                // knot.
                course = cs * 4;
                speed = (int)Math.Round(Math.Pow(1.08, se) - 1);
            }
            next = start + 13;
        }

        // Both branches must pass this range check, so a well-formed but out-of-range position
        // returns false.
        return lat is >= -90 and <= 90 && lon is >= -180 and <= 180;
    }

    // "DDMM.mm" / "DDDMM.mm"; blanks (position ambiguity) count as zero.
    private static bool TryDm(ReadOnlySpan<char> f, int degDigits, out double value)
    {
        value = 0;
        // The decimal point must sit right after the degrees and two minute digits, such as index
        // 4 in "4903.50".
        if (f[degDigits + 2] != '.') return false;
        Span<char> d = stackalloc char[f.Length];
        for (var i = 0; i < f.Length; i++) d[i] = f[i] == ' ' ? '0' : f[i];
        if (!int.TryParse(d[..degDigits], NumberStyles.None, CultureInfo.InvariantCulture, out var deg)
            || !double.TryParse(d[degDigits..], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var min)
            || min >= 60)
            return false;
        value = deg + min / 60.0;
        return true;
    }

    private static bool TryBase91(ReadOnlySpan<char> f, out double value)
    {
        value = 0;
        foreach (var c in f)
        {
            // Only '!' through '{' are base-91 digits, with values 0 to 90.
            if (c is < '!' or > '{') return false;
            // The digits are most significant first, so "!!!\"" evaluates to 1.
            value = value * 91 + (c - 33);
        }
        return true;
    }
}
