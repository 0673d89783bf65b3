namespace AprsControl.Core.Maps;

/// <summary>
/// Web-Mercator XYZ tile math shared by region pack planning, disk cache, and downloads.
/// 256px tiles. Zoom 3 (world-context floor) .. 18 (street, user-selectable).
/// </summary>
public static class TileMath
{
    public const int TileSize = 256;

    /// <summary>World-context polite floor for region packs.</summary>
    public const int MinZoom = 3;

    public const int MaxZoom = 18;

    /// <summary>Default lo-z for regional / Just-Here packs.</summary>
    public const int DefaultPackMinZoom = 8;

    /// <summary>Default hi-z for regional / Just-Here packs.</summary>
    public const int DefaultPackMaxZoom = 15;

    /// <summary>Refuse enumeration beyond this tile count (memory + disk guardrail).</summary>
    public const int SafetyTileCap = 40_000;

    /// <summary>Rough PNG bytes per tile for size estimates (OSM street ~15–25 KB).</summary>
    public const int EstimatedBytesPerTile = 20_480;

    public const double EarthCircumferenceKm = 40_075.016686;

    // ---- lon/lat ↔ fractional tile coordinates ----

    public static double LonToX(double lon, int z) => (lon + 180.0) / 360.0 * (1 << z);

    public static double LatToY(double lat, int z)
    {
        var rad = lat * Math.PI / 180.0;
        // Near ±90 this diverges, so callers keep latitudes within ±85 (BboxForRadiusKm clamps to
        // that).
        var merc = Math.Log(Math.Tan(rad) + 1.0 / Math.Cos(rad));
        return (1.0 - merc / Math.PI) / 2.0 * (1 << z);
    }

    public static double XToLon(double x, int z) => x / (1 << z) * 360.0 - 180.0;

    public static double YToLat(double y, int z)
    {
        var n = Math.PI - 2.0 * Math.PI * y / (1 << z);
        return 180.0 / Math.PI * Math.Atan(Math.Sinh(n));
    }

    /// <summary>
    /// Approximate ground width of one tile at zoom <paramref name="z"/> and latitude (km).
    /// </summary>
    public static double TileWidthKm(int z, double lat)
    {
        // The clamp keeps 1 << z within int range.
        z = Math.Clamp(z, 0, 30);
        var cos = Math.Cos(lat * Math.PI / 180.0);
        // Near the poles the cosine is floored at 0.01, so the width never reaches zero.
        if (cos < 0.01) cos = 0.01;
        // At z=0 on the equator one tile spans about 40,075 km; each zoom step halves that.
        return EarthCircumferenceKm * cos / (1 << z);
    }

    /// <summary>Approximate tiles per km² at <paramref name="z"/> / <paramref name="lat"/> (density proxy).</summary>
    public static double TilesPerKm2(int z, double lat)
    {
        var widthKm = TileWidthKm(z, lat);
        if (widthKm <= 0) return 0;
        var area = widthKm * widthKm;
        return 1.0 / area;
    }

    // ---- ranges ----

    /// <summary>
    /// Inclusive tile-index range covering the given WGS84 bbox at zoom <paramref name="z"/>.
    /// </summary>
    public static (int XMin, int XMax, int YMin, int YMax) TileRange(
        double west, double south, double east, double north, int z)
    {
        z = Math.Clamp(z, 0, 30);
        var max = 1 << z;
        var xMin = (int)Math.Floor(LonToX(west, z));
        var xMax = (int)Math.Floor(LonToX(east, z));
        // Tile Y grows southward, so the north edge gives the smaller index.
        var yMin = (int)Math.Floor(LatToY(north, z));
        var yMax = (int)Math.Floor(LatToY(south, z));

        if (xMin > xMax) (xMin, xMax) = (xMax, xMin);
        if (yMin > yMax) (yMin, yMax) = (yMax, yMin);

        // Indices are clamped into 0..2^z-1, so east=180 lands in the last column instead of past
        // it.
        xMin = Math.Clamp(xMin, 0, max - 1);
        xMax = Math.Clamp(xMax, 0, max - 1);
        yMin = Math.Clamp(yMin, 0, max - 1);
        yMax = Math.Clamp(yMax, 0, max - 1);
        return (xMin, xMax, yMin, yMax);
    }

    /// <summary>Count of tiles across an inclusive zoom range.</summary>
    public static long CountTilesInBbox(
        double west, double south, double east, double north,
        int minZoom, int maxZoom)
    {
        NormalizeZoomRange(ref minZoom, ref maxZoom);
        long total = 0;
        for (var z = minZoom; z <= maxZoom; z++)
        {
            var (xMin, xMax, yMin, yMax) = TileRange(west, south, east, north, z);
            // The ranges are inclusive, hence +1, and long arithmetic keeps wide, deep ranges from
            // overflowing.
            total += (long)(xMax - xMin + 1) * (yMax - yMin + 1);
        }

        return total;
    }

    /// <summary>
    /// WGS84 bbox for a radius in km around <paramref name="lat"/>/<paramref name="lon"/>
    /// (box, not circle).
    /// </summary>
    public static (double West, double South, double East, double North) BboxForRadiusKm(
        double lat, double lon, double radiusKm)
    {
        radiusKm = Math.Max(0, radiusKm);
        lat = Math.Clamp(lat, -85, 85);
        lon = Math.Clamp(lon, -180, 180);

        // One degree of latitude is about 111.32 km, so a 50 km radius spans about 0.449 degrees.
        var latDelta = radiusKm / 111.32;
        var cos = Math.Cos(lat * Math.PI / 180.0);
        // Longitude degrees shrink with cos(lat); the 0.01 floor stops the box from blowing up
        // near the poles.
        var kmPerLonDeg = 111.32 * Math.Max(0.01, Math.Abs(cos));
        var lonDelta = radiusKm / kmPerLonDeg;
        return (
            Math.Clamp(lon - lonDelta, -180, 180),
            Math.Clamp(lat - latDelta, -85, 85),
            Math.Clamp(lon + lonDelta, -180, 180),
            Math.Clamp(lat + latDelta, -85, 85));
    }

    public static TileSetPlan PlanRadius(
        double lat, double lon, double radiusKm,
        int minZoom, int maxZoom,
        int safetyCap = SafetyTileCap)
    {
        var (west, south, east, north) = BboxForRadiusKm(lat, lon, radiusKm);
        return PlanBbox(west, south, east, north, minZoom, maxZoom, safetyCap);
    }

    public static TileSetPlan PlanBbox(
        double west, double south, double east, double north,
        int minZoom, int maxZoom,
        int safetyCap = SafetyTileCap)
    {
        NormalizeZoomRange(ref minZoom, ref maxZoom);
        // A cap of zero or below is raised to 1, so any plan with tiles counts as over the cap.
        safetyCap = Math.Max(1, safetyCap);
        var count = CountTilesInBbox(west, south, east, north, minZoom, maxZoom);
        return new TileSetPlan(
            west, south, east, north,
            minZoom, maxZoom,
            count,
            count * EstimatedBytesPerTile,
            ExceedsSafetyCap: count > safetyCap,
            SafetyCap: safetyCap);
    }

    /// <summary>
    /// Materialises tile refs for a plan. Throws if the plan is over cap.
    /// </summary>
    public static IReadOnlyList<TileRef> Enumerate(TileSetPlan plan, string provider = "std")
    {
        if (plan.ExceedsSafetyCap)
            throw new InvalidOperationException(
                $"Region pack is {plan.TileCount} tiles, over the safety cap of {plan.SafetyCap}.");

        // Capacity is only a hint; a count beyond int range starts the list empty instead of
        // overflowing the cast.
        var list = new List<TileRef>(plan.TileCount > int.MaxValue ? 0 : (int)plan.TileCount);
        for (var z = plan.MinZoom; z <= plan.MaxZoom; z++)
        {
            var (xMin, xMax, yMin, yMax) = TileRange(plan.West, plan.South, plan.East, plan.North, z);
            // Tiles are produced row by row, in zoom, then y, then x order.
            for (var y = yMin; y <= yMax; y++)
            for (var x = xMin; x <= xMax; x++)
                list.Add(new TileRef(provider, z, x, y));
        }

        return list;
    }

    public static void NormalizeZoomRange(ref int minZoom, ref int maxZoom)
    {
        // Both ends are clamped to 3..18 before the swap, so (20, 1) becomes (3, 18).
        minZoom = Math.Clamp(minZoom, MinZoom, MaxZoom);
        maxZoom = Math.Clamp(maxZoom, MinZoom, MaxZoom);
        if (minZoom > maxZoom) (minZoom, maxZoom) = (maxZoom, minZoom);
    }
}
