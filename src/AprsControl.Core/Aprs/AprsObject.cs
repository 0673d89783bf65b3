/*
 * Reads and writes APRS object reports. TryParse checks the fixed 18-character head (';', a
 * 9-character name, the live/killed flag and a 7-character timestamp) and resolves the timestamp
 * against the current time with TryParseTimestamp. It then hands everything from index 18 to
 * AprsPosition.TryParseBody and keeps the rest as the comment. Encode builds the same layout,
 * always with a DDHHMMz timestamp.
 */
using System.Globalization;

namespace AprsControl.Core.Aprs;

/// <summary>
/// An APRS object report: <c>;NAME_____*DDHHMMz</c> + position + comment; '*' is live, '_' killed.
/// </summary>
public sealed class AprsObject
{
    public string Name { get; set; } = "";
    public bool IsLive { get; set; } = true;
    public DateTime TimestampUtc { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public char SymbolTable { get; set; } = '/';
    public char SymbolCode { get; set; } = '-';
    public string Comment { get; set; } = "";

    public static bool TryParse(string info, out AprsObject obj)
    {
        obj = null!;
        // The 18 characters are ';' plus 9 name characters, the flag and 7 timestamp characters,
        // so the position always starts at index 18.
        if (string.IsNullOrEmpty(info) || info.Length < 18 || info[0] != ';') return false;
        var flag = info[10];
        if (flag is not ('*' or '_')) return false;
        if (!TryParseTimestamp(info.AsSpan(11, 7), DateTime.UtcNow, out var ts)) return false;
        if (!AprsPosition.TryParseBody(info, 18, out var lat, out var lon, out var table, out var code,
                out _, out _, out var next))
            return false;
        obj = new AprsObject
        {
            Name = info[1..10].TrimEnd(),
            IsLive = flag == '*',
            TimestampUtc = ts,
            Latitude = lat,
            Longitude = lon,
            SymbolTable = table,
            SymbolCode = code,
            Comment = info[next..],
        };
        return true;
    }

    /// <summary>The object report with a DDHHMMz timestamp and the name padded to 9 characters.</summary>
    public string Encode()
    {
        var name = Name.Length > 9 ? Name[..9] : Name.PadRight(9);
        // An unset timestamp goes out as the current time, so encoding twice can give different
        // text.
        var ts = TimestampUtc == default ? DateTime.UtcNow : TimestampUtc.ToUniversalTime();
        return ";" + name + (IsLive ? '*' : '_')
               + ts.ToString("ddHHmm", CultureInfo.InvariantCulture) + "z"
               + AprsPosition.FormatLatLon(Latitude, Longitude, SymbolTable, SymbolCode) + Comment;
    }

    /// <summary>
    /// DDHHMMz (UTC) or DDHHMM/ (local day/time) in the current or previous month, or HHMMSSh (UTC today).
    /// </summary>
    internal static bool TryParseTimestamp(ReadOnlySpan<char> t, DateTime nowUtc, out DateTime utc)
    {
        utc = default;
        // NumberStyles.None rejects signs and blanks, so each pair must be exactly two digits.
        if (!int.TryParse(t[..2], NumberStyles.None, CultureInfo.InvariantCulture, out var a)
            || !int.TryParse(t[2..4], NumberStyles.None, CultureInfo.InvariantCulture, out var b)
            || !int.TryParse(t[4..6], NumberStyles.None, CultureInfo.InvariantCulture, out var c))
            return false;
        try
        {
            switch (t[6])
            {
                case 'h':
                    // In the 'h' form a, b and c are hours, minutes and seconds on today's UTC
                    // date.
                    utc = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, a, b, c, DateTimeKind.Utc);
                    return true;
                case 'z' or '/':
                    var now = t[6] == 'z' ? nowUtc : nowUtc.ToLocalTime();
                    var month = new DateTime(now.Year, now.Month, 1);
                    // A day later than today belongs to the previous month.
                    if (a > now.Day) month = month.AddMonths(-1);
                    var when = new DateTime(month.Year, month.Month, a, b, c, 0,
                        t[6] == 'z' ? DateTimeKind.Utc : DateTimeKind.Local);
                    // A '/' time is local, so it is converted to UTC with this machine's time
                    // zone.
                    utc = when.ToUniversalTime();
                    return true;
                default:
                    return false;
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // Impossible values, such as hour 25 or day 31 in a 30-day month, make the DateTime
            // constructor throw, and this gives false.
            return false;
        }
    }
}
