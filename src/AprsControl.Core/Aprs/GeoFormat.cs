/*
 * Formats coordinates with six decimals in invariant culture and parses user-typed values back.
 */
using System.Globalization;

namespace AprsControl.Core.Aprs;

/// <summary>Fixed decimal coordinates for UI and user input (invariant culture).</summary>
public static class GeoFormat
{
    public static string Value(double v)
        => v.ToString("0.000000", CultureInfo.InvariantCulture);

    public static string Pair(double lat, double lon)
        => $"{Value(lat)}, {Value(lon)}";

    public static bool TryParseValue(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Commas become points, so "48,5" parses as 48.5, but "1,234.5" fails.
        return double.TryParse(
            text.Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }
}
