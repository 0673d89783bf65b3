namespace AprsControl.Core.Maps;

/// <summary>Identifies an XYZ Web-Mercator tile (Slippy) by zoom/x/y within a named provider.</summary>
public readonly record struct TileRef(string Provider, int Z, int X, int Y)
{
    /// <summary>
    /// Slash-joined, so equal provider/zoom/x/y always give the same key, and a key can serve as a
    /// relative cache path.
    /// </summary>
    public string Key => $"{Provider}/{Z}/{X}/{Y}";
}

/// <summary>A planned download region: bounding box, zoom range, and the estimated tile count.</summary>
public sealed record TileSetPlan(
    double West,
    double South,
    double East,
    double North,
    int MinZoom,
    int MaxZoom,
    long TileCount,
    long EstimatedBytes,
    bool ExceedsSafetyCap,
    int SafetyCap);
