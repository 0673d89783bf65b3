namespace AprsControl.Core.Geo;

/// <summary>Maidenhead grid square (Locator) conversion. Grid precision: field(2)+square(2)+subsquare(2) for 6-char.</summary>
public static class Maidenhead
{
    /// <summary>Convert lat/lon (degrees) to a Maidenhead Locator (6 characters by default). Uses the a..x subsquare.</summary>
    public static string FromLatLon(double lat, double lon, int precision = 6)
    {
        if (lat < -90 || lat > 90 || lon < -180 || lon > 180)
            throw new ArgumentOutOfRangeException(nameof(lat), "Invalid lat/lon.");

        // Shift to 0..360 / 0..180 ranges for fields (each field = 20° x 10°).
        // Exactly lat 90 or lon 180 stays just inside the last field ('R'), the end of the A-R
        // range that ToLatLon accepts.
        lon = Math.Min(lon + 180, 360 - 1e-9); lat = Math.Min(lat + 90, 180 - 1e-9);

        // The buffer is sized 4 to 8, but only 4, 6 or 8 characters are returned; precision 7
        // fills 6 of them.
        char[] g = new char[Math.Clamp(precision, 4, 8)];
        g[0] = (char)('A' + (int)(lon / 20));
        g[1] = (char)('A' + (int)(lat / 10));
        lon %= 20; lat %= 10;
        g[2] = (char)('0' + (int)(lon / 2));
        g[3] = (char)('0' + (int)(lat));
        lon %= 2; lat %= 1;
        if (precision >= 6)
        {
            // Subsquares are 1/12° of longitude by 1/24° of latitude: a 2° remainder of 1.5° gives
            // (int)(18) = 's'.
            g[4] = (char)('a' + (int)(lon * 12));
            g[5] = (char)('a' + (int)(lat * 24));
            lon = (lon * 12) % 1; lat = (lat * 24) % 1; // remainder within the subsquare
        }
        if (precision >= 8)
        {
            // 8-char: digits refine the subsquare further.
            g[6] = (char)('0' + (int)(lon * 10));
            // Each extended digit is a tenth of the subsquare; lon 13.41 gives "JO63gi" plus
            // these.
            g[7] = (char)('0' + (int)(lat * 10));
        }
        return new string(g, 0, precision >= 8 ? 8 : (precision >= 6 ? 6 : 4));
    }

    /// <summary>Convert a Maidenhead Locator (4 or 6 chars) to lat/lon decimal degrees.</summary>
    /// <exception cref="ArgumentException">Bad grid.</exception>
    public static (double lat, double lon) ToLatLon(string grid)
    {
        if (string.IsNullOrWhiteSpace(grid) || grid.Trim().Length < 4)
            throw new ArgumentException("Maidenhead grid too short.", nameof(grid));
        grid = grid.Trim().ToUpperInvariant();

        // Validate character classes: A-R field, 0-9 square, a-x/A-X subsquare (rejects digits in letter positions, e.g. "4N6FQ").
        if (grid[0] < 'A' || grid[0] > 'R' || grid[1] < 'A' || grid[1] > 'R')
            throw new ArgumentException($"Invalid Maidenhead field letters in '{grid}' (expected A-R).", nameof(grid));
        if (!char.IsAsciiDigit(grid[2]) || !char.IsAsciiDigit(grid[3]))
            throw new ArgumentException($"Invalid Maidenhead square digits in '{grid}'.", nameof(grid));
        // After upper-casing, subsquares are checked as A-X, then lowered again to compute
        // offsets.
        if (grid.Length >= 6 && (grid[4] < 'A' || grid[4] > 'X' || grid[5] < 'A' || grid[5] > 'X'))
            throw new ArgumentException($"Invalid Maidenhead subsquare letters in '{grid}' (expected A-X).", nameof(grid));

        // Index times cell size, minus the 180/90 shift: "JO" gives lon -180 + 9×20 = 0, lat -90 +
        // 14×10 = 50.
        double lon = (grid[0] - 'A') * 20.0 - 180;
        double lat = (grid[1] - 'A') * 10.0 - 90;
        lon += (grid[2] - '0') * 2.0;
        lat += (grid[3] - '0') * 1.0;
        if (grid.Length >= 6)
        {
            // Sixth-character value "a".."x" each add 5′ lon or 2.5′ lat; characters past six are
            // ignored.
            lon += (char.ToLowerInvariant(grid[4]) - 'a') * (5.0 / 60); // 5/60 of 2° = 1/12° subsquare
            lat += (char.ToLowerInvariant(grid[5]) - 'a') * (2.5 / 60);
            lon += 5.0 / 120; // center of the subsquare
            lat += 2.5 / 120;
        }
        else
        {
            // Four-character grids return the square centre: half of 2° lon and half of 1° lat.
            lon += 1; // center of an assumed square
            lat += 0.5;
        }
        return (lat, lon);
    }
}
