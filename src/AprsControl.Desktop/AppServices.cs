using AprsControl.Core.Maps;
using AprsControl.Core.Util;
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

    /// <summary>
    /// Stops the services in order, reporting each Shutdown.Step.* code before its step runs. A
    /// failing step is logged and the next one still runs.
    /// </summary>
    public async Task ShutdownAsync(IProgress<string> progress)
    {
        await Step(progress, "Network", () => Network.StopAsync());
        await Step(progress, "Maps", () =>
        {
            Maps.Dispose();
            return Task.CompletedTask;
        });
        // The hub's stop ends beacons, relay, APRS-IS, the radio link and its helper processes.
        await Step(progress, "Radio", () => Hub.StopAsync());
        await Step(progress, "Helpers", () => Hub.DisposeAsync().AsTask());
    }

    private static async Task Step(IProgress<string> progress, string code, Func<Task> action)
    {
        progress.Report(code);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Shutdown." + code, ex);
        }
    }
}
