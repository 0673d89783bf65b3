namespace AprsControl.Core.Maps;

/// <summary>Where map tiles come from (setting map.offline_mode).</summary>
public enum MapOfflineMode
{
    Auto,
    OfflineOnly,
    OnlineOnly,

    /// <summary>The Setup screen's name for <see cref="OfflineOnly"/> (downloads are refused).</summary>
    Off = OfflineOnly,
}
