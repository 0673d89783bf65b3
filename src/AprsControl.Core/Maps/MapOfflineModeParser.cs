/*
 * Converts between the stored map offline setting text and MapOfflineMode, with Auto as the
 * fallback in both directions.
 */
namespace AprsControl.Core.Maps;

/// <summary>Parses persisted modes like "offline" and "online" for map settings.</summary>
public static class MapOfflineModeParser
{
    /// <summary>
    /// Input is trimmed and lower-cased first, so " Offline_Only " maps to OfflineOnly, and null or
    /// unknown text maps to Auto.
    /// </summary>
    public static MapOfflineMode Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "offline" or "offline-only" or "offline_only" => MapOfflineMode.OfflineOnly,
        "online" or "online-only" or "online_only" => MapOfflineMode.OnlineOnly,
        _ => MapOfflineMode.Auto,
    };

    public static string ToSetting(MapOfflineMode mode) => mode switch
    {
        MapOfflineMode.OfflineOnly => "offline",
        MapOfflineMode.OnlineOnly => "online",
        _ => "auto",
    };
}
