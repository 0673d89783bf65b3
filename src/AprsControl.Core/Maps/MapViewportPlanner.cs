using AprsControl.Core.Aprs;

namespace AprsControl.Core.Maps;

/// <summary>
/// Keeps the WebView camera aligned with the APRS-IS receive scope so station overlays stay visible
/// instead of hovering under the chat fullscreen panel at a stale inactive viewport.
/// </summary>
public static class MapViewportPlanner
{
    public readonly record struct Result(double Lat, double Lon, int Zoom);

    /// <summary>
    /// Returns a fit camera for the current scope, or null when the center is not plottable.
    /// </summary>
    public static Result? ForReceiveScope(
        AprsIsReceiveScope scope,
        double? qthLat,
        double? qthLon,
        int minZoom,
        int maxZoom)
    {
        if (!IsPlottable(qthLat, qthLon))
            return null;

        // A reversed range is swapped rather than rejected, so Math.Clamp never receives min
        // greater than max.
        if (minZoom > maxZoom)
            (minZoom, maxZoom) = (maxZoom, minZoom);

        var zoom = scope switch
        {
            // City-scale still reads QTH context.
            AprsIsReceiveScope.City => 11,
            AprsIsReceiveScope.Country => 6,
            AprsIsReceiveScope.Continent => 4,
            // Messenger watch area is national, not the active viewport.
            AprsIsReceiveScope.Messenger => 4,
            _ => 3,
        };

        // The zoom is fixed per scope and then clamped, so City with maxZoom 9 gives 9.
        return new Result(qthLat!.Value, qthLon!.Value, Math.Clamp(zoom, minZoom, maxZoom));
    }

    private static bool IsPlottable(double? lat, double? lon) =>
        lat is { } la && lon is { } lo
        && (la != 0.0 || lo != 0.0)
        && la is >= -90.0 and <= 90.0
        && lo is >= -180.0 and <= 180.0;
}
