using System.Globalization;
using System.Text;

namespace AprsControl.Core.Aprs;

/// <summary>A weather report; null readings are sent as dots (required fields) or left out.</summary>
public sealed class AprsWeather
{
    public int? WindDirection { get; init; }
    public int? WindSpeedMph { get; init; }
    public int? GustMph { get; init; }
    public int? TempF { get; init; }
    public int? Rain1hHundredths { get; init; }
    public int? Rain24hHundredths { get; init; }
    public int? RainSinceMidnightHundredths { get; init; }
    public int? HumidityPercent { get; init; }
    public int? PressureTenthsMb { get; init; }

    /// <summary>
    /// Complete weather report with position and no timestamp:
    /// <c>!DDMM.mmN/DDDMM.mmW_ddd/sssgGGGtTTT[rRRR][pPPP][PPPP][hHH][bBBBBB]</c>.
    /// </summary>
    public string EncodePositioned(double lat, double lon, char symTable, char symCode)
    {
        var sb = new StringBuilder("!");
        sb.Append(AprsPosition.FormatLatLon(lat, lon, symTable, symCode));
        sb.Append(Field(WindDirection is { } d ? d % 360 : null, 3)).Append('/').Append(Field(WindSpeedMph, 3));
        sb.Append('g').Append(Field(GustMph, 3));
        sb.Append('t').Append(Field(TempF, 3));
        if (Rain1hHundredths is { } r) sb.Append('r').Append(Field(r, 3));
        if (Rain24hHundredths is { } p) sb.Append('p').Append(Field(p, 3));
        if (RainSinceMidnightHundredths is { } m) sb.Append('P').Append(Field(m, 3));
        // 100 % humidity is sent as "00".
        if (HumidityPercent is { } h) sb.Append('h').Append(Field(Math.Clamp(h, 0, 100) % 100, 2));
        if (PressureTenthsMb is { } b) sb.Append('b').Append(Field(b, 5));
        return sb.ToString();
    }

    // Zero-padded to the width (a negative value keeps its minus sign); null gives dots.
    private static string Field(int? value, int width)
    {
        if (value is not { } v) return new string('.', width);
        var max = (int)Math.Pow(10, width) - 1;
        v = Math.Clamp(v, -(max / 10), max);
        return v.ToString(v < 0 ? new string('0', width - 1) : new string('0', width), CultureInfo.InvariantCulture);
    }
}
