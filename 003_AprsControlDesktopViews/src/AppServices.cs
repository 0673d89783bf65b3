using AprsControl.Core.Maps;
using AprsControl.Desktop.Localization;
using AprsControl.Services;

namespace AprsControl.Desktop;

/// <summary>The long-lived services the views reach through <see cref="App.Services"/>.</summary>
public sealed class AppServices
{
    public AppServices(StationHub hub, InternetConnectionMonitor network, OfflineMapService maps, Localizer localizer)
    {
        Hub = hub;
        Network = network;
        Maps = maps;
        Localizer = localizer;
    }

    public StationHub Hub { get; }
    public InternetConnectionMonitor Network { get; }
    public OfflineMapService Maps { get; }
    public Localizer Localizer { get; }

    /// <summary>Opens the station hub (database under the per-user data folder) and the services around it.</summary>
    public static AppServices Create()
    {
        var hub = new StationHub();
        var settings = hub.Settings;
        // The internet check probes the APRS-IS server the station is set to use.
        var network = new InternetConnectionMonitor(() => (
            settings.Get("aprsis.server", "rotate.aprs2.net"),
            int.TryParse(settings.Get("aprsis.port", "14580"), out var port) ? port : 14580));
        var maps = OfflineMapService.CreateDefault();
        maps.Mode = MapOfflineModeParser.Parse(settings.Get("map.offline_mode", "auto"));
        return new AppServices(hub, network, maps, new Localizer(settings));
    }
}
